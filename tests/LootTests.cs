/*
 * Tests how a stage's director spawns are split between players. Each object has a value. A player
 * keeps getting objects while their total stays within the target plus half the object's value.
 * Worked numbers from the comments and logs give a large chest 30, a small chest 15, a lunar pod
 * 25, a legendary chest 50 and a shrine of chance 20. The target is the total value divided by the
 * player count. Placed purchasables, item boxes, settings switches and the settings file are each
 * checked through the owners and PurchaseInteractions left after Game.Stage.
 */
using System.IO;
using System.Linq;
using ArtifactOfParallel;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LootTests
    {
        /// <summary>
        /// The blood shrine in this list is not marked private, so it stays as the one unsplit
        /// purchasable.
        /// </summary>
        private static readonly string[] Mixed =
        {
            "Base/GoldChest/iscGoldChest", Game.LargeChest, Game.LargeChest, Game.SmallChest, Game.SmallChest, Game.SmallChest,
            "Base/EquipmentBarrel/iscEquipmentBarrel", "Base/ShrineBlood/iscShrineBlood",
        };

        /// <summary>
        /// The deal is a string of each owner's x position and owner name. Equal strings for equal
        /// seeds show the split is repeatable.
        /// </summary>
        private static string Deal(ulong seed)
        {
            Game.Start(3, seed: seed);

            return string.Join(" ", Game.Stage(Mixed).Select(owner => $"{owner.transform.position.x}:{owner.OwnerName()}"));
        }

        [Fact]
        public void A_stage_is_dealt_between_three_players_the_same_way_for_the_same_seed()
        {
            string deal = Deal(7);
            ParallelOwner[] owners = Object.FindObjectsOfType<ParallelOwner>();

            Assert.All(owners, owner => Assert.True(owner.IsPrivate && owner.HasOwner));
            Assert.Equal(3, owners.Select(owner => owner.OwnerName()).Distinct().Count());
            // Only the blood shrine is left without a ParallelOwner.
            Assert.Single(Object.FindObjectsOfType<PurchaseInteraction>(), purchase => !purchase.GetComponent<ParallelOwner>());
            Assert.Equal(deal, Deal(7));
        }

        [Fact]
        public void An_object_is_kept_while_it_overshoots_the_target_by_at_most_half_its_value()
        {
            // Target 40: three chests of 30 go one each, the fourth would make 60 > 40 + 15.
            Game.Start(3);
            // Four large chests total 120 between 3 players, so only three of the four are kept.
            Assert.Equal(3, Game.Stage(new[] { Game.LargeChest, Game.LargeChest, Game.LargeChest, Game.LargeChest }).Length);

            // Target 45: the third makes 60 = 45 + 15 and is kept.
            Game.Start(2);
            ParallelOwner[] kept = Game.Stage(new[] { Game.LargeChest, Game.LargeChest, Game.LargeChest });
            Assert.Equal(3, kept.Length);
            // 90 between 2 players gives 45 each, and the third chest goes to one of the two.
            Assert.Equal(2, kept.Select(owner => owner.OwnerName()).Distinct().Count());
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void Nothing_is_split_with_fewer_than_two_players_or_with_the_artifact_off(int players, bool artifact)
        {
            Game.Start(players, artifact);
            // Four large chests are staged, plus a placed shrine of chance.
            ParallelOwner[] owners = Game.Stage(new[] { Game.LargeChest, Game.LargeChest, Game.LargeChest, Game.LargeChest }, "Base/ShrineChance/iscShrineChance");

            // No chest is dropped when nothing is split. All four stay, unowned and shared.
            Assert.Equal(4, owners.Length);
            Assert.All(owners, owner => Assert.False(owner.HasOwner || owner.IsPrivate));
            // That is 4 chests plus the placed shrine, which is not copied.
            Assert.Equal(5, Object.FindObjectsOfType<PurchaseInteraction>().Length);
        }

        [Fact]
        public void A_placed_purchasable_is_copied_per_player_when_it_fits_the_target_and_stays_shared_when_not()
        {
            // Private 60 and fixed 20 over 2 players: target 40, and 20 fits.
            Game.Start(2);
            ParallelOwner[] copies = Game.Stage(new[] { Game.LargeChest, Game.LargeChest }, "Base/ShrineChance/iscShrineChance")
                .Where(owner => owner.name.StartsWith("ShrineChance")).ToArray();
            Assert.Equal(new[] { "P1", "P2" }, copies.Select(owner => owner.OwnerName()).OrderBy(name => name));
            // Each copy stays at the placed shrine's z position.
            Assert.All(copies, copy => Assert.Equal(-10f, copy.transform.position.z));
            // No unowned purchasable is left, so the shared original does not stay beside its
            // copies.
            Assert.DoesNotContain(Object.FindObjectsOfType<PurchaseInteraction>(), purchase => !purchase.GetComponent<ParallelOwner>());

            // Private 15 and fixed 50: target 32.5, and 50 doesn't fit.
            Game.Start(2);
            Game.Stage(new[] { Game.SmallChest }, "Base/GoldChest/iscGoldChest");
            // The legendary chest stays as the one shared, available purchasable.
            Assert.Single(Object.FindObjectsOfType<PurchaseInteraction>(), purchase => !purchase.GetComponent<ParallelOwner>() && purchase.available);
        }

        [Fact]
        public void Item_boxes_go_to_the_player_whose_item_or_minion_spawned_them()
        {
            NetworkUser[] players = Game.Start(3);
            // P1 holds the item that spawns a lockbox.
            players[0].master.inventory.GiveItem(RoR2Content.Items.TreasureCache);
            // This drone master belongs to P2 through MinionOwnership, so its void lockbox goes to
            // P2.
            var drone = new GameObject("DroneMaster", typeof(Inventory), typeof(MinionOwnership)).AddComponent<CharacterMaster>();
            drone.minionOwnership.ownerMaster = players[1].master;
            drone.inventory.GiveItem(DLC1Content.Items.TreasureCacheVoid);
            // A master with no player owner gives an item box that stays unowned.
            var monster = new GameObject("MonsterMaster", typeof(Inventory)).AddComponent<CharacterMaster>();
            monster.inventory.GiveItem(DLC1Content.Items.FreeChest);
            // Both masters must survive the stage load so their items count on the new stage.
            Object.DontDestroyOnLoad(drone);
            Object.DontDestroyOnLoad(monster);

            ParallelOwner[] boxes = Game.Stage(new string[0]);
            Assert.Equal(new[] { "FreeChest(Clone) none", "Lockbox(Clone) P1", "LockboxVoid(Clone) P2" },
                boxes.Select(box => $"{box.name} {box.OwnerName()}").OrderBy(text => text));

            // The masters persist, so the next stage spawns the same boxes again, now all unowned.
            ModConfig.PrivateItemBoxes.Value = false;
            Assert.All(Game.Stage(new string[0]), box => Assert.False(box.HasOwner));
        }

        [Fact]
        public void Each_private_type_switch_leaves_its_type_shared_at_the_next_stage()
        {
            var cards = new (string setting, string card)[]
            {
                ("Chests", Game.SmallChest), ("EquipmentBarrels", "Base/EquipmentBarrel/iscEquipmentBarrel"), ("LunarPods", "Base/LunarChest/iscLunarChest"),
                ("VoidCradles", "DLC1/VoidChest/iscVoidChest"), ("ShrineOfChance", "Base/ShrineChance/iscShrineChanceSandy"), ("Multishops", "Base/TripleShop/iscTripleShop"),
            };

            foreach ((string setting, string card) in cards)
            {
                // Each pass starts a new run, which turns every private switch on again before one
                // is turned off.
                Game.Start(2);
                Assert.Contains(Game.Stage(new[] { card, card }), owner => owner.IsPrivate);
                // The switch is turned off through its settings page check box, which takes effect
                // at the next stage.
                ModSettingsManager.Options.Cast<CheckBoxOption>().Single(option => option.Name == setting).Value = false;
                Assert.All(Game.Stage(new[] { card, card }), owner => Assert.False(owner.IsPrivate));
            }
        }

        [Fact]
        public void The_settings_file_is_read_at_start_and_Debug_Logging_prints_the_split()
        {
            Game.Start(2);
            string path = Path.GetFullPath("BepInEx/config/next-start.cfg");
            // The file turns small chests off and logging on.
            File.WriteAllText(path, "[Private]\nChests = false\n\n[Debug]\nLogging = true\n");
            ModConfig.Init(new ConfigFile(path, false));

            try
            {
                // Only the two lunar pods are private. The small chest stays shared.
                string log = Game.Output(() => Assert.All(Game.Stage(new[] { Game.SmallChest, "Base/LunarChest/iscLunarChest", "Base/LunarChest/iscLunarChest" }),
                    owner => Assert.Equal(owner.name.StartsWith("LunarChest"), owner.IsPrivate)));

                Assert.Contains("Director spawns on teststage (artifact on, 2 players, before the split)", log);
                Assert.Contains("Settings: Chests=False EquipmentBarrels=True", log);
                // Shared 15 is the small chest and private 50 is the two lunar pods at 25 each.
                Assert.Contains("Stage teststage: players=2 shared=15 private=50", log);
                // 50 between 2 players gives a target of 25, so P1 gets one pod.
                Assert.Contains("P1: value=25 objects=1 [LunarChest 25]", log);
            }
            finally
            {
                // Binding back to the plug-in's own config file undoes the file's settings for
                // later tests, which share this static state.
                ModConfig.Init(Chainloader.PluginInfos[ArtifactOfParallelPlugin.PluginGuid].Instance.Config);
            }
        }
    }
}
