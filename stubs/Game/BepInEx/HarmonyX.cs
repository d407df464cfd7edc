// Stand-in for the one HarmonyX member (the Harmony that BepInEx ships) the plugin calls and
// Lib.Harmony lacks: UnpatchSelf, handed on to Lib.Harmony's UnpatchAll for this instance's ID.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
