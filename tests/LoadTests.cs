/*
 * Checks that loading the plug-ins registers the artifact, marks the right purchasable prefabs
 * with ParallelOwner and builds a Risk Of Options settings page. The second test removes Risk Of
 * Options from the chainloader's plug-in table. It then shows the settings page is not built while
 * the table lacks it, and restores the table afterwards.
 */
using System.Linq;
using ArtifactOfParallel;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void Load_registers_the_artifact_marks_the_prefabs_and_adds_the_settings_page()
        {
            Game.Start(2);

            ArtifactDef def = Game.Artifact;
            Assert.Equal("Artifact of Parallel", Language.GetString(def.nameToken));
            Assert.StartsWith("Chests, shrines and shops", Language.GetString(def.descriptionToken));
            // Both artifact icons are 64 pixels across.
            Assert.Equal(64, def.smallIconSelectedSprite.texture.width);
            Assert.Equal(64, def.smallIconDeselectedSprite.texture.height);

            Assert.NotNull(Game.Card(Game.SmallChest).prefab.GetComponent<ParallelOwner>());
            Assert.NotNull(Game.Card("DLC1/FreeChest/iscFreeChest").prefab.GetComponent<ParallelOwner>());
            // For a multishop the component is on the terminal prefab that the shop spawns, not on
            // the shop itself.
            Assert.NotNull(Game.Card("Base/TripleShop/iscTripleShop").prefab.GetComponent<MultiShopController>().terminalPrefab.GetComponent<ParallelOwner>());
            // The blood shrine prefab gets no ParallelOwner, so it is never split.
            Assert.Null(Game.Card("Base/ShrineBlood/iscShrineBlood").prefab.GetComponent<ParallelOwner>());

            Assert.Equal(ParallelArtifact.Def.smallIconSelectedSprite, ModSettingsManager.Icon);
            // The settings page has eight check boxes, in this order: one per private type, then
            // logging.
            Assert.Equal(new[] { "Chests", "EquipmentBarrels", "LunarPods", "VoidCradles", "ShrineOfChance", "Multishops", "ItemBoxes", "Logging" },
                ModSettingsManager.Options.Cast<CheckBoxOption>().Select(option => option.Name));
        }

        [Fact]
        public void The_settings_page_is_added_only_when_Risk_Of_Options_is_loaded()
        {
            Game.Start(1);
            int options = ModSettingsManager.Options.Count;
            // Removing the entry makes TryInit see Risk Of Options as absent. The finally block
            // puts it back so later tests see the plug-in loaded again.
            Chainloader.PluginInfos.Remove(RiskOfOptionsCompat.Guid, out var info);

            try
            {
                RiskOfOptionsCompat.TryInit();
                Assert.Equal(options, ModSettingsManager.Options.Count);
            }
            finally
            {
                Chainloader.PluginInfos[RiskOfOptionsCompat.Guid] = info;
            }

            // With the entry restored, a second init adds the whole page again and doubles the
            // count.
            RiskOfOptionsCompat.TryInit();
            Assert.Equal(2 * options, ModSettingsManager.Options.Count);
            // This removes the duplicate second half, starting at index options, so later tests
            // see one page.
            ModSettingsManager.Options.RemoveRange(options, options);
        }
    }
}
