// Stand-in for the one HarmonyX member the mod calls that Lib.Harmony lacks (Harmony.UnpatchSelf); not HarmonyX's code.
namespace HarmonyLib
{
    public static class HarmonyStandInExtensions
    {
        // Removes every patch this instance's id has made.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
