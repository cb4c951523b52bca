// Stand-in for the game: the player (messages, foods, custom data, guardian power, sleep, crafting
// costs), its profile and the game object that spawns it. Written from the mod's calls, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> m_players = new List<Player>();

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;                  // seconds left
    }

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxCarryWeight = 300f;
    public float m_maxPlaceDistance = 5f;
    public int m_comfortLevel = 1;            // what the shelter around the player gives
    public GameObject m_hovering;
    public bool m_teleporting;
    public bool m_placementInReach;
    public float m_equipDelay = 0.5f;         // a toggled item waits this long
    // Every message the player was shown, oldest first.
    public readonly List<(MessageHud.MessageType type, string text, int amount)> m_messages =
        new List<(MessageHud.MessageType, string, int)>();

    protected List<Food> m_foods = new List<Food>();
    protected Skills m_skills;
    protected string m_guardianPowerName = "";
    protected float m_guardianPowerCooldown;
    protected bool m_sleeping;
    readonly List<(ItemDrop.ItemData item, float left)> m_equipQueue = new List<(ItemDrop.ItemData, float)>();
    string m_playerName = "";
    long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_skills = gameObject.AddComponent<Skills>();
        m_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        m_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        base.Update();
        if (m_dead) return;
        float dt = Time.deltaTime;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        foreach (Food f in m_foods) f.m_time -= dt;
        m_foods.RemoveAll(f => f.m_time <= 0f);
        for (int i = m_equipQueue.Count - 1; i >= 0; i--)
        {
            var (item, left) = m_equipQueue[i];
            if ((left -= dt) > 0f) { m_equipQueue[i] = (item, left); continue; }
            m_equipQueue.RemoveAt(i);
            base.ToggleEquipped(item);
        }
        UpdatePlacement(true, dt);
    }

    // A player's equipping takes a moment: the toggle lands after m_equipDelay.
    public override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (!m_equipQueue.Exists(q => q.item == item)) m_equipQueue.Add((item, m_equipDelay));
        return true;
    }

    public static List<Player> GetAllPlayers() => m_players;
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public GameObject GetHoverObject() => m_hovering;
    public bool IsTeleporting() => m_teleporting;
    public int GetComfortLevel() => m_comfortLevel;
    public List<Food> GetFoods() => m_foods;

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    /// <summary>
    /// Only records the type, text and amount in m_messages and ignores the icon; the game's player
    /// shows the message on the MessageHud instead.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        m_messages.Add((type, msg, amount));

    // Input of one frame, as the player controller hands it over.
    public void SetControls(bool attack, bool attackHold, bool block, bool jump, bool run)
    {
        m_attackHold = attackHold;
        m_blocking = block;
        m_run = run;
        if (attack) StartAttack(m_hovering != null ? m_hovering.GetComponentInParent<Character>() : null, false);
        if (jump) Jump();
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public float GetBodyArmor()
    {
        float armor = 0f;
        m_seman.ModifyArmor(ref armor);
        return armor;
    }

    public void OnSpawned()
    {
        m_dead = false;
        SetHealth(GetMaxHealth());
    }

    protected override void OnDeath()
    {
        base.OnDeath();
        m_foods.Clear();
        UnequipItem(m_rightItem);
        UnequipItem(m_leftItem);
        TombStone.Create(this);
    }

    // Hotbar slot n is column n-1 of the inventory's first row.
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (!EatFood(item)) return false;
        inventory.RemoveItem(item, 1);
        return true;
    }

    // At most three foods at once, and not one already in the belly.
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_foodBurnTime <= 0f || m_foods.Count >= 3) return false;
        if (m_foods.Exists(f => f.m_item.m_shared.m_name == item.m_shared.m_name))
        {
            Message(MessageHud.MessageType.Center, "You can't eat any more of that.");
            return false;
        }
        m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodBurnTime });
        return true;
    }

    // Waking from sleep leaves the player rested.
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep) return;
        m_sleeping = sleep;
        if (!sleep) m_seman.AddStatusEffect("Rested".GetStableHashCode(), true);
    }

    public void SetGuardianPower(string name) => m_guardianPowerName = name ?? "";

    public string GetGuardianPowerName() => m_guardianPowerName;

    // Placement reach: whether the hovered point lies within m_maxPlaceDistance.
    public void UpdatePlacement(bool takeInput, float dt) =>
        m_placementInReach = m_hovering != null &&
            Vector3.Distance(transform.position, m_hovering.transform.position) <= m_maxPlaceDistance;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement r in recipe.m_resources)
            if (r.m_resItem != null &&
                m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.GetAmount(qualityLevel) * amount)
                return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null)
                m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier, itemQuality, false);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_guardianPowerName);
        m_skills.Save(pkg);
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        SetGuardianPower(pkg.ReadString());
        m_skills.Load(pkg);
        m_inventory.Load(pkg);
    }
}

public partial class PlayerProfile
{
    readonly string m_playerName;
    readonly long m_playerID;
    Vector3? m_customSpawnPoint;
    byte[] m_playerData;

    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = (uint)name.GetStableHashCode() + 1L;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;

    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    PlayerProfile m_playerProfile = new PlayerProfile("Player");

    void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SavePlayerProfile() { if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer); }

    // The local player at the spawn point (the custom one when set), with the profile's data loaded;
    // a player already there is saved and removed first.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        RemoveLocalPlayer();
        var go = new GameObject("Player");
        go.transform.position = m_playerProfile.HaveCustomSpawnPoint() ? m_playerProfile.GetCustomSpawnPoint() : spawnPoint;
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<ZSyncAnimation>();
        var player = go.AddComponent<Player>();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        m_playerProfile.LoadPlayerData(player);
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }

    void RemoveLocalPlayer()
    {
        if (Player.m_localPlayer == null) return;
        SavePlayerProfile();
        DestroyImmediate(Player.m_localPlayer.gameObject);
    }

    // For a host: a game with a profile of this name, and its local player spawned.
    public static Player SpawnLocalPlayer(string profileName, Vector3 spawnPoint = default)
    {
        if (instance == null) new GameObject("Game").AddComponent<Game>();
        if (instance.m_playerProfile.GetName() != profileName)
        {
            // Another character: the one playing now is saved to its own profile and leaves first.
            instance.RemoveLocalPlayer();
            instance.m_playerProfile = new PlayerProfile(profileName);
        }
        return instance.SpawnPlayer(spawnPoint);
    }
}
