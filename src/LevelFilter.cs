/*
 * Temporarily removes levels whose NarrativeName is in the lobby's level filter, on the host,
 * while SetupBeforeLevelLoad runs. The full list is snapshotted first and restored by the postfix.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RepoVersus
{
    [HarmonyPatch(typeof(RepoSeeded.LevelAreaRNGPatch))]
    class LevelFilter
    {
        static List<Level> original = new List<Level>();

        [HarmonyPrefix]
        [HarmonyPatch("SetupBeforeLevelLoad")]
        static void filterLevel()
        {
            original = new List<Level>(RunManager.instance.levels);
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            if(RunManager.instance.levels.Count <= RepoVersus.currentLobby.settings.levelFilter.Count)
            {
                //Team up can spawn all levels so if it happens where could REPO spawn...
                return;
            }
            for (int i = 0; i < RunManager.instance.levels.Count; i++)
            {
                Level thisLevel = RunManager.instance.levels[i];
                // The Count > 1 check keeps one level. The i-- rechecks the index after RemoveAt
                // shifts later entries down.
                if(RepoVersus.currentLobby.settings.levelFilter.Contains(thisLevel.NarrativeName)
                    && RunManager.instance.levels.Count > 1)
                {
                    RunManager.instance.levels.RemoveAt(i);
                    i--;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("SetupBeforeLevelLoad")]
        static void putBackLevels()
        {
            // Unlike EnemyFilter, this assigns the snapshot list object itself rather than
            // refilling the existing list.
            RunManager.instance.levels = original;
        }
    }
}
