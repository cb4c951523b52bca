using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EnvReporter;
using UnityEngine;

/// <summary>
/// The stand-in host, booted once for all tests the way the game starts: the loader puts the
/// plug-in on a GameObject (its Awake applies the patches, which are global), then the network
/// (ZNet), the environment with the skies the rituals call, the item database and the prefab
/// scene wake and the network starts.
/// Reset() gives each test a freshly spawned local player, the shipped settings and no objects
/// left from the test before.
/// </summary>
public static class TestHost
{
    static bool _booted;
    static GameObject _holder;
    static readonly List<GameObject> _spawned = new List<GameObject>();
    static int _players;

    public static Player Player => Player.m_localPlayer;
    static string SettingsPath =>
        Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), Plugin.SettingsFile);

    public static void Boot()
    {
        if (_booted) return;
        _booted = true;
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        new GameObject("ZNet").AddComponent<ZNet>();
        var env = new GameObject("EnvMan").AddComponent<EnvMan>();
        foreach (string sky in new[] { "Clear", "Rain", "LastLight", "VoidWhisper", "DreamWalk" })
            env.m_environments.Add(new EnvSetup { m_name = sky });
        _holder = new GameObject("prefabs");
        _holder.SetActive(false);

        // Every offering item of the ritual map (a prefix entry gets one item of that prefix),
        // the fire pieces, the ritual effects, the boar (hunts, kills) and the crow (the bed seek).
        var dbGo = new GameObject("ObjectDB");
        dbGo.SetActive(false);
        var db = dbGo.AddComponent<ObjectDB>();
        var scGo = new GameObject("ZNetScene");
        scGo.SetActive(false);
        var scene = scGo.AddComponent<ZNetScene>();
        var names = Plugin.RitualItemMap.Where(e => !e.prefix).Select(e => e.item)
            .Concat(new[] { "TrophyEikthyr", "MushroomYellow", "Wood" }).Distinct();
        foreach (string n in names)
        {
            var item = NewItem(n);
            db.m_items.Add(item);
            scene.m_prefabs.Add(item);
        }
        db.m_items.Find(i => i.name == Plugin.SeekFood).GetComponent<ItemDrop>().m_itemData.m_shared.m_foodBurnTime = 600f;
        foreach (string n in new[] { "GP_Eikthyr", "Rested", Plugin.FeatherFallEffect })
        {
            var se = n == "Rested" ? ScriptableObject.CreateInstance<SE_Rested>() : ScriptableObject.CreateInstance<StatusEffect>();
            se.name = n;
            db.m_StatusEffects.Add(se);
        }
        // The game's shield effect, whose start effect holds the ward sphere (an active effect
        // prefab, so its renderer is found).
        var shield = ScriptableObject.CreateInstance<SE_Shield>();
        shield.name = "SE_Shield";
        shield.m_ttl = 30f;
        var ward = new GameObject("vfx_shield");
        new GameObject("Sphere").transform.SetParent(ward.transform);
        ward.transform.Find("Sphere").gameObject.AddComponent<Renderer>().sharedMaterial = new Material((Shader)null) { name = "ward_sphere" };
        shield.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ward } };
        db.m_StatusEffects.Add(shield);
        foreach (string piece in Plugin.CampfirePrefabs.Append("piece_groundtorch_wood"))
            scene.m_prefabs.Add(NewPrefab(piece, typeof(ZNetView), typeof(Fireplace), typeof(WearNTear), typeof(Piece)));
        scene.m_prefabs.Add(NewPrefab("fx_frozenking_aspectspawn"));
        scene.m_prefabs.Add(NewPrefab("sfx_dverger_heal_finish"));
        scene.m_prefabs.Add(NewPrefab("Boar", typeof(ZNetView), typeof(BaseAI), typeof(Character)));
        scene.m_prefabs.Add(NewPrefab("Crow", typeof(ZNetView), typeof(BaseAI)));
        dbGo.SetActive(true);
        scGo.SetActive(true);
        HostLoop.Step(0.02f);   // ZNet.Start
    }

    /// <summary>Boots when needed, clears what the last test left and spawns a new local player.</summary>
    public static Player Reset()
    {
        Boot();
        foreach (var go in _spawned) if (go != null) UnityEngine.Object.Destroy(go);
        _spawned.Clear();
        Plugin.Cfg = Plugin.LoadSettings(SettingsPath);
        Plugin.RitualCooldownRemaining = 0f;
        Plugin.HintPage = 0;
        Plugin.ShowHintsEnabled = Plugin.Cfg.Rituals.ShowHints;
        EnvMan.instance.m_debugEnv = "";
        HostLoop.Exceptions.Clear();
        var p = Game.SpawnLocalPlayer("Tester" + ++_players, Vector3.zero);
        HostLoop.Step(0.02f);
        return p;
    }

    /// <summary>An item prefab (under the inactive holder) whose shared name is its prefab name.</summary>
    public static GameObject NewItem(string name, int maxStack = 50)
    {
        var go = NewPrefab(name, typeof(ItemDrop));
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_maxStackSize = maxStack;
        return go;
    }

    public static GameObject NewPrefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    /// <summary>The scene prefab of that name, made and registered the first time it is asked for.</summary>
    public static GameObject Prefab(string name, params Type[] components) =>
        ZNetScene.instance.GetPrefab(name) ?? Register(NewPrefab(name, components));

    /// <summary>The item prefab of that name, made and registered the first time it is asked for.</summary>
    public static GameObject Item(string name, int maxStack = 50) =>
        ObjectDB.instance.GetItemPrefab(name) ?? Register(NewItem(name, maxStack));

    static GameObject Register(GameObject prefab)
    {
        if (prefab.GetComponent<ItemDrop>() != null)
        {
            ObjectDB.instance.m_items.Add(prefab);
            prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
        }
        ZNetScene.instance.m_prefabs.Add(prefab);
        ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        return prefab;
    }

    /// <summary>A copy of a scene prefab, destroyed by the next Reset.</summary>
    public static GameObject Spawn(string prefab, Vector3 pos)
    {
        var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
        _spawned.Add(go);
        return go;
    }

    /// <summary>Keeps an object made in a test until the next Reset destroys it.</summary>
    public static GameObject Keep(GameObject go)
    {
        _spawned.Add(go);
        return go;
    }

    /// <summary>A boar with that much health two metres ahead, not yet aware of the player.</summary>
    public static Character Creature(float health)
    {
        var c = Spawn("Boar", Vector3.forward * 2f).GetComponent<Character>();
        c.m_health = health;
        c.SetHealth(health);
        return c;
    }

    public static HitData Hit(Character from, float slash)
    {
        var hit = new HitData();
        hit.m_damage.m_slash = slash;
        hit.SetAttacker(from);
        return hit;
    }

    /// <summary>A burning fire piece two metres ahead, hovered by the local player.</summary>
    public static Fireplace HoveredFire(string piece = "fire_pit")
    {
        var go = Spawn(piece, Player.transform.position + Vector3.forward * 2f);
        Player.m_hovering = go;
        return go.GetComponent<Fireplace>();
    }

    /// <summary>Puts stack of the item into hotbar slot (1-8); gives the slot's item.</summary>
    public static ItemDrop.ItemData Hotbar(string prefab, int slot = 1, int stack = 1)
    {
        var drop = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = drop.gameObject;
        item.m_stack = stack;
        Player.GetInventory().AddItem(item, new Vector2i(slot - 1, 0));
        return Player.GetInventory().GetItemAt(slot - 1, 0);
    }

    /// <summary>Learns a ritual the way a player does: by picking up its item.</summary>
    public static void PickUp(string prefab)
    {
        var go = Spawn(prefab, Player.transform.position);
        Player.Pickup(go);
    }

    /// <summary>Learns the offering's ritual by picking one up, then offers it from its hotbar slot
    /// to the hovered fire, the ritual cooldown spent.</summary>
    public static void Offer(string prefab)
    {
        PickUp(prefab);
        Plugin.RitualCooldownRemaining = 0f;
        var item = Player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == prefab);
        Player.UseHotbarItem(item.m_gridPos.x + 1);
    }

    /// <summary>Runs the action on a machine that writes decimals with a comma and groups with a point.</summary>
    public static void InCommaCulture(Action act)
    {
        var was = CultureInfo.CurrentCulture;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        (comma.NumberFormat.NumberDecimalSeparator, comma.NumberFormat.NumberGroupSeparator) = (",", ".");
        CultureInfo.CurrentCulture = comma;
        try { act(); }
        finally { CultureInfo.CurrentCulture = was; }
    }

    public static string LastMessage => Player.m_messages.Count > 0 ? Player.m_messages[^1].text : null;
}
