using HarmonyLib;

namespace CoolStuffMod;

/// <summary>
/// Tool Care golden card: while it is active a used tool gains 25% less wear. All tool wear goes
/// through ItemSlot.DamageItem.
/// </summary>
[HarmonyPatch(typeof(ItemSlot), nameof(ItemSlot.DamageItem))]
internal static class ToolCareBonus
{
    internal const float WearFactor = 0.75f;

    private static void Prefix(ref float __1)
    {
        var world = WorldManager.Instance;
        if (world && RunCardBonus.ToolCare.IsActive(world.Runner)) __1 *= WearFactor;
    }
}
