// Stand-in for the game's hideout furniture: assets, placed objects, the store website and drone deliveries.
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

public class Furniture : ScriptableObject
{
    public string furnitureName, storeDesc, achievementOnPurchase = "", activateBonus = "";
    public Sprite storeImage;
    public int cost, maxLimit, bonusItemSlots;
    public NetworkObject prefab;
    public GameObject shadow;
}

public class FurnitureObject : NetworkBehaviour
{
    public Furniture assignedFurniture;
}

public class FurnitureShadow : MonoBehaviour
{
    public Material shadowMat;
}

public class FurnitureManager : NetworkBehaviour
{
    public int extraItemSlots;
    public bool loadedBonuses;

    IEnumerable<FurnitureObject> Placed() => Runner.GetAllNetworkObjects()
        .Select(o => o.GetComponent<FurnitureObject>()).Where(p => p && p.assignedFurniture);

    public int AmountOfFurniture(Furniture furniture) => Placed().Count(p => p.assignedFurniture == furniture);

    static bool InHideout => WorldManager.Instance.loadedMapName == "PlayerHideout";

    // The host brings the hideout's placed furniture back from the save.
    public override void Spawned()
    {
        if (!HasStateAuthority || !InHideout) return;
        foreach (var id in ES3.Load("PlacedFurniture", new List<long>(), GameContent.Cache))
        {
            var prefab = ES3PrefabDatabase.Instance.prefabs.Find(p => p && p.prefabId == id);
            if (prefab) Runner.Spawn(prefab.GetComponent<NetworkObject>());
        }
    }

    public void SaveFurniture()
    {
        if (HasStateAuthority && InHideout)
            ES3.Save("PlacedFurniture", Placed().Select(p => p.GetComponent<ES3Internal.ES3Prefab>().prefabId).ToList(), GameContent.Cache);
    }

    // Placed furniture's slot bonuses; the local inventory is refreshed when they change.
    void Update()
    {
        if (!Object || !Object.IsValid) return;
        int slots = Placed().Sum(p => p.assignedFurniture.bonusItemSlots);
        bool changed = slots != extraItemSlots;
        extraItemSlots = slots;
        loadedBonuses = true;
        var player = WorldManager.Instance ? WorldManager.Instance.localPlayer : null;
        if (changed && player && player.initializedManagers) player.inventory.CheckSlots(false);
    }
}

public class FurnitureWebsite : MonoBehaviour
{
    public GameObject listPage;
    public NetworkObject dronePrefab;
    public bool canBuy;
    Furniture selectedFurniture;

    public void Open() => listPage.SetActive(true);

    public void SelectFurniture(Furniture furniture)
    {
        selectedFurniture = furniture;
        Debug.Log($"Selected {furniture.furnitureName} ({furniture.cost}).");
    }

    public bool CheckIfCanBuy()
    {
        var world = WorldManager.Instance;
        var f = selectedFurniture;
        string why = !f ? "nothing is selected" : world.sharedMoney < f.cost ? "not enough money"
            : world.furnitureManager.AmountOfFurniture(f) >= f.maxLimit ? "its limit is reached" : null;
        canBuy = why == null;
        if (!canBuy) Debug.LogWarning($"Can't buy {(f ? f.furnitureName : "furniture")}: {why}.");
        return canBuy;
    }

    public void OrderFurniture()
    {
        if (!CheckIfCanBuy()) return;
        var world = WorldManager.Instance;
        var f = selectedFurniture;
        var drone = world.Runner.Spawn(dronePrefab, transform.position);
        if (!drone) return;
        world.sharedMoney -= f.cost;
        drone.GetComponent<DeliveryDrone>().toSpawnOnDrop = new List<GameObject> { f.prefab.gameObject };
        Debug.Log($"Ordered {f.furnitureName} for {f.cost}; a delivery drone is on its way.");
    }
}

public class FurnitureButton : MonoBehaviour
{
    public FurnitureWebsite website;
    public Furniture furniture;
    public bool reqStolenItems, reqVIPStolenItems, reqJobsCompleted, reqChallengesCompleted, reqItemListsCompleted, reqInspectedJewelry,
        reqSmeltedGoldBars, reqGameWon, reqTotalCreditsMade, reqLevel, reqHideoutExpansion, reqAmountOfFurniture, reqDLC;

    public void Select() => website.SelectFurniture(furniture);
}

public class DeliveryDrone : NetworkBehaviour
{
    public List<GameObject> toSpawnOnDrop = new List<GameObject>();
    public NetworkObject dropBoxPrefab;
    public float flightTime = 3f;
    float landAt;

    public override void Spawned() => landAt = Time.time + flightTime;

    void Update()
    {
        if (!HasStateAuthority || Time.time < landAt) return;
        var box = Runner.Spawn(dropBoxPrefab, transform.position);
        if (box)
        {
            box.GetComponent<DropBox>().spawnOnBreak = new List<GameObject>(toSpawnOnDrop);
            Debug.Log("The delivery drone dropped a box.");
        }
        Destroy(gameObject);
    }
}

public class DropBox : NetworkBehaviour
{
    public List<GameObject> spawnOnBreak = new List<GameObject>();

    // Furniture goes to the breaker's hands for placement; supplies drop as pickups.
    public void Break(FPP_Player player)
    {
        foreach (var content in spawnOnBreak)
        {
            if (content.TryGetComponent(out FurnitureObject furniture)) player.weaponManager.BeginPlacement(furniture.assignedFurniture);
            else Runner.Spawn(content.GetComponent<NetworkObject>(), transform.position + Vector3.up * 0.5f);
        }
        spawnOnBreak.Clear();
        Destroy(gameObject);
    }
}
