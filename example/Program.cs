// The host's part and no more: a small stand-in world, the plug-in loaded the way the loader does
// it, the game's start-up calls raised, the local player spawned and a few frames stepped.
using System.Linq;
using EnvReporter;
using HarmonyLib;
using UnityEngine;

// The loader: a manager object with the plug-in on it; Awake is the plug-in's start.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
System.Console.WriteLine($"Settings read: {Plugin.Cfg.Rituals.Items.Count} ritual items, cooldown {Plugin.Cfg.Rituals.Cooldown}s, " +
                  $"cart keys {Plugin.CartReleaseKey}/{Plugin.CartBrakeKey}, hint keys {Plugin.HintToggleKey}/{Plugin.HintPageKey}");
System.Console.WriteLine($"Patches applied: {Harmony.GetAllPatchedMethods().Count()} game methods");
System.Console.WriteLine($"Scheduler: {(Plugin.Scheduler != null ? Plugin.Scheduler.gameObject.name : "missing")}");

// The world: network, sky, item database and prefab scene.
new GameObject("ZNet").AddComponent<ZNet>();
var env = new GameObject("EnvMan").AddComponent<EnvMan>();
env.m_environments.Add(new EnvSetup { m_name = "Clear" });
var prefabs = new GameObject("prefabs");
prefabs.SetActive(false);
// Item prefabs: the game object's name is the prefab name; the cache recipe asks for these two.
var items = new[] { "Wood", "Copper", "LeatherScraps" }.Select(n =>
{
    var go = new GameObject(n);
    go.transform.SetParent(prefabs.transform);
    go.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = n;
    return go;
}).ToList();

var dbGo = new GameObject("ObjectDB");
dbGo.SetActive(false);
var db = dbGo.AddComponent<ObjectDB>();
db.m_items.AddRange(items);
dbGo.SetActive(true);                                   // ObjectDB awake
var sceneGo = new GameObject("ZNetScene");
sceneGo.SetActive(false);
sceneGo.AddComponent<ZNetScene>().m_prefabs.AddRange(items);
sceneGo.SetActive(true);                                // ZNetScene awake
HostLoop.Step(0.02f);                                   // ZNet start

System.Console.WriteLine($"Status effects registered: {string.Join(", ", db.m_StatusEffects.Select(s => s.name))}");
System.Console.WriteLine($"Cache item registered: {ObjectDB.instance.GetItemPrefab("PilgrimCrate") != null}, recipes {db.m_recipes.Count}");
ZRoutedRpc.instance.InvokeRoutedRPC("Pilgrim_SetEnv", "Clear", "");
System.Console.WriteLine($"RPC Pilgrim_SetEnv answered: sky '{env.m_debugEnv}'");

var player = Game.SpawnLocalPlayer("Pilgrim", Vector3.zero);
HostLoop.Frames(10);
bool hud = UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.name == "PilgrimBoonHud");
System.Console.WriteLine($"Local player '{player.GetPlayerName()}' spawned; boon HUD created: {hud}");
System.Console.WriteLine($"Frames stepped: {Time.frameCount}, errors: {HostLoop.Exceptions.Count}");
return HostLoop.Exceptions.Count == 0 ? 0 : 1;
