/*
 * Counts extractions within the current level on the host and tells the server when the count
 * reaches the player's target extraction.
 */
using HarmonyLib;
using BepInEx;

namespace RepoVersus
{
    [HarmonyPatch(typeof(RoundDirector))]
    static class ExtractTracking
    {
        public static int extract = 1;

        [HarmonyPrefix]
        [HarmonyPatch("ExtractionCompleted")]
        static void SendExtractionMessage()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            
            // The check runs before the increment. For example, with a target of 2, the second
            // extraction of the level calls finishedExtract.
            if (extract == RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].extract)
            {
                ServerManager.finishedExtract();
            }

            extract++;
        }
    }
}
