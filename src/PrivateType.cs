/*
 * Interactable categories, each switched on or off by its own setting.
 */
namespace ArtifactOfParallel
{
    internal enum PrivateType
    {
        Chest,
        EquipmentBarrel,
        LunarPod,
        VoidCradle,
        ShrineOfChance,
        Multishop,
        ItemBox,
    }
}
