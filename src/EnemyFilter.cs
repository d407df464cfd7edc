/*
 * Narrows the enemy list that EnemyTypeRNGSeeder picks from, on the host only. Enemies whose
 * shortened names appear in the lobby's enemy filter are removed for that call, and the postfix
 * then restores the full list. Name shortening is shared with getAllEnemiesWithShortenedName,
 * which collects names from all three difficulty tiers.
 */
using HarmonyLib;
using RepoSeeded;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RepoVersus
{
    [HarmonyPatch(typeof(EnemyRNGPatch))]
    class EnemyFilter
    {
        /// <summary>
        /// Snapshot taken by the prefix and read by the postfix; each seeder call must pass through
        /// the prefix before its postfix.
        /// </summary>
        static List<EnemySetup> original = new List<EnemySetup>();
        internal static string shortenedEnemyName(string enemy)
        {
            // Example: "Enemy Group - X" becomes "Group - X", then "Group X", then "Group of X".
            return enemy.Replace("Enemy ", "").Replace("- ", "").Replace("Group ", "Group of ");
        }

        internal static List<string> getAllEnemiesWithShortenedName()
        {
            List<string> enemies = EnemyDirector.instance.enemiesDifficulty1.Select(l => l.name).ToList();
            enemies.AddRange(EnemyDirector.instance.enemiesDifficulty2.Select(l => l.name));
            enemies.AddRange(EnemyDirector.instance.enemiesDifficulty3.Select(l => l.name));
            for (int i = 0; i < enemies.Count; i++)
            {
                enemies[i] = shortenedEnemyName(enemies[i]);
            }
            return enemies;
        }

        [HarmonyPrefix]
        [HarmonyPatch("EnemyTypeRNGSeeder")]
        static void filterEnemy(List<EnemySetup> _enemiesList)
        {
            // The snapshot is taken before the host check, so the postfix restores the same
            // contents on clients too.
            original = new List<EnemySetup>(_enemiesList);
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            if(_enemiesList.Count <= RepoVersus.currentLobby.settings.enemyFilter.Count)
            {
                //Team up can spawn all enemies so if it happens where could REPO spawn...
                return;
            }
            for (int i = 0; i < _enemiesList.Count; i++)
            {
                EnemySetup thisEnemy = _enemiesList[i];
                // The Count > 1 check keeps at least one enemy. The i-- makes the next pass look
                // at the element that shifted into the removed index.
                if (RepoVersus.currentLobby.settings.enemyFilter.Contains(shortenedEnemyName(thisEnemy.name)) && _enemiesList.Count > 1)
                {
                    _enemiesList.RemoveAt(i);
                    i--;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch("EnemyTypeRNGSeeder")]
        static void putBackEnemies(List<EnemySetup> _enemiesList)
        {
            // Clear and AddRange refill the same list object the caller holds, rather than
            // assigning a new one.
            _enemiesList.Clear();
            _enemiesList.AddRange(original);
        }
    }
}
