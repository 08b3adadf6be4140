// Stand-in for the game's content: its prefabs, save database, Fusion prefab table, localization terms and scenes, built in code.
using System;
using System.Collections.Generic;
using ES3Internal;
using Fusion;
using I2.Loc;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class GameContent
{
    internal static ES3Settings Cache => new ES3Settings(ES3.Location.Cache);
    static Transform root;
    static int count;
    static NetworkObject player, drone, lockpick, drill, firstAid, ammo;
    static readonly List<NetworkObject> magazines = new List<NetworkObject>(), cards = new List<NetworkObject>();
    static readonly List<Furniture> store = new List<Furniture>();

    public static void Install()
    {
        var templates = new GameObject("Game prefabs");
        templates.SetActive(false);
        Object.DontDestroyOnLoad(templates);
        root = templates.transform;
        ES3PrefabDatabase.Instance = ScriptableObject.CreateInstance<ES3PrefabDatabase>();
        var loader = new GameObject("Load Manager");
        Object.DontDestroyOnLoad(loader);
        LoadManager.Instance = loader.AddComponent<LoadManager>();

        player = BuildPlayer();
        magazines.Add(Pickup("Backpacker Magazine", "item_magazine_backpacker", i => { i.isSkillBook = true; i.skillLearnID = "backpackerSkill"; }));
        magazines.Add(Pickup("Pack Mule Magazine", "item_magazine_packmule", i => { i.isSkillBook = true; i.skillLearnID = "packMuleSkill"; }));
        magazines.Add(Pickup("Cardio Magazine", "item_magazine_cardio", i => { i.isSkillBook = true; i.skillLearnID = "cardioSkill"; }));
        cards.Add(Pickup("Extra Cash Golden Card", "bonusExtraCash", i => i.isGoldenCard = true));
        cards.Add(Pickup("Quick Feet Golden Card", "bonusQuickFeet", i => i.isGoldenCard = true));
        lockpick = Pickup("Lockpick", "item_lockpick", i => { i.isWeapon = i.canBeRepaired = true; i.wearPerUse = 10f; });
        drill = Pickup("Drill", "item_drill", i => { i.isWeapon = i.canBeRepaired = true; i.wearPerUse = 20f; });
        firstAid = Pickup("First Aid Kit", "item_firstaid", i => i.isFirstAid = i.canStack = true);
        ammo = Pickup("Ammo Box", "item_ammo", i => i.isAmmo = i.canStack = true);
        store.Add(BuildFurniture("Geometric Shelf", "geometric shelf", "A plain shelf for your hideout.", 800, 5, 0));
        store.Add(BuildFurniture("Storage Rack", "storage rack", "+1 inventory slot.", 2500, 1, 1));
        var box = Net(new GameObject("Drop Box"));
        box.gameObject.AddComponent<DropBox>();
        drone = Net(new GameObject("Delivery Drone"));
        drone.gameObject.AddComponent<DeliveryDrone>().dropBoxPrefab = box;

        SceneManager.sceneLoaded += (scene, mode) => BuildScene(scene.name);
        SceneManager.LoadScene("MainMenu");
    }

    // A prefab under the inactive root: networked (GUID in the global prefab table) and saveable (ES3 prefab id).
    static NetworkObject Net(GameObject go)
    {
        go.transform.SetParent(root, false);
        count++;
        var networked = go.AddComponent<NetworkObject>();
        var guid = new NetworkObjectGuid($"6a3e0c1d-0000-4000-8000-{count:D12}");
        go.AddComponent<NetworkObjectPrefabData>().Guid = guid;
        var save = go.AddComponent<ES3Prefab>();
        save.prefabId = 7000 + count;
        ES3PrefabDatabase.Instance.prefabs.Add(save);
        NetworkProjectConfig.Global.PrefabTable.AddSource(new NetworkPrefabSourceStatic { AssetGuid = guid, Object = networked });
        return networked;
    }

    static GameObject Cube(string name, Transform parent, Vector3 size)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localScale = size;
        return go;
    }

    static NetworkObject BuildPlayer()
    {
        var go = new GameObject("Player");
        var networked = Net(go);
        go.AddComponent<FPP_Player>();
        var skills = go.AddComponent<PlayerSkills>();
        go.AddComponent<PlayerInventory>();
        go.AddComponent<WeaponManager>();
        Skill Add(string id, string name, string perk, int stamina, int slots, Skill required)
        {
            var skill = new GameObject(name).AddComponent<Skill>();
            skill.transform.SetParent(go.transform, false);
            skill.skillID = id;
            skill.skillName = "skill_" + id;
            skill.skillPerks.Add("skill_" + id + "_perk");
            skill.increaseStamina = stamina;
            skill.extraItemSlots = slots;
            skill.otherSkillRequired = required;
            LocalizationManager.Terms[skill.skillName] = name;
            LocalizationManager.Terms[skill.skillPerks[0]] = perk;
            skills.skills.Add(skill);
            return skill;
        }
        var backpacker = Add("backpackerSkill", "Backpacker", "+2 inventory slots", 0, 2, null);
        Add("packMuleSkill", "Pack Mule", "+2 inventory slots", 0, 2, backpacker);
        Add("cardioSkill", "Cardio", "+10 maximum stamina", 10, 0, null);
        return networked;
    }

    // A pickup with its item and the held prop the hands load from LootHandPrefabs/<item name>.
    static NetworkObject Pickup(string name, string term, Action<Item> kind)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name.Replace(" ", "");
        item.itemName = term;
        kind(item);
        var go = Cube(name, null, new Vector3(0.3f, 0.05f, 0.4f));
        var networked = Net(go);
        var pickup = go.AddComponent<Pickupable>();
        pickup.assignedItem = item;
        pickup.renderer = go.GetComponent<MeshRenderer>();
        item.itemDropPrefab = go;
        item.itemHoldingPrefab = Cube(item.name, root, new Vector3(0.2f, 0.03f, 0.28f));
        item.itemHoldingPrefab.AddComponent<CarriedLoot>();
        Resources.Add("LootHandPrefabs/" + item.name, item.itemHoldingPrefab);
        LocalizationManager.Terms[term] = name;
        return networked;
    }

    static Furniture BuildFurniture(string name, string term, string description, int cost, int limit, int slots)
    {
        var furniture = ScriptableObject.CreateInstance<Furniture>();
        furniture.name = name;
        furniture.furnitureName = term;
        furniture.storeDesc = term + " desc";
        furniture.cost = cost;
        furniture.maxLimit = limit;
        furniture.bonusItemSlots = slots;
        var go = new GameObject(name);
        furniture.prefab = Net(go);
        go.AddComponent<FurnitureObject>().assignedFurniture = furniture;
        Cube("Body", go.transform, new Vector3(1f, 1.8f, 0.4f)).transform.localPosition = new Vector3(0f, 0.9f, 0f);
        var shadow = new GameObject(name + " Shadow");
        shadow.transform.SetParent(root, false);
        var look = shadow.AddComponent<FurnitureShadow>();
        look.shadowMat = new Material(Shader.Find("Standard")) { name = "Placement preview" };
        shadow.AddComponent<BoxCollider>();
        Cube("Body", shadow.transform, new Vector3(1f, 1.8f, 0.4f)).GetComponent<MeshRenderer>().sharedMaterial = look.shadowMat;
        furniture.shadow = shadow;
        LocalizationManager.Terms[term] = name;
        LocalizationManager.Terms[furniture.storeDesc] = description;
        return furniture;
    }

    static T SceneObject<T>(string name, List<NetworkObject> sceneObjects) where T : Component
    {
        var go = new GameObject(name);
        sceneObjects.Add(go.AddComponent<NetworkObject>());
        return go.AddComponent<T>();
    }

    // A copy of a pickup prefab lying in the scene, unless its save pref says it was taken.
    static void Place(NetworkObject prefab, string savePref, List<NetworkObject> sceneObjects)
    {
        if (savePref != "" && ES3.Load(savePref, false, Cache)) return;
        var copy = Object.Instantiate(prefab);
        copy.GetComponent<Pickupable>().pickupSavePref = savePref;
        sceneObjects.Add(copy);
    }

    static void Spawner(string name, List<NetworkObject> pool, bool magazine, List<NetworkObject> sceneObjects)
    {
        var spawner = SceneObject<ExtraItemSpawner>(name, sceneObjects);
        spawner.isSkillMagazine = magazine;
        spawner.isGoldenCard = !magazine;
        spawner.randomItems.AddRange(pool);
    }

    static void BuildScene(string scene)
    {
        if (scene == "MainMenu")
        {
            new GameObject("Main Menu").AddComponent<MainMenu>();
            return;
        }
        if (scene != "PlayerHideout" && scene != "Warehouse") return;
        var runner = LoadManager.Instance.runner;
        if (!runner || !runner.IsRunning)
        {
            Debug.LogError(scene + " needs a running session.");
            return;
        }
        var objects = new List<NetworkObject>();
        var world = SceneObject<WorldManager>("World", objects);
        world.loadedMapName = scene;
        world.playerPrefab = player;
        world.furnitureManager = world.gameObject.AddComponent<FurnitureManager>();
        world.bonusManager = world.gameObject.AddComponent<BonusesManager>();
        if (scene == "PlayerHideout")
        {
            new GameObject("Pinboard").AddComponent<Pinboard>();
            var website = new GameObject("Furniture Website").AddComponent<FurnitureWebsite>();
            website.dronePrefab = drone;
            website.listPage = new GameObject("List Page", typeof(RectTransform));
            website.listPage.transform.SetParent(website.transform, false);
            website.listPage.SetActive(false);
            foreach (var furniture in store)
            {
                var entry = new GameObject(furniture.name + " Store Entry", typeof(RectTransform));
                entry.transform.SetParent(website.listPage.transform, false);
                var button = entry.AddComponent<FurnitureButton>();
                button.website = website;
                button.furniture = furniture;
                entry.AddComponent<Button>().onClick.AddListener(button.Select);
            }
            Place(lockpick, "hideoutLockpickTaken", objects);
            Place(drill, "hideoutDrillTaken", objects);
            DeviceContent.BuildHideout(objects);
        }
        else
        {
            Spawner("Skill Magazine Spawner", magazines, true, objects);
            Spawner("Golden Card Spawner", cards, false, objects);
            Place(firstAid, "", objects);
            Place(ammo, "", objects);
            DeviceContent.BuildMission(runner, objects);
        }
        runner.RegisterSceneObjects(objects);
        world.SpawnLocalPlayer();
    }
}
