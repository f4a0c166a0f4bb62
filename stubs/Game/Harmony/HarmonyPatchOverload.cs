/*
 * Stand-in for the mod loader's Harmony build, the members it adds over Lib.Harmony: the
 * six-argument Patch overload (prefix, postfix, transpiler, finalizer, IL manipulator), handed on
 * to Lib.Harmony's five-argument Patch, and UnpatchSelf (removes this instance's patches only).
 */
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators are not supported by Lib.Harmony");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
