/*
 * Builds golden-card items by cloning a qualifying golden card prefab from the game's save
 * database, repainting its dropped and held models with LeafletArt artwork and registering the
 * copy through RegisteredPrefab. Each GoldenCard builds its clones lazily on the first Register
 * call and reuses them afterwards. GoldenCardBonusesPanel then lists active card bonuses in the
 * bonus panel: a postfix on SpawnBonuses adds one entry per active card and records a bitmask of
 * the cards shown, and a postfix on Update rebuilds the panel whenever that mask changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ES3Internal;
using Fusion;
using UnityEngine;

namespace CoolStuffMod;

internal sealed class GoldenCard
{
    private readonly Transform templates;
    private readonly RegisteredPrefab registration;
    private readonly string artwork;
    private readonly string heldPrefabName;

    internal RunCardBonus Bonus { get; }
    internal string DisplayName { get; }
    internal string BonusDescription { get; }
    internal string HeldPrefabPath => "LootHandPrefabs/" + heldPrefabName;
    /// <summary>
    /// Set only by Build, so this and Icon stay null until Register has built the clones.
    /// </summary>
    internal GameObject HeldCard { get; private set; }
    internal Sprite Icon { get; private set; }

    internal GoldenCard(Transform templates, RunCardBonus bonus, string displayName, string bonusDescription, string artwork, string heldPrefabName, long saveId, string prefabGuid)
    {
        this.templates = templates;
        this.artwork = artwork;
        this.heldPrefabName = heldPrefabName;
        Bonus = bonus;
        DisplayName = displayName;
        BonusDescription = bonusDescription;
        registration = new RegisteredPrefab(saveId, prefabGuid);
    }

    internal void Register(NetworkPrefabTable table, ES3PrefabDatabase database)
    {
        // Build runs only while no template exists, so a later Register call reuses the first
        // clones rather than instantiating new ones.
        if (!registration.Template) Build(database);
        registration.Register(table, database);
    }

    internal NetworkObject GetRegistered(NetworkRunner runner) => registration.GetRegistered(runner);

    private void Build(ES3PrefabDatabase database)
    {
        // Takes the first active database prefab whose pickup is networked and whose item is a
        // golden card held in hand, not carried, with a carried-loot holding prefab. Both models
        // must also have a renderer LeafletArt can repaint.
        Pickupable source = database.prefabs
            .Where(prefab => prefab && prefab.gameObject.activeSelf)
            .Select(prefab => prefab.GetComponent<Pickupable>())
            .FirstOrDefault(pickup => pickup
                && pickup.GetComponent<NetworkObject>()
                && pickup.assignedItem
                && pickup.assignedItem.isGoldenCard
                && !pickup.assignedItem.hasToBeCarried
                && pickup.assignedItem.itemHoldingPrefab
                && pickup.assignedItem.itemHoldingPrefab.GetComponent<CarriedLoot>()
                && LeafletArt.FindRenderer(pickup.gameObject, pickup.renderer)
                && LeafletArt.FindRenderer(pickup.assignedItem.itemHoldingPrefab, null));
        if (!source) throw new InvalidOperationException("No compatible Golden Card prefab was found in the game's save database.");

        LeafletArt art = new(artwork);
        // The pickup model, held model and Item are copies, so the game's own golden card and its
        // Item asset keep their settings.
        GameObject pickupModel = UnityEngine.Object.Instantiate(source.gameObject, templates);
        GameObject heldModel = UnityEngine.Object.Instantiate(source.assignedItem.itemHoldingPrefab, templates);
        Item item = UnityEngine.Object.Instantiate(source.assignedItem);
        try
        {
            pickupModel.name = DisplayName;
            heldModel.name = heldPrefabName;
            heldModel.SetActive(true);
            Pickupable pickup = pickupModel.GetComponent<Pickupable>();
            ApplyArtwork(LeafletArt.FindRenderer(pickupModel, pickup.renderer), art.Icon.texture);
            ApplyArtwork(LeafletArt.FindRenderer(heldModel, null), art.Icon.texture);

            item.name = heldPrefabName;
            // From here the copied Item points at the cloned drop and holding models and the
            // artwork icon, so dropping or holding a mod card uses the mod models.
            item.itemName = Bonus.NameTerm;
            item.itemNameExtra = "";
            item.itemDropPrefab = pickupModel;
            item.itemHoldingPrefab = heldModel;
            item.itemSlotIcon = art.Icon;
            item.iconColor = Color.white; // Art must not be tinted.
            item.flipIconX = false;
            item.canStack = false;
            item.requiredPlayerPrefToSpawn = "";
            pickup.assignedItem = item;
            pickup.pickupSavePref = "";
            pickup.blockGeneratingPref = true;

            // Template, HeldCard and Icon are assigned last, so an earlier failure leaves them
            // unset and the next Register call tries Build again.
            registration.SetTemplate(pickupModel);
            HeldCard = heldModel;
            Icon = art.Icon;
        }
        catch
        {
            UnityEngine.Object.Destroy(pickupModel);
            UnityEngine.Object.Destroy(heldModel);
            UnityEngine.Object.Destroy(item);
            throw;
        }
    }

    private static void ApplyArtwork(MeshRenderer renderer, Texture2D texture)
    {
        // The cloned renderer still uses the source prefab's shared material, so editing it in
        // place would repaint the game's own card as well; a copy avoids that.
        Material material = new(renderer.sharedMaterial) // Preserve the source's transparent/leaflet shader.
        {
            mainTexture = texture, // Paint and sleeve share the same full-image card creative.
        };
        // The texture and a white tint also go into these named shader properties when the shader
        // has them, since some shaders read those instead of mainTexture.
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
        renderer.sharedMaterial = material;
    }
}

internal static class GoldenCardBonusesPanel
{
    /// <summary>
    /// Keyed weakly by PlayerStats, so a panel's state goes away with its PlayerStats, and only
    /// panels that SpawnPatch has filled get an entry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlayerStats, PanelState> Panels = new();

    private sealed class PanelState
    {
        internal int ActiveMask;
    }

    private static bool CanDisplay(FPP_Player player) => player && ModSessions.AllowsContent(player.Runner) && player.WM && player.WM.bonusManager && player.WM.bonusManager.Object && player.WM.bonusManager.Object.IsValid;

    /// <summary>
    /// Bit i is set when card i's bonus is active: with three cards where the first and third are
    /// active, the mask is 0b101, or 5.
    /// </summary>
    private static int ActiveMask(IReadOnlyList<GoldenCard> cards, NetworkRunner runner)
    {
        int mask = 0;
        for (int index = 0; index < cards.Count; index++) if (cards[index].Bonus.IsActive(runner)) mask |= 1 << index;
        return mask;
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerStats), nameof(PlayerStats.SpawnBonuses))]
    internal static class SpawnPatch
    {
        private static void Postfix(PlayerStats __instance, FPP_Player ___player)
        {
            BonusUI template = __instance.bonus;
            if (!CanDisplay(___player) || !template || !__instance.bonusesCountTxt) return;
            IReadOnlyList<GoldenCard> cards = FieldConditioningPlugin.Cards;
            int mask = ActiveMask(cards, ___player.Runner);
            for (int index = 0; index < cards.Count; index++)
            {
                if ((mask & (1 << index)) == 0) continue;
                GoldenCard card = cards[index];
                BonusUI clone = UnityEngine.Object.Instantiate(template, template.transform.parent);
                clone.transform.localScale = template.transform.localScale;
                clone.bonusNameTxt.text = card.DisplayName;
                clone.bonusNameTxt.color = clone.goodCol;
                clone.bonusDescTxt.text = "<sprite=0> " + card.BonusDescription;
                clone.bonusImage.sprite = card.Icon;
                clone.bonusImage.preserveAspect = true;
                clone.clockImage.enabled = false;
                clone.gameObject.SetActive(true);
                __instance.bonusSpawns.Add(clone.gameObject);
            }
            // The total counts every card, active or not, on top of the game's bonuses: with 20
            // game bonuses and 2 cards, four game entries plus one card shown reads (5/22).
            int total = ___player.WM.bonusManager.allBonuses.Count + cards.Count;
            __instance.bonusesCountTxt.text = string.Format("({0}/{1})", __instance.bonusSpawns.Count, total);
            // Stored after the clones exist, so RefreshPatch compares against the set of cards the
            // panel currently shows.
            Panels.GetValue(__instance, _ => new PanelState()).ActiveMask = mask;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerStats), "Update")]
    internal static class RefreshPatch
    {
        private static void Postfix(PlayerStats __instance, FPP_Player ___player)
        {
            // Skips panels never spawned, panels that cannot be shown and unchanged card sets, so
            // SpawnBonuses is not rerun every frame.
            if (!Panels.TryGetValue(__instance, out PanelState state)
                || !CanDisplay(___player)
                || state.ActiveMask == ActiveMask(FieldConditioningPlugin.Cards, ___player.Runner)) return;
            // Rerunning SpawnBonuses also reruns SpawnPatch, which stores the new mask and stops
            // further rebuilds until a bonus changes again.
            __instance.SpawnBonuses();
            foreach (RefreshLayoutUI layout in __instance.layouts) if (layout) layout.Refresh();
        }
    }
}
