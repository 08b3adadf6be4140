// Stand-in for the game's scene content of locks, minigames and the bonuses panel, built in code (the game's scenes can't be had here).
using System.Collections.Generic;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class DeviceContent
{
    public static void BuildMission(NetworkRunner runner, List<NetworkObject> sceneObjects)
    {
        Networked<Keypad>("Keypad", sceneObjects);
        Networked<ElectronicSafe>("Electronic Safe", sceneObjects);
        Networked<VictoryManager>("Victory", sceneObjects);

        var cam = new GameObject("Minigame Camera").AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 1.6f, 0f);

        new GameObject("Mechanical Safe").AddComponent<Safe>();
        var safeGame = new GameObject("Safe Minigame").AddComponent<SafeMinigame>();
        safeGame.audioSource = safeGame.gameObject.AddComponent<AudioSource>();
        safeGame.clickSound = new AudioClip { name = "safe dial click" };
        safeGame.numberTxt = Child<TextMeshProUGUI>(safeGame.transform, "Number");

        var basic = new GameObject("Basic Lockpick Minigame").AddComponent<BasicLockpickMinigame>();
        basic.mainCam = cam;
        basic.lockpick = Child<Lockpick>(basic.transform, "Lockpick");

        var advanced = new GameObject("Advanced Lockpick Minigame").AddComponent<AdvancedLockpickMinigame>();
        advanced.mainCam = cam;
        for (int i = 0; i < 5; i++)
        {
            var pin = Child<AdvancedPin>(advanced.transform, "Pin " + (i + 1));
            pin.spring = new GameObject("Spring").transform;
            pin.spring.SetParent(pin.transform, false);
            advanced.pins.Add(pin);
        }

        var fuseGame = new GameObject("Fuse Minigame").AddComponent<FuseMinigame>();
        fuseGame.mainCam = cam;
        for (int i = 0; i < 4; i++) fuseGame.fuses.Add(Child<Fuse>(fuseGame.transform, "Fuse " + (i + 1)));
        StatsPanel();
    }

    public static void BuildHideout(List<NetworkObject> sceneObjects)
    {
        Networked<VictoryManager>("Victory", sceneObjects);
        StatsPanel();
    }

    // The player's HUD panel of active bonuses.
    static void StatsPanel()
    {
        var stats = new GameObject("Player Stats", typeof(RectTransform), typeof(Canvas)).AddComponent<PlayerStats>();
        stats.bonusesCountTxt = Child<TextMeshProUGUI>(stats.transform, "Bonuses Count");
        var list = Child<RefreshLayoutUI>(stats.transform, "Bonuses");
        stats.layouts.Add(list);
        var row = Child<BonusUI>(list.transform, "Bonus");
        row.bonusImage = Child<Image>(row.transform, "Icon");
        row.bonusNameTxt = Child<TextMeshProUGUI>(row.transform, "Name");
        row.bonusDescTxt = Child<TextMeshProUGUI>(row.transform, "Description");
        row.clockImage = Child<Image>(row.transform, "Clock");
        row.gameObject.SetActive(false);
        stats.bonus = row;
    }

    static void Networked<T>(string name, List<NetworkObject> sceneObjects) where T : NetworkBehaviour
    {
        var go = new GameObject(name);
        sceneObjects.Add(go.AddComponent<NetworkObject>());
        go.AddComponent<T>();
    }

    static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }
}
