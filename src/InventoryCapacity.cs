/*
 * Raises the player's inventory slot count past the game's cap of NativeSlotCap when mod content
 * is allowed. The patch inserts a call to ExpandSlots into PlayerInventory.CheckSlots just before
 * it spawns the slots. ExpandSlots only ever raises availableSlots, using CurrentCapacity for
 * skill and furniture slots and, on load, the highest saved slot that still holds items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ES3Internal;
using HarmonyLib;
using UnityEngine;

namespace CoolStuffMod;

[HarmonyPatch(typeof(PlayerInventory), nameof(PlayerInventory.CheckSlots))]
internal static class InventoryCapacity
{
    private const int NativeBaseSlots = 5;
    private const int NativeSlotCap = 10;
    private const int ExpandedSlotCount = 11;

    // Raise availableSlots right before CheckSlots calls SpawnItemSlots().
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo availableSlots = typeof(PlayerInventory).GetField("availableSlots",
            BindingFlags.Instance | BindingFlags.NonPublic);
        MethodInfo spawnSlots = typeof(PlayerInventory).GetMethod(nameof(PlayerInventory.SpawnItemSlots));
        MethodInfo expand = typeof(InventoryCapacity).GetMethod(nameof(ExpandSlots), BindingFlags.NonPublic | BindingFlags.Static);
        List<CodeInstruction> code = instructions.ToList();
        // Single throws unless SpawnItemSlots is called exactly once, so an unexpected method body
        // fails at patch time.
        CodeInstruction spawn = code.Single(instruction => Equals(instruction.operand, spawnSlots));
        int spawnIndex = code.IndexOf(spawn);
        if (spawnIndex == 0 || code[spawnIndex - 1].opcode != OpCodes.Ldarg_0) throw new InvalidOperationException("The game's inventory slot creation order has changed.");
        // The existing ldarg_0 meant for SpawnItemSlots becomes the owner for ldflda; ExpandSlots
        // consumes that field address, the inventory and CheckSlots's first argument as load, and
        // a new ldarg_0 restores the receiver for the original call.
        code.InsertRange(spawnIndex,
        [
            new CodeInstruction(OpCodes.Ldflda, availableSlots),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call, expand),
            new CodeInstruction(OpCodes.Ldarg_0),
        ]);
        return code;
    }

    private static void ExpandSlots(ref int originalSlots, PlayerInventory inventory, bool load)
    {
        if (!ModSessions.AllowsContent(inventory.player.Runner)) return;
        int furnitureSlots = inventory.player.WM.furnitureManager.extraItemSlots;
        originalSlots = Math.Max(originalSlots, CurrentCapacity(inventory, furnitureSlots));
        if (load) originalSlots = Math.Max(originalSlots, SavedSlotCount(originalSlots));
    }

    internal static int CurrentCapacity(PlayerInventory inventory, int furnitureSlots)
    {
        int requestedSlots = NativeBaseSlots + inventory.skills.extraItemSlots + furnitureSlots;
        bool hasBackpacker = inventory.skills.CheckIfSkillLearned(FieldConditioningPlugin.BackpackerSkillId);
        // Example: 5 base + 3 skill + 3 furniture requests 11, capped to 10, which becomes 11 only
        // with Backpacker; a request of 9 gives 9 either way.
        return ExpandedCapacity(Math.Min(requestedSlots, NativeSlotCap), requestedSlots, hasBackpacker);
    }

    internal static int ExpandedCapacity(int nativeSlots, int requestedSlots, bool hasBackpacker)
        => hasBackpacker && requestedSlots >= ExpandedSlotCount ? Math.Max(nativeSlots, ExpandedSlotCount) : nativeSlots;

    private static int SavedSlotCount(int availableSlots)
    {
        if (availableSlots >= ExpandedSlotCount) return availableSlots;
        ES3Settings settings = new(ES3.Location.Cache);
        // Walks down from slot 10 to the current count and returns one past the highest saved slot
        // holding items: with 8 slots and items in ItemSlot9 the result is 10. Read errors are
        // logged and the scan continues.
        for (int index = NativeSlotCap; index >= availableSlots; index--)
        {
            string key = "ItemSlot" + index;
            try
            {
                if (!ES3.KeyExists(key, settings)) continue;
                SaveItemSlot slot = new();
                ES3.LoadInto(key, slot, settings);
                if (slot.amount > 0) return index + 1;
            }
            catch (Exception exception) { Debug.LogWarning("BetterCrime could not read " + key + ": " + exception.Message); }
        }
        return availableSlots;
    }
}
