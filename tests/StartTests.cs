/*
 * Covers plugin start-up and the ritual core. Start-up must leave the settings, scheduler, Harmony
 * patches, RPCs, status effects and cache item in place. Settings files merge over the defaults,
 * and picking up an item teaches its ritual once. The campfire hover panel pages through learned
 * rituals. An offering at a ritual fire uses one item, starts the shared cooldown and primes the
 * fire. Each test starts from TestHost.Reset, and most drive the game through hotbar use or hover
 * text.
 */
using System.IO;
using System.Linq;
using System.Threading;
using EnvReporter;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The start and the ritual core: discovery, the campfire panel, offering.
public class StartTests
{
    readonly Player _p;

    public StartTests() { _p = TestHost.Reset(); }

    /// <summary>
    /// Learns a ritual by picking up the item from its exact, non-prefix map entry; First throws if
    /// the key has no such entry.
    /// </summary>
    static void Learn(string key) =>
        TestHost.PickUp(Plugin.RitualItemMap.First(e => e.key == key && !e.prefix).item);

    static string Hover(Fireplace fp) => fp.GetHoverText();

    [Fact]
    public void PluginLoadsSettingsSchedulerAndEveryPatch()
    {
        Assert.NotNull(Plugin.Scheduler);
        Assert.Equal("Seeking", Plugin.Cfg.Rituals.Items["seek_altar"].Domain);
        Assert.Equal(KeyCode.Q, Plugin.CartReleaseKey);

        // Gathers the declaring type of every patch method owned by the plugin's Harmony id,
        // across prefixes, postfixes, finalizers and transpilers.
        var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Finalizers).Concat(i.Transpilers))
            .Where(p => p.owner == Plugin.Guid)
            .Select(p => p.PatchMethod.DeclaringType)
            .ToHashSet();
        var declared = typeof(Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Any());
        // Every type marked with HarmonyPatch must have supplied at least one applied patch, so a
        // patch class that never applied fails here.
        Assert.All(declared, t => Assert.Contains(t, patched));

        // ZNet start registered the mod's RPCs: a sky sent through one is applied.
        ZRoutedRpc.instance.InvokeRoutedRPC("Pilgrim_SetEnv", "Rain", "");
        Assert.Equal("Rain", EnvMan.instance.m_debugEnv);
        // ObjectDB awake registered the status effects, ZNetScene awake the cache item (its recipe
        // comes once the item database is copied in: CacheTests).
        Assert.NotNull(ObjectDB.instance.GetStatusEffect("SE_GuidingWind".GetStableHashCode()));
        Assert.Same(ZNetScene.instance.GetPrefab("PilgrimCrate"), ObjectDB.instance.GetItemPrefab("Pilgrim's Cache"));
        // The next world loaded brings its own database: it gets them too.
        var db = ObjectDB.instance;
        var next = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Assert.NotNull(next.GetStatusEffect("SE_GuidingWind".GetStableHashCode()));
        ObjectDB.instance = db;
        Object.Destroy(next.gameObject);
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void ShippedSettingsListEveryRitualOfTheMap()
    {
        // Several map entries can share a ritual key, so keys are made distinct before each one is
        // looked up in the settings.
        var missing = Plugin.RitualItemMap.Select(e => e.key).Distinct()
            .Where(k => !Plugin.Cfg.Rituals.Items.ContainsKey(k));
        Assert.Empty(missing);
    }

    [Fact]
    public void MissingOrPartialSettingsKeepDefaults()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string part = Path.Combine(dir, "part.yaml");
        // The file sets only the release key and one ritual's domain. Every other value checked
        // below must come from the defaults, including Enabled on the partly given ritual.
        File.WriteAllText(part, "Carts:\n  ReleaseKey: G\nRituals:\n  Items:\n    prime:\n      Domain: Fire\n");
        var cfg = Plugin.LoadSettings(part);
        Assert.Equal("G", cfg.Carts.ReleaseKey);
        Assert.Equal("B", cfg.Carts.BrakeKey);
        Assert.Equal(60f, cfg.Rituals.Cooldown);
        Assert.True(cfg.Rituals.Items["prime"].Enabled);
        Assert.Equal(2f, cfg.Rituals.FireMultipliers["hearth"]);
        // A path that does not exist yields full defaults, and an unparsable key name falls back
        // to the default passed in.
        Assert.True(Plugin.LoadSettings(Path.Combine(dir, "none.yaml")).Boons.Enabled);
        Assert.Equal(KeyCode.Z, Plugin.ParseKey("nonsense", KeyCode.Z));
    }

    [Fact]
    public void PickupTeachesRitualOnceAndTrophyEikthyrGrantsPower()
    {
        Assert.False(Plugin.IsRitualKnown(_p, "prime"));
        TestHost.PickUp(Plugin.PrimeFood);
        Assert.True(Plugin.IsRitualKnown(_p, "prime"));
        Assert.Equal("Ritual learned: Prime the Fire", TestHost.LastMessage);
        // Only messages after this count can come from the second pickup.
        int count = _p.m_messages.Count;
        TestHost.PickUp(Plugin.PrimeFood);
        Assert.DoesNotContain(_p.m_messages.Skip(count), m => m.text.StartsWith("Ritual learned"));

        TestHost.PickUp("TrophyEikthyr");
        Assert.Equal("GP_Eikthyr", _p.GetGuardianPowerName());
        Assert.Contains(_p.m_messages, m => m.text == "Eikthyr's power is yours.");
        Assert.True(Plugin.IsRitualKnown(_p, "seek_dungeon"));

        // Kept with the character: saved and loaded again on the next spawn.
        var again = Game.SpawnLocalPlayer(_p.GetPlayerName(), Vector3.zero);
        Assert.True(Plugin.IsRitualKnown(again, "prime"));
    }

    [Fact]
    public void DisabledRitualIsNotLearned()
    {
        Plugin.Cfg.Rituals.Items["prime"].Enabled = false;
        TestHost.PickUp(Plugin.PrimeFood);
        Assert.False(Plugin.IsRitualKnown(_p, "prime"));
    }

    [Fact]
    public void HoverPanelListsLearnedRitualsAndKeysTogglePages()
    {
        var fp = TestHost.HoveredFire();
        Assert.DoesNotContain("Offerings", Hover(fp));    // nothing learned yet
        Learn("prime");
        Learn("seek_altar");
        // The total counts distinct ritual keys, so it matches the number of rituals rather than
        // the number of map entries.
        int total = Plugin.RitualItemMap.Select(e => e.key).Distinct().Count();
        string text = Hover(fp);
        Assert.Contains($"Offerings <color=yellow>2/{total}</color>", text);
        // Domain pages in map order: Seeking first.
        Assert.Contains("<color=orange>Seeking", text);
        Assert.Contains("Seek the Altar</color> — Honey", text);
        Assert.Contains("[R] Next page", text);

        // Key presses are read during a frame, so a short step follows each press before the hover
        // text is read again.
        Input.Press(Plugin.HintPageKey);
        HostLoop.Step(0.02f);
        text = Hover(fp);
        Assert.Contains("<color=orange>Fire", text);
        Assert.Contains("Prime the Fire", text);
        // The two learned rituals belong to different domains, which gives two pages.
        Assert.Contains("(2/2)", text);

        Input.Press(Plugin.HintToggleKey);
        HostLoop.Step(0.02f);
        Assert.EndsWith("[H] Show</color></size>", Hover(fp));

        Plugin.RitualCooldownRemaining = 30f;
        Assert.Contains("<color=red>(30s)</color>", Hover(fp));
    }

    // A built piece with a collider and one snap point.
    static void Piece(Vector3 pos, Vector3 snap)
    {
        var go = TestHost.Keep(new GameObject("wood_wall"));
        go.transform.position = pos;
        go.AddComponent<BoxCollider>();
        go.AddComponent<WearNTear>();
        go.AddComponent<Piece>();
        new GameObject("_snappoint").transform.SetParent(go.transform);
        go.transform.Find("_snappoint").position = snap;
    }

    [Fact]
    public void HoverPanelCountsTheStructureAroundTheFire()
    {
        var fp = TestHost.HoveredFire();
        Learn("fire_wall");
        Vector3 at = fp.transform.position;
        Piece(at + Vector3.right, at + Vector3.right * 2f);        // by the fire
        // This piece's snap point coincides with the first one's, which joins them. The third
        // piece sits 9 m away with its own snap point, so the count is 2.
        Piece(at + Vector3.right * 3f, at + Vector3.right * 2f);   // snapped to it
        Piece(at + Vector3.left * 9f, at + Vector3.left * 10f);    // apart
        // The count is made off the main thread: wait for it.
        Assert.True(SpinWait.SpinUntil(() => Hover(fp).Contains("connected"), 10000));
        Assert.Contains("2 pieces connected — will be consumed", Hover(fp));
    }

    [Fact]
    public void OfferingConsumesOneStartsCooldownAndRefusesWhileCooling()
    {
        var fp = TestHost.HoveredFire();
        Learn("prime");
        var amber = TestHost.Hotbar(Plugin.PrimeFood, 1, 2);   // with the one picked up: 3
        // Effect objects are counted before the offering, so the check after it sees exactly one
        // new spawn.
        var vfxBefore = Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("fx_frozenking_aspectspawn"));

        _p.UseHotbarItem(1);
        Assert.Equal(2, amber.m_stack);
        Assert.Equal(60f, Plugin.RitualCooldownRemaining);
        Assert.True(Plugin.IsPrimed(fp));
        Assert.Equal("The offering is made. The gods will answer.", TestHost.LastMessage);
        Assert.Equal("1", _p.m_customData["pilgrim_ritual_uses_prime"]);
        Assert.Equal(vfxBefore + 1,
            Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith("fx_frozenking_aspectspawn")));

        // The second use falls within the 60 s cooldown, so it is refused and the stack stays at
        // 2.
        _p.UseHotbarItem(1);
        Assert.Equal("The fire is not ready...", TestHost.LastMessage);
        Assert.Equal(2, amber.m_stack);

        // Steps 61 seconds in one-second ticks, past the 60 s cooldown.
        HostLoop.Seconds(61f, 1f);
        Assert.True(Plugin.RitualCooldownRemaining <= 0f);
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void MultiplierIsFireTimesComfortTimesPrime()
    {
        var fp = TestHost.HoveredFire("bonfire");
        _p.m_comfortLevel = 3;
        // At comfort 3, 7.5 fits a bonfire factor of 2.5 times comfort, with no prime. Comfort 9
        // is held at 4, giving 2.5 × 4 = 10.
        Assert.Equal(7.5f, Plugin.RitualMultiplier(fp, _p), 3);
        _p.m_comfortLevel = 9;                               // capped at the comfort peak (4)
        Assert.Equal(10f, Plugin.RitualMultiplier(fp, _p), 3);

        Assert.Equal(1f, Plugin.PrimeMultiplier(fp));
        Learn("prime");
        TestHost.Hotbar(Plugin.PrimeFood);
        _p.UseHotbarItem(1);
        // A fresh prime gives 1.5. After half a day of net time it reads 1.75, so the prime's
        // factor grows with time since priming.
        Assert.Equal(1.5f, Plugin.PrimeMultiplier(fp), 3);
        Assert.Contains("[×1.50]", Hover(fp));
        ZNet.instance.m_netTime += EnvMan.instance.m_dayLengthSec / 2;
        Assert.Equal(1.75f, Plugin.PrimeMultiplier(fp), 3);
    }

    [Fact]
    public void UnlearnedOfferingOrUnlistedFireFallsThroughToNormalUse()
    {
        TestHost.HoveredFire();
        var honey = TestHost.Hotbar(Plugin.SeekFood, 1, 2);
        // Without the ritual learned, using honey at the fire falls through to eating it: one
        // leaves the stack and honey shows among the player's foods.
        _p.UseHotbarItem(1);                                 // not learned: eaten
        Assert.Equal(1, honey.m_stack);
        Assert.Contains(_p.GetFoods(), f => f.m_item.m_shared.m_name == Plugin.SeekFood);

        Learn("prime");
        TestHost.HoveredFire("piece_groundtorch_wood");
        var amber = TestHost.Hotbar(Plugin.PrimeFood, 2);     // with the one picked up: 2
        // A ground torch is not a ritual fire, so the learned offering is neither used nor starts
        // a cooldown.
        _p.UseHotbarItem(2);                                 // learned, but no ritual fire
        Assert.Equal(2, amber.m_stack);
        Assert.Equal(0f, Plugin.RitualCooldownRemaining);
    }
}
