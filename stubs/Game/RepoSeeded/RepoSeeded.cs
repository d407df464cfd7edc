// Stand-in for the RepoSeeded library: the run's seed, the choice of the next run level and of a
// level's enemies by that seed, and its multiplayer-items setting.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RepoSeeded
{
    public class RepoSeeded
    {
        public enum UseMultiplayerItems { Yes, No_DuplicateVanillaItems, Override, Disabled }

        public static bool isLibrary, shouldSave, randomizeSeed = true;
        public static string currentSeed = "";
        public static UseMultiplayerItems useMultiplayerItems = UseMultiplayerItems.Yes;

        public static void setSeed(string seed) => currentSeed = seed ?? "";

        public static void setUseMultiplayerItems(UseMultiplayerItems value) => useMultiplayerItems = value;

        /// <summary>A number that depends only on the seed and the salt, the same on every machine.</summary>
        internal static int Roll(string salt, int count)
        {
            if (randomizeSeed) return new Random().Next(count);
            uint hash = 2166136261;
            foreach (char c in currentSeed + "/" + salt) hash = (hash ^ c) * 16777619;
            return (int)(hash % (uint)count);
        }
    }

    public class LevelAreaRNGPatch
    {
        /// <summary>Picks the next run level from RunManager's levels by the seed and the levels completed.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetupBeforeLevelLoad()
        {
            RunManager rm = RunManager.instance;
            rm.levelNext = rm.levels[RepoSeeded.Roll("level " + rm.levelsCompleted, rm.levels.Count)];
        }
    }

    public class EnemyRNGPatch
    {
        /// <summary>Picks one of the candidates by the seed, the level and the candidates' names.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static EnemySetup EnemyTypeRNGSeeder(List<EnemySetup> _enemiesList)
        {
            string salt = "enemy " + RunManager.instance.levelsCompleted + " " + string.Join(",", _enemiesList.Select(e => e.name));
            return _enemiesList[RepoSeeded.Roll(salt, _enemiesList.Count)];
        }
    }
}
