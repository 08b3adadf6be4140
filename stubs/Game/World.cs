// Stand-in for the game's world, session start menu, scene loader, mission pinboard and loot spawners.
using System.Collections;
using System.Collections.Generic;
using Fusion;
using UnityEngine;
using UnityEngine.SceneManagement;

public class WorldManager : NetworkBehaviour
{
    public static WorldManager Instance;
    public FPP_Player localPlayer;
    public FurnitureManager furnitureManager;
    public BonusesManager bonusManager;
    public int sharedMoney = 20000;
    public string loadedMapName;
    public float gainedWorldXP;
    public NetworkObject playerPrefab;

    void Awake() => Instance = this;

    public override void Spawned()
    {
        sharedMoney = ES3.Load("sharedMoney", sharedMoney, GameContent.Cache);
        gainedWorldXP = ES3.Load("gainedWorldXP", gainedWorldXP, GameContent.Cache);
    }

    // Each peer spawns its own player; it sets localPlayer when it spawns.
    public void SpawnLocalPlayer() => Runner.Spawn(playerPrefab, transform.position);

    public void SaveWorld()
    {
        if (!HasStateAuthority) return;
        ES3.Save("sharedMoney", sharedMoney, GameContent.Cache);
        ES3.Save("gainedWorldXP", gainedWorldXP, GameContent.Cache);
        furnitureManager.SaveFurniture();
    }

    public void RPC_TriggerLoad(string scene, bool savePlayer)
    {
        SaveWorld();
        if (savePlayer && localPlayer) localPlayer.SavePlayer();
        LoadManager.Instance.TriggerLoad(scene, Runner.IsSinglePlayer);
    }

    public void QuitToMenu()
    {
        SaveWorld();
        if (localPlayer) localPlayer.SavePlayer();
        Runner.Shutdown();
        LoadManager.Instance.TriggerLoad("MainMenu", true);
    }
}

public class LoadManager : MonoBehaviour
{
    public static LoadManager Instance;
    public NetworkRunner runner;

    public void TriggerLoad(string scene, bool soloLoad)
    {
        Debug.Log("Loading " + scene + (soloLoad ? "." : " with the crew."));
        SceneManager.LoadScene(scene);
    }
}

public class MainMenu : MonoBehaviour
{
    public IEnumerator PlaySinglePlayer()
    {
        var runner = NewRunner();
        var task = runner.StartGame(new StartGameArgs { GameMode = GameMode.Single });
        while (!task.IsCompleted) yield return null;
        Started(runner, task.Result);
    }

    public IEnumerator PlayOnline(string roomCode)
    {
        var runner = NewRunner();
        var task = runner.StartGame(new StartGameArgs
        {
            GameMode = GameMode.Shared, SessionName = roomCode, IsOpen = true,
            SessionProperties = new Dictionary<string, SessionProperty> { ["version"] = Application.version }
        });
        while (!task.IsCompleted) yield return null;
        Started(runner, task.Result);
    }

    public IEnumerator JoinSession(string roomCode)
    {
        var runner = NewRunner();
        var task = runner.StartGame(new StartGameArgs { GameMode = GameMode.Shared, SessionName = roomCode });
        while (!task.IsCompleted) yield return null;
        Started(runner, task.Result);
    }

    static NetworkRunner NewRunner()
    {
        var go = new GameObject("NetworkRunner");
        DontDestroyOnLoad(go);
        return go.AddComponent<NetworkRunner>();
    }

    static void Started(NetworkRunner runner, StartGameResult result)
    {
        if (!result.Ok)
        {
            Debug.LogError($"Could not start the game: {result.ShutdownReason} {result.ErrorMessage}");
            Destroy(runner.gameObject);
            return;
        }
        LoadManager.Instance.runner = runner;
        LoadManager.Instance.TriggerLoad("PlayerHideout", runner.IsSinglePlayer);
    }
}

public class Pinboard : MonoBehaviour
{
    public List<string> maps = new List<string> { "Warehouse" };
    public string pendingMap;

    public void ChooseMap(string map)
    {
        if (maps.Contains(map)) pendingMap = map;
        else Debug.LogWarning("The pinboard has no job at " + map + ".");
    }

    void Update()
    {
        if (pendingMap != null)
        {
            var map = pendingMap;
            pendingMap = null;
            WorldManager.Instance.RPC_TriggerLoad(map, true);
        }
    }
}

public class ExtraItemSpawner : NetworkBehaviour
{
    public bool isSkillMagazine, isGoldenCard;
    public List<NetworkObject> randomItems = new List<NetworkObject>();
    public List<NetworkObject> lastPool;
    public NetworkObject lastSpawned;

    public void SpawnItem()
    {
        if (!HasStateAuthority || randomItems.Count == 0) return;
        lastPool = new List<NetworkObject>(randomItems);
        lastSpawned = Runner.Spawn(randomItems[Random.Range(0, randomItems.Count)], transform.position, transform.rotation);
    }
}
