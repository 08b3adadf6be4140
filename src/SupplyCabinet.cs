using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

namespace CoolStuffMod;

/// <summary>
/// Hideout furniture that has the game's delivery drone bring the crew first aid and ammo at the
/// start of each mission.
/// </summary>
internal static class SupplyCabinet
{
    /// <summary>
    /// The ID string doubles as the prefix of NameTerm, which MissionDeployment and the purchase
    /// count use to detect the cabinet.
    /// </summary>
    const string ContentId = "com.brilarix.coolstuffmod.supply-cabinet";
    internal const string NameTerm = ContentId + ".name";
    internal const int Price = 7500;
    internal const int PurchaseLimit = 1;
    internal const long SaveId = 6697382455916195846;

    internal static HideoutFurniture Create(Transform templates)
    {
        return new HideoutFurniture(templates, ContentId, "Supply Cabinet",
            "Sends the crew a supply shipment of first aid and ammo at the start of each mission while placed in the hideout.",
            Price, PurchaseLimit, SaveId, "3f0c6a52-8d1e-4b7a-9c25-6e4d2b81f0a7",
            "CoolStuffMod.SupplyCabinet.png", BuildModel);
    }

    /// <summary>
    /// Spawns the game's own delivery drone carrying one first aid and one ammo pickup from the
    /// save database. Throws when the game's drone or either supply is missing.
    /// </summary>
    internal static void Dispatch(WorldManager world)
    {
        var prefabs = ES3PrefabDatabase.Instance.prefabs.Where(prefab => prefab).Select(prefab => prefab.gameObject).ToList();
        GameObject Supply(Func<Item, bool> kind) => prefabs.FirstOrDefault(prefab => prefab.GetComponent<NetworkObject>()
            && prefab.TryGetComponent(out Pickupable pickup) && pickup.assignedItem && kind(pickup.assignedItem));
        var drone = prefabs.FirstOrDefault(prefab => prefab.GetComponent<DeliveryDrone>() && prefab.GetComponent<NetworkObject>());
        var firstAid = Supply(item => item.isFirstAid);
        var ammo = Supply(item => item.isAmmo);
        if (!drone || !firstAid || !ammo)
            throw new InvalidOperationException("The game's delivery drone and supply pickups were not found.");
        var sent = world.Runner.Spawn(drone.GetComponent<NetworkObject>(), world.localPlayer ? world.localPlayer.transform.position : Vector3.zero)
                   ?? throw new InvalidOperationException("The delivery drone could not be spawned.");
        sent.GetComponent<DeliveryDrone>().toSpawnOnDrop = new List<GameObject> { firstAid, ammo };
    }

    static void BuildModel(GameObject model, GameObject shadow)
    {
        var furniture = new FurnitureModel(model, shadow);
        var body = furniture.Solid(new Color32(88, 96, 72, 255));
        var dark = furniture.Solid(new Color32(36, 40, 34, 255));
        var red = furniture.Solid(new Color32(178, 52, 48, 255));
        var white = furniture.Solid(new Color32(226, 226, 218, 255));
        furniture.SetPlacementBounds(new Vector3(0f, 0.65f, 0f), new Vector3(1.02f, 1.30f, 0.50f));

        furniture.AddPart("Cabinet", new Vector3(0f, .66f, 0f), new Vector3(.98f, 1.20f, .46f), body);
        furniture.AddPart("Base", new Vector3(0f, .03f, 0f), new Vector3(1.02f, .06f, .50f), dark);
        furniture.AddPart("Left door", new Vector3(-.245f, .68f, .235f), new Vector3(.47f, 1.10f, .02f), body, collides: false);
        furniture.AddPart("Right door", new Vector3(.245f, .68f, .235f), new Vector3(.47f, 1.10f, .02f), body, collides: false);
        furniture.AddPart("Cross bar", new Vector3(-.245f, .90f, .25f), new Vector3(.20f, .06f, .01f), red, collides: false);
        furniture.AddPart("Cross post", new Vector3(-.245f, .90f, .25f), new Vector3(.06f, .20f, .01f), red, collides: false);
        furniture.AddPart("Ammo plate", new Vector3(.245f, .90f, .25f), new Vector3(.20f, .10f, .01f), white, collides: false);
    }
}
