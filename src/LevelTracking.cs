using HarmonyLib;
using UnityEngine;

namespace RepoVersus
{
    [HarmonyPatch(typeof(SemiFunc))]
    static class LevelTracking
    {
        [HarmonyPrefix]
        [HarmonyPatch(nameof(SemiFunc.StatSetRunLevel))]  // Specify the method to patch
        static void SendLevelMessage(int value) // Prefix runs before the original method
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;
            // Sends one report for each level the run is ahead, raising the stored level and
            // resetting its extract to 1 each time. Example: stored 2, value 4 gives two reports
            // here, then one more below because they now match.
            while (value > RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].level)
            {
                ServerManager.finishedLevel(); //Yes this is intended. This meats we catch up levels more than 2 higher IF everyone has minimum 2 levels together
                RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].level++;
                RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].extract = 1;
            }
            if (value == RepoVersus.currentLobby.playerData[RepoVersus.getPlayerName()].level)
            {
                ServerManager.finishedLevel();
            }

            // The local extraction counter starts again for the new level.
            ExtractTracking.extract = 1;
        }
    }
}
