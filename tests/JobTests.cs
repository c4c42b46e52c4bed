/*
 * Checks each job of the plug-in in the shared world that Game starts: config migration and
 * Harmony patching, kill and assist XP, level-up effects, French texts, Wizardry detection,
 * unlocking and using the cape and the backpack, hover text, and the PortablePals and AzuAutoStore
 * hooks. Tests change global state such as config entries, ObjectDB.instance and private static
 * fields read by reflection, and restore it in finally blocks. Tests that depend on an unlock flag
 * set it themselves first. Most tests act inside Game.Run, so each starts without leftover
 * creatures and can assert on the printed HUD lines.
 */
using System.IO;
using System.Linq;
using AzuAutoStore.Util;
using HarmonyLib;
using PortablePals;
using TamedCreatureXP.Example;
using UnityEngine;
using Xunit;
using static TamedCreatureXP.Tests.Game;

namespace TamedCreatureXP.Tests
{
    /// <summary>One test a job of the plug-in, through Plugin as the loader started it.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test passes through Load before
        /// touching Plugin.
        /// </summary>
        public JobTests() => Load();

        [Fact]
        public void Load_BindsTheConfigRunsTheMigrationsAndAppliesThePatches()
        {
            var file = File.ReadAllText(ConfigFile);
            Assert.Contains("[Advanced XP]", file);
            Assert.Contains("XP Per Kill = 25", file);
            // Thresholds are reset once, old default bonuses are raised, a custom shield is kept.
            Assert.Equal(700, Plugin.XPLevel2.Value);
            // The rewritten threshold is asserted in the file itself, so the migration was saved
            // to disk and not only applied in memory.
            Assert.Contains("XP To Level 2 = 700", file);
            Assert.Equal(100, Plugin.MaxLevel.Value);
            Assert.Equal(250, Plugin.LevelUpHealAmount.Value);
            Assert.Equal(2f, Plugin.LevelUpShieldSeconds.Value);
            // Known prefabs are appended after the user's own values.
            Assert.Equal("Boar=9;Neck=0;TrollFrost=50;Fenring_Cultist_Hildir_nochest=300;Skeleton_Swamps=18;Draugr_Ranged=18", Plugin.VictimXPValues.Value);
            // The plug-in GUID among the patch owners shows that the plug-in's own Harmony
            // instance applied the patches.
            foreach (var method in new[] { AccessTools.Method(typeof(Character), "Damage"), AccessTools.Method(typeof(Character), "OnDeath"), AccessTools.Method(typeof(Character), "GetHoverName"), AccessTools.Method(typeof(Tameable), "UseItem") })
                Assert.Contains(Plugin.PluginGuid, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void KillXP_IsTheVictimsTableXPTimesTheMultipliers()
        {
            Character wolf = null;
            var log = Run(() => { wolf = Tame(); Kill(wolf, "Boar", 2); });
            // 9 XP for a Boar, x1.5 for its level 2, x1 for a Wolf: 13.5 rounds to 14.
            Assert.Equal(14, XP(wolf));
            // The figure after the slash is the threshold of the next level, here 700 for level 2.
            Assert.Contains("[HUD TopLeft] Wolf : +14 XP — 14 / 700 XP", log);
        }

        [Fact]
        public void AssistXP_TamesThatDamagedTheVictimShareWithTheKiller()
        {
            Character helper = null, killer = null, lone = null;
            Run(() =>
            {
                // TrollFrost is worth 50 in the migrated table and Wolf counts x1. With two wolves
                // having damaged it, each ends up with 25. A wolf that is the only tame to hit it
                // gets the full 50 even when the player makes the kill.
                helper = Tame(); killer = Tame();
                var troll = World.Spawn("TrollFrost", false);
                World.Hit(helper, troll, 10f);
                World.Hit(killer, troll, 10000f);
                // A kill by the player still pays the tame that helped.
                lone = Tame();
                troll = World.Spawn("TrollFrost", false);
                World.Hit(lone, troll, 10f);
                World.Hit(World.Player, troll, 10000f);
            });
            Assert.Equal(25, XP(helper));
            Assert.Equal(25, XP(killer));
            Assert.Equal(50, XP(lone));
        }

        [Fact]
        public void LevelUp_ShowsTheMessageShieldsAndHealsOverTheShield()
        {
            Character wolf = null;
            float blocked = 0, healed = 0, afterShield = 0;
            var log = Run(() =>
            {
                // 691 plus a level 1 Boar's 9 is exactly 700, the level 2 threshold.
                wolf = Tame(xp: 691);
                wolf.SetHealth(50f);
                Kill(wolf, "Boar");
                // Hit at once, within the shield's 2 seconds, so health stays at 50.
                World.Hit(World.Player, wolf, 30f);
                blocked = wolf.GetHealth();
                // 2.1 seconds outlasts the 2 second shield. By then health reads 200, and the next
                // 30 damage lands in full: 200 - 30 = 170.
                Host.Run(2.1f);
                healed = wolf.GetHealth();
                World.Hit(World.Player, wolf, 30f);
                afterShield = wolf.GetHealth();
            });
            Assert.Equal(2, wolf.GetLevel());
            Assert.Contains("[HUD Center] ⭐ Wolf reached level 2!", log);
            Assert.Equal(50f, blocked);
            Assert.Equal(200f, healed);
            Assert.Equal(170f, afterShield);
        }

        [Fact]
        public void FrenchInterface_SwitchesSettingTextsAndMessages()
        {
            // The first tag is an attributes object whose public fields DispName, Category and
            // Description are read by reflection, so the test needs no reference to its type.
            var attributes = Plugin.XPPerKill.Description.Tags[0];
            string Read(string field) => (string)attributes.GetType().GetField(field).GetValue(attributes);
            string log;
            try
            {
                // Switching the entry rewrites those fields in place, and the finally block
                // switches back so later tests see English text.
                Plugin.FrenchInterface.Value = true;
                Assert.Equal(("XP de secours par élimination", "XP avancée"), (Read("DispName"), Read("Category")));
                Assert.StartsWith("XP de secours si", Read("Description"));
                log = Run(() => Kill(Tame(xp: 691), "Boar"));
            }
            finally { Plugin.FrenchInterface.Value = false; }
            Assert.Contains("⭐ Wolf atteint le niveau 2 !", log);
            // Checked after the reset, which shows that switching back restores the English texts.
            Assert.Equal(("XP Per Kill", "Advanced XP"), (Read("DispName"), Read("Category")));
        }

        [Fact]
        public void WizardryXP_IsReadOnlyWhenAWizardryPluginIsLoaded()
        {
            // This private static field is true here because the empty Wizardry plug-in was loaded
            // at start.
            var detected = AccessTools.Field(typeof(Plugin), "WizardryDetected");
            Character withWizardry = null, without = null;
            // With Wizardry present a Sheep_TW kill pays 5. With the field cleared, the same kill
            // falls back to XPPerKill.
            Run(() => { withWizardry = Tame(); Kill(withWizardry, "Sheep_TW"); });
            Assert.Equal(5, XP(withWizardry));
            try
            {
                detected.SetValue(null, false);
                Run(() => { without = Tame(); Kill(without, "Sheep_TW"); });
            }
            finally { detected.SetValue(null, true); }
            Assert.Equal(Plugin.XPPerKill.Value, XP(without));
        }

        [Fact]
        public void BeastbondCape_IsMadeFromCapeAshUnlockedAtLevel3AndDoublesXPWhenWorn()
        {
            var database = ObjectDB.instance;
            var cape = database.GetItemPrefab("TamedCreatureXP_BeastbondCape");
            var template = database.GetItemPrefab("CapeAsh");
            var recipe = database.m_recipes.Single(r => r.name == "Recipe_TamedCreatureXP_BeastbondCape");
            Assert.Equal("$item_tamedcreaturexp_beastbondcape", cape.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.Equal("$item_capeash", template.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            // Reading materials gives the cape its own material copy. The template's shared
            // material still has 0.5 red, so the cape's tint did not reach CapeAsh.
            Assert.Equal(0.38f, cape.GetComponent<Renderer>().materials[0].GetColor("_Color").r, 3);
            Assert.Equal(0.5f, template.GetComponent<Renderer>().sharedMaterials[0].GetColor("_Color").r);
            Assert.Same(ZNetScene.instance.GetPrefab("blackforge").GetComponent<CraftingStation>(), recipe.m_craftingStation);

            // Cleared so the unlock, and its message, happen during this test.
            Plugin.XPBoostCapeUnlocked.Value = false;
            Character wolf = null;
            var worn = World.Item("TamedCreatureXP_BeastbondCape");
            var log = Run(() =>
            {
                Host.Run(3.5f);
                Assert.False(recipe.m_enabled);
                // 1695 plus the Boar's 9 carries the wolf past level 3, which unlocks the recipe.
                wolf = Tame(level: 2, xp: 1695);
                Kill(wolf, "Boar");
                worn.m_equipped = true;
                World.Player.GetInventory().AddItem(worn);
                // The cape is worn for this kill only, so TrollFrost's 50 doubles to 100, giving
                // the total 1695 + 9 + 100.
                Kill(wolf, "TrollFrost");
            });
            // The cape is taken off the player again so later tests earn XP without the doubling.
            World.Player.GetInventory().GetAllItems().Remove(worn);
            Assert.Contains("New recipe unlocked: Beastbond Cape at the Black Forge!", log);
            Assert.True(recipe.m_enabled);
            Assert.True(World.Player.IsRecipeKnown("$item_tamedcreaturexp_beastbondcape"));
            Assert.Equal(1695 + 9 + 100, XP(wolf));

            // Against a new ObjectDB whose templates are live, as the game's are, no clone wakes.
            try
            {
                // Only CapeAsh and SaddleLox are given as templates, each carrying a ZNetView. The
                // clones built from them must not come out as valid network objects.
                var fresh = new GameObject("ObjectDB").AddComponent<ObjectDB>();
                foreach (var name in new[] { "CapeAsh", "SaddleLox" }) { var item = new GameObject(name); item.AddComponent<ZNetView>(); item.AddComponent<ItemDrop>(); fresh.m_items.Add(item); }
                Host.Run(3.5f);
                var backpack = (GameObject)AccessTools.Field(typeof(CreatureBackpack), "_itemPrefab").GetValue(null);
                foreach (var clone in new[] { fresh.GetItemPrefab("TamedCreatureXP_BeastbondCape"), backpack }) Assert.False(clone.GetComponent<ZNetView>().IsValid());
            }
            finally { ObjectDB.instance = database; Host.Run(3.5f); }
        }

        [Fact]
        public void Level6Achievement_IsShownOnce()
        {
            // The cape is marked unlocked so its message cannot appear in this log.
            Plugin.XPBoostCapeUnlocked.Value = true;
            Plugin.Level6AchievementUnlocked.Value = false;
            var log = Run(() =>
            {
                // 7995 plus 9 reaches 8004, past the 8000 needed for level 6.
                var wolf = Tame(level: 5, xp: 7995);
                Kill(wolf, "Boar");
                Host.Run(3.5f);
                // A second level 6 tame, after the first achievement, must not bring the message
                // back.
                Tame(level: 6);
                Host.Run(3.5f);
            });
            Assert.Equal(1, Count(log, "★ Achievement unlocked: Legendary Companion! Wolf reached level 6."));
            // Counting the name alone shows that no other line mentions the achievement.
            Assert.Equal(1, Count(log, "Legendary Companion"));
        }

        [Fact]
        public void Hover_ShowsStarsStatusAndTheBackpackHint()
        {
            Character wolf = null;
            Run(() => wolf = Tame(level: 4, xp: 3300));
            var tameable = wolf.GetComponent<Tameable>();
            // At level 4 the target shown is 5200, the level 5 threshold. The same rule gives 3200
            // for a level 3 tame below.
            Assert.Equal("Wolf ★★★ [Lv. 4 | XP 3300/5200] ( Tame )", tameable.GetHoverText());
            Assert.Equal("Wolf", Plugin.SafeName(wolf));
            Zdo(wolf).Set("TamedCreatureXP.HasBackpack", true);
            Assert.EndsWith(" ( Tame )\nPress <color=#FFD34E>[P]</color> to open backpack", tameable.GetHoverText());
            try
            {
                // Turning stars off keeps the status. Turning the status off as well leaves only
                // the name.
                Plugin.ShowStarsAboveVanillaCap.Value = false;
                Assert.Equal("Wolf [Lv. 4 | XP 3300/5200]", wolf.GetHoverName());
                Plugin.ShowCreatureStatusOnHover.Value = false;
                Assert.Equal("Wolf", wolf.GetHoverName());
            }
            finally { Plugin.ShowStarsAboveVanillaCap.Value = Plugin.ShowCreatureStatusOnHover.Value = true; }
            Assert.Equal("Wolf [Lv. 3 | XP 0/3200]", Tame(level: 3).GetHoverName());
        }

        [Fact]
        public void Backpack_UnlocksAtLevel4IsGivenOpenedAndKeepsItsContents()
        {
            Plugin.BackpackUnlocked.Value = false;
            var recipe = ObjectDB.instance.m_recipes.Single(r => r.name == "Recipe_TamedCreatureXP_CreatureBackpack");
            var inventory = World.Player.GetInventory();
            var backpack = World.Item("TamedCreatureXP_CreatureBackpack");
            Character wolf = null;
            Container opened = null;
            var log = Run(() =>
            {
                Host.Run(3.5f);
                Assert.False(recipe.m_enabled);
                wolf = Tame(level: 4);
                // Seven seconds after a level 4 tame appears, the unlock message has been printed
                // exactly once.
                Host.Run(7f);
                inventory.AddItem(backpack);
                // Giving the backpack consumes it, which is why it is missing from the inventory
                // afterwards.
                Assert.True(wolf.GetComponent<Tameable>().UseItem(World.Player, backpack));
                World.Player.m_hovering = wolf.gameObject;
                // P opens the backpack of the creature the player is hovering over, so m_hovering
                // is set first.
                Host.PressKey(KeyCode.P);
                Host.Step(0.1f);
                opened = wolf.GetComponentsInChildren<Container>(true).Single();
                opened.GetInventory().AddItem(World.Item("Resin"));
                InventoryGui.instance.Hide();
                Host.Run(3.5f);
                // Destroying the open container shows that its contents survive, because a new
                // container holds the Resin afterwards.
                UnityEngine.Object.Destroy(opened.gameObject);
                Host.Run(3.5f);
            });
            Assert.Equal(1, Count(log, "[HUD Center] New recipe unlocked: Creature Backpack at the Workbench!"));
            Assert.True(recipe.m_enabled);
            Assert.DoesNotContain(backpack, inventory.GetAllItems());
            Assert.Contains("[Inventory] opened Creature Backpack", log);
            var rebuilt = wolf.GetComponentsInChildren<Container>(true).Single();
            Assert.NotSame(opened, rebuilt);
            Assert.Equal("Resin", rebuilt.GetInventory().GetAllItems().Single().m_dropPrefab.name);
            // Its wisp floats above the creature until the creature is gone.
            var wisps = (System.Collections.IDictionary)AccessTools.Field(typeof(CreatureBackpack), "Wisps").GetValue(null);
            var wisp = (GameObject)wisps[rebuilt];
            Assert.InRange(wisp.transform.position.y - wolf.transform.position.y, 2.05f, 2.35f);
            Assert.NotNull(wisp.GetComponent<Light>());
            // A creature that already carries one is not given a second.
            inventory.AddItem(backpack = World.Item("TamedCreatureXP_CreatureBackpack"));
            Assert.False(wolf.GetComponent<Tameable>().UseItem(World.Player, backpack));
            inventory.RemoveOneItem(backpack);
            // Run removes every non-player creature, including this wolf. Its wisp is then
            // destroyed, which Unity's equality reports as null, and its table entry is gone.
            Run(() => Host.Step(0.1f));
            Assert.True(wisp == null);
            Assert.False(wisps.Contains(rebuilt));
        }

        [Fact]
        public void PortablePals_SavesAndRestoresXPLevelAndBackpack()
        {
            var stone = new ItemDrop.ItemData();
            stone.m_shared.m_name = "Pal Stone";
            Character released = null;
            Run(() =>
            {
                var wolf = Tame(level: 3, xp: 2000);
                Zdo(wolf).Set("TamedCreatureXP.HasBackpack", true);
                CreatureBackpack.EnsureAttachedBackpack(wolf);
                wolf.GetComponentsInChildren<Container>(true).Single().GetInventory().AddItem(World.Item("Resin"));
                API.CaptureCreature(wolf, stone);
                Host.Step(0.1f);
                // Capturing stores level and XP on the stone, and its tooltip shows them against
                // the next threshold of 3200.
                Assert.EndsWith("\n\n<color=orange>Level 3 | XP 2000/3200</color>", stone.GetTooltip());
                released = API.ReleaseCreature(stone);
            });
            Assert.Equal((3, 2000), (released.GetLevel(), XP(released)));
            Assert.Equal("Resin", released.GetComponentsInChildren<Container>(true).Single().GetInventory().GetAllItems().Single().m_dropPrefab.name);
            // A stored level above the current maximum is brought down to it.
            Run(() => { API.CaptureCreature(Tame(), stone); stone.m_customData["TamedCreatureXP.Level"] = "9"; released = API.ReleaseCreature(stone); });
            Assert.Equal(6, released.GetLevel());
        }

        [Fact]
        public void AzuAutoStore_NeverStoresIntoACreatureBackpack()
        {
            Container backpack = null, chest = null;
            Run(() =>
            {
                var wolf = Tame();
                Zdo(wolf).Set("TamedCreatureXP.HasBackpack", true);
                CreatureBackpack.EnsureAttachedBackpack(wolf);
                backpack = wolf.GetComponentsInChildren<Container>(true).Single();
                // A plain wood chest acts as the control: it must be registered with the
                // auto-store, while the backpack must not be.
                chest = new GameObject("piece_chest_wood").AddComponent<Container>();
            });
            Assert.Contains(chest, Boxes.Containers);
            Assert.DoesNotContain(backpack, Boxes.Containers);
        }
    }
}
