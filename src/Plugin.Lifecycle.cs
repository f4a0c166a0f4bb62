/*
 * Runs the loot add-on: it binds the config, loads rule files, looks up the CreatureLevelControl
 * API by reflection and installs each Harmony hook through a guard that disables the whole add-on
 * if any required step fails. After that, it presents graded drops to the local player with sounds
 * and particle beams, and pays out bonus crafting materials from dead monsters and planned chests.
 * The static Instance, the log-once flags and PendingExclusion are shared between the hooks and
 * the per-frame Update. Awake installs the core hooks, Start adds the grade UI under its own
 * Harmony id, and OnDestroy removes both.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UniqueLootControl
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plays the loot cue on a client for a drop of the given grade at position; sender is not
        /// read here. It returns early for grades other than 1 or 2, when there is no local player,
        /// or when the cue is beyond 80 units away; the check compares squared distance with 6400,
        /// so no square root is needed.
        /// </summary>
        private static void ReceiveLootCue(long sender, Vector3 position, int grade, bool chest)
        {
            if (!IsLootGrade(grade) || Player.m_localPlayer == null || (Player.m_localPlayer.transform.position - position).sqrMagnitude > 80f * 80f) return;
            try
            {
                if (chest)
                {
                    // The beam failure is caught on its own so that the sound below still plays
                    // for chest cues.
                    try { Instance.CreateLootBeam(position, null, grade); }
                    catch (Exception beamEx) { Instance.LogPresentationFailure(beamEx); }
                }
                // Candidate prefabs, in order: the local player's drop effects, then the pickup
                // sound prefab. The query is lazy, so it is enumerated again when the warning
                // below lists names.
                var sources = VanillaDropEffects().Concat(new[] { ZNetScene.instance?.GetPrefab(VanillaPickupSound) })
                    .Where(effect => effect != null);
                AudioClip effectClip = null;
                AudioSource effectSource = null;
                GameObject effectPrefab = null;
                foreach (var source in sources)
                {
                    // Prefers an AudioSource that has a clip, but keeps any AudioSource so its
                    // mixer group can be reused even when the clip comes from ZSFX.
                    effectSource = source.GetComponentsInChildren<AudioSource>(true)
                        .FirstOrDefault(candidate => candidate.clip != null)
                        ?? source.GetComponentInChildren<AudioSource>(true);
                    // ZSFX clip lists win over the AudioSource clip. The first prefab that yields
                    // any clip is used and the loop stops there.
                    effectClip = source.GetComponentsInChildren<ZSFX>(true)
                        .SelectMany(sound => sound.m_audioClips ?? Array.Empty<AudioClip>())
                        .FirstOrDefault(candidate => candidate != null)
                        ?? effectSource?.clip;
                    if (effectClip != null) { effectPrefab = source; break; }
                }
                if (effectClip == null)
                {
                    // Warns once per session. Without a clip there is nothing to play, so the cue
                    // ends silently.
                    if (!Instance.missingSoundLogged) { Instance.missingSoundLogged = true; Instance.Logger.LogWarning("[ULC] LOOT_CUE_SOUND_UNAVAILABLE: " + string.Join(", ", sources.Select(effect => effect.name))); }
                    return;
                }
                // A standalone object carries the sound, so its lifetime does not depend on the
                // effect prefab or on any drop.
                var target = new GameObject("ULC_LootCue") { transform = { position = position } };
                var audio = target.AddComponent<AudioSource>();
                audio.clip = effectClip; audio.outputAudioMixerGroup = effectSource?.outputAudioMixerGroup; audio.spatialBlend = 1f;
                audio.maxDistance = 40f; audio.rolloffMode = AudioRolloffMode.Linear;
                // Grade 2 plays lower and louder (0.85 pitch, 0.9 volume), grade 1 higher and
                // quieter (1.1, 0.65).
                audio.pitch = grade == LegendaryVisual ? 0.85f : 1.1f; audio.volume = grade == LegendaryVisual ? 0.9f : 0.65f;
                audio.Play();
                // Lifetime is the clip length adjusted for pitch, plus a margin: a 2 s clip at
                // pitch 0.85 lasts about 2.35 s, so the object is destroyed after about 2.55 s.
                Object.Destroy(target, effectClip.length / audio.pitch + 0.2f);
                if (!Instance.soundSourceLogged) { Instance.soundSourceLogged = true; Instance.Logger.LogInfo("[ULC] LOOT_CUE_SOUND prefab=" + effectPrefab.name + " clip=" + effectClip.name); }
            }
            catch (Exception ex) { Instance.LogPresentationFailure(ex); }
        }

        /// <summary>
        /// Attaches a beam parented to the drop. The child lookup by LootBeamChild makes every call
        /// after the first beam a no-op, and presentation errors are only logged.
        /// </summary>
        private static void UpdateLootBeam(ItemDrop __instance)
        {
            if (Player.m_localPlayer == null || __instance.transform.Find(LootBeamChild) != null) return;
            try { int grade = Instance.GradeForDrop(__instance); if (IsLootGrade(grade)) Instance.CreateLootBeam(__instance.transform.position, __instance.transform, grade); }
            catch (Exception ex) { Instance.LogPresentationFailure(ex); }
        }

        private int GradeForDrop(ItemDrop drop)
        {
            // Uses the drop prefab name from the item data when it exists, and otherwise the name
            // taken from the drop's game object.
            return GradeForPrefab(drop.m_itemData?.m_dropPrefab?.name ?? Utils.GetPrefabName(drop.gameObject));
        }

        /// <summary>
        /// Chooses a beam prefab in this order: the lootBeam field of the jewelcrafting plugin, the
        /// vanilla loot particle, then the first purely local particle among the player's drop
        /// effects.
        /// </summary>
        private void CreateLootBeam(Vector3 position, Transform parent, int grade)
        {
            // Reuse Jewelcrafting's already-resolved presentation when present.
            if (jewelcraftingLootBeam == null
                && BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("org.bepinex.plugins.jewelcrafting", out var jewel)
                && jewel.Instance != null)
            {
                var loader = jewel.Instance.GetType().Assembly.GetType("Jewelcrafting.Setup.LootSystemSetup");
                jewelcraftingLootBeam = loader?.GetField("lootBeam", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            // The field value is read on every call because the static field may be assigned after
            // the FieldInfo is cached.
            var prefab = jewelcraftingLootBeam?.GetValue(null) as GameObject;
            if (!IsLocalParticleEffect(prefab))
                prefab = ZNetScene.instance?.GetPrefab(VanillaLootParticle);
            if (!IsLocalParticleEffect(prefab))
                prefab = VanillaDropEffects().FirstOrDefault(IsLocalParticleEffect);
            if (prefab == null)
            {
                if (!missingBeamLogged) { missingBeamLogged = true; Logger.LogWarning("[ULC] LOOT_BEAM_UNAVAILABLE: JC_Loot_Effect or compatible vanilla particle effect missing"); }
                return;
            }
            // World-placed when parent is null (chest cues), otherwise a child that follows the
            // drop.
            var beam = Object.Instantiate(prefab, position, Quaternion.identity, parent);
            beam.name = LootBeamChild;
            // Centers a parented beam on its drop, whatever the instantiate position resolved to
            // locally.
            if (parent != null) beam.transform.localPosition = Vector3.zero;
            // Legendary beams are scaled up by 1.4; unique beams keep the prefab scale.
            beam.transform.localScale *= grade == LegendaryVisual ? 1.4f : 1.0f;
            var color = grade == LegendaryVisual ? LegendaryLootColor : UniqueLootColor;
            foreach (var system in beam.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Stopping and clearing first means no particles keep the prefab's color. Looping
                // with no stop action keeps a parented beam alive as long as its drop exists.
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = system.main; main.startColor = color; main.loop = true;
                main.stopAction = ParticleSystemStopAction.None; system.Play(false);
            }
            foreach (var light in beam.GetComponentsInChildren<Light>(true)) light.color = color;
            // Only unparented beams are timed (4 s legendary, 2.5 s unique); parented beams are
            // destroyed along with their drop.
            if (parent == null) Object.Destroy(beam, grade == LegendaryVisual ? 4.0f : 2.5f);
            if (!beamSourceLogged) { beamSourceLogged = true; Logger.LogInfo("[ULC] LOOT_BEAM prefab=" + prefab.name); }
        }

        /// <summary>
        /// Accepts only prefabs whose particles are purely visual. Anything with a network view or
        /// sound components is rejected, so instantiating it locally creates no networked object
        /// and no extra sound.
        /// </summary>
        private static bool IsLocalParticleEffect(GameObject effect)
            => effect != null && effect.GetComponentInChildren<ParticleSystem>(true) != null
               && effect.GetComponentInChildren<ZNetView>(true) == null
               && effect.GetComponentInChildren<ZSFX>(true) == null
               && effect.GetComponentInChildren<AudioSource>(true) == null;

        /// <summary>
        /// Grade 1 is drawn with UniqueLootColor and grade 2 with LegendaryLootColor; all other
        /// grades get no presentation.
        /// </summary>
        private static bool IsLootGrade(int grade) => grade == UniqueVisual || grade == LegendaryVisual;

        /// <summary>
        /// Empty when there is no local player or it has no drop effects. Entries without a prefab
        /// are skipped.
        /// </summary>
        private static IEnumerable<GameObject> VanillaDropEffects()
            => ((Player.m_localPlayer as Humanoid)?.m_dropEffects?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
                 .Where(effect => effect != null && effect.m_prefab != null)
                 .Select(effect => effect.m_prefab);

        /// <summary>
        /// Only the first presentation failure is logged, so a failing effect cannot flood the log
        /// every frame.
        /// </summary>
        private void LogPresentationFailure(Exception ex)
        {
            if (presentationWarningLogged) return;
            presentationWarningLogged = true;
            Logger.LogWarning("[ULC] LOOT_PRESENTATION_FAILED " + ex.Message);
        }

        /// <summary>
        /// Pays monster materials at most once per creature through the MaterialsDone flag on its
        /// ZDO. Rolls come from MaterialRng at death time, unlike chest rolls, which are fixed
        /// draws.
        /// </summary>
        private void EvaluateMonsterMaterials(Character character, ZDO data, CreatureRule rule, int stars, bool affixed)
        {
            if (materialRates == null || data.GetInt(MaterialsDone, 0) != 0) return;
            var rates = materialRates.ForMonster(rule.Biome, rule.Rank, rule.Threat, stars, affixed);
            if (rates.Essence <= 0d && rates.Aura <= 0d) return;
            // The flag is set before any spawn, so an exception during payout cannot lead to a
            // second payout for the same creature. Zero-rate monsters are never flagged.
            data.Set(MaterialsDone, 1);
            var rolls = new MaterialRolls { EssenceChance = rates.Essence, EssenceRoll = MaterialRng.NextDouble(), AuraChance = rates.Aura, AuraRoll = MaterialRng.NextDouble() };
            LogMaterialRolls("MONSTER", data.m_uid, rule.Biome, rolls);
            foreach (var reward in MaterialWinners(rule.Biome, rolls))
            {
                try
                {
                    var material = CloneMaterial(reward); if (material == null) continue;
                    // Separate rewards must not occupy one spawn point.
                    var offset = reward == MaterialRolls.AuraPrefab ? Vector3.right * 0.35f : Vector3.left * 0.35f;
                    // vanillaDrop is invoked by reflection with item data, amount 1, position and
                    // rotation. The result is cast to ItemDrop and checked below.
                    var spawned = vanillaDrop.Invoke(null, new object[] { material, 1, character.transform.position + Vector3.up * 0.5f + offset, Quaternion.identity }) as ItemDrop;
                    var view = spawned == null ? null : spawned.GetComponent<ZNetView>();
                    // A payout counts as verified only if the spawned drop is networked, locally
                    // owned, has a ZDO and holds a stack of exactly 1; otherwise it is logged as
                    // unverified, not failed.
                    if (view == null || !view.IsOwner() || view.GetZDO() == null || spawned.m_itemData.m_stack != 1)
                        Logger.LogWarning($"[ULC] MONSTER_MATERIAL_PAYOUT_UNVERIFIED {reward} id={data.m_uid}");
                    else Logger.LogInfo($"[ULC] MONSTER_MATERIAL_PAYOUT {reward} count=1 id={data.m_uid}");
                }
                catch (Exception ex) { Logger.LogWarning($"[ULC] MONSTER_MATERIAL_PAYOUT_FAILED {reward} id={data.m_uid}: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Chest rolls are planned, not rolled live: ChestDraw.ForMaterials derives them from the
        /// world and chest id, so the same chest always gets the same draws. No rates or zero rates
        /// give a default MaterialRolls.
        /// </summary>
        private MaterialRolls PlanChestMaterials(string world, string id, string biome, string tier)
        {
            if (materialRates == null) return default;
            var rates = materialRates.ForChest(biome, tier);
            if (rates.Essence <= 0d && rates.Aura <= 0d) return default;
            var draws = ChestDraw.ForMaterials(world, id);
            return new MaterialRolls { EssenceChance = rates.Essence, EssenceRoll = draws.Chance, AuraChance = rates.Aura, AuraRoll = draws.Roll };
        }

        /// <summary>
        /// Applies a plan made earlier. Each winning material is added to the chest inventory and
        /// the chest is saved; a failed add skips the save and moves on to the next reward.
        /// </summary>
        private void CommitChestMaterials(Container chest, ZDOID id, ChestPlan plan)
        {
            if (!plan.Materials.Enabled) return;
            LogMaterialRolls("CHEST", id, plan.Biome, plan.Materials);
            foreach (var reward in MaterialWinners(plan.Biome, plan.Materials))
            {
                try
                {
                    var data = CloneMaterial(reward); if (data == null) continue;
                    if (!(bool)inventoryAdd.Invoke(chest.GetInventory(), new object[] { data })) { Logger.LogWarning($"[ULC] CHEST_MATERIAL_ADD_FAILED {reward} id={id}"); continue; }
                    // Saving after each successful add keeps a later failing reward from losing
                    // one that was already added.
                    containerSave.Invoke(chest, null); Logger.LogInfo($"[ULC] CHEST_MATERIAL_PAYOUT {reward} count=1 id={id}");
                }
                catch (Exception ex) { Logger.LogWarning($"[ULC] CHEST_MATERIAL_PAYOUT_FAILED {reward} id={id}: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Both rewards can win from one roll set; essence comes first and its prefab depends on
        /// the biome.
        /// </summary>
        private static IEnumerable<string> MaterialWinners(string biome, MaterialRolls rolls)
        {
            if (rolls.EssenceWon) yield return MaterialRolls.EssencePrefab(biome);
            if (rolls.AuraWon) yield return MaterialRolls.AuraPrefab;
        }

        /// <summary>
        /// Needs a registered prefab with both ItemDrop and ZNetView. The set reports each missing
        /// name only once, because Add returns true only the first time.
        /// </summary>
        private ItemDrop.ItemData CloneMaterial(string reward)
        {
            var prefab = ZNetScene.instance?.GetPrefab(reward); var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null || prefab.GetComponent<ZNetView>() == null)
            {
                if (missingMaterialPrefabs.Add(reward)) Logger.LogWarning($"[ULC] MATERIAL_PREFAB_MISSING {reward}; verify UGC and RecipeManager settings");
                return null;
            }
            // Clones the template item data so it stays unchanged, then forces a single stack at
            // quality 1.
            var data = drop.m_itemData.Clone(); data.m_dropPrefab = prefab; data.m_stack = 1; data.m_quality = 1;
            return data;
        }

        /// <summary>
        /// Rolls are printed in percent next to the chance; for example, a roll of 0.12 appears as
        /// 12. Invariant formatting keeps the decimal point the same in every locale.
        /// </summary>
        private void LogMaterialRolls(string source, ZDOID id, string biome, MaterialRolls rolls)
            => Logger.LogInfo(FormattableString.Invariant($"[ULC] {source}_MATERIAL_ROLL id={id} biome={biome} essence={rolls.EssenceRoll * 100:R}<{rolls.EssenceChance}%:{rolls.EssenceWon} aura={rolls.AuraRoll * 100:R}<{rolls.AuraChance}%:{rolls.AuraWon}"));

        /// <summary>
        /// Any exception that reaches the outer catch disables the add-on and removes every patch
        /// already applied. Material and legendary configuration are the only optional steps.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            modEnabled = Config.Bind("General", "Enabled", true, "Enable the experimental loot subsystem.");
            auditOnly = Config.Bind("General", "AuditOnly", true, "True = log decisions only, never spawn items. Spawn-exclusion metadata may be written to ZDOs. Set false only in a backed-up test world after all required hooks are enabled.");
            allowProvenanceUnverified = Config.Bind("Safety", "AllowUnverifiedProvenance", false, "False = flagged provenance-risk prefabs remain audit-only. True is a test-only override, not for production.");
            allowVerifiedDraugr = Config.Bind("Safety", "AllowVerifiedDraugrElite", true, "Allow the tested Draugr_Elite when all provenance hooks are operational; other flagged prefabs remain locked unless explicitly overridden.");
            oceanGate = Config.Bind("General", "OceanUnlockGlobalKey", "defeated_gdking", "Ocean reward progression gate; empty disables the gate.");
            hookDeath = Config.Bind("Diagnostics", "MonsterDeathHook", true, "Restart required. Character.OnDeath, with player bypass.");
            hookAwake = Config.Bind("Diagnostics", "CharacterAwakeHook", false, "Restart required. Enable only for provenance tests.");
            hookSplit = Config.Bind("Diagnostics", "CLLCSplitHook", false, "Restart required. Enable only for split tests.");
            hookSpawn = Config.Bind("Diagnostics", "SpawnProbeHooks", false, "Restart required. Enable only for spawn tests.");
            hookPuzzle = Config.Bind("Diagnostics", "PuzzleAuditHooks", false, "재시작 후 T5 퍼즐의 상호작용, 문 상태, 상자 후보를 읽기 전용으로 기록합니다.");
            traceDeath = Config.Bind("Diagnostics", "TraceMonsterDeath", true, "Log monster death entry and active provenance scope exit.");
            restrictCrafting = Config.Bind("General", "RestrictUniqueCrafting", false, "Restart required. Remove registered unique recipes from the new-craft list and block stale craft requests and suppress unique recipe unlock notifications; upgrades remain available.");
            hookBreeding = Config.Bind("Diagnostics", "BreedingHooks", false, "Restart required. Mark offspring and carry exclusion into adulthood. Experimental.");
            try
            {
                // Rule files are read from a Rules folder beside the plugin assembly.
                var rulesDirectory = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Rules");
                rules = new RuleEngine(rulesDirectory);
                try { materialRates = new MaterialRates(rulesDirectory); }
                catch (Exception ex) { Logger.LogWarning("[ULC] MATERIAL_CONFIG_FAILED " + ex.Message); }
                try { ConfigureLegendary(); }
                catch (Exception ex) { legendaryEnabled = null; Logger.LogWarning("[ULC] LEGENDARY_CONFIG_FAILED " + ex.Message); }
                var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "CreatureLevelControl");
                // CreatureLevelControl is required: without its assembly or its two API methods
                // the add-on is disabled.
                if (asm == null) throw new InvalidOperationException("CLLC assembly missing");
                var api = asm.GetType("CreatureLevelControl.API", true);
                infusionMethod = api.GetMethod("GetInfusionCreature", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Character) }, null);
                effectMethod = api.GetMethod("GetExtraEffectCreature", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Character) }, null);
                if (infusionMethod == null || effectMethod == null) throw new InvalidOperationException("CLLC API methods missing");
                harmony = new Harmony(Id);
                // The Harmony instance exists before this return, so OnDestroy can still unpatch a
                // disabled instance safely.
                if (!modEnabled.Value) { Logger.LogInfo("[ULC] Disabled; no hooks installed"); return; }
                // The prefix runs first among the OnDeath patches. The finalizer is added only
                // when the awake hook is configured, and it runs last.
                if (hookDeath.Value) InstallHook("monster-death", () =>
                {
                    var method = AccessTools.DeclaredMethod(typeof(Character), "OnDeath", Type.EmptyTypes); if (method == null) throw new MissingMethodException("Character.OnDeath");
                    // Patch owners are logged before and after patching, which shows other
                    // patchers of OnDeath next to this one.
                    LogOwners(method);
                    harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin), "OnDeathPrefix") { priority = Priority.First }, finalizer: hookAwake.Value ? new HarmonyMethod(typeof(Plugin), "OnDeathFinalizer") { priority = Priority.Last } : null);
                    deathScopeInstalled = true; LogOwners(method);
                });
                if (hookAwake.Value) InstallHook("character-awake", () =>
                {
                    var method = AccessTools.DeclaredMethod(typeof(Character), "Awake", Type.EmptyTypes); if (method == null) throw new MissingMethodException("Character.Awake");
                    harmony.Patch(method, postfix: new HarmonyMethod(typeof(Plugin), "CharacterAwake"));
                    awakeInstalled = true;
                });
                // The transpiler sets splitHookReady only when it matches the IL it expects. A
                // patch that applies but matches nothing is treated as a failure.
                if (hookSplit.Value) InstallHook("CLLC-split", () =>
                {
                    var method = asm.GetType("CreatureLevelControl.CreatureLevelControl+PatchCreatureDeath", true).GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Character) }, null);
                    if (method == null) throw new MissingMethodException("CLLC split handler");
                    harmony.Patch(method, transpiler: new HarmonyMethod(typeof(Plugin), "SplitTranspiler"));
                    if (!splitHookReady) throw new InvalidOperationException("Unexpected split IL");
                });
                if (hookSpawn.Value) InstallHook("spawn-probes", () =>
                {
                    InstallSpawnProbes();
                    // The hook fails if InstallSpawnProbes installed no probe at all.
                    spawnScopeInstalled = spawnProbeCount > 0; if (!spawnScopeInstalled) throw new InvalidOperationException("No SpawnAbility probe installed");
                });
                // Breeding depends on awakeInstalled, so it must come after the awake hook; with
                // that hook off, breeding is silently skipped.
                if (hookBreeding.Value && awakeInstalled) InstallHook("breeding", InstallBreeding);
                if (restrictCrafting.Value) InstallHook("unique-craft-guard", InstallCraftGuard);
                // These installers are not wrapped by InstallHook. Their exceptions still reach
                // the outer catch, but without a HOOK_FAILED line.
                InstallWorldLoot();
                InstallHook("loot-presentation", InstallLootPresentation);
                InstallKoreanFallback();
                if (hookPuzzle.Value) InstallPuzzleAudit();
                // patchReady is set before diagnostics start; Update does nothing until it is
                // true.
                patchReady = true;
                InstallDiagnostics();
                Logger.LogInfo($"[ULC] READY v0.2.38 configuredAudit={auditOnly.Value}; items={rules.Items.Count}; rules={rules.Creatures.Count}; death={deathScopeInstalled}; awake={awakeInstalled}; splitHook={splitHookReady}; spawn={spawnScopeInstalled}; breeding={breedingReady}; craftGuard={craftGuardReady}; recipeFilter={craftGuardReady}; unlockFilter={craftGuardReady}; puzzle={hookPuzzle.Value}; chest={chestReady}; nativeChest={nativeChestReady}; autoChest={autoChestLive.Value}; aioOrdinary={aioOrdinaryLive.Value}; legacyDropFilter={legacyDropReady}; payout={(LiveReady() ? "TEST-LIVE" : "LOCKED")}");
            }
            catch (Exception ex)
            {
                // Failure path: payouts stay off through patchReady, and all patches from this
                // Harmony id are removed.
                patchReady = false; Logger.LogError("[ULC] Disabled: " + ex); if (harmony != null) harmony.UnpatchSelf();
            }
        }

        /// <summary>
        /// Logs and rethrows, so one failed hook aborts Awake and disables the whole add-on.
        /// </summary>
        private void InstallHook(string name, Action install)
        {
            try { install(); Logger.LogInfo("[ULC] HOOK_INSTALLED " + name); }
            catch (Exception ex) { Logger.LogError("[ULC] HOOK_FAILED " + name + ": " + ex); throw; }
        }

        private void LogOwners(MethodBase method)
        {
            // GetPatchInfo is null for a method nobody has patched.
            var p = Harmony.GetPatchInfo(method);
            Logger.LogInfo("[ULC] PATCH_OWNERS " + method.DeclaringType.FullName + "." + method.Name + " = " + (p == null ? "none" : string.Join(",", p.Owners)));
        }

        /// <summary>
        /// The grade UI uses a separate Harmony id, so its failure can be undone without touching
        /// the core hooks. It is skipped when there is no graphics device or the core setup did not
        /// finish.
        /// </summary>
        private void Start()
        {
            if (harmony == null || !patchReady || rules == null || modEnabled?.Value != true || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
            gradeUiHarmony = new Harmony("local.uniquelootcontrol.grade-ui");
            try
            {
                EquipmentGradeUi.Install(gradeUiHarmony);
            }
            catch (Exception ex)
            {
                gradeUiHarmony.UnpatchSelf(); gradeUiHarmony = null;
                Logger.LogWarning("[ULC] GRADE_UI_INSTALL_FAILED " + ex.Message);
                return;
            }
            // Legacy patches are removed only after the new UI installed successfully.
            EquipmentGradeUi.RemoveLegacyPatches(gradeUiHarmony);
        }

        private void OnDestroy()
        {
            gradeUiHarmony?.UnpatchSelf();
            if (harmony != null) harmony.UnpatchSelf();
            PendingExclusion.Clear();
            // Instance is cleared only if it still refers to this component.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// The chest network runs every frame. The pending-exclusion pass is throttled to once per
        /// second of unscaled time, so a paused time scale does not stall it.
        /// </summary>
        private void Update()
        {
            if (patchReady && modEnabled.Value) UpdateChestNetwork();
            if (!patchReady || !modEnabled.Value || PendingExclusion.Count == 0 || Time.unscaledTime < nextPendingCheck) return;
            nextPendingCheck = Time.unscaledTime + 1.0f;
            // Iterates over a snapshot because entries are removed inside the loop.
            foreach (var pair in PendingExclusion.ToArray())
            {
                // Entries hold weak references; a character that was collected or destroyed is
                // dropped without being persisted.
                if (!pair.Value.TryGetTarget(out var character) || character == null) { PendingExclusion.Remove(pair.Key); continue; }
                var view = character.GetComponent<ZNetView>(); var zdo = view == null ? null : view.GetZDO();
                // Only the owner writes the ZDO. Non-owned or not-yet-networked characters stay
                // pending and are retried on the next pass.
                if (zdo != null && view.IsOwner())
                    try { zdo.Set(ChildKey, 1); PendingExclusion.Remove(pair.Key); Logger.LogInfo("[ULC] Deferred spawn exclusion persisted: " + character.gameObject.name); }
                    catch (Exception ex) { provenanceFault = true; Logger.LogError("[ULC] Deferred exclusion failed; payout disabled: " + ex); }
            }
        }
    }
}
