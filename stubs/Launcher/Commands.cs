// Stand-in for the player at the keyboard: each command does what a player does in the game, through the
// game's own methods, and prints what the game then shows.
using System;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using I2.Loc;
using UnityEngine;

class Commands
{
    const string Usage = "Commands: solo, online [CODE], friend CODE, join CODE, menu, text TERM, status, skills, learn ID, loot magazine|card, pickup N, use SLOT, store, buy NAME, wait SECONDS, open, place, deploy MAP, hurt N, armorhit N, device keypad|safe, fail keypad|safe code|fuse, fuses keypad|safe, lockpick basic|advanced POSITION, safe, dial N, bonuses, victory";

    static WorldManager World => WorldManager.Instance ? WorldManager.Instance : throw new InvalidOperationException("No world is loaded.");
    static FPP_Player Player => World.localPlayer ? World.localPlayer : throw new InvalidOperationException("No local player.");
    static string Text(string term) => LocalizationManager.GetTranslation(term) ?? term;
    static void Say(string text) => Console.WriteLine("  " + text);
    static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>() ?? throw new InvalidOperationException($"There is no {typeof(T).Name} here.");

    // Runs frames until the condition holds, for at most the given seconds.
    static void RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0; t < seconds && !done(); t += EngineLoop.FrameTime) EngineLoop.Step();
    }

    static bool Ready() => WorldManager.Instance && WorldManager.Instance.localPlayer && WorldManager.Instance.localPlayer.spawnedAndReady;

    public void Run(string[] words)
    {
        string arg = string.Join(" ", words.Skip(1));
        int Number(int index = 1) => int.Parse(words[index]);
        switch (words[0])
        {
            case "solo": Start(menu => menu.PlaySinglePlayer()); break;
            case "online": Start(menu => menu.PlayOnline(arg)); break;
            case "join": Start(menu => menu.JoinSession(arg)); break;
            case "friend": Friend(arg); break;
            case "menu":
                World.QuitToMenu();
                RunUntil(() => UnityEngine.Object.FindObjectOfType<MainMenu>(), 1f);
                Say("Main menu: " + (bool)UnityEngine.Object.FindObjectOfType<MainMenu>());
                break;
            case "text": Say(LocalizationManager.GetTranslation(arg) ?? "(no text)"); break;
            case "status": Status(); break;
            case "skills":
                foreach (var skill in Player.skillManager.skills)
                    Say($"{skill.skillID} | {Text(skill.skillName)} | learned: {skill.learned}" + (skill.otherSkillRequired ? " | needs " + skill.otherSkillRequired.skillID : ""));
                break;
            case "learn":
                Player.skillManager.LearnSkill(arg);
                Say($"{arg} learned: {Player.skillManager.CheckIfSkillLearned(arg)}");
                break;
            case "loot": Loot(arg == "card"); break;
            case "pickup": Pickup(Number()); break;
            case "use":
                Player.inventory.UseItem(Number());
                EngineLoop.Step();
                Status();
                break;
            case "store": Store(); break;
            case "buy": Buy(arg); break;
            case "wait": EngineLoop.Run(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); break;
            case "open":
                Find<DropBox>().Break(Player);
                var weapons = Player.weaponManager;
                Say($"Placement mode: {weapons.furnitureMode} {(weapons.assignedFurniture ? Text(weapons.assignedFurniture.furnitureName) : "")}");
                break;
            case "place": Place(); break;
            case "deploy":
                var departure = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
                Find<Pinboard>().ChooseMap(arg);
                RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle != departure && Ready(), 3f);
                Say("Map: " + World.loadedMapName);
                break;
            case "hurt": Player.TakeDamage(Number()); Say($"Health: {Player.maxDamage - Player.damage:0.##}"); break;
            case "armorhit": Player.RPC_DealDamageToArmor(Number()); Say($"Armor: {Player.armorHealth:0.##} worn: {Player.hasArmor}"); break;
            case "device": Device(words[1]); break;
            case "fail":
                var device = (NetworkBehaviour)(words[1] == "keypad" ? Find<Keypad>() : Find<ElectronicSafe>());
                if (device is Keypad k) { if (words[2] == "fuse") k.RPC_AttemptsLowerFuse(); else k.RPC_AttemptsLower(); }
                else { var s = (ElectronicSafe)device; if (words[2] == "fuse") s.RPC_AttemptsLowerFuse(); else s.RPC_AttemptsLower(); }
                Device(words[1]);
                break;
            case "fuses": Fuses(words[1]); break;
            case "lockpick": Lockpick(words[1], float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture)); break;
            case "safe":
                Find<SafeMinigame>().BeginMinigame(Player, Find<Safe>());
                EngineLoop.Step();
                Say("Safe minigame begun; combination " + string.Join(", ", Find<Safe>().values));
                break;
            case "dial": Dial(Number()); break;
            case "bonuses": Bonuses(); break;
            case "victory":
                Find<VictoryManager>().Activate();
                EngineLoop.Step();
                Say("Victory.");
                break;
            default: Say(Usage); break;
        }
    }

    static void Start(Func<MainMenu, System.Collections.IEnumerator> play)
    {
        var menu = Find<MainMenu>();
        menu.StartCoroutine(play(menu));
        RunUntil(Ready, 3f);
        if (!Ready()) { Say("Still at the main menu."); return; }
        var runner = World.Runner;
        Say($"{World.loadedMapName} loaded: {runner.GameMode}, master: {runner.IsSinglePlayer || runner.IsSharedModeMasterClient}, room: {runner.SessionInfo.Name}, visible: {runner.SessionInfo.IsVisible}");
    }

    // Another player's game, running this plug-in, hosts the room in this process.
    static void Friend(string code)
    {
        var runner = new GameObject("Friend's NetworkRunner").AddComponent<NetworkRunner>();
        UnityEngine.Object.DontDestroyOnLoad(runner.gameObject);
        var result = runner.StartGame(new StartGameArgs
        {
            GameMode = GameMode.Shared, SessionName = code, IsOpen = true,
            SessionProperties = new Dictionary<string, SessionProperty> { ["version"] = Application.version }
        }).Result;
        Say($"Friend's room {code}: {result.ShutdownReason} {result.ErrorMessage}");
    }

    static void Status()
    {
        var world = World;
        var player = Player;
        Say($"Health: {player.maxDamage - player.damage:0.###}/{player.maxDamage} | max stamina: {player.maxStamina} | armor: {player.armorHealth} worn: {player.hasArmor}");
        var slots = player.inventory.itemSlots;
        Say($"Inventory slots: {slots.Count}");
        for (int i = 0; i < slots.Count; i++)
            if (slots[i].assignedItem)
                Say($"  slot {i}: {Text(slots[i].assignedItem.itemName)} x{slots[i].amount} wear [{string.Join(", ", slots[i].damagesPerItem.Take(slots[i].amount))}]");
        Say($"Money: {world.sharedMoney} | XP: {world.gainedWorldXP} | map: {world.loadedMapName}");
        var bonusNames = world.bonusManager.allBonuses.Select(b => b.bonusName)
            .Concat(ES3PrefabDatabase.Instance.prefabs.Select(p => p ? p.GetComponent<Pickupable>() : null)
                .Where(p => p && p.assignedItem && p.assignedItem.isGoldenCard).Select(p => p.assignedItem.itemName)).Distinct();
        Say("Active bonuses: " + string.Join(", ", bonusNames.Where(world.bonusManager.CheckIfBonusActive).Select(Text)));
        var objects = world.Runner.GetAllNetworkObjects();
        Say("Placed furniture: " + string.Join(", ", objects.Select(o => o.GetComponent<FurnitureObject>()).Where(f => f && f.assignedFurniture).Select(f => Text(f.assignedFurniture.furnitureName))));
        Say($"Drones on their way: {objects.Count(o => o.GetComponent<DeliveryDrone>())} | boxes: " + string.Join(", ", objects.Select(o => o.GetComponent<DropBox>()).Where(b => b).SelectMany(b => b.spawnOnBreak).Select(c => c.name))
            + " | pickups: " + string.Join(", ", objects.Where(o => o.GetComponent<Pickupable>()).Select(o => $"{o.Id.Raw} {ItemName(o)}")));
        var properties = world.Runner.SessionInfo.Properties;
        Say("Room properties: " + (properties == null ? "" : string.Join(", ", properties.Select(p => $"{p.Key}={p.Value.PropertyValue}"))));
    }

    static void Loot(bool card)
    {
        var spawner = UnityEngine.Object.FindObjectsOfType<ExtraItemSpawner>().FirstOrDefault(s => card ? s.isGoldenCard : s.isSkillMagazine)
                      ?? throw new InvalidOperationException("There is no such loot spawner here.");
        spawner.lastSpawned = null;
        spawner.SpawnItem();
        Say("Pool: " + string.Join(", ", (spawner.lastPool ?? new List<NetworkObject>()).Select(ItemName)));
        if (!spawner.lastSpawned) { Say("Nothing spawned."); return; }
        Say($"Spawned pickup {spawner.lastSpawned.Id.Raw}: {ItemName(spawner.lastSpawned)}");
    }

    static string ItemName(NetworkObject pickup)
        => pickup && pickup.TryGetComponent(out Pickupable p) && p.assignedItem ? Text(p.assignedItem.itemName) : pickup ? pickup.name : "(gone)";

    // N is the pickup's network id, as status and loot show it.
    static void Pickup(int id)
    {
        var pickup = World.Runner.GetAllNetworkObjects().FirstOrDefault(o => o.Id.Raw == id)?.GetComponent<Pickupable>();
        if (!pickup) { Say($"There is no pickup {id}."); return; }
        pickup.Pickup(Player);
        var held = Player.weaponManager.heldObject;
        Say("Hand: " + (held ? held.name : "(empty)"));
        if (!held) return;
        foreach (var renderer in held.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.enabled && !r.forceRenderingOff))
        {
            var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            Say($"  shows {(mesh ? mesh.name : "no mesh")} ({(mesh ? mesh.vertexCount : 0)} vertices) printed with {renderer.sharedMaterial?.mainTexture?.name}");
        }
    }

    static IEnumerable<FurnitureButton> Entries(FurnitureWebsite website)
        => website.listPage.transform.Cast<Transform>().Select(t => t.GetComponent<FurnitureButton>()).Where(b => b && b.gameObject.activeSelf);

    static void Store()
    {
        var website = Find<FurnitureWebsite>();
        website.Open();
        EngineLoop.Run(1.1f);
        foreach (var entry in Entries(website))
        {
            var f = entry.furniture;
            bool locked = new[] { entry.reqStolenItems, entry.reqVIPStolenItems, entry.reqJobsCompleted, entry.reqChallengesCompleted, entry.reqItemListsCompleted, entry.reqInspectedJewelry,
                entry.reqSmeltedGoldBars, entry.reqGameWon, entry.reqTotalCreditsMade, entry.reqLevel, entry.reqHideoutExpansion, entry.reqAmountOfFurniture, entry.reqDLC }.Any(r => r);
            Say($"{Text(f.furnitureName)} | {f.cost} | {Text(f.storeDesc)} | unlock needed: {locked}");
        }
    }

    static void Buy(string name)
    {
        var website = Find<FurnitureWebsite>();
        var entry = Entries(website).FirstOrDefault(e => string.Equals(Text(e.furniture.furnitureName), name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException($"The store has no {name}.");
        int before = World.sharedMoney;
        entry.Select();
        website.OrderFurniture();
        var drones = UnityEngine.Object.FindObjectsOfType<DeliveryDrone>().Count();
        Say($"Money: {before} -> {World.sharedMoney} | drones on their way: {drones}");
    }

    static void Place()
    {
        var placed = Player.weaponManager.PlaceFurniture();
        if (!placed) { Say("Nothing placed."); return; }
        Say("Placed: " + Text(placed.GetComponent<FurnitureObject>().assignedFurniture.furnitureName));
        foreach (Transform part in placed.transform)
            if (part.GetComponent<MeshRenderer>() is MeshRenderer renderer && !renderer.forceRenderingOff)
                Say($"  part {part.name} at {part.localPosition} size {part.localScale}");
        foreach (var box in placed.GetComponents<BoxCollider>().Where(c => c.enabled))
            Say($"  collider at {box.center} size {box.size}");
    }

    static void Device(string which)
    {
        if (which == "keypad") { var k = Find<Keypad>(); Say($"Keypad: code attempts {k.attemptsLeft}, fuse attempts {k.attemptsLeftForFuse}"); }
        else { var s = Find<ElectronicSafe>(); Say($"Electronic safe: code attempts {s.attemptsLeft}, fuse attempts {s.attemptsLeftForFuse}"); }
    }

    static void Fuses(string which)
    {
        var device = which == "keypad" ? Find<Keypad>().gameObject : Find<ElectronicSafe>().gameObject;
        var minigame = Find<FuseMinigame>();
        minigame.BeginMinigame(Player, device);
        EngineLoop.Step();
        Say($"Fuses: {minigame.fuses.Count}, current {minigame.currentFuseIndex}");
        Overlay("Circuit Breaker fuse marker");
    }

    static void Lockpick(string kind, float position)
    {
        if (kind == "basic")
        {
            var game = Find<BasicLockpickMinigame>();
            game.BeginMinigame(Player);
            game.lockpick.rotY = position;
            Say($"Pick at {position}, unlock angle {game.unlockAngle}");
        }
        else
        {
            var game = Find<AdvancedLockpickMinigame>();
            game.BeginMinigame(Player);
            var spring = game.pins[game.pinIndex].spring;
            spring.localScale = new Vector3(spring.localScale.x, position, spring.localScale.z);
            Say($"Pin {game.pinIndex} spring at {position}");
        }
        EngineLoop.Step();
        Overlay("Steady Hands lock guide");
    }

    // Shows a screen overlay canvas and its parts' placement.
    static void Overlay(string name)
    {
        var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.name == name).ToArray();
        var canvas = canvases.LastOrDefault();
        Say($"{name}: {(canvas ? canvas.enabled ? "shown" : "hidden" : "none")} ({canvases.Length} on screen)");
        if (!canvas || !canvas.enabled) return;
        foreach (var rect in canvas.GetComponentsInChildren<RectTransform>().Skip(1))
            Say($"  {rect.name}: anchors {rect.anchorMin.x:0.###}-{rect.anchorMax.x:0.###}, position {rect.anchoredPosition}, size {rect.sizeDelta}");
    }

    static void Dial(int target)
    {
        var game = Find<SafeMinigame>();
        game.Turn(target - Mathf.RoundToInt(game.currentNumber));
        EngineLoop.Step();
        var source = game.audioSource;
        Say($"Dial {game.currentNumber}: number colour {(Color32)game.numberTxt.color}, click pitch {source.lastOneShotPitch:0.###} volume {source.lastOneShotVolume:0.###}");
    }

    static void Bonuses()
    {
        var stats = Find<PlayerStats>();
        stats.SpawnBonuses();
        foreach (var row in stats.bonusSpawns.Select(r => r.GetComponent<BonusUI>()))
            Say($"{Text(row.bonusNameTxt.text)} | {row.bonusDescTxt.text}");
        Say("Count: " + stats.bonusesCountTxt.text);
    }
}
