/*
 * Reports finished levels to the server, on the host only, each time the run-level stat is set.
 */
using HarmonyLib;
using BepInEx;

namespace RepoVersus
{
    [HarmonyPatch(typeof(SemiFunc))]
    static class LevelTracking
    {
        [HarmonyPrefix]
        [HarmonyPatch("StatSetRunLevel")]
        static void SendLevelMessage(int value)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Every level the stored count is behind gets one report. For example, stored 2 with
            // value 4 reports twice, moving 2 to 3 to 4, and then the equality check reports once
            // more. Each step resets the extraction target to 1.
            if (value > RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].level) 
            {
                // this is here because stat tracking is broken lol
                while (value > RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].level)
                {
                    ServerManager.finishedLevel();
                    RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].level++;
                    RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].extract = 1;
                }
            } 
            
            if (value == RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].level)
            {
                ServerManager.finishedLevel();
            }
            // The counter restarts at 1 so that extractions are counted again from the start of
            // each new level.
            ExtractTracking.extract = 1;
        }
    }
}
