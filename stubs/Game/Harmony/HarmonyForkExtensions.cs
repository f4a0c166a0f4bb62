/*
 * Stand-in for the mod loader's Harmony build, the member it adds over Lib.Harmony: UnpatchSelf
 * (removes this instance's patches only).
 */
namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
