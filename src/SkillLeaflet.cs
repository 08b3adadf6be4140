/*
 * Defines one mod skill and the leaflet item that teaches it. RegisterSkill adds a Skill object to
 * the player's skill list, reusing any entry with the same ID. RegisterLeaflet builds the world
 * prefab on first use by copying a vanilla skill magazine from the ES3 prefab database. It then
 * hands the prefab to RegisteredPrefab for network and save registration. The localisation terms
 * all derive from SkillId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ES3Internal;
using Fusion;
using UnityEngine;

namespace CoolStuffMod;

/// <summary>
/// A replicated skill-magazine world prefab, retaining its own carried
/// appearance and exposing the one skill grant it teaches when a player picks
/// it up normally. The helper assigns only vanilla Skill and Item references;
/// it contains no skill-specific healing, lock, or safe logic.
/// </summary>
internal sealed class SkillLeaflet
{
    private readonly Transform templates;
    private readonly ManualLogSource log;
    private readonly LeafletArt art;
    private readonly string heldPrefabName;
    private readonly RegisteredPrefab registration;
    private readonly string prerequisiteId;
    private readonly int stamina;
    private readonly int slots;

    internal SkillLeaflet(Transform templates, ManualLogSource log, string skillId,
        string displayName, string bonusDescription, string artwork,
        string heldPrefabName, long savePrefabId, string prefabGuid,
        int stamina = 0, int slots = 0, string prerequisiteId = null)
    {
        this.templates = templates;
        this.log = log;
        SkillId = skillId;
        DisplayName = displayName;
        BonusDescription = bonusDescription;
        this.heldPrefabName = heldPrefabName;
        this.prerequisiteId = prerequisiteId;
        this.stamina = stamina;
        this.slots = slots;
        art = new LeafletArt(artwork);
        registration = new RegisteredPrefab(savePrefabId, prefabGuid);
    }

    internal string SkillId { get; }
    internal string DisplayName { get; }
    /// <summary>
    /// For a SkillId of "a.b" the terms are "a.b.name", "a.b.bonus" and "a.b.leaflet".
    /// </summary>
    internal string SkillNameTerm => SkillId + ".name";
    internal string BonusTerm => SkillId + ".bonus";
    internal string LeafletNameTerm => SkillId + ".leaflet";
    internal string HeldPrefabPath => $"LootHandPrefabs/{heldPrefabName}";
    internal string BonusDescription { get; }
    internal GameObject HeldLeaflet { get; private set; }

    internal void RegisterSkill(PlayerSkills playerSkills)
    {
        // Repeat calls are no-ops once a skill with this ID is present; destroyed or null entries
        // are skipped by the Unity truthiness check.
        if (playerSkills.skills.Any(skill => skill && skill.skillID == SkillId))
            return;

        var prerequisite = prerequisiteId == null ? null :
            playerSkills.skills.FirstOrDefault(skill => skill &&
                skill.skillID == prerequisiteId);
        // The prerequisite must already be in the list, so skills that depend on others have to be
        // registered after them.
        if (prerequisiteId != null && !prerequisite)
            throw new InvalidOperationException(
                $"The prerequisite {prerequisiteId} was missing for {DisplayName}.");

        var skillObject = new GameObject(DisplayName);
        // Parented without keeping world position, so the new skill sits under PlayerSkills like
        // the others.
        skillObject.transform.SetParent(playerSkills.transform, false);
        var skill = skillObject.AddComponent<Skill>();
        skill.skillID = SkillId;
        skill.skillName = SkillNameTerm;
        skill.skillImage = art.Icon;
        skill.skillPerks = new List<string> { BonusTerm };
        skill.increaseStamina = stamina;
        skill.extraItemSlots = slots;
        skill.otherSkillRequired = prerequisite;
        playerSkills.skills.Add(skill);
    }

    internal void RegisterLeaflet(NetworkPrefabTable table, ES3PrefabDatabase database)
    {
        // The template is built once and reused; if it has been destroyed, the Unity null check
        // makes the next call rebuild it.
        if (!registration.Template) CreateLeaflet(database);
        registration.Register(table, database);
    }

    /// <summary>Returns this runner's already-registered leaflet prefab.</summary>
    internal NetworkObject GetRegisteredLeaflet(NetworkRunner runner) =>
        registration.GetRegistered(runner);

    // The leaflet shares the game's own skill-magazine behaviour. This prefab
    // changes only appearance and the skill identifier assigned to that item.
    private void CreateLeaflet(ES3PrefabDatabase database)
    {
        // Picks the first active database prefab that has a NetworkObject and a skill-book item
        // that need not be carried. Its holding prefab must have CarriedLoot, and renderers must
        // be found on both the world and held models.
        var template = database.prefabs
            .Where(prefab => prefab && prefab.gameObject.activeSelf)
            .Select(prefab => prefab.GetComponent<Pickupable>())
            .FirstOrDefault(pickup => pickup &&
                pickup.GetComponent<NetworkObject>() &&
                pickup.assignedItem && pickup.assignedItem.isSkillBook &&
                !pickup.assignedItem.hasToBeCarried &&
                pickup.assignedItem.itemHoldingPrefab &&
                pickup.assignedItem.itemHoldingPrefab.GetComponent<CarriedLoot>() &&
                LeafletArt.FindRenderer(pickup.gameObject, pickup.renderer) &&
                LeafletArt.FindRenderer(pickup.assignedItem.itemHoldingPrefab, null));
        if (!template)
            throw new InvalidOperationException(
                "No compatible skill-magazine prefab was found in the game's save database.");

        var world = UnityEngine.Object.Instantiate(template.gameObject, templates);
        var held = UnityEngine.Object.Instantiate(
            template.assignedItem.itemHoldingPrefab, templates);
        // A copy of the item, so the edits below do not alter the vanilla magazine's item.
        var item = UnityEngine.Object.Instantiate(template.assignedItem);
        // Any exception destroys all three copies and rethrows, so the template stays unset and
        // the next RegisterLeaflet call tries again.
        try
        {
            world.name = $"CoolStuffMod {DisplayName} Leaflet";
            held.name = heldPrefabName;
            // The copied carried model must be visible whenever it appears in
            // a hand.
            held.SetActive(true);

            var pickup = world.GetComponent<Pickupable>();
            art.Apply(world, pickup.renderer);
            art.Apply(held, null);

            item.name = heldPrefabName;
            item.itemName = LeafletNameTerm;
            item.itemNameExtra = "";
            item.skillLearnID = SkillId;
            // The copied item points at the copied world and held prefabs, not at the vanilla
            // ones.
            item.itemDropPrefab = world;
            item.itemHoldingPrefab = held;
            item.itemSlotIcon = art.Icon;
            item.iconColor = Color.white;
            item.flipIconX = false;
            item.canStack = false;
            item.requiredPlayerPrefToSpawn = "";

            // The world pickup now carries the copied item, which is what ties the leaflet to this
            // SkillId when picked up.
            pickup.assignedItem = item;
            pickup.pickupSavePref = "";
            pickup.blockGeneratingPref = true;
            registration.SetTemplate(world);
            HeldLeaflet = held;
            log.LogInfo($"Built the {DisplayName} leaflet from the pickup setup on " +
                        $"{template.gameObject.name}.");
        }
        catch
        {
            UnityEngine.Object.Destroy(world);
            UnityEngine.Object.Destroy(held);
            UnityEngine.Object.Destroy(item);
            throw;
        }
    }
}
