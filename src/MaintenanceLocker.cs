/*
 * Defines a purchasable hideout locker and the repair it grants when a mission starts. Create
 * builds the catalogue entry, and BuildModel builds its shape from coloured boxes. ApplyTo
 * collects a player's repairable tool stacks and hands them to RepairMostWorn. That method lowers
 * the single highest wear value among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CoolStuffMod;

internal static class MaintenanceLocker
{
    const string ContentId = "com.brilarix.coolstuffmod.maintenance-locker";
    internal const string NameTerm = ContentId + ".name";
    internal const int Price = 5000;
    internal const int PurchaseLimit = 1;
    internal const int RepairAmount = 15;

    internal static HideoutFurniture Create(Transform templates)
    {
        // The long number and GUID string are the furniture's fixed save and network identifiers,
        // passed through unchanged.
        return new HideoutFurniture(templates, ContentId, "Maintenance Locker",
            $"Restores {RepairAmount} durability to each crew member's most worn repairable tool at the start of each mission while placed in the hideout.",
            Price, PurchaseLimit, 6697382455916195850, "8de71777-dc88-47da-9857-eb32932fa365",
            "CoolStuffMod.MaintenanceLocker.png", BuildModel);
    }

    internal static void ApplyTo(FPP_Player player)
    {
        var inventory = player.inventory;
        // A player without an inventory or slot list is left untouched.
        if (!inventory || inventory.itemSlots == null) return;
        // Each tuple carries the slot's own damage list reference, so RepairMostWorn's write lands
        // in the slot.
        RepairMostWorn(inventory.itemSlots
            .Where(slot => slot && IsRepairableTool(slot.assignedItem))
            .Select(slot => (slot.damagesPerItem, slot.amount)));
    }

    /// <summary>
    /// Only items that are repairable and flagged as weapons qualify; loot, ammo, first aid, armour
    /// vests and car fuel are excluded even when repairable.
    /// </summary>
    static bool IsRepairableTool(Item item)
        => item && item.canBeRepaired && item.isWeapon && !item.isLoot && !item.isAmmo
           && !item.isFirstAid && !item.isArmorVest && !item.isCarFuel;

    /// <summary>
    /// Example: stacks ([10, 40], amount 2) and ([40, 70], amount 1). Only index 0 of the second
    /// stack is checked, and 40 is not above 40, so the first 40 becomes 25.
    /// </summary>
    internal static void RepairMostWorn(IEnumerable<(List<float> damages, int amount)> stacks)
    {
        List<float> target = null;
        int index = 0;
        float worst = 0f;
        foreach (var stack in stacks)
        {
            if (stack.damages == null) continue;
            // Only the first min(amount, damages.Count) entries are checked, so surplus list
            // entries beyond the stack size are ignored.
            var count = Math.Min(stack.amount, stack.damages.Count);
            for (var i = 0; i < count; i++)
            {
                var wear = stack.damages[i];
                // NaN and infinite values are skipped, and zero wear never qualifies; on ties the
                // earliest entry wins.
                if (float.IsFinite(wear) && wear > worst)
                {
                    target = stack.damages;
                    index = i;
                    worst = wear;
                }
            }
        }
        // With nothing worn, target stays null and nothing changes; otherwise wear never drops
        // below zero.
        if (target != null) target[index] = Math.Max(0f, worst - RepairAmount);
    }

    static void BuildModel(GameObject model, GameObject shadow)
    {
        var furniture = new FurnitureModel(model, shadow);
        var green = furniture.Solid(new Color32(63, 79, 85, 255));
        var door = furniture.Solid(new Color32(104, 123, 124, 255));
        var dark = furniture.Solid(new Color32(30, 42, 44, 255));
        var brass = furniture.Solid(new Color32(194, 146, 58, 255));
        // The centre y of 0.79 is half the 1.58 height, so the placement box sits on the floor.
        furniture.SetPlacementBounds(new Vector3(0f, 0.79f, 0f), new Vector3(0.98f, 1.58f, 0.47f));

        furniture.AddPart("Cabinet", new Vector3(0f, .80f, 0f), new Vector3(.93f, 1.48f, .40f), green);
        furniture.AddPart("Base", new Vector3(0f, .04f, 0f), new Vector3(.98f, .08f, .44f), dark);
        furniture.AddPart("Top", new Vector3(0f, 1.54f, 0f), new Vector3(.98f, .072f, .44f), green);
        furniture.AddPart("Left door", new Vector3(-.226f, .82f, .208f), new Vector3(.427f, 1.31f, .024f), door, collides: false);
        furniture.AddPart("Right door", new Vector3( .226f, .82f, .208f), new Vector3(.427f, 1.31f, .024f), door, collides: false);
        furniture.AddPart("Left handle", new Vector3(-.075f, .78f, .226f), new Vector3(.037f, .16f, .048f), dark, collides: false);
        furniture.AddPart("Right handle", new Vector3( .075f, .78f, .226f), new Vector3(.037f, .16f, .048f), dark, collides: false);
        furniture.AddPart("Service plate", new Vector3(.226f, 1.11f, .225f), new Vector3(.20f, .095f, .016f), brass, collides: false);
        // The three rows of vents sit at y = 1.335, 1.285 and 1.235 on each door.
        for (var i = 0; i < 3; i++)
        {
            var y = 1.335f - i * .050f;
            furniture.AddPart("Left vent", new Vector3(-.226f, y, .223f), new Vector3(.23f, .018f, .008f), dark, collides: false);
            furniture.AddPart("Right vent", new Vector3(.226f, y, .223f), new Vector3(.23f, .018f, .008f), dark, collides: false);
        }
    }
}
