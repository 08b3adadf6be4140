// Stand-in for the game's run bonuses (BonusesManager, VictoryManager) and the stats panel that lists them (PlayerStats, BonusUI, RefreshLayoutUI).
using System;
using System.Collections.Generic;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[Serializable]
public class GameBonus
{
    public string bonusName, bonusTitle, bonusDesc;
    public GameBonus(string name, string title, string desc) { bonusName = name; bonusTitle = title; bonusDesc = desc; }
}

public class BonusesManager : NetworkBehaviour
{
    public List<GameBonus> allBonuses = new List<GameBonus>
    {
        new GameBonus("bonusExtraCash", "Extra Cash", "+10% money from loot"),
        new GameBonus("bonusQuickFeet", "Quick Feet", "+10% movement speed"),
        new GameBonus("bonusThickSkin", "Thick Skin", "-10% damage taken"),
        new GameBonus("bonusSilentSteps", "Silent Steps", "Quieter footsteps")
    };
    public List<string> activeBonuses = new List<string>();

    static ES3Settings Cache => new ES3Settings(ES3.Location.Cache);

    public override void Spawned() => LoadBonuses();

    public void ActivateBonus(string bonusName, bool giveXP)
    {
        if (!allBonuses.Exists(b => b.bonusName == bonusName)) { Debug.LogWarning("Unknown bonus " + bonusName); return; }
        if (activeBonuses.Contains(bonusName)) return;
        activeBonuses.Add(bonusName);
        ES3.Save("Bonus_" + bonusName, true, Cache);
        if (giveXP) WorldManager.Instance.gainedWorldXP += 10f;
        Debug.Log("Bonus activated: " + bonusName);
    }

    public bool CheckIfBonusActive(string bonusName) => activeBonuses.Contains(bonusName);

    public void LoadBonuses()
    {
        activeBonuses.Clear();
        foreach (var b in allBonuses)
            if (ES3.Load("Bonus_" + b.bonusName, false, Cache)) activeBonuses.Add(b.bonusName);
    }

    public void ResetBonuses()
    {
        foreach (var name in activeBonuses) ES3.Save("Bonus_" + name, false, Cache);
        activeBonuses.Clear();
    }
}

public class VictoryManager : NetworkBehaviour
{
    public void Activate()
    {
        Debug.Log("Victory! The run is over.");
        var world = WorldManager.Instance;
        if (world && world.bonusManager) world.bonusManager.ResetBonuses();
    }
}

public class BonusUI : MonoBehaviour
{
    public TextMeshProUGUI bonusNameTxt, bonusDescTxt;
    public Image bonusImage, clockImage;
    public Color goodCol = new Color(0.35f, 0.85f, 0.45f, 1f);
}

public class RefreshLayoutUI : MonoBehaviour
{
    public float spacing = 60f;

    // Stacks the active children top to bottom.
    public void Refresh()
    {
        int row = 0;
        for (int i = 0; i < transform.childCount; i++)
        {
            var child = transform.GetChild(i);
            if (child.gameObject.activeSelf) child.localPosition = new Vector3(0f, -spacing * row++, 0f);
        }
    }
}

public class PlayerStats : MonoBehaviour
{
    private FPP_Player player;
    public BonusUI bonus;
    public TextMeshProUGUI bonusesCountTxt;
    public List<GameObject> bonusSpawns = new List<GameObject>();
    public List<RefreshLayoutUI> layouts = new List<RefreshLayoutUI>();

    private void Update() => FindPlayer();

    void FindPlayer()
    {
        if (!player && WorldManager.Instance) player = WorldManager.Instance.localPlayer;
    }

    public void SpawnBonuses()
    {
        FindPlayer();
        foreach (var row in bonusSpawns) if (row) Destroy(row);
        bonusSpawns.Clear();
        var manager = WorldManager.Instance ? WorldManager.Instance.bonusManager : null;
        if (!manager) return;
        foreach (var b in manager.allBonuses)
        {
            if (!manager.CheckIfBonusActive(b.bonusName)) continue;
            var row = Instantiate(bonus, bonus.transform.parent);
            row.bonusNameTxt.text = b.bonusTitle;
            row.bonusNameTxt.color = row.goodCol;
            row.bonusDescTxt.text = b.bonusDesc;
            row.clockImage.enabled = true;
            row.gameObject.SetActive(true);
            bonusSpawns.Add(row.gameObject);
        }
        bonusesCountTxt.text = "(" + bonusSpawns.Count + "/" + manager.allBonuses.Count + ")";
    }
}
