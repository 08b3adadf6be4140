/*
 * Adds mod hideout furniture by cloning the shelf prefab named "geometric shelf" and its placement
 * preview, reshaping both through a caller-supplied callback, attaching a new Furniture asset and
 * registering the model through RegisteredPrefab. Once the prefab is registered on a runner,
 * AddStoreEntry puts a buy button into the furniture website's list. Two patches cover the
 * furniture names CountsPendingDelivery accepts: AmountOfFurniture also counts a copy that is
 * placed, being placed or still in delivery, and OrderFurniture lets only the host order, within
 * the limit and the shared money.
 */
using System;
using System.Linq;
using ES3Internal;
using Fusion;
using UnityEngine;
using UnityEngine.UI;

namespace CoolStuffMod;

internal sealed class HideoutFurniture
{
    private readonly Transform templates;
    private readonly RegisteredPrefab registration;
    private readonly int price;
    private readonly int limit;
    private readonly int itemSlots;
    private readonly string artwork;
    /// <summary>
    /// Receives the cloned model and placement preview during Build, before the Furniture asset is
    /// attached.
    /// </summary>
    private readonly Action<GameObject, GameObject> buildModel;
    /// <summary>
    /// Null until Build has run; AddStoreEntry matches store buttons against this asset.
    /// </summary>
    private Furniture furniture;

    internal HideoutFurniture(Transform templates, string contentId, string displayName, string description, int price, int limit,
        long saveId, string networkGuid, string artwork, Action<GameObject, GameObject> buildModel, int itemSlots = 0)
    {
        this.templates = templates;
        DisplayName = displayName;
        // Localisation terms derive from contentId: an id x gives x.name and x.description.
        NameTerm = contentId + ".name";
        DescriptionTerm = contentId + ".description";
        Description = description;
        this.price = price;
        this.limit = limit;
        this.itemSlots = itemSlots;
        this.artwork = artwork;
        this.buildModel = buildModel;
        registration = new RegisteredPrefab(saveId, networkGuid);
    }

    internal string DisplayName { get; }
    internal string NameTerm { get; }
    internal string DescriptionTerm { get; }
    internal string Description { get; }

    /// <summary>
    /// Scans every network object on the world's runner and matches by furniture name term, not
    /// asset identity, so a copy placed by any player counts.
    /// </summary>
    internal static bool IsPlacedIn(WorldManager world, string nameTerm)
        => world.Runner.GetAllNetworkObjects().Any(networkObject => networkObject
            && networkObject.TryGetComponent(out FurnitureObject placed)
            && placed.assignedFurniture
            && placed.assignedFurniture.furnitureName == nameTerm);

    internal void Register(NetworkPrefabTable table, ES3PrefabDatabase database)
    {
        if (!registration.Template) Build(database);
        registration.Register(table, database);
    }

    internal bool AddStoreEntry(FurnitureWebsite website, NetworkRunner runner)
    {
        // Nothing is added, and false returned, when the prefab is not registered on this runner,
        // the site has no list page, the list already holds a button for this furniture or no row
        // can serve as a template, so repeated calls add at most one entry.
        if (!registration.GetRegistered(runner) || !website.listPage) return false;
        FurnitureButton[] buttons = website.listPage.GetComponentsInChildren<FurnitureButton>(true);
        if (buttons.Any(button => button.furniture == furniture))
            return false;
        // Prefer the geometric shelf's row; fall back to the
        // first furniture row that has a button.
        FurnitureButton template = buttons.Where(button => button.furniture
                && button.GetComponent<Button>())
            .OrderByDescending(button => string.Equals(button.furniture.furnitureName, "geometric shelf", StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault();
        if (!template) return false;

        // Cloned under templates and moved into the list only once every field is set.
        FurnitureButton entry = UnityEngine.Object.Instantiate(template, templates);
        entry.name = "CoolStuffMod " + DisplayName + " Store Entry";
        entry.website = website;
        entry.furniture = furniture;
        // The entry is available without any unlock requirement.
        entry.reqStolenItems = false;
        entry.reqVIPStolenItems = false;
        entry.reqJobsCompleted = false;
        entry.reqChallengesCompleted = false;
        entry.reqItemListsCompleted = false;
        entry.reqInspectedJewelry = false;
        entry.reqSmeltedGoldBars = false;
        entry.reqGameWon = false;
        entry.reqTotalCreditsMade = false;
        entry.reqLevel = false;
        entry.reqHideoutExpansion = false;
        entry.reqAmountOfFurniture = false;
        entry.reqDLC = false;

        // The clone copied the original listener; make the selection its own.
        Button selection = entry.GetComponent<Button>();
        // Replacing the event drops persistent listeners too, which RemoveAllListeners would keep;
        // without it a click would still run the template's listener.
        selection.onClick = new Button.ButtonClickedEvent();
        selection.onClick.AddListener(entry.Select);

        // worldPositionStays false keeps the copied layout values, and the sibling index places
        // the entry directly after the row it was copied from.
        entry.transform.SetParent(template.transform.parent, false);
        entry.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
        entry.gameObject.SetActive(true);
        return true;
    }

    private void Build(ES3PrefabDatabase database)
    {
        // Furniture is decorative, but clone a trusted shelf and its authored
        // placement preview rather than making the base game validate an
        // entirely synthetic save record.
        FurnitureObject source = database.prefabs
            .Where(prefab => prefab)
            .Select(prefab => prefab.GetComponent<FurnitureObject>())
            .FirstOrDefault(candidate => candidate
                && candidate.assignedFurniture
                && string.Equals(candidate.assignedFurniture.furnitureName, "geometric shelf",
                    StringComparison.OrdinalIgnoreCase));
        if (!source || !source.assignedFurniture.shadow)
            throw new InvalidOperationException("The floor shelf and its placement preview are required to build " + DisplayName + ".");

        GameObject model = UnityEngine.Object.Instantiate(source.gameObject, templates);
        GameObject preview = UnityEngine.Object.Instantiate(source.assignedFurniture.shadow, templates);
        // Created fresh, not cloned, so every field the game reads is set explicitly below.
        Furniture asset = ScriptableObject.CreateInstance<Furniture>();
        try
        {
            model.name = DisplayName;
            preview.name = DisplayName + " Placement Preview";
            buildModel(model, preview);
            asset.name = DisplayName;
            asset.furnitureName = NameTerm; // Localized by the game's store/catalog.
            asset.storeDesc = DescriptionTerm;
            asset.storeImage = new LeafletArt(artwork).Icon;
            asset.cost = price;
            asset.maxLimit = limit;
            asset.bonusItemSlots = itemSlots;
            asset.achievementOnPurchase = "";
            asset.activateBonus = ""; // No world bonus object is installed.
            // prefab and shadow point at the clones and the model points back at the asset, so
            // placing this furniture spawns the mod model with the mod preview.
            asset.prefab = model.GetComponent<NetworkObject>();
            asset.shadow = preview;
            model.GetComponent<FurnitureObject>().assignedFurniture = asset;

            // Assigned last, so a failure leaves Build repeatable on the next Register call.
            registration.SetTemplate(model);
            furniture = asset;
        }
        catch
        {
            UnityEngine.Object.Destroy(model);
            UnityEngine.Object.Destroy(preview);
            UnityEngine.Object.Destroy(asset);
            throw;
        }
    }

    // Mod furniture whose owned count also includes pending and placed copies.
    private static bool CountsPendingDelivery(Furniture furniture)
        => furniture && (furniture.furnitureName == "com.brilarix.coolstuffmod.field-gear-rack.name"
            || furniture.furnitureName == ArmorDispenser.NameTerm
            || furniture.furnitureName == SupplyCabinet.NameTerm
            || furniture.furnitureName == MaintenanceLocker.NameTerm);

    // Reports one owned copy while mod furniture is placed, being placed or still on its way.
    [HarmonyLib.HarmonyPatch(typeof(FurnitureManager), nameof(FurnitureManager.AmountOfFurniture))]
    internal static class PurchaseCountPatch
    {
        private static void Postfix(FurnitureManager __instance, Furniture __0, ref int __result)
        {
            // Acts only after the game's count came back zero, for counted mod furniture in a
            // session allowing mod content, and never raises the result above 1.
            NetworkRunner runner = __instance.Runner;
            if (__result != 0 || !CountsPendingDelivery(__0) || !ModSessions.AllowsContent(runner)) return;
            // Also count a copy placed in the world, held in placement mode,
            // or pending on a live delivery drone or drop box.
            GameObject prefab = __0.prefab.gameObject;
            var world = WorldManager.Instance;
            // Only the local player's weapon manager is consulted for placement mode.
            var weapons = world
                && world.localPlayer ? world.localPlayer.weaponManager : null;
            // Drones and drop boxes count only on this runner and only when their spawn lists
            // contain this furniture's prefab.
            if ((world && world.Runner == runner && IsPlacedIn(world, __0.furnitureName))
                || ((weapons && weapons.furnitureMode && weapons.assignedFurniture == __0) || (UnityEngine.Object.FindObjectsOfType<DeliveryDrone>().Where(drone => drone.Runner == runner)
                    .Any(drone => drone.toSpawnOnDrop != null && drone.toSpawnOnDrop.Contains(prefab))
            || UnityEngine.Object.FindObjectsOfType<DropBox>().Where(box => box.Runner == runner)
                    .Any(box => box.spawnOnBreak != null && box.spawnOnBreak.Contains(prefab))))) __result = 1;
        }
    }

    // Only the host orders mod furniture, and only within its limit and the shared money.
    [HarmonyLib.HarmonyPatch(typeof(FurnitureWebsite), nameof(FurnitureWebsite.OrderFurniture))]
    internal static class OrderPatch
    {
        private static bool Prefix(FurnitureWebsite __instance, Furniture ___selectedFurniture)
        {
            Furniture selectedFurniture = ___selectedFurniture;
            if (!CountsPendingDelivery(selectedFurniture)) return true; // Unrelated furniture keeps the base behaviour.
            WorldManager manager = WorldManager.Instance; // Deliveries and drone timers are authoritative on the host.
            // Returning false skips the game's OrderFurniture, so without a world, without mod
            // content or off the host nothing is ordered and CheckIfCanBuy is not called.
            if (!manager || !ModSessions.AllowsContent(manager.Runner) || !manager.Runner.IsSinglePlayer && !manager.Runner.IsSharedModeMasterClient) return false;
            // Uses the patched count, so a copy still in delivery fills the limit: with maxLimit 1
            // and one drone carrying it, this fails even with enough money.
            if (manager.furnitureManager.AmountOfFurniture(selectedFurniture) < selectedFurniture.maxLimit && manager.sharedMoney >= selectedFurniture.cost) return true;
            // On a blocked order the site re-checks whether the item can be bought while the
            // original order is skipped.
            __instance.CheckIfCanBuy();
            return false;
        }
    }
}
