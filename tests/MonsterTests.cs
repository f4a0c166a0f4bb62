/*
 * Kills creatures in the test world and checks both the loot decisions they log and the drops they
 * leave. The cases are audit versus live payout, boss uniques, legendary weapons and monster
 * materials. Further cases cover the spawn exclusion carried by summoned, bred or split creatures,
 * each blocked state, ocean creatures gated on a global key, the crafting guard and the stripping
 * of uniques from existing drop tables. Each test starts the host with a config string, spawns
 * through Host, kills with Damage(1000), then reads log lines and scene objects. Per-creature
 * state is kept as ZDO integers under ULC.v1 keys.
 */
using System.Collections.Generic;
using System.Linq;
using CreatureLevelControl;
using UniqueLootControl.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace UniqueLootControl.Tests
{
    public class MonsterTests : WorldTest
    {
        /// <summary>
        /// All six comma-separated entries of both lists are 100, so the legendary roll cannot miss
        /// whatever entry the creature maps to.
        /// </summary>
        private const string Legendary100 = "[Legendary]\nNormalPercent = 100,100,100,100,100,100\nAffixedPercent = 100,100,100,100,100,100\n";

        private Character Spawn(string prefab, int level = 1)
        {
            // Every creature appears at the same point near the player. Levels count from 1, so
            // Spawn("Troll", 3) is logged as stars=2 and Wolf at level 2 as stars=1.
            var creature = Host.Spawn<Character>(prefab, new Vector3(5, 0, 5));
            creature.SetLevel(level);
            return creature;
        }

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Matches on prefab name, so instantiated clones count. The whole scene is searched, so
        /// drops from earlier deaths in the same test are included too.
        /// </summary>
        private static ItemDrop[] Drops(IEnumerable<string> prefabs)
            => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => prefabs.Contains(Utils.GetPrefabName(d.gameObject))).ToArray();

        [Fact]
        public void AuditModeLogsTheDecisionAndPaysNothing()
        {
            Start();
            Spawn("Troll", 3).Damage(1000);
            // Config with no argument is audit mode, where the decision is logged with
            // payout=locked and Drops must find no unique item.
            Assert.Matches(@"\[ULC\] AUDIT BlackForest/Troll .*stars=2 threat=A .*chance=5% .*payout=locked", Line("[ULC] AUDIT"));
            Assert.Empty(Drops(Host.UniqueItems));
        }

        [Fact]
        public void LiveBossDropsOneUniqueItemAndIsMarkedRolled()
        {
            Start(Live);
            Character boss = Spawn("gd_king");
            ZDO zdo = Zdo(boss);
            boss.Damage(1000);
            // Assert.Single fails on zero or on two uniques, so a boss pays exactly one item from
            // its row.
            ItemDrop drop = Assert.Single(Drops(Host.UniqueItems));
            Assert.Contains(Utils.GetPrefabName(drop.gameObject), new[] { "ULC_MossFang", "ULC_EmberBough", "ULC_GreyWarden" });
            Assert.True(drop.GetComponent<ZNetView>().IsOwner());
            Assert.Equal(1, drop.m_itemData.m_stack);
            Assert.Contains("source=gd_king", Line("[ULC] PAYOUT ULC_"));
            // This is the same ZDO key that BlockedCreaturesPayNothing sets by hand to force the
            // already-rolled block.
            Assert.Equal(1, zdo.GetInt("ULC.v1.monster_rolled"));
        }

        [Fact]
        public void LegendaryRollDropsARegisteredLegendaryWeapon()
        {
            Start(Live + Legendary100);
            Spawn("Wolf", 2).Damage(1000);
            Assert.Contains("biome=Mountain stars=1 affixed=False chance=100%", Line("[ULC] LEGENDARY_ROLL"));
            ItemDrop weapon = Assert.Single(Drops(Host.Weapons));
            Assert.Contains("[ULC] LEGENDARY_PAYOUT " + Utils.GetPrefabName(weapon.gameObject), Line("LEGENDARY_PAYOUT"));
        }

        [Fact]
        public void MonsterMaterialsAreRolledOncePerCreatureAndDropped()
        {
            Start(Live);
            // A 4-star Mountain miniboss rolls essence at 50%: one win is all but certain in 60 deaths.
            for (int i = 0; i < 60 && Drops(new[] { "ULC_Essence_Mountain" }).Length == 0; i++)
            {
                // Level 5 is the 4-star miniboss from the comment above. The loop stops at the
                // first essence drop, so the golems before it may have rolled and lost.
                Character golem = Spawn("StoneGolem", 5);
                golem.Damage(1000);
            }
            // Only the first roll line is checked, because the line of a winning roll is not known
            // in advance.
            Assert.Contains("biome=Mountain essence=", Lines("[ULC] MONSTER_MATERIAL_ROLL")[0]);
            Assert.NotEmpty(Drops(new[] { "ULC_Essence_Mountain" }));
            Assert.NotEmpty(Lines("[ULC] MONSTER_MATERIAL_PAYOUT ULC_Essence_Mountain count=1"));
        }

        [Theory]
        [InlineData("death", "death-spawn")]
        [InlineData("ability", "ability-spawn")]
        [InlineData("breed", "breeding")]
        [InlineData("grow", "breeding")]
        [InlineData("split", "CLLC-split-wrapper")]
        public void SpawnedCreaturesCarryTheExclusionAndPayNothing(string setup, string cause)
        {
            Start(Live);
            // One prefab carries all four spawning components. Each setup arms exactly one of them
            // with the Troll prefab and leaves the rest null, empty, or with a growth time of 1e9
            // that cannot elapse within the test.
            GameObject parent = Host.Add(Engine.CreatePrefab("Spawner", typeof(ZNetView), typeof(Character), typeof(SpawnOnDeath), typeof(SpawnAbility), typeof(Procreation), typeof(Growup)));
            GameObject troll = Host.Prefabs["Troll"];
            parent.GetComponent<SpawnOnDeath>().m_spawnPrefab = setup == "death" ? troll : null;
            parent.GetComponent<SpawnAbility>().m_spawnPrefab = setup == "ability" ? new[] { troll } : new GameObject[0];
            parent.GetComponent<Procreation>().m_offspring = setup == "breed" ? troll : null;
            parent.GetComponent<Growup>().m_grownPrefab = setup == "grow" ? troll : null;
            parent.GetComponent<Growup>().m_growTime = setup == "grow" ? 5f : 1e9f;
            Character spawner = setup == "split" ? Spawn("Troll", 3) : Spawn("Spawner");
            // Only breed and grow tame the parent; these are the two setups whose child appears
            // while the parent lives.
            spawner.SetTamed(setup == "breed" || setup == "grow");
            if (setup == "split") API.SetExtraEffectCreature(spawner, Effect.Splitting);
            // Frames pass before any death so that the ability, breeding and growing spawns, which
            // need time rather than a kill, can happen.
            Host.Frames(60, 0.25f);
            if (setup == "death" || setup == "split") spawner.Damage(1000);
            Assert.NotEmpty(Lines($"[ULC] EXCLUDED SPAWN Troll(Clone) cause={cause} persisted=True"));
            Character child = Object.FindObjectsByType<Character>(FindObjectsSortMode.None).First(c => c.name == "Troll(Clone)");
            Assert.Equal(1, Zdo(child).GetInt("ULC.v1.spawn_excluded"));
            // The child is untamed so that a block can only come from its exclusion flag and not
            // from the tamed check.
            child.SetTamed(false);
            // AUDIT and ROLL lines are counted together before the child dies. An unchanged total
            // afterwards shows that no decision of either kind was made for it.
            int rolls = Lines("] AUDIT ").Length + Lines("] ROLL ").Length;
            child.Damage(1000);
            Assert.Equal(rolls, Lines("] AUDIT ").Length + Lines("] ROLL ").Length);
            Assert.NotEmpty(Lines("[ULC] BLOCKED child/summon Troll"));
        }

        [Fact]
        public void ExclusionMadeBeforeTheViewWakesWaitsUntilUpdatePersistsIt()
        {
            Start(Live);
            // The creature's view comes after it, so its ZDO does not exist yet when it wakes.
            GameObject late = Host.Add(Engine.CreatePrefab("Skeleton", typeof(Character), typeof(ZNetView)));
            GameObject parent = Host.Add(Engine.CreatePrefab("Spawner", typeof(ZNetView), typeof(Character), typeof(SpawnOnDeath)));
            parent.GetComponent<SpawnOnDeath>().m_spawnPrefab = late;
            Spawn("Spawner").Damage(1000);
            // At wake time the late view has no ZDO, so the exclusion is logged with
            // persisted=False and must be written later.
            Line("EXCLUDED SPAWN Skeleton(Clone) cause=death-spawn persisted=False");
            Host.Frames(2, 1f);
            Line("[ULC] Deferred spawn exclusion persisted: Skeleton(Clone)");
            Assert.Equal(1, Zdo(Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Single(c => c.name == "Skeleton(Clone)")).GetInt("ULC.v1.spawn_excluded"));
        }

        [Theory]
        [InlineData("tamed", "[ULC] BLOCKED tamed Troll")]
        [InlineData("excluded", "[ULC] BLOCKED child/summon Troll")]
        [InlineData("rolled", "[ULC] BLOCKED already rolled Troll")]
        [InlineData("unknown-infusion", "[ULC] Unknown CLLC enum; no payout")]
        public void BlockedCreaturesPayNothing(string state, string blocked)
        {
            Start(Live);
            Character troll = Spawn("Troll", 3);
            if (state == "tamed") troll.SetTamed(true);
            if (state == "excluded") Zdo(troll).Set("ULC.v1.spawn_excluded", 1);
            if (state == "rolled") Zdo(troll).Set("ULC.v1.monster_rolled", 1);
            // 99 serves as an infusion value that the expected line reports as an unknown enum,
            // which must block the payout rather than guess a tier.
            if (state == "unknown-infusion") API.SetInfusionCreature(troll, (Infusion)99);
            troll.Damage(1000);
            Line(blocked);
            Assert.Empty(Lines("] ROLL "));
            Assert.Empty(Lines("LEGENDARY_ROLL"));
        }

        [Theory]
        [InlineData("gd_king", true)]
        [InlineData("Eikthyr", false)]
        public void OnlyBossesWithARewardRowRoll(string boss, bool rolls)
        {
            Start(Live);
            Spawn(boss).Damage(1000);
            // gd_king has a reward row and Eikthyr does not, so exactly one roll and one unique
            // drop must match the row's presence.
            Assert.Equal(rolls, Lines("] ROLL ").Length == 1);
            Assert.Equal(rolls, Drops(Host.UniqueItems).Length == 1);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OceanCreaturesWaitForTheGlobalKey(bool keySet)
        {
            Start();
            // In audit mode, a Serpent's death is logged only once the defeated_gdking global key
            // is set.
            if (keySet) ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            Spawn("Serpent", 2).Damage(1000);
            Assert.Equal(keySet, Lines("[ULC] AUDIT Ocean/Serpent").Length == 1);
        }

        [Fact]
        public void CraftGuardHidesBlocksAndSilencesUniqueRecipesButLetsUpgradesPass()
        {
            Start(Live);
            var unique = new Recipe { name = "Recipe_ULC_MossFang", m_item = Host.Prefabs["ULC_MossFang"].GetComponent<ItemDrop>() };
            var ordinary = new Recipe { name = "Recipe_Resin", m_item = Host.Prefabs["Resin"].GetComponent<ItemDrop>() };
            InventoryGui gui = InventoryGui.instance;
            gui.UpdateCraftingPanel(new List<Recipe> { unique, ordinary });
            // The unique recipe is dropped from the list and the ordinary one is kept, which hides
            // it from the crafting panel.
            Assert.Equal(new[] { ordinary }, gui.m_availableRecipes);
            // A null second argument makes this a fresh craft, which the guard blocks and logs.
            gui.OnCraftPressed(unique, null);
            Assert.Equal(0, Host.Player.GetInventory().CountItems("ULC_MossFang"));
            Line("[ULC] BLOCKED unique craft ULC_MossFang");
            var owned = unique.m_item.m_itemData.Clone();
            owned.m_dropPrefab = unique.m_item.gameObject;
            // Passing an owned copy turns the press into an upgrade, which the guard lets through,
            // so the copy's quality ends at 2.
            gui.OnCraftPressed(unique, owned);
            Assert.Equal(2, owned.m_quality);
            Host.Player.AddKnownRecipe(unique);
            Host.Player.AddKnownRecipe(ordinary);
            // Both recipes become known, but only the ordinary one produces an unlock message.
            Assert.Equal(new[] { "$msg_newrecipe: $item_resin" }, MessageHud.instance.m_unlockMessages);
        }

        [Theory]
        [InlineData(true, "ULC_MossFang", 0)]
        [InlineData(false, "ULC_MossFang", 1)]
        [InlineData(true, "Coins", 1)]
        public void LegacyDropsLoseUniqueItemsOnlyWhileLive(bool live, string legacyDrop, int kept)
        {
            // A null config gives the non-live setup, where the legacy unique must still drop.
            Start(live ? Live : null);
            Character troll = Spawn("Troll");
            // A legacy entry is added to the Troll's own drop table, and monster_rolled is preset
            // so that the plugin's own roll is skipped and only the table's drops remain.
            troll.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Host.Prefabs[legacyDrop] });
            Zdo(troll).Set("ULC.v1.monster_rolled", 1);
            troll.Damage(1000);
            Assert.Equal(kept, Drops(new[] { legacyDrop }).Length);
            // The Troll's ordinary Resin drop must appear exactly once in every case, so the
            // stripping removes only unique entries.
            Assert.Single(Drops(new[] { "Resin" }));
        }
    }
}
