/*
 * After the game picks the next run level, the host replaces it with the level whose NarrativeName
 * matches the lobby's level filter.
 */
using HarmonyLib;

namespace RepoVersus
{
    [HarmonyPatch(typeof(RunManager))]
    class LevelFilter
    {
        [HarmonyPatch("SetRunLevel")]
        [HarmonyPostfix]
        static void filterLevel() {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            if (RepoVersus.currentLobby.settings.levelFilter != "All") {
                for (int i = 0; i < RunManager.instance.levels.Count; i++) {
                    // The first level that matches wins. If none matches, the game's own choice
                    // stays.
                    if (RunManager.instance.levels[i].NarrativeName == RepoVersus.currentLobby.settings.levelFilter) {
                        RunManager.instance.levelCurrent = RunManager.instance.levels[i];
                        break;
                    }
                }
            }
        }
    }
}
