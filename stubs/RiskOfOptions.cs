// Stand-in for Risk Of Options, the in-game settings page library: a plug-in of its own (guid
// com.rune580.riskofoptions) that keeps each mod's description, icon and options. A checkbox writes its
// setting when ticked.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.2")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    public static class ModSettingsManager
    {
        public static string Description { get; private set; }

        public static Sprite Icon { get; private set; }

        public static List<BaseOption> Options { get; } = new List<BaseOption>();

        public static void SetModDescription(string description) => Description = description;

        public static void SetModIcon(Sprite iconSprite) => Icon = iconSprite;

        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
    }

    public class CheckBoxOption : BaseOption
    {
        private readonly ConfigEntry<bool> configEntry;

        public CheckBoxOption(ConfigEntry<bool> configEntry) => this.configEntry = configEntry;

        public string Name => configEntry.Key;

        /// <summary>
        /// The box as shown; ticking it sets the setting.
        /// </summary>
        public bool Value
        {
            get => configEntry.Value;
            set => configEntry.Value = value;
        }
    }
}
