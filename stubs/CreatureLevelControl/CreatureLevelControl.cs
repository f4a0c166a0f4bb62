/*
 * Stand-in for the CreatureLevelControl mod: each creature's infusion and extra effect (kept on its
 * ZDO), the API that reads them, and the mod's death patch that splits a dying Splitting creature
 * into two half-level copies of its prefab.
 */
using BepInEx;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CreatureLevelControl
{
    /// <summary>
    /// Keeps each creature's infusion and extra effect as integers on its ZDO. A Harmony prefix on
    /// Character.OnDeath makes a dying Splitting creature that is not itself a split copy spawn two
    /// copies of its prefab, one unit to either side, at half its level and at least level 1. Each
    /// copy is marked so that its own death does not split again.
    /// </summary>
    public enum Infusion { None, Fire, Frost, Lightning, Poison, Spirit, Chaos }

    public enum Effect { None, Quick, Aggressive, Regenerating, Curious, Splitting, Armored }

    public static class API
    {
        internal const string InfusionKey = "CLLC_Infusion", EffectKey = "CLLC_Effect", SplitCopyKey = "CLLC_SplitCopy";

        internal static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();
        public static Infusion GetInfusionCreature(Character c) => (Infusion)Zdo(c).GetInt(InfusionKey);
        public static Effect GetExtraEffectCreature(Character c) => (Effect)Zdo(c).GetInt(EffectKey);
        public static void SetInfusionCreature(Character c, Infusion infusion) => Zdo(c).Set(InfusionKey, (int)infusion);
        public static void SetExtraEffectCreature(Character c, Effect effect) => Zdo(c).Set(EffectKey, (int)effect);
    }

    [BepInPlugin("org.bepinex.plugins.creaturelevelcontrol", "CreatureLevelControl", "1.0.0")]
    public class CreatureLevelControl : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony("org.bepinex.plugins.creaturelevelcontrol");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Character), "OnDeath"), prefix: new HarmonyMethod(typeof(PatchCreatureDeath), nameof(PatchCreatureDeath.Prefix)));
        }

        private void OnDestroy() => harmony?.UnpatchSelf();

        public static class PatchCreatureDeath
        {
            /// <summary>A dying Splitting creature (not itself a split copy) leaves two copies at half its level.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Character __instance)
            {
                ZDO zdo = API.Zdo(__instance);
                if (API.GetExtraEffectCreature(__instance) != Effect.Splitting || zdo.GetBool(API.SplitCopyKey)) return;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab == null) return;
                int level = Mathf.Max(1, __instance.GetLevel() / 2);
                Vector3 position = __instance.transform.position;
                Quaternion rotation = __instance.transform.rotation;
                SetupCopy(UnityEngine.Object.Instantiate<GameObject>(prefab, position + Vector3.right, rotation), level);
                SetupCopy(UnityEngine.Object.Instantiate<GameObject>(prefab, position + Vector3.left, rotation), level);
            }

            private static void SetupCopy(GameObject copy, int level)
            {
                Character character = copy.GetComponent<Character>();
                character.SetLevel(level);
                API.Zdo(character).Set(API.SplitCopyKey, true);
            }
        }
    }
}
