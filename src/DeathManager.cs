/*
 * Intercepts failed levels outside the shop and lobby in place of the game's own level change.
 * Depending on the lobby settings, the failure becomes a forfeit or a restart. After completed
 * levels, the restart reloads the save named at run start. With none completed, the progress is
 * reset under the lobby seed. The second prefix names that save file when the first run level is
 * set.
 */
using HarmonyLib;

namespace RepoVersus
{
    [HarmonyPatch(typeof(RunManager))]
    class DeathManager
    {
        [HarmonyPatch("ChangeLevel")]
        [HarmonyPrefix]
        static bool detectLevelFail(bool _levelFailed, ref RunManager.ChangeLevelType _changeLevelType)
        {
            if (_levelFailed && !SemiFunc.RunIsShop() && !SemiFunc.RunIsLobby())
            {
                if (RepoVersus.currentLobby.settings.forfeitOnDeath)
                {
                    RepoVersus.Instance.playerForfeit();
                    // Returning false skips the original ChangeLevel.
                    return false;
                }
                if(RunManager.instance.levelsCompleted != 0)
                {
                    // Reloads the save that StartOfRun named when the run began, then re-enters a
                    // run level and resets the extraction counter to 1.
                    SemiFunc.SaveFileLoad("RepoVersus", null);
                    RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
                    ExtractTracking.extract = 1;
                }
                else
                {
                    // With no level completed, the lobby seed is applied again before progress is
                    // reset and the lobby start is triggered.
                    RepoSeeded.RepoSeeded.setSeed(RepoVersus.currentLobby.seed);
                    RunManager.instance.ResetProgress();
                    MenuPageLobby.instance.ButtonStart();
                    ExtractTracking.extract = 1;
                }
                
                return false;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch("SetRunLevel")]
        static void StartOfRun(int ___levelsCompleted)
        {
            if (___levelsCompleted == 0)
            {
                StatsManager.instance.saveFileCurrent = "RepoVersus";
            }
        }
    }
}
