/*
 * Sets up the server-side world-chest rewards and the creature-drop filter. It binds config, loads
 * the rule tables and checks operator chest bindings against them, then patches game methods only
 * after reflection confirms the members it needs. When a new chest gets its default items, the
 * prefix records its ZDO and the postfix builds a plan with BuildChestPlan, checks it with
 * CanCommitChest and commits it. A chest plan picks one rule row, then draws a unique item and a
 * separate legendary item from values seeded by the world and chest IDs. The ready flags set here
 * gate every later payout.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
namespace UniqueLootControl{public sealed partial class Plugin:BaseUnityPlugin{
private void InstallWorldLoot(){
chestAudit=Config.Bind("WorldLoot","ChestAudit",true,"Log exact chest world/ZDO ID and candidate rule rows on successful open.");
chestLive=Config.Bind("WorldLoot","VerifiedChestLive",false,"Test only: award on verified per-world, per-ZDO bindings. No automatic prefab-only matching.");
verifiedBindings=Config.Bind("WorldLoot","VerifiedBindings","","Semicolon-separated world|chestID|biome|location|theme|room|prefab|doorID|doorPrefab. Last two empty for ordinary chest. Explicit operator verification required.");
legacyFilter=Config.Bind("WorldLoot","RestrictLegacyMonsterDrops",true,"Remove registered unique items only from registered creature CharacterDrop results while live safety gates pass. Global DropTable filtering removed.");
string root=Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location),"Rules");
// The tables must be filled before the binding loop below, because each binding is matched against
// chest, excluded and puzzle rows.
chestRows.AddRange(Table(root,"ChestRules.tsv",9)); puzzleRows.AddRange(Table(root,"PuzzleRules.tsv",9)); excludedRows.AddRange(Table(root,"ChestExcluded.tsv",6));
sunkenCryptChestPercent=Config.Bind("WorldLoot","SunkenCryptChestPrefabPercent",10.5,new ConfigDescription("Unique reward percentage for TreasureChest_sunkencrypt across the world.",new AcceptableValueRange<double>(0.0,100.0)));
legendaryChestPercent=Config.Bind("WorldLoot","LegendaryChestPercent",0.5,new ConfigDescription("Independent legendary chance for eligible Mountain chests. 0 disables all legendary chest rolls.",new AcceptableValueRange<double>(0.0,100.0)));
legendaryChestStepPercent=Config.Bind("WorldLoot","LegendaryChestStepPercent",0.25,new ConfigDescription("Percentage points added for each biome after Mountain.",new AcceptableValueRange<double>(0.0,100.0)));
InitChestContext();
nativeChestGeneration=Config.Bind("WorldLoot","NativeChestGeneration",true,"생성 문맥이 확인된 새 일반 상자의 기본 전리품 생성 직후 판정합니다.");
Logger.LogInfo($"[ULC] CHEST_CONFIG auto={autoChestLive.Value} aioOrdinary={aioOrdinaryLive.Value} audit={chestAudit.Value} manual={chestLive.Value} auditOnly={auditOnly.Value}");
Logger.LogInfo("[ULC] CHEST_STORAGE native ZDO; existing v0.2.7 ledger read-only; no new ledger files");
if(!aioOrdinaryLive.Value)Logger.LogWarning("[ULC] AIO ordinary trial OFF: set [WorldLoot] AutoAioOrdinaryTestLive = true and restart if testing AIO.");
if(!autoChestLive.Value)Logger.LogWarning("[ULC] Automatic chest rolls OFF: set [WorldLoot] AutoChestTestLive = true in local.uniquelootcontrol.cfg and restart.");
// Each binding needs nine pipe-separated fields. Empty world, chest, biome, location or prefab
// fields are rejected, and so are player-built piece_ prefabs. Non-empty door fields mark a puzzle
// binding, which is always refused.
foreach(string binding in verifiedBindings.Value.Split(new[]{';'},StringSplitOptions.RemoveEmptyEntries)){
var fields=binding.Split('|');
if(fields.Length!=9||fields[0]==""||fields[1]==""||fields[2]==""||fields[3]==""||fields[6]==""||fields[6].StartsWith("piece_",StringComparison.OrdinalIgnoreCase)){Logger.LogWarning("[ULC] Invalid chest binding: "+binding);continue;} if(fields[7]!=""||fields[8]!=""){Logger.LogWarning("[ULC] PUZZLE_BINDING_LOCKED "+fields[1]);continue;}
// Binding fields 2 to 6 must equal a row's biome, location, theme, room and prefab columns (r[0]
// to r[4]), and exactly one row may match.
var matches=chestRows.Where(r=>r[0]==fields[2]&&r[1]==fields[3]&&r[2]==fields[4]&&r[3]==fields[5]&&r[4]==fields[6]).ToArray();
// A binding is also rejected if an excluded row shares its biome, location and prefab, if its room
// is UNRESOLVED, or if the location has any puzzle row.
if(excludedRows.Any(r=>r[0]==fields[2]&&r[1]==fields[3]&&r[4]==fields[6])||matches.Length!=1||fields[5]=="UNRESOLVED"||puzzleRows.Any(r=>r[0]==fields[2]&&r[1]==fields[3])){Logger.LogWarning("[ULC] Unverified/ambiguous chest binding rejected: "+binding);continue;}
// Bindings are keyed by world plus chest ID, so the first one for a chest wins and later ones are
// dropped.
string bindingKey=fields[0]+"|"+fields[1]; if(bindings.ContainsKey(bindingKey)){Logger.LogWarning("[ULC] Duplicate chest binding rejected: "+binding);continue;} bindings.Add(bindingKey,matches[0]);}
if(chestAudit.Value||chestLive.Value||autoChestLive.Value){try{
// nativeDefaultKey stays null unless ZDOVars.s_addedDefaultItems exists as a static int, and a
// null key blocks both chest paths below.
chestViewField=AccessTools.Field(typeof(Container),"m_nview"); var zdoVars=typeof(Container).Assembly.GetType("ZDOVars"); var added=zdoVars==null?null:AccessTools.Field(zdoVars,"s_addedDefaultItems"); if(added!=null&&added.IsStatic&&added.FieldType==typeof(int))nativeDefaultKey=(int)added.GetValue(null);
worldUid=AccessTools.Method(typeof(ZNet),"GetWorldUID",Type.EmptyTypes);
containerSave=AccessTools.Method(typeof(Container),"Save",Type.EmptyTypes);
  containerLoad=AccessTools.DeclaredMethod(typeof(Container),"Load",Type.EmptyTypes); containerRevision=AccessTools.Field(typeof(Container),"m_lastRevision");
emptySlot=AccessTools.Method(typeof(Inventory),"HaveEmptySlot",Type.EmptyTypes); inventoryAdd=AccessTools.Method(typeof(Inventory),"AddItem",new Type[]{typeof(ItemDrop.ItemData)});
var orig=AccessTools.DeclaredMethod(typeof(Container),"RPC_OpenResponse",new[]{typeof(long),typeof(bool)}); var peer=AccessTools.DeclaredMethod(typeof(ZNet),"OnNewConnection",new[]{typeof(ZNetPeer)});
// Every reflected member is checked before anything is patched. The exception lands in the catch
// below, so chestReady stays false and chest opens are left alone.
if(orig==null||peer==null||worldUid==null||containerLoad?.ReturnType!=typeof(bool)||containerRevision?.FieldType!=typeof(uint)||chestViewField==null||nativeDefaultKey==null||containerSave?.ReturnType!=typeof(void)||emptySlot?.ReturnType!=typeof(bool)||inventoryAdd?.ReturnType!=typeof(bool))throw new MissingMethodException("Container open/load/save or ZDO contract");
harmony.Patch(peer,postfix:new HarmonyMethod(typeof(Plugin),nameof(RegisterChestPeer)));
harmony.Patch(orig,prefix:new HarmonyMethod(typeof(Plugin),nameof(ChestOpened)));chestReady=true;Logger.LogInfo($"[ULC] HOOK_INSTALLED chest-open bindings={bindings.Count} serverAuthority=True");}
catch(Exception e){Logger.LogWarning("[ULC] Chest module unavailable: "+e.Message);} }
// Native generation hooks only go in once the chest module is ready, since they share its
// reflected view field and default-items key.
if(chestReady&&nativeChestGeneration.Value){try{
var addDefaults=AccessTools.DeclaredMethod(typeof(Container),"AddDefaultItems",Type.EmptyTypes);
if(addDefaults==null||addDefaults.ReturnType!=typeof(void)||chestViewField==null||nativeDefaultKey==null)throw new MissingMethodException("Container.AddDefaultItems / m_nview / s_addedDefaultItems");
// Priority.Last makes the postfix run after other postfixes on AddDefaultItems, so it sees the
// chest after their changes.
var after=new HarmonyMethod(typeof(Plugin),nameof(ChestDefaultsAdded)); after.priority=Priority.Last;
harmony.Patch(addDefaults,prefix:new HarmonyMethod(typeof(Plugin),nameof(ChestDefaultsAdding)),postfix:after);
  InstallChestGenerationScopes(harmony); nativeChestReady=true;
}catch(Exception e){Logger.LogWarning("[ULC] Native chest hook unavailable: "+e.Message);}}
Logger.LogInfo($"[ULC] CHEST_NATIVE_CONFIG enabled={nativeChestGeneration.Value} hook={nativeChestReady} defaultKey={nativeDefaultKey!=null} view={chestViewField!=null}");
if(legacyFilter.Value){try{
var gen=AccessTools.DeclaredMethod(typeof(CharacterDrop),"GenerateDropList",Type.EmptyTypes);if(gen==null||gen.ReturnType!=typeof(List<KeyValuePair<GameObject,int>>))throw new MissingMethodException("CharacterDrop.GenerateDropList signature");
// The filter is ordered last and after the two listed plugin IDs, so it strips unique items from
// the final drop list rather than one that is later changed.
var post=new HarmonyMethod(typeof(Plugin),nameof(FilterLegacyDrops));post.priority=Priority.Last;post.after=new[]{"org.bepinex.plugins.creaturelevelcontrol","asharppen.valheim.drop_that"};
// legacyDropReady is also required by BuildChestPlan and CanCommitChest, so if this hook fails, no
// chest reward is ever paid.
harmony.Patch(gen,postfix:post);legacyDropReady=true;Logger.LogInfo("[ULC] HOOK_INSTALLED legacy-monster-drop-filter");}catch(Exception e){Logger.LogWarning("[ULC] Legacy drop filter unavailable: "+e.Message);} }
Logger.LogInfo("[ULC] GLOBAL_DROPTABLE_FILTER disabled; existing chest/other loot untouched");
}

/// <summary>
/// An optional weapon counts as registered only if the scene has its prefab with both ItemDrop and
/// ZNetView. With no scene it is always false.
/// </summary>
private bool IsRegisteredOptionalWeapon(string prefab)
{
    var p=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(prefab); return p!=null&&p.GetComponent<ItemDrop>()!=null&&p.GetComponent<ZNetView>()!=null;
}

private string[] RegisteredLegendaryCandidates()
{
  // Returns an empty array when there is no pool or no scene, which later forces the legendary
  // chance to zero.
  if(legendaryPool==null||ZNetScene.instance==null)return Array.Empty<string>();
  return legendaryPool.Where(prefab =>
  {
    if(IsRegisteredOptionalWeapon(prefab))return true;
    // HashSet.Add is true only the first time, so each missing prefab is warned about once per
    // session.
    if(reportedMissingLegendary.Add(prefab))Logger.LogWarning("[ULC] LEGENDARY_PREFAB_UNAVAILABLE "+prefab);
    return false;
  }).ToArray();
}

/// <summary>
/// Runs once per session and only logs. Required items need a prefab with ItemDrop, while optional
/// weapons need the full registration check.
/// </summary>
private void AuditRegisteredItems(){ if(itemAuditDone||ZNetScene.instance==null)return; itemAuditDone=true; var missing=rules.Items.Keys.Where(k=>!RewardPolicy.IsOptionalWeapon(k)).Where(k=>{var p=ZNetScene.instance.GetPrefab(k);return p==null||p.GetComponent<ItemDrop>()==null;}).ToArray(); var optionalMissing=rules.Items.Keys.Where(k=>RewardPolicy.IsOptionalWeapon(k)&&!IsRegisteredOptionalWeapon(k)); Logger.LogInfo("[ULC] ITEM_REGISTRY total="+rules.Items.Count+" missing="+missing.Length+" names="+string.Join(",",missing)+" optionalMissing="+string.Join(",",optionalMissing)); }
/// <summary>
/// Returns null without a network instance or the reflected method, which makes BuildChestPlan
/// return null.
/// </summary>
private string WorldId(){return ZNet.instance==null||worldUid==null?null:Convert.ToString(worldUid.Invoke(ZNet.instance,null),CultureInfo.InvariantCulture);}

private static void FilterLegacyDrops(CharacterDrop __instance,ref List<KeyValuePair<GameObject,int>> __result)
{
  // LiveReady gates the filter as well as the config flag, so monster drops stay unchanged while
  // it is false.
  var p=Instance;if(p==null||!p.LiveReady()||!p.legacyFilter.Value||__instance==null||__result==null)return;
  try
  {
  var character=__instance.GetComponent<Character>(); if(character==null||character.IsPlayer())return;
  var view=character.GetComponent<ZNetView>(); var z=view==null?null:view.GetZDO();
  // The prefab is looked up through the ZDO's prefab hash, so registered.name is the scene prefab
  // name and not the spawned object's name.
  var registered=z==null||ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(z.GetPrefab());
  if(registered==null)return;
  // Creatures listed in BossRewardBiomes are always filtered. Other creatures are filtered only if
  // they are not bosses and have an enabled rule whose threat is not "D".
  if(!RewardPolicy.BossRewardBiomes.ContainsKey(registered.name))
  {
    CreatureRule regular;
    if(character.IsBoss()||!p.rules.CreaturesByPrefab.TryGetValue(registered.name,out regular)||!regular.Enabled||regular.Threat=="D")return;
  }
  // Items are matched by the shared item name (m_name), not by prefab name.
  bool IsUniqueDrop(KeyValuePair<GameObject,int> d){if(d.Key==null)return false;var i=d.Key.GetComponent<ItemDrop>(); return i!=null&&RewardPolicy.IsRegisteredReward(i.m_itemData.m_shared.m_name);}
  // The list is replaced only when a unique item is present, so drop lists with none are returned
  // as the same object.
  if(!__result.Any(IsUniqueDrop))return; __result=__result.Where(d=>!IsUniqueDrop(d)).ToList();
  } catch(Exception e){ p.provenanceFault=true; p.Logger.LogError("[ULC] Legacy filter failed; payout locked: "+e); }
}

private ZNetView ChestView(Container c){return chestViewField==null?null:chestViewField.GetValue(c) as ZNetView;}
/// <summary>
/// TreasureChest_heath_hildir is allowed even without a chest row. Any other prefab must appear in
/// a chest row's prefab column.
/// </summary>
private bool CanBeRewardChest(string p){return !string.IsNullOrEmpty(p)&&!p.StartsWith("piece_",StringComparison.OrdinalIgnoreCase)&&((p=="TreasureChest_heath_hildir")||chestRows.Any(r=>r[4]==p));}
/// <summary>
/// __state stays null unless this server owns the chest and its defaults flag is still unset, and a
/// null state makes the postfix do nothing.
/// </summary>
private static void ChestDefaultsAdding(Container __instance,out ZDO __state){__state=null;var p=Instance;if(p==null||!p.nativeChestReady||!p.patchReady||!p.modEnabled.Value||((!p.autoChestLive.Value&&!p.chestAudit.Value)||__instance==null||p.nativeDefaultKey==null||ZNet.instance==null||!ZNet.instance.IsServer()))return;
try{var view=p.ChestView(__instance); var z=view==null?null:view.GetZDO(); if(z!=null&&view.IsOwner()&&!z.GetBool(p.nativeDefaultKey.Value,false))__state=z; }catch(Exception e){p.Logger.LogWarning("[ULC] CHEST_NATIVE_PROBE_FAILED "+e.Message);}
}
/// <summary>
/// __runOriginal is false when another prefix skipped AddDefaultItems, and then no reward is
/// planned.
/// </summary>
private static void ChestDefaultsAdded(Container __instance,ZDO __state,bool __runOriginal){var p=Instance;if(p==null||__state==null||!__runOriginal)return;
// The checks are repeated after the original ran, so the postfix continues only if the chest is
// still owned, still has the same ZDO and still has the flag unset.
try{var view=p.ChestView(__instance); if(view==null||!view.IsOwner()||view.GetZDO()!=__state||__state.GetBool(p.nativeDefaultKey.Value,false))return;
var plan=p.BuildChestPlan(__instance,__state,true); if(plan!=null&&p.CanCommitChest(__instance,__state,plan,false))p.CommitChest(__instance,__state,plan,"native-default",0); }catch(Exception e){p.Logger.LogWarning("[ULC] CHEST_NATIVE_FAILED "+e);}
}
private ChestPlan BuildChestPlan(Container chest,ZDO data,bool native){
if(ZNet.instance==null||!ZNet.instance.IsServer())return null;
  var prefab=RegisteredPrefab(data); string world=WorldId();
  string id=data.m_uid.ToString();
// Chests already marked ChestDone, non-persistent chests and chests in an unknown world always get
// no plan.
if(!CanBeRewardChest(prefab)||string.IsNullOrEmpty(world)||!data.Persistent||data.GetInt(ChestDone,0)!=0)
    return null;
// On the open path, a chest whose default items are not recorded yet is deferred rather than
// judged on an empty inventory.
if(!native&&(nativeDefaultKey==null||!data.GetBool(nativeDefaultKey.Value,false))){Logger.LogInfo("[ULC] CHEST_DEFER_DEFAULTS id="+id);return null;}
 var rows=chestRows.Where(r=>r[4]==prefab).ToArray();
var pos=data.GetPosition();
bool hasBinding=bindings.TryGetValue(world+"|"+id,out var bound);
// Operator-bound chests are left to the open path, so a native roll never overrides a binding.
if(native&&hasBinding)return null;
 string[] rule=null; string evidence="none"; string saved="not-read";
// An operator binding is used only when chests are opened, the manual live flag is on and the
// chest's current prefab still matches the bound row.
if(!native&&hasBinding&&chestLive.Value&&bound[4]==prefab){rule=bound;evidence="operator-binding";}
else if(autoChestLive.Value||chestAudit.Value){
  var prefabRow=RewardPolicy.ResolvePrefabChest(prefab,rows,excludedRows,IsPuzzleChestSite,sunkenCryptChestPercent.Value);
  if(prefabRow!=null){rule=prefabRow;evidence="prefab-policy";}
// The matched rule ID is stored on the ZDO only when automatic rolls are live and the row comes
// from the table, so later opens can find it through the recorded-rule lookup.
if(rule==null&&native){rule=MatchGeneratedChest(chest,data,prefab,rows);evidence="generation-context";if(rule!=null&&autoChestLive.Value&&rows.Contains(rule)){data.Set(ChestRule,RewardPolicy.ChestRuleId(rule));}}
  if(rule==null&&!native&&prefab==RewardPolicy.CatacombT4Rule[4]&&IsSelectedCatacombChest(data)){rule=RewardPolicy.CatacombT4Rule;evidence="catacomb-t4-door";}
  if(rule==null&&!native){
    rule=RewardPolicy.ResolveRecordedChestRule(data.GetString(ChestRule,""),prefab,rows,excludedRows,IsPuzzleChestSite);
    if(rule!=null)evidence="recorded-generation-rule";
    if(rule==null&&prefab=="BFD_chest_loot"&&!excludedRows.Any(r=>r[1]=="BFD_Exterior"&&r[4]==prefab)){
      rule=RewardPolicy.SavedDungeonRule(chestRows,rows,"BFD_Exterior",data.GetString(BfdGenerationRoom,""),prefab,
        puzzleRows.Any(r=>r[1]=="BFD_Exterior"),aioOrdinaryLive.Value,0.0f);
      if(rule!=null)evidence="server-generation-room";
    }
    if(rule==null&&chest!=null){AuditPuzzleChest(chest);rule=ObserveChestContext(chest,prefab,id,rows);evidence="server-loaded";}
    if(rule==null)
    {
      rule=ResolveSavedChest(data,prefab,rows,out saved);
      evidence="server-saved-context";
    }
  }
  // With automatic rolls off, classification still runs, but the method returns before logging or
  // rolling, so audit-only mode never pays.
  if(!autoChestLive.Value)return null;
}
if(rule==null){if(chestAudit.Value)Logger.LogInfo((native?"[ULC] CHEST_NATIVE_DEFER":"[ULC] CHEST_NO_BINDING")+" id="+id+" prefab="+prefab+" pos="+ExactPosition(pos)+" saved="+saved);return null;}
Logger.LogInfo("[ULC] CHEST_CLASSIFY id="+id+" evidence="+evidence+" location="+rule[1]+" room="+rule[3]+" tier="+rule[5]+" chance="+rule[6]+"%");
// A payout also needs the legacy filter installed and CheckLegacyChest to return Clear.
if(!LiveReady()||!legacyDropReady||CheckLegacyChest(world,prefab,id,pos)!=LedgerResult.Clear)return null;
var randomPool=RewardPolicy.AvailableRewardPool(rules.BiomePool(rule[0]));
var materials=PlanChestMaterials(world,id,rule[0],rule[5]);
if(randomPool.Length==0&&!materials.Enabled)return null;
// Both draws are seeded from world and chest ID, so reopening or replanning the same chest gives
// the same roll.
double chance=double.Parse(rule[6],CultureInfo.InvariantCulture); var draw=ChestDraw.ForChest(world,id,false);
var decision=new Decision{Chance=chance,RandomPool=randomPool};string item=decision.Select(draw.Chance,1,draw.Roll);
 // The legendary chance is zero when the unique pool is empty or no candidate is registered.
 // Example: a chance of 0.75 and a first value of 0.006 gives 0.6 < 0.75, so it hits, and with
 // four candidates a second value of 0.5 picks index 2.
 var legendaryDraw=ChestDraw.ForChest(world,id,true); double legendaryChance=randomPool.Length==0?0:RewardPolicy.LegendaryChestChance(rule[0],legendaryChestPercent.Value,legendaryChestStepPercent.Value); string[] candidates=legendaryChance>0?RegisteredLegendaryCandidates():Array.Empty<string>(); if(candidates.Length==0)legendaryChance=0; string legendary=legendaryDraw.Chance*100<legendaryChance?candidates[(int)(legendaryDraw.Roll*candidates.Length)]:null;
return new ChestPlan{Biome=rule[0],Location=rule[1],Room=rule[3],Tier=rule[5],Prefab=prefab,Chance=chance,Roll=draw.Chance,Item=item,Pool=string.Join(",",randomPool),Puzzle=evidence=="catacomb-t4-door",LegendaryItem=legendary,LegendaryChance=legendaryChance,LegendaryRoll=legendaryDraw.Chance,Materials=materials};
}

private bool CanCommitChest(Container chest,ZDO data,ChestPlan plan,bool reload)
{
  // Ownership, ZDO identity, persistence, done state and prefab are checked again, because any of
  // them may have changed since the plan was built.
  var view=ChestView(chest); if(!LiveReady()||!legacyDropReady||view==null||!view.IsValid()||!view.IsOwner()||view.GetZDO()!=data||!data.Persistent||data.GetInt(ChestDone,0)!=0||RegisteredPrefab(data)!=plan.Prefab)return false;
  if(reload){
    if(nativeDefaultKey==null||!data.GetBool(nativeDefaultKey.Value,false))return false;
    // When reloading, the inventory is read from the ZDO, and the commit is deferred if the loaded
    // revision does not match the ZDO data revision.
    containerLoad.Invoke(chest,null);
    if((uint)containerRevision.GetValue(chest)!=data.DataRevision){
      Logger.LogInfo("[ULC] CHEST_DEFER_INVENTORY id="+data.m_uid);return false;
    }
  }
  // A unique and a legendary item need two empty slots, and a plan with neither still needs one.
  var inventory=chest.GetInventory();int required=(string.IsNullOrEmpty(plan.Item)?0:1)+(string.IsNullOrEmpty(plan.LegendaryItem)?0:1);
  if(inventory==null||inventory.GetEmptySlots()<Math.Max(1,required)){Logger.LogInfo("[ULC] CHEST_DEFER_NO_SLOT "+data.m_uid);return false;}
  // The unique item must still be in the rules, not excluded by IsExcludedAbsolcaliburReward, and
  // present in the scene with ItemDrop.
  if(!string.IsNullOrEmpty(plan.Item)){ var prefab=ZNetScene.instance?.GetPrefab(plan.Item); if(!rules.Items.ContainsKey(plan.Item)||RewardPolicy.IsExcludedAbsolcaliburReward(plan.Item)||prefab==null||prefab.GetComponent<ItemDrop>()==null){Logger.LogWarning("[ULC] CHEST_MISSING_ITEM "+plan.Item);return false;} }
  // The legendary item must still be in legendaryPool and registered, or the whole commit is
  // refused.
  if(!string.IsNullOrEmpty(plan.LegendaryItem)){ if(legendaryPool==null||!legendaryPool.Contains(plan.LegendaryItem)||!IsRegisteredOptionalWeapon(plan.LegendaryItem))return false; }
  return true;
}
}}
