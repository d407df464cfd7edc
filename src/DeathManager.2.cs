/*
 * Takes over level failure during a versus run, so a failed level ends in a forfeit or a restart
 * instead of the game's normal failure flow, and gives the run's save file a fixed name from the
 * first level on so it can be reloaded.
 */
using HarmonyLib;
using UnityEngine;

namespace RepoVersus
{
    [HarmonyPatch(typeof(RunManager))]
    class DeathManager
    {
        [HarmonyPatch("ChangeLevel")]
        [HarmonyPrefix]
        private static bool detectLevelFail(bool _levelFailed, ref RunManager.ChangeLevelType _changeLevelType)
        {
            // Returning false skips the game's own ChangeLevel. Failures in the shop or lobby go
            // through unchanged.
            if (_levelFailed && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
            {
                if (RepoVersus.currentLobby.settings.forfeitOnDeath)
                {
                    RepoVersus.Instance.playerForfeit();
                    return false;
                }
                else
                {
                    // After at least one completed level, the "RepoVersus" save is reloaded and
                    // the level run again. On the first level, the lobby seed is applied again and
                    // the run restarts from the lobby page. Both paths reset the extraction
                    // counter to 1.
                    if (RunManager.instance.levelsCompleted != 0)
                    {
                        SemiFunc.SaveFileLoad("RepoVersus", null);
                        RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
                        ExtractTracking.extract = 1;
                        return false;
                    }
                    else
                    {
                        RepoSeeded.RepoSeeded.setSeed(RepoVersus.currentLobby.seed);
                        RunManager.instance.ResetProgress();
                        MenuPageLobby.instance.ButtonStart();
                        ExtractTracking.extract = 1;
                        return false;
                    }
                }
            }
            return true;
        } 

        [HarmonyPrefix]
        [HarmonyPatch("SetRunLevel")]
        private static void StartOfRun(int ___levelsCompleted) {
            // Naming the save at the first level is what lets the failure path above reload it by
            // that name.
            if (___levelsCompleted == 0)
            {
                StatsManager.instance.saveFileCurrent = "RepoVersus";
            }
        }
    }
}
