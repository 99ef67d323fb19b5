/*
 * Adds a settings page through Risk Of Options, but only when that plugin is loaded. TryInit
 * checks the chainloader's plugin table for the GUID before calling Init. Init is the only method
 * here that touches RiskOfOptions types. It sets a description and an icon, then registers one
 * checkbox for each category toggle and one for debug logging.
 */
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.Options;

namespace ArtifactOfParallel
{
    internal static class RiskOfOptionsCompat
    {
        public const string Guid = "com.rune580.riskofoptions";

        public static void TryInit()
        {
            if (Chainloader.PluginInfos.ContainsKey(Guid))
            {
                Init();
            }
        }

        /// <summary>
        /// Keeping Init out of line means TryInit's body never references RiskOfOptions types, so
        /// TryInit can run even when that assembly is absent.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining
            | System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static void Init()
        {
            ModSettingsManager.SetModDescription("Splits chests, shrines and shops between players. The host's settings apply, read at the start of each stage.");
            // The icon is set only if ParallelArtifact.Def and its sprite already exist when this
            // runs.
            if (ParallelArtifact.Def && ParallelArtifact.Def.smallIconSelectedSprite)
            {
                ModSettingsManager.SetModIcon(ParallelArtifact.Def.smallIconSelectedSprite);
            }
            // Each checkbox is bound to the same config entry that PrivatePrefabs.IsEnabled reads.
            ModSettingsManager.AddOption(new CheckBoxOption(ModConfig.PrivateChests));
            ModSettingsManager.AddOption(new CheckBoxOption(ModConfig.PrivateEquipmentBarrels));
            ModSettingsManager.AddOption(new CheckBoxOption(ModConfig.PrivateLunarPods));
            ModSettingsManager.AddOption(new CheckBoxOption(ModConfig.PrivateVoidCradles));
            ModSettingsManager.AddOption(new CheckBoxOption(ModConfig.PrivateShrineOfChance));
            ModSettingsManager.AddOption(new CheckBoxOption(ModConfig.PrivateMultishops));
            ModSettingsManager.AddOption(new CheckBoxOption(ModConfig.PrivateItemBoxes));
            ModSettingsManager.AddOption(new CheckBoxOption(ModConfig.DebugLogging));
            DebugLog.Info("Risk Of Options settings page added.");
        }
    }
}
