/*
 * Loads a fixed list of interactable spawn cards, attaches a ParallelOwner component to each
 * card's prefab and to any multishop terminal prefab, and records the card's category. Later
 * queries use that data to decide whether a spawn card, or a placed scene object matched by its
 * purchase display name token, is private. Whether a category counts as private depends on its
 * config toggle, which is read at query time. Both lookup tables are static and are filled only by
 * Init. Before Init runs they are empty, so every query answers false or null.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ArtifactOfParallel
{
    internal static class PrivatePrefabs
    {
        /// <summary>
        /// Public so the test command can load the same card that Init registers.
        /// </summary>
        public const string SmallChest = "RoR2/Base/Chest1/iscChest1.asset";

        /// <summary>
        /// Each entry pairs a path with its category. The order matters for cardByNameToken: when
        /// several cards share a display name token, the earliest entry here is the one that gets
        /// mapped.
        /// </summary>
        private static readonly (string path, PrivateType type)[] SpawnCards =
        {
            (SmallChest, PrivateType.Chest),
            ("RoR2/Base/Chest1StealthedVariant/iscChest1Stealthed.asset", PrivateType.Chest),
            ("RoR2/Base/Chest2/iscChest2.asset", PrivateType.Chest),
            ("RoR2/Base/GoldChest/iscGoldChest.asset", PrivateType.Chest),
            ("RoR2/Base/CategoryChest/iscCategoryChestDamage.asset", PrivateType.Chest),
            ("RoR2/Base/CategoryChest/iscCategoryChestHealing.asset", PrivateType.Chest),
            ("RoR2/Base/CategoryChest/iscCategoryChestUtility.asset", PrivateType.Chest),
            ("RoR2/DLC1/CategoryChest2/iscCategoryChest2Damage.asset", PrivateType.Chest),
            ("RoR2/DLC1/CategoryChest2/iscCategoryChest2Healing.asset", PrivateType.Chest),
            ("RoR2/DLC1/CategoryChest2/iscCategoryChest2Utility.asset", PrivateType.Chest),
            ("RoR2/Base/CasinoChest/iscCasinoChest.asset", PrivateType.Chest),
            ("RoR2/Base/EquipmentBarrel/iscEquipmentBarrel.asset", PrivateType.EquipmentBarrel),
            ("RoR2/Base/LunarChest/iscLunarChest.asset", PrivateType.LunarPod),
            ("RoR2/DLC1/VoidChest/iscVoidChest.asset", PrivateType.VoidCradle),
            ("RoR2/DLC1/VoidChest/iscVoidChestSacrificeOn.asset", PrivateType.VoidCradle),
            ("RoR2/DLC1/VoidTriple/iscVoidTriple.asset", PrivateType.VoidCradle),
            ("RoR2/Base/ShrineChance/iscShrineChance.asset", PrivateType.ShrineOfChance),
            ("RoR2/Base/ShrineChance/iscShrineChanceSandy.asset", PrivateType.ShrineOfChance),
            ("RoR2/Base/ShrineChance/iscShrineChanceSnowy.asset", PrivateType.ShrineOfChance),
            ("RoR2/Base/TripleShop/iscTripleShop.asset", PrivateType.Multishop),
            ("RoR2/Base/TripleShopLarge/iscTripleShopLarge.asset", PrivateType.Multishop),
            ("RoR2/Base/TripleShopEquipment/iscTripleShopEquipment.asset", PrivateType.Multishop),
            ("RoR2/Junk/TreasureCache/iscLockbox.asset", PrivateType.ItemBox),
            ("RoR2/DLC1/TreasureCacheVoid/iscLockboxVoid.asset", PrivateType.ItemBox),
            ("RoR2/DLC1/FreeChest/iscFreeChest.asset", PrivateType.ItemBox),
        };

        /// <summary>
        /// Keyed by the loaded card objects, so a lookup matches only cards that are those same
        /// objects.
        /// </summary>
        private static readonly Dictionary<SpawnCard, PrivateType> typeByCard = new Dictionary<SpawnCard, PrivateType>();
        /// <summary>
        /// Holds the first card seen for each purchase display name token. Item-box cards are never
        /// added.
        /// </summary>
        private static readonly Dictionary<string, InteractableSpawnCard> cardByNameToken = new Dictionary<string, InteractableSpawnCard>();

        public static void Init()
        {
            foreach (var (path, type) in SpawnCards)
            {
                // WaitForCompletion blocks until the load finishes, so Init runs synchronously. A
                // card that comes back missing or has no prefab is logged and skipped, and the
                // remaining paths still load.
                InteractableSpawnCard card = Addressables.LoadAssetAsync<InteractableSpawnCard>(path).WaitForCompletion();
                if (!card || !card.prefab)
                {
                    ArtifactOfParallelPlugin.Log.LogError($"Spawn card {path} not found.");
                    continue;
                }
                // Putting the component on the prefab means every instance spawned from it carries
                // one.
                AddOwner(card.prefab);
                // A multishop's terminal is a separate prefab, so it needs its own component.
                if (card.prefab.TryGetComponent(out MultiShopController multiShop) && multiShop.terminalPrefab)
                {
                    AddOwner(multiShop.terminalPrefab);
                }
                // The indexer overwrites, so if a card appeared twice, its last category would
                // stand.
                typeByCard[card] = type;
                if (type != PrivateType.ItemBox && card.prefab.TryGetComponent(out PurchaseInteraction purchase)
                    && !string.IsNullOrEmpty(purchase.displayNameToken) && !cardByNameToken.ContainsKey(purchase.displayNameToken))
                {
                    // The first one per token wins.
                    cardByNameToken[purchase.displayNameToken] = card;
                }
            }
        }

        /// <summary>
        /// The guard leaves at most one component per prefab, even when two cards share a prefab or
        /// Init runs again.
        /// </summary>
        private static void AddOwner(GameObject prefab)
        {
            if (!prefab.GetComponent<ParallelOwner>())
            {
                prefab.AddComponent<ParallelOwner>();
            }
        }

        /// <summary>
        /// Loads by path without consulting the lookup tables, so callers must check the result
        /// themselves.
        /// </summary>
        public static InteractableSpawnCard Load(string key)
        {
            return Addressables.LoadAssetAsync<InteractableSpawnCard>(key).WaitForCompletion();
        }

        /// <summary>
        /// A null or unregistered card is not private. A registered card is private only while its
        /// category's toggle is on.
        /// </summary>
        public static bool IsPrivate(SpawnCard card)
        {
            return card && typeByCard.TryGetValue(card, out PrivateType type) && IsEnabled(type);
        }

        /// <summary>
        /// Unlike IsPrivate, this ignores the config toggle.
        /// </summary>
        public static bool IsItemBox(SpawnCard card)
        {
            return card && typeByCard.TryGetValue(card, out PrivateType type) && type == PrivateType.ItemBox;
        }

        // Placed scene objects have no spawn card, so they are recognised by their display name token.
        public static InteractableSpawnCard FindCardForSceneObject(PurchaseInteraction purchase)
        {
            // Returns the card only when the token is known and its category is enabled; otherwise
            // it returns null.
            return purchase && !string.IsNullOrEmpty(purchase.displayNameToken)
                && cardByNameToken.TryGetValue(purchase.displayNameToken, out InteractableSpawnCard card)
                && IsPrivate(card)
                ? card
                : null;
        }

        /// <summary>
        /// Reports whether the token is a known private kind, with no toggle check. Item-box tokens
        /// are never recorded, so item boxes are not matched here.
        /// </summary>
        public static bool IsPrivateType(PurchaseInteraction purchase)
        {
            return purchase && !string.IsNullOrEmpty(purchase.displayNameToken) && cardByNameToken.ContainsKey(purchase.displayNameToken);
        }

        private static bool IsEnabled(PrivateType type)
        {
            // Any category not listed maps to no entry, which yields false.
            ConfigEntry<bool> entry = type switch
            {
                PrivateType.Chest => ModConfig.PrivateChests,
                PrivateType.EquipmentBarrel => ModConfig.PrivateEquipmentBarrels,
                PrivateType.LunarPod => ModConfig.PrivateLunarPods,
                PrivateType.VoidCradle => ModConfig.PrivateVoidCradles,
                PrivateType.ShrineOfChance => ModConfig.PrivateShrineOfChance,
                PrivateType.Multishop => ModConfig.PrivateMultishops,
                PrivateType.ItemBox => ModConfig.PrivateItemBoxes,
                _ => null,
            };
            // The entry's value is read on every call, so a change to a setting applies to the
            // next query.
            return entry != null && entry.Value;
        }
    }
}
