/*
 * Decides, on the peer that owns a dying non-player creature, whether it pays out one unique item
 * and, separately, one legendary weapon, and drops the result through the vanilla DropItem call.
 * Harmony prefixes and finalizers on spawn methods, death handling and character wake-up keep
 * depth counters that mark creatures born inside those scopes as excluded, and a transpiler marks
 * one of two split copies. Exclusion and already-rolled flags live on the creature's ZDO so each
 * creature is judged once. Payout stays locked unless LiveReady confirms every hook installed. A
 * craft guard hides registered unique items from recipe lists and unlock messages.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace UniqueLootControl
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Patches every concrete, non-generic method with a body whose name starts with Spawn on
        /// the named types, skipping methods that return an enumerator or coroutine. Such methods
        /// return before their spawn work runs, so a depth scope around them would already be
        /// closed. A type that cannot be resolved only logs a warning, and spawnProbeCount counts
        /// only SpawnAbility patches.
        /// </summary>
        private void InstallSpawnProbes()
        {
            foreach (string typeName in new[] { "SpawnOnDeath", "SpawnAbility" })
            {
                Type type = AccessTools.TypeByName(typeName);
                if (type == null) { Logger.LogWarning($"[ULC] Spawn probe type unavailable: {typeName}"); continue; }
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static|BindingFlags.DeclaredOnly))
                {
                    if (!method.Name.StartsWith("Spawn", StringComparison.Ordinal) || method.IsAbstract || method.ContainsGenericParameters || method.GetMethodBody()==null || typeof(System.Collections.IEnumerator).IsAssignableFrom(method.ReturnType) || method.ReturnType.Name.Contains("Coroutine")) continue;
                    try { harmony.Patch(method, prefix: new HarmonyMethod(typeof(Plugin),nameof(SpawnScopePrefix)), finalizer:new HarmonyMethod(typeof(Plugin),nameof(SpawnScopeFinalizer))); if (typeName=="SpawnAbility") spawnProbeCount++; Logger.LogInfo($"[ULC] Spawn probe: {type.Name}.{method.Name}"); }
                    catch (Exception e) { Logger.LogWarning($"[ULC] Spawn probe not installed: {method.Name}: {e.Message}"); }
                }
                // Child spawns can also run in nested coroutines; patch the
                // declared MoveNext of each spawn-named nested type as well.
                foreach(Type nested in type.GetNestedTypes(BindingFlags.Public|BindingFlags.NonPublic).Where(x=>x.Name.IndexOf("Spawn",StringComparison.OrdinalIgnoreCase)>=0))
                {
                    MethodInfo next=AccessTools.Method(nested, "MoveNext", Type.EmptyTypes);
                    if (next==null||next.GetMethodBody()==null) continue;
                    try { harmony.Patch(next, prefix:new HarmonyMethod(typeof(Plugin),nameof(SpawnScopePrefix)), finalizer:new HarmonyMethod(typeof(Plugin),nameof(SpawnScopeFinalizer)));
                        if (typeName=="SpawnAbility") spawnProbeCount++; Logger.LogInfo($"[ULC] Coroutine spawn probe: {nested.Name}"); }
                    catch (Exception e) { Logger.LogWarning($"[ULC] Coroutine probe unavailable: {e.Message}"); }
                }
            }
        }

        /// <summary>
        /// __state records whether this call raised otherSpawnDepth, so the finalizer lowers the
        /// depth only for scopes that were actually opened, even if the mod is switched off
        /// mid-call.
        /// </summary>
        private static void SpawnScopePrefix(out bool __state)
        {
            __state = Instance != null && Instance.patchReady && Instance.modEnabled.Value;
            if (__state) otherSpawnDepth++;
        }
        /// <summary>
        /// Runs whether or not the patched method throws, keeping the depth balanced. It clamps at
        /// zero and returns the exception unchanged so the original error still propagates.
        /// </summary>
        private static Exception SpawnScopeFinalizer(Exception __exception, bool __state)
        {
            if (__state) otherSpawnDepth = Math.Max(0, otherSpawnDepth - 1);
            return __exception;
        }

        // CLLC creates split children through Object.Instantiate<GameObject>.
        // Route the first such call through InstantiateSplitChild so the
        // returned child is marked as excluded.
        private static IEnumerable<CodeInstruction> SplitTranspiler(IEnumerable<CodeInstruction> input)
        {
            List<CodeInstruction> code=input.ToList(); List<int> matches=new List<int>();
            for(int i=0;i<code.Count;i++){ if(code[i].operand is MethodInfo m && m.DeclaringType==typeof(UnityEngine.Object) && m.Name=="Instantiate" && m.IsGenericMethod){
                ParameterInfo[] p=m.GetParameters(); Type[] g=m.GetGenericArguments();
                if(g.Length==1 && g[0]==typeof(GameObject) && p.Length==3 && p[0].ParameterType==typeof(GameObject) && p[1].ParameterType==typeof(Vector3) && p[2].ParameterType==typeof(Quaternion))
                    matches.Add(i); }}
            // Exactly two matching Instantiate<GameObject>(GameObject, Vector3, Quaternion) calls
            // are expected. Any other count leaves the method unpatched and clears splitHookReady,
            // which keeps LiveReady false.
            if(matches.Count!=2){ SetSplitHookReady(false); return code; }
            // InstantiateSplitChild has the same parameter list and return type as the replaced
            // call, so swapping the operand and emitting a plain static Call keeps the stack
            // balanced. Only the first of the two matches is redirected.
            code[matches[0]].opcode=OpCodes.Call;
            code[matches[0]].operand=AccessTools.Method(typeof(Plugin),nameof(InstantiateSplitChild));
            SetSplitHookReady(true);
            return code;
        }
        private static void SetSplitHookReady(bool value){ if(Instance!=null) Instance.splitHookReady=value; }
        /// <summary>
        /// Builds the copy exactly as the replaced call would and then excludes it. A marking
        /// failure still returns the object but sets provenanceFault, which locks all payouts.
        /// </summary>
        private static GameObject InstantiateSplitChild(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            GameObject o=UnityEngine.Object.Instantiate(prefab,pos,rot);
            try{ if(o!=null){ var c=o.GetComponent<Character>(); if(c!=null) MarkExcluded(c,"CLLC-split-wrapper"); }}
            catch(Exception e){ Plugin.Instance?.Logger.LogWarning("[ULC] Split marker failed: "+e.Message); if(Instance!=null) Instance.provenanceFault=true;}
            return o;
        }

        /// <summary>
        /// Runs when any character wakes. If a breeding, death-spawn or ability-spawn scope is
        /// open, it is marked excluded, with breeding taking precedence when reporting the cause.
        /// </summary>
        private static void CharacterAwake(Character __instance)
        {
            try{
                if(Instance==null||!Instance.patchReady||!Instance.modEnabled.Value||__instance==null||__instance is Player||__instance.IsPlayer()) return;
                if(breedingDepth>0||deathSpawnDepth>0||otherSpawnDepth>0) MarkExcluded(__instance,breedingDepth>0?"breeding":deathSpawnDepth>0?"death-spawn":"ability-spawn");
            }catch(Exception e){ if(Instance!=null){Instance.Logger.LogError("[ULC] spawn mark failed; payout disabled: "+e);Instance.provenanceFault=true;} }
        }
        /// <summary>
        /// Only the ZDO owner can write ChildKey. On other peers, or before the ZDO exists, the
        /// creature is held in PendingExclusion by instance ID through a weak reference.
        /// EvaluateDeath consumes that entry, and a later owned write removes it.
        /// </summary>
        private static void MarkExcluded(Character c,string cause)
        {
            if(Instance==null||!Instance.patchReady||!Instance.modEnabled.Value||c==null||c is Player||c.IsPlayer()) return;
            ZNetView view=c.GetComponent<ZNetView>(); ZDO d=view==null?null:view.GetZDO();
            if(d!=null&&view.IsOwner()){ d.Set(ChildKey,1); PendingExclusion.Remove(c.GetInstanceID()); } else PendingExclusion[c.GetInstanceID()]=new WeakReference<Character>(c);
            Instance?.Logger.LogInfo($"[ULC] EXCLUDED SPAWN {c.gameObject.name} cause={cause} persisted={(d!=null&&view.IsOwner())}");
        }
        /// <summary>
        /// EvaluateDeath runs before deathSpawnDepth is raised, so the dying creature is not
        /// blocked by its own scope. Creatures spawned during the rest of the death call are then
        /// caught by CharacterAwake.
        /// </summary>
        private static void OnDeathPrefix(Character __instance, out bool __state)
        {
            __state = false;
            var plugin = Instance;
            if (plugin == null || !plugin.patchReady || !plugin.modEnabled.Value || __instance == null || __instance is Player) return;
            try{
                if (__instance.IsPlayer()) return;
                plugin.EvaluateDeath(__instance);
            }catch(Exception e){plugin.Logger.LogError("[ULC] Death decision failed (no retry): "+e);plugin.provenanceFault=true;}
            // The scope only opens when the wake-up hook is installed, because nothing else reads
            // deathSpawnDepth for marking.
            if(plugin.awakeInstalled){ deathSpawnDepth++; __state=true;}
            if(plugin.traceDeath.Value) plugin.Logger.LogInfo("[ULC] MONSTER_DEATH_PREFIX scope="+__state+" depth="+deathSpawnDepth);
        }

        /// <summary>
        /// Closes only the scope its prefix opened, and passes any exception through unchanged.
        /// </summary>
        private static Exception OnDeathFinalizer(Character __instance, Exception __exception, bool __state)
        {
            if(__state) deathSpawnDepth=Math.Max(0,deathSpawnDepth-1);
            if(__instance is Player) return __exception;
            if(Plugin.Instance!=null && Plugin.Instance.traceDeath.Value && __state) Plugin.Instance.Logger.LogInfo("[ULC] MONSTER_DEATH_EXIT depth="+deathSpawnDepth);
            return __exception;
        }

        /// <summary>
        /// Strips everything from the first "(Clone)" onward, e.g. "Troll(Clone)" becomes "Troll".
        /// A name without it is returned as is.
        /// </summary>
        private static string PrefabName(Character c)
        {
            string n = c.gameObject.name;
            int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
            return i < 0 ? n : n.Substring(0, i);
        }

        // Legendary is deliberately independent of the monster/BiomeMaterial
        // section. All clients must use the same config; restart after any
        // candidate, percentage, enable, or disable change.
        private void ConfigureLegendary()
        {
            legendaryEnabled=Config.Bind("Legendary","Enabled",true,"Host and clients must use the same settings. Restart after editing legendary settings.");
            var poolEntry=Config.Bind("Legendary","Candidates","Absolcalibur,CultivationGuide,UniqueWeapons_Katana003,UniqueWeapons_DeathSentence,UniqueWeapons_Yongrin,UniqueWeapons_Boundary","Comma-separated networked weapon prefabs. Restored and expired Absolcalibur are excluded.");
            string poolKey=new string(poolEntry.Value.Where(ch=>!char.IsWhiteSpace(ch)).ToArray());
            // If the whitespace-stripped candidate list equals either of these two shorter lists
            // exactly, it is rewritten to the full six-item default. Any other custom list is left
            // alone.
            if(poolKey=="Absolcalibur,CultivationGuide,UniqueWeapons_Katana003" || poolKey=="Absolcalibur,CultivationGuide,UniqueWeapons_Katana003,UniqueWeapons_DeathSentence") poolEntry.Value="Absolcalibur,CultivationGuide,UniqueWeapons_Katana003,UniqueWeapons_DeathSentence,UniqueWeapons_Yongrin,UniqueWeapons_Boundary";
            // Drops empty entries, excluded reward variants and anything registered as a unique
            // item unless it is an optional weapon. Duplicates are then removed with ordinal
            // comparison, preserving first-seen order.
            legendaryPool=poolEntry.Value.Split(',').Select(value=>value.Trim()).Where(value=>value.Length>0 && !RewardPolicy.IsExcludedAbsolcaliburReward(value)&&(!rules.Items.ContainsKey(value)||RewardPolicy.IsOptionalWeapon(value))).Distinct(StringComparer.Ordinal).ToArray();
            legendaryRates=RewardPolicy.ParseLegendaryRates(Config.Bind("Legendary","NormalPercent","0,0.05,0.15,0.5,1.5,3","Comma-separated percentages for 0 to 5 stars.").Value);
            legendaryAffixedRates=RewardPolicy.ParseLegendaryRates(Config.Bind("Legendary","AffixedPercent","0,0.1,0.3,1,3,6","Comma-separated percentages for 0 to 5 stars with an infusion or extra effect.").Value);
            // An invalid configuration only warns. EvaluateLegendary then returns early on null
            // rates, so no legendary roll happens.
            if(legendaryRates==null||legendaryAffixedRates==null||legendaryPool.Length==0) Logger.LogWarning("[ULC] LEGENDARY_CONFIG_INVALID");
        }
        /// <summary>
        /// Rolls at most once per creature ZDO, only for legendary biomes and 1 to 5 stars. Stars
        /// index the rate array directly, so with the default affixed rates a 3-star affixed
        /// creature gets a 1 percent chance.
        /// </summary>
        private void EvaluateLegendary(Character character,ZDO data,string biome,int stars,bool affixed)
        {
            if(legendaryEnabled?.Value!=true||!RewardPolicy.IsLegendaryBiome(biome)||stars<1||stars>5||legendaryRates==null||legendaryAffixedRates==null||data.GetInt(LegendaryDone,0)!=0) return;
            double chance=(affixed?legendaryAffixedRates:legendaryRates)[stars];
            if(chance<=0) return;
            string[] reward=RegisteredLegendaryCandidates();
            // The chance is checked before any candidate lookup, so zero-rate star levels never
            // set LegendaryDone.
            if(reward.Length==0) return; // do not consume an unavailable item's legendary chance
            // Set before the roll, so a failed drop afterwards is not retried for this creature.
            data.Set(LegendaryDone,1); // evaluated once per live creature/save ID
            // The roll is scaled to 0 to 100 to compare against a percentage. For example, chance
            // 1.5 pays out when the roll is below 1.5, then picks a candidate uniformly.
            double roll=LegendaryRng.NextDouble()*100;
            string selected=roll<chance?reward[LegendaryRng.Next(reward.Length)]:null;
            Logger.LogInfo(FormattableString.Invariant($"[ULC] LEGENDARY_ROLL id={data.m_uid} biome={biome} stars={stars} affixed={affixed} chance={chance}% roll={roll:R} choice={selected??"none"}"));
            if(selected==null) return;
            GameObject prefab=ZNetScene.instance.GetPrefab(selected);
            var rewardData=prefab.GetComponent<ItemDrop>().m_itemData.Clone(); rewardData.m_dropPrefab=prefab; rewardData.m_stack=1; rewardData.m_quality=1;
            ItemDrop item=vanillaDrop.Invoke(null,new object[]{rewardData,1,character.transform.position+Vector3.up*0.5f,Quaternion.identity}) as ItemDrop;
            // A drop that is missing, not owned or lacks a ZDO throws. EvaluateDeath catches this
            // and logs LEGENDARY_FAILED.
            var view=item==null?null:item.GetComponent<ZNetView>(); if(view==null||!view.IsOwner()||view.GetZDO()==null) throw new InvalidOperationException("Legendary reward could not be verified: "+selected);
            PresentMonsterLoot(item);
            Logger.LogInfo($"[ULC] LEGENDARY_PAYOUT {selected} source={data.m_uid}");
        }

        /// <summary>
        /// Order matters: ownership, tamed, child or summon, boss, rule and biome gates all run
        /// before DoneKey is read, so blocked creatures never consume their roll.
        /// </summary>
        private void EvaluateDeath(Character c)
        {
            if (c == null || c.IsPlayer()) return;
            AuditRegisteredItems();
            ZNetView v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsOwner()) return;
            ZDO d = v.GetZDO();  // only the owning peer decides
            if (d == null) return;
            if (c.IsTamed()) { Logger.LogInfo("[ULC] BLOCKED tamed " + PrefabName(c)); return; }
            WeakReference<Character> pending; Character weakTarget;
            // A pending exclusion counts only if the weak reference still points at this same
            // object, not another character that reused the instance ID.
            bool pendingLive=PendingExclusion.TryGetValue(c.GetInstanceID(),out pending)&&pending.TryGetTarget(out weakTarget)&&weakTarget==c;
            PendingExclusion.Remove(c.GetInstanceID());
            // Open depth scopes also block, covering a creature that dies while something is still
            // being spawned.
            if (pendingLive || d.GetInt(ChildKey, 0) != 0 || deathSpawnDepth > 0 || otherSpawnDepth > 0 || breedingDepth > 0)
            { if(awakeInstalled || splitHookReady || spawnScopeInstalled) d.Set(ChildKey, 1); Logger.LogInfo("[ULC] BLOCKED child/summon " + PrefabName(c)); return; }

            // Bosses are only rolled when their registered prefab is listed in
            // the boss reward table; all other bosses are skipped.
            GameObject bossSourcePrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(d.GetPrefab());
            // The registered prefab behind the ZDO is preferred over the object name. This lets
            // renamed or cloned objects resolve to their table key.
            string originalPrefab = bossSourcePrefab == null ? PrefabName(c) : bossSourcePrefab.name;
            // A boss-table hit requires a registered prefab and supplies the biome in place of a
            // creature rule.
            bool listedBoss=bossSourcePrefab!=null && RewardPolicy.BossRewardBiomes.TryGetValue(originalPrefab, out string bossBiome);
            if (c.IsBoss() && !listedBoss) { return; }

            CreatureRule monster=null;
            rules.CreaturesByPrefab.TryGetValue(originalPrefab, out monster);
            // Non-boss creatures need an enabled rule whose Threat is not "D".
            if(!listedBoss && (monster==null || !monster.Enabled || monster.Threat=="D")) return;
            string biome = listedBoss ? RewardPolicy.BossRewardBiomes[originalPrefab] : monster.Biome;
            // Ocean creatures pay nothing until the configured global key is set. An empty or
            // blank key disables this gate.
            if(biome=="Ocean" && !string.IsNullOrWhiteSpace(oceanGate.Value) && (ZoneSystem.instance==null || !ZoneSystem.instance.GetGlobalKey(oceanGate.Value))) return;
            int done = d.GetInt(DoneKey, 0);
            if (done != 0) { Logger.LogInfo("[ULC] BLOCKED already rolled " + originalPrefab); return; }

            // Level 1 is zero stars, so a level-3 creature has 2 stars.
            int stars = c.GetLevel() - 1;
            string infusion = "None", effect = "None";
            // Infusion and effect are only read for starred non-boss creatures. A null result is
            // treated as "None".
            if (!listedBoss) { if (stars >= 1) { infusion = infusionMethod.Invoke(null, new object[] { c })?.ToString() ?? "None"; effect = effectMethod.Invoke(null, new object[] { c })?.ToString() ?? "None"; }
            // Any value outside these known names stops the unique roll, and the legendary roll,
            // for this creature.
            if (!new[]{"None","Fire","Frost","Lightning","Poison","Spirit","Chaos"}.Contains(infusion) || !new[]{"None","Quick","Aggressive","Regenerating","Curious","Splitting","Armored"}.Contains(effect)) { Logger.LogWarning("[ULC] Unknown CLLC enum; no payout"); return; } }

            Decision decision = listedBoss ? RewardPolicy.BossDecision(rules, biome) : RewardPolicy.MonsterDecision(rules, originalPrefab, stars, infusion, effect);
            // Provenance is required only for rules that ask for it, unless a config override
            // accepts it. Draugr_Elite has its own switch.
            bool provenanceConfirmed = listedBoss || !monster.NeedsProvenance || allowProvenanceUnverified.Value || (originalPrefab == "Draugr_Elite" && allowVerifiedDraugr.Value);
            bool liveReady=LiveReady() && bossSourcePrefab!=null && provenanceConfirmed;
            // Material and legendary evaluation run before the unique chance check and are each
            // isolated. A failure in either is logged and the unique roll still happens.
            if(!listedBoss && liveReady)
            {
                bool affixed=infusion!="None"||effect!="None";
                try{EvaluateMonsterMaterials(c,d,monster,stars,affixed);}catch(Exception material){Logger.LogWarning("[ULC] MONSTER_MATERIAL_FAILED "+material.Message);}
                try{EvaluateLegendary(c,d,biome,stars,affixed);}catch(Exception legendary){Logger.LogWarning("[ULC] LEGENDARY_FAILED "+legendary.Message);}
            }
            if(decision.Chance<=0) return;
            // Pools are narrowed to available rewards. If both end up empty, nothing is rolled or
            // consumed.
            decision.RandomPool=RewardPolicy.AvailableRewardPool(decision.RandomPool);
            decision.ThemePool=RewardPolicy.AvailableRewardPool(decision.ThemePool);
            if(decision.RandomPool.Length==0 && decision.ThemePool.Length==0) return;
            // In audit mode DoneKey is not set, so the creature can be logged again without
            // consuming a live roll.
            if (liveReady) d.Set(DoneKey, 1); // consumed before the roll; no retry

            // All three random numbers are drawn every time, so the sequence consumed per roll is
            // the same whatever Select uses.
            double chanceRoll = Rng.NextDouble(), themeRoll = Rng.NextDouble(), itemRoll = Rng.NextDouble();
            string selected = decision.Select(chanceRoll, themeRoll, itemRoll);
            if (traceDeath.Value) Logger.LogInfo(System.FormattableString.Invariant($"[ULC] RNG roll={chanceRoll:R} themeRoll={themeRoll:R} itemRoll={itemRoll:R} themePool={string.Join(",",decision.ThemePool)} randomPool={string.Join(",",decision.RandomPool)}"));
            Logger.LogInfo($"[ULC] {(liveReady?"ROLL":"AUDIT")} {biome}/{originalPrefab} locationIndependent=true stars={stars} threat={(listedBoss?"boss":monster.Threat)} infusion={infusion} effect={effect} chance={decision.Chance}% tag={decision.MatchedTag??"none"} theme={decision.ThemePercent}% choice={selected??"none"} payout={(liveReady?"test-live":"locked")}");
            // When not live, the reason is the first failing gate in this order: unregistered
            // prefab, unverified provenance, then any other safety gate.
            if (!liveReady) { if(!auditOnly.Value) Logger.LogInfo("[ULC] LIVE_BLOCKED " + originalPrefab + " reason=" + (bossSourcePrefab==null?"unregistered-prefab":!provenanceConfirmed?"unverified-provenance":"safety-gate")); return; }
            if (selected == null) return;
            if(!rules.Items.ContainsKey(selected)) throw new InvalidOperationException("Unknown selected item " + selected);

            // Drop the registered prefab through vanilla DropItem, then present
            // the object that call returned.
            GameObject reward = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(selected);
            ItemDrop rewardDrop = reward == null ? null : reward.GetComponent<ItemDrop>();
            // DoneKey is already set here, so a missing prefab or network view loses this
            // creature's roll.
            if (rewardDrop == null || reward.GetComponent<ZNetView>() == null) { Logger.LogError($"[ULC] PAYOUT_MISSING_PREFAB {selected}; roll consumed, no retry"); return; }
            var data = rewardDrop.m_itemData.Clone(); data.m_dropPrefab = reward; data.m_stack = 1; data.m_quality = 1;
            ItemDrop item = vanillaDrop.Invoke(null, new object[] { data, 1, c.transform.position + Vector3.up * 0.5f, Quaternion.identity }) as ItemDrop;
            if (item == null) throw new InvalidOperationException("Vanilla DropItem returned no reward: " + selected);
            ZNetView rewardView = item.GetComponent<ZNetView>();
            // Ownership, a ZDO and a single-item stack must all hold. Otherwise provenanceFault
            // locks later payouts.
            if (rewardView == null || !rewardView.IsOwner() || rewardView.GetZDO() == null || item.m_itemData.m_stack != 1)
            { Logger.LogError($"[ULC] PAYOUT_NETWORK_UNVERIFIED {selected}; no retry"); provenanceFault = true; return; }
            PresentMonsterLoot(item);
            Logger.LogInfo($"[ULC] PAYOUT {selected} count=1 source={originalPrefab} id={d.m_uid}");
        }

        /// <summary>
        /// Every hook and config switch must be in place, and no fault may have been recorded,
        /// before payouts leave audit mode.
        /// </summary>
        private bool LiveReady() { return patchReady && modEnabled.Value && !auditOnly.Value && !provenanceFault && deathScopeInstalled && awakeInstalled && splitHookReady && spawnScopeInstalled && breedingReady && craftGuardReady && restrictCrafting.Value && vanillaDrop!=null; }

        // Hides registered unique items from the craft list and from recipe
        // unlock messages, and guards the crafting call itself.
        private void InstallCraftGuard()
        {
            var doCrafting=AccessTools.DeclaredMethod(typeof(InventoryGui),"DoCrafting",new[]{typeof(Player)});
            var unlockMsg=AccessTools.DeclaredMethod(typeof(MessageHud),nameof(MessageHud.QueueUnlockMsg),new[]{typeof(Sprite),typeof(string),typeof(string)});
            var updateRecipes=AccessTools.DeclaredMethod(typeof(InventoryGui),"UpdateRecipeList",new[]{typeof(List<Recipe>)});
            inCraftTab=AccessTools.Method(typeof(InventoryGui),"InCraftTab",Type.EmptyTypes);
            craftRecipeField=AccessTools.Field(typeof(InventoryGui),"m_craftRecipe");
            craftUpgradeField=AccessTools.Field(typeof(InventoryGui),"m_craftUpgradeItem");
            vanillaDrop=AccessTools.Method(typeof(ItemDrop),nameof(ItemDrop.DropItem),new[]{typeof(ItemDrop.ItemData),typeof(int),typeof(Vector3),typeof(Quaternion)});
            // A missing or differently shaped DropItem only clears vanillaDrop, which locks
            // payouts through LiveReady. The mismatch check below instead aborts the whole guard.
            if(vanillaDrop==null||!vanillaDrop.IsStatic||vanillaDrop.ReturnType!=typeof(ItemDrop)){vanillaDrop=null;Logger.LogWarning("[ULC] Vanilla DropItem signature unavailable; payout locked");}
            else Logger.LogInfo("[ULC] PAYOUT_API "+vanillaDrop);
            if(unlockMsg==null||unlockMsg.ReturnType!=typeof(void)||doCrafting==null||updateRecipes==null||inCraftTab==null||inCraftTab.ReturnType!=typeof(bool)||craftRecipeField==null||craftRecipeField.FieldType!=typeof(Recipe)||craftUpgradeField==null||craftUpgradeField.FieldType!=typeof(ItemDrop.ItemData))
                throw new MissingMethodException("Craft guard signature mismatch");
            var prefix=new HarmonyMethod(typeof(Plugin),nameof(CraftGuard)){priority=Priority.High};
            // The list filter runs after other prefixes, so it sees the recipe list they leave
            // behind. The crafting guard runs early.
            var list=new HarmonyMethod(typeof(Plugin),nameof(FilterCraftRecipes)){priority=Priority.Last};
            harmony.Patch(updateRecipes,prefix:list);
            harmony.Patch(doCrafting,prefix:prefix);
            var unlock=new HarmonyMethod(typeof(Plugin),nameof(FilterRecipeUnlock)){priority=Priority.High};
            harmony.Patch(unlockMsg,prefix:unlock);
            // Set only after all three patches succeed, which LiveReady requires.
            craftGuardReady=true;
        }

        /// <summary>
        /// Replaces the by-reference argument with a new filtered list, leaving the caller's
        /// original list object unmodified.
        /// </summary>
        private static void FilterCraftRecipes(InventoryGui __instance,ref List<Recipe> __0)
        {
            Plugin p=Instance;
            // Leave the list untouched when the plugin is inactive or crafting
            // is not restricted.
            if(p==null||!p.patchReady||!p.modEnabled.Value||!p.restrictCrafting.Value||__instance==null||__0==null)return;
            // Only the craft tab is filtered, so other recipe lists pass through.
            if(!(bool)p.inCraftTab.Invoke(__instance,null))return;
            var filtered=new List<Recipe>(__0.Count);
            foreach(Recipe recipe in __0){
                if(recipe!=null&&recipe.m_item!=null&&p.rules.Items.ContainsKey(recipe.m_item.gameObject.name)){
                    // hiddenRecipeNames.Add returns true only the first time, so each hidden
                    // prefab is logged once.
                    string prefab=recipe.m_item.gameObject.name; if(p.hiddenRecipeNames.Add(prefab))p.Logger.LogInfo("[ULC] HIDDEN unique craft recipe "+prefab); continue;}
                filtered.Add(recipe);
            }
            __0=filtered;
        }
        /// <summary>
        /// Returning false skips the unlock message. Only "$msg_newrecipe" messages with a
        /// non-empty recipe name are inspected.
        /// </summary>
        private static bool FilterRecipeUnlock(string __1,string __2)
        {
            Plugin p=Instance;
            if(p==null||!p.patchReady||!p.modEnabled.Value||!p.restrictCrafting.Value||__1!="$msg_newrecipe"||string.IsNullOrEmpty(__2))return true;
            // The recipe name may carry the "$" localization marker.
            string normalized=__2.StartsWith("$",StringComparison.Ordinal)?__2.Substring(1):__2;
            if(p.rules.Items.ContainsKey(normalized)){
                p.Logger.LogInfo("[ULC] HIDDEN unique recipe unlock "+normalized);return false;}
            // A name not matching a registered key is compared against each registered item's
            // shared display name. Items without an ItemDrop or shared data are skipped.
            if(ZNetScene.instance!=null)
            {
                foreach(string registered in p.rules.Items.Keys)
                {
                    GameObject prefab=ZNetScene.instance.GetPrefab(registered);if(prefab==null)continue;
                    ItemDrop drop=prefab.GetComponent<ItemDrop>();
                    if(drop==null||drop.m_itemData==null||drop.m_itemData.m_shared==null)continue;
                    // Compare against the registered item's shared name.
                    if(string.Equals(drop.m_itemData.m_shared.m_name,__2,StringComparison.Ordinal)){
                        p.Logger.LogInfo("[ULC] HIDDEN unique recipe unlock "+registered);return false;}
                }
            }
            return true;
        }
    }
}
