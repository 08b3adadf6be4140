// Stand-in for the game's player: health and armor, skills, inventory slots and the hands (held loot, furniture placement).
using System.Collections.Generic;
using Fusion;
using UnityEngine;

public class FPP_Player : NetworkBehaviour
{
    public WorldManager WM;
    public PlayerSkills skillManager;
    public PlayerInventory inventory;
    public WeaponManager weaponManager;
    public bool isDead, hasArmor, initializedManagers, spawnedAndReady;
    public float damage, maxDamage = 100f, armorHealth, maxStamina = 100f;
    bool healthRegenerationCooldown, ressurecting;
    float regenerateAt;

    public override void Spawned()
    {
        if (!HasStateAuthority) return;
        WorldManager.Instance.localPlayer = this;
        InitManagers();
    }

    void InitManagers()
    {
        WM = WorldManager.Instance;
        skillManager = GetComponent<PlayerSkills>();
        inventory = GetComponent<PlayerInventory>();
        weaponManager = GetComponent<WeaponManager>();
        skillManager.player = inventory.player = weaponManager.player = this;
        skillManager.inventory = inventory;
        inventory.skills = skillManager;
        skillManager.LoadSkills();
        inventory.CheckSlots(true);
        inventory.LoadItems();
        initializedManagers = true;
        spawnedAndReady = true;
    }

    void Update()
    {
        if (initializedManagers && HasStateAuthority) PlayerHealth();
    }

    // Natural recovery: 1% of maximum health once a second, paused for 10 s after a hit.
    public void PlayerHealth()
    {
        if (healthRegenerationCooldown && Time.time >= regenerateAt) healthRegenerationCooldown = false;
        if (healthRegenerationCooldown || ressurecting || isDead || damage <= 0f) return;
        if (Time.time < regenerateAt + 1f) return;
        regenerateAt = Time.time;
        damage = Mathf.Max(0f, damage - maxDamage * 0.01f);
    }

    public void TakeDamage(float amount)
    {
        if (isDead || amount <= 0f) return;
        damage = Mathf.Min(maxDamage, damage + amount);
        healthRegenerationCooldown = true;
        regenerateAt = Time.time + 10f;
        if (damage >= maxDamage)
        {
            isDead = true;
            Debug.Log("The player is down.");
        }
    }

    public void RPC_DealDamageToArmor(float amount)
    {
        if (!hasArmor) return;
        armorHealth = Mathf.Max(0f, armorHealth - amount);
        if (armorHealth <= 0f) hasArmor = false;
    }

    public void SavePlayer() => inventory.SaveItems();
}

public class Skill : MonoBehaviour
{
    public string skillID, skillName;
    public Sprite skillImage;
    public List<string> skillPerks = new List<string>();
    public int increaseStamina, extraItemSlots;
    public Skill otherSkillRequired;
    public bool learned;
}

public class PlayerSkills : MonoBehaviour
{
    public FPP_Player player;
    public PlayerInventory inventory;
    public List<Skill> skills = new List<Skill>();
    public int extraItemSlots;

    public void LoadSkills()
    {
        extraItemSlots = 0;
        foreach (var skill in skills)
        {
            skill.learned = ES3.Load("Skill_" + skill.skillID, false, GameContent.Cache);
            if (!skill.learned) continue;
            player.maxStamina += skill.increaseStamina;
            extraItemSlots += skill.extraItemSlots;
        }
    }

    public bool CheckIfSkillLearned(string id) => skills.Exists(s => s && s.skillID == id && s.learned);

    public void LearnSkill(string id)
    {
        var skill = skills.Find(s => s && s.skillID == id);
        if (!skill || skill.learned)
        {
            Debug.LogWarning(skill ? $"{id} is already learned." : $"There is no skill {id}.");
            return;
        }
        if (skill.otherSkillRequired && !skill.otherSkillRequired.learned)
        {
            Debug.LogWarning($"{id} needs {skill.otherSkillRequired.skillID} first.");
            return;
        }
        skill.learned = true;
        player.maxStamina += skill.increaseStamina;
        extraItemSlots += skill.extraItemSlots;
        ES3.Save("Skill_" + id, true, GameContent.Cache);
        Debug.Log("Learned skill " + id + ".");
        inventory.CheckSlots(false);
    }
}

public class SaveItemSlot
{
    public int amount;
    public long prefabId;
    public string itemName;
    public List<float> damagesPerItem = new List<float>();
}

public class ItemSlot : MonoBehaviour
{
    public Item assignedItem;
    public int amount;
    public List<float> damagesPerItem = new List<float>();

    public void DamageItem(int index, float wear) => damagesPerItem[index] += wear;

    public void Consume()
    {
        amount--;
        if (damagesPerItem.Count > 0) damagesPerItem.RemoveAt(0);
        if (amount <= 0) { amount = 0; assignedItem = null; }
    }
}

public class PlayerInventory : MonoBehaviour
{
    public FPP_Player player;
    public PlayerSkills skills;
    public List<ItemSlot> itemSlots = new List<ItemSlot>();
    int availableSlots;

    public void CheckSlots(bool load)
    {
        int before = itemSlots.Count;
        availableSlots = Mathf.Min(5 + skills.extraItemSlots + player.WM.furnitureManager.extraItemSlots, 10);
        SpawnItemSlots();
        if (!load && itemSlots.Count != before) Debug.Log($"Inventory slots: {before} -> {itemSlots.Count}.");
    }

    public void SpawnItemSlots()
    {
        while (itemSlots.Count < availableSlots)
        {
            var slot = new GameObject("ItemSlot" + itemSlots.Count).AddComponent<ItemSlot>();
            slot.transform.SetParent(transform, false);
            itemSlots.Add(slot);
        }
    }

    public bool AddItem(Item item)
    {
        var slot = item.canStack ? itemSlots.Find(s => s.assignedItem == item) : null;
        if (!slot) slot = itemSlots.Find(s => !s.assignedItem);
        if (!slot)
        {
            Debug.LogWarning("No free inventory slot for " + item.name + ".");
            return false;
        }
        slot.assignedItem = item;
        slot.amount++;
        slot.damagesPerItem.Add(0f);
        Debug.Log($"Picked up {item.name} into slot {itemSlots.IndexOf(slot)}.");
        return true;
    }

    public void UseItem(int slotIndex)
    {
        var slot = slotIndex >= 0 && slotIndex < itemSlots.Count ? itemSlots[slotIndex] : null;
        var item = slot ? slot.assignedItem : null;
        if (!item)
        {
            Debug.LogWarning($"Slot {slotIndex} holds nothing to use.");
            return;
        }
        if (item.isSkillBook)
        {
            if (skills.CheckIfSkillLearned(item.skillLearnID)) { Debug.LogWarning("You already know " + item.skillLearnID + "."); return; }
            skills.LearnSkill(item.skillLearnID);
            if (skills.CheckIfSkillLearned(item.skillLearnID)) slot.Consume();
        }
        else if (item.isGoldenCard)
        {
            var bonuses = player.WM.bonusManager;
            if (bonuses.CheckIfBonusActive(item.itemName)) { Debug.LogWarning(item.itemName + " is already active."); return; }
            bonuses.ActivateBonus(item.itemName, true);
            slot.Consume();
        }
        else if (item.isWeapon && item.canBeRepaired)
        {
            slot.DamageItem(0, item.wearPerUse);
            Debug.Log($"Used {item.name}; wear {slot.damagesPerItem[0]}.");
        }
        else Debug.LogWarning(item.name + " can't be used here.");
    }

    public void SaveItems()
    {
        var db = ES3PrefabDatabase.Instance;
        for (int i = 0; i < itemSlots.Count; i++)
        {
            var slot = itemSlots[i];
            var item = slot.assignedItem;
            ES3.Save("ItemSlot" + i, new SaveItemSlot
            {
                amount = item ? slot.amount : 0, itemName = item ? item.name : "",
                prefabId = item ? db.IdOf(item) : 0, damagesPerItem = slot.damagesPerItem
            }, GameContent.Cache);
        }
    }

    public void LoadItems()
    {
        for (int i = 0; i < itemSlots.Count; i++)
        {
            if (!ES3.KeyExists("ItemSlot" + i, GameContent.Cache)) continue;
            var saved = new SaveItemSlot();
            ES3.LoadInto("ItemSlot" + i, saved, GameContent.Cache);
            if (saved.amount <= 0) continue;
            var item = ES3PrefabDatabase.Instance.FindItem(saved.prefabId);
            if (!item) { Debug.LogWarning($"The saved item {saved.itemName} is gone."); continue; }
            itemSlots[i].assignedItem = item;
            itemSlots[i].amount = saved.amount;
            itemSlots[i].damagesPerItem = saved.damagesPerItem;
        }
    }
}

public class WeaponManager : MonoBehaviour
{
    public FPP_Player player;
    public bool furnitureMode;
    public Furniture assignedFurniture;
    public GameObject heldObject, placementShadow;

    public void SpawnHandLoot(Item item)
    {
        if (heldObject) Destroy(heldObject);
        var prefab = Resources.Load<GameObject>("LootHandPrefabs/" + item.name);
        heldObject = prefab ? Instantiate(prefab, transform) : null;
        if (!heldObject) Debug.LogWarning("No held model for " + item.name + ".");
    }

    public void BeginPlacement(Furniture furniture)
    {
        if (placementShadow) Destroy(placementShadow);
        furnitureMode = true;
        assignedFurniture = furniture;
        placementShadow = Instantiate(furniture.shadow, transform);
    }

    public NetworkObject PlaceFurniture()
    {
        if (!furnitureMode || !assignedFurniture)
        {
            Debug.LogWarning("There is no furniture to place.");
            return null;
        }
        var placed = player.Runner.Spawn(assignedFurniture.prefab, transform.position + transform.forward * 2f, transform.rotation);
        if (!placed) return null;
        Debug.Log("Placed " + assignedFurniture.furnitureName + ".");
        furnitureMode = false;
        assignedFurniture = null;
        Destroy(placementShadow);
        return placed;
    }
}
