/*
 * Counts extractions on the host or in single player. It reports to the server when this count
 * equals the local player's stored extract value. Level changes and failures reset the count to 1.
 */
using HarmonyLib;

namespace RepoVersus
{
    [HarmonyPatch(typeof(RoundDirector))]
    static class ExtractTracking
    {
        public static int extract = 1;

        [HarmonyPrefix]
        [HarmonyPatch(nameof(RoundDirector.ExtractionCompleted))]
        static void SendExtractionMessage()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;

            if (extract == RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].extract)
            {
                ServerManager.finishedExtract();
            }
            extract++;
        }
    }
}
