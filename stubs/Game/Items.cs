// Stand-in for the game's items, world pickups, held loot and Easy Save 3's prefab database of the game.
using System.Collections.Generic;
using ES3Internal;
using Fusion;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName, itemNameExtra = "", skillLearnID, requiredPlayerPrefToSpawn = "";
    public GameObject itemHoldingPrefab, itemDropPrefab;
    public Sprite itemSlotIcon;
    public Color iconColor = Color.white;
    public bool flipIconX, canStack, isSkillBook, isGoldenCard, hasToBeCarried, canBeRepaired, isWeapon, isLoot, isAmmo, isFirstAid, isArmorVest, isCarFuel;
    public float wearPerUse;
}

public class CarriedLoot : MonoBehaviour { }

public class Pickupable : NetworkBehaviour
{
    public Item assignedItem;
    public MeshRenderer renderer;
    public string pickupSavePref = "";
    public bool blockGeneratingPref;

    public void Pickup(FPP_Player player)
    {
        if (!player.inventory.AddItem(assignedItem)) return;
        // A scene pickup with a save pref is not generated again once taken.
        if (!blockGeneratingPref && !string.IsNullOrEmpty(pickupSavePref)) ES3.Save(pickupSavePref, true, GameContent.Cache);
        player.weaponManager.SpawnHandLoot(assignedItem);
        Destroy(gameObject);
    }
}

public class ES3PrefabDatabase : ScriptableObject
{
    public static ES3PrefabDatabase Instance;
    public List<ES3Prefab> prefabs = new List<ES3Prefab>();

    public Item FindItem(long prefabId)
    {
        var prefab = prefabs.Find(p => p && p.prefabId == prefabId);
        return prefab && prefab.TryGetComponent(out Pickupable pickup) ? pickup.assignedItem : null;
    }

    public long IdOf(Item item)
    {
        var prefab = prefabs.Find(p => p && p.TryGetComponent(out Pickupable pickup) && pickup.assignedItem == item);
        return prefab ? prefab.prefabId : 0;
    }
}
