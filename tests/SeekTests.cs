/*
 * Checks each seeking offering from start to finish. A world is staged with one or more candidate
 * targets, and the offering is made at the hovered fire. One shared assertion then checks the
 * player's Guiding Wind effect, the wind direction, the forced sky and the chat message. Each test
 * starts from the reset player and hovered fire set up in the constructor, and every object
 * created is passed through TestHost.Keep.
 */
using System.Linq;
using EnvReporter;
using UnityEngine;
using Xunit;

// The seeking rituals: each offering, used at a burning ritual fire, finds its target in the
// world and Guiding Wind turns the wind toward it under the ritual's sky.
public class SeekTests
{
    readonly Player _p;
    readonly Fireplace _fp;

    public SeekTests()
    {
        _p = TestHost.Reset();
        _fp = TestHost.HoveredFire();
    }

    /// <summary>
    /// Each call adds a new ZoneSystem object. A null location leaves it with nothing registered,
    /// which is how the no-target case gets an empty world.
    /// </summary>
    static ZoneSystem World(string location, Vector3 pos)
    {
        var zs = TestHost.Keep(new GameObject("ZoneSystem")).AddComponent<ZoneSystem>();
        if (location != null) zs.RegisterLocation(new ZoneSystem.ZoneLocation { m_prefabName = location }, pos);
        return zs;
    }

    /// <summary>
    /// Returns the wind effect so callers can also check its duration.
    /// </summary>
    StatusEffect AssertGuided(Vector3 target, string sky, string ritual)
    {
        var wind = _p.GetSEMan().GetStatusEffect(Plugin.GuidingWindSE.NameHash());
        Assert.NotNull(wind);
        Vector3 to = target - _p.transform.position;
        // The wind is compared in the ground plane only, so a target's height does not tilt the
        // expected direction. A dot above 0.9998 between unit vectors means the two directions
        // nearly coincide.
        to.y = 0f;
        Assert.True(Vector3.Dot(EnvMan.instance.GetWindDir().normalized, to.normalized) > 0.9998f);
        Assert.Equal(sky, EnvMan.instance.m_debugEnv);
        Assert.Equal(Plugin.Cfg.Rituals.Items[ritual].Message, TestHost.LastMessage);
        return wind;
    }

    [Fact]
    public void HoneyGuidesToNearestAltarForDurationTimesMultiplier()
    {
        World(Plugin.SeekAltarLocation, new Vector3(300f, 0f, 0f));
        // This altar lies 100 m from the origin and the first one 300 m away, so the wind must
        // choose it even though it was registered second.
        World(Plugin.SeekAltarLocation, new Vector3(-80f, 0f, 60f));
        TestHost.Offer(Plugin.SeekFood);
        var wind = AssertGuided(new Vector3(-80f, 0f, 60f), "LastLight", "seek_altar");
        // The effect lasts the base 60 s scaled by the multiplier for this fire and player,
        // compared to two decimal places.
        Assert.Equal(60f * Plugin.RitualMultiplier(_fp, _p), wind.m_ttl, 2);
        HostLoop.Seconds(wind.m_ttl + 1f);      // the ritual's sky lifts with the wind
        Assert.Equal("", EnvMan.instance.m_debugEnv);
    }

    [Fact]
    public void DandelionGuidesToTheBed()
    {
        var bed = TestHost.Keep(new GameObject("bed"));
        bed.transform.position = new Vector3(0f, 0f, -120f);
        bed.AddComponent<ZNetView>();
        // Interacting with the bed is what gives the player a bed to return to; without it the
        // home offering reports that there is none.
        bed.AddComponent<Bed>().Interact(_p, false, false);
        TestHost.Offer(Plugin.HomeFood);
        HostLoop.Seconds(4f);   // no wind paints over the bed's sky; the first crows are out
        Assert.Equal("DreamWalk", EnvMan.instance.m_debugEnv);
        Assert.False(_p.GetSEMan().HaveStatusEffect(Plugin.GuidingWindSE.NameHash()));
        Assert.Equal(Plugin.Cfg.Rituals.Items["seek_bed"].Message, TestHost.LastMessage);
        var crow = UnityEngine.Object.FindObjectsOfType<Transform>().First(t => t.gameObject.name == "Crow(Clone)");
        Vector3 from = crow.position;
        HostLoop.Seconds(1f);
        // The bed lies toward negative z, so after one more second the crow must have moved mostly
        // that way.
        Assert.True(Vector3.Dot((crow.position - from).normalized, -Vector3.forward) > 0.9f);
        HostLoop.Seconds(Plugin.Cfg.Rituals.Items["seek_bed"].Duration);
        Assert.Equal("", EnvMan.instance.m_debugEnv);
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void CoinsGuideToTheNearestMetTrader()
    {
        TestHost.Keep(new GameObject("Store")).AddComponent<StoreGui>();
        var trader = TestHost.Keep(new GameObject("Trader"));
        trader.transform.position = new Vector3(500f, 0f, 500f);
        trader.AddComponent<Trader>().Interact(_p, false, false);
        TestHost.Offer(Plugin.TraderFood);
        AssertGuided(trader.transform.position, "VoidWhisper", "seek_trader");
    }

    [Fact]
    public void TrophyGuidesToTheNearestDungeon()
    {
        // The "Elsewhere" location is only 20 m off but is not a dungeon, so the wind must still
        // point at the dungeon 250 m away.
        World(Plugin.DungeonLocations[1], new Vector3(150f, 0f, 200f)).RegisterLocation(
            new ZoneSystem.ZoneLocation { m_prefabName = "Elsewhere" }, new Vector3(0f, 0f, -20f));
        TestHost.Offer("TrophyEikthyr");
        AssertGuided(new Vector3(150f, 0f, 200f), "VoidWhisper", "seek_dungeon");
    }

    [Fact]
    public void BlueberriesGuideToAnotherPlayer()
    {
        var friend = TestHost.Keep(new GameObject("Friend"));
        friend.transform.position = new Vector3(-40f, 0f, -40f);
        friend.AddComponent<ZNetView>();
        friend.AddComponent<Player>().SetPlayerID(77L, "Friend");
        TestHost.Offer(Plugin.PlayerSeekFood);
        AssertGuided(friend.transform.position, "VoidWhisper", "seek_player");
    }

    [Fact]
    public void BoneFragmentsGuideToTheNewestTombstone()
    {
        var old = TombStone.Create(_p);
        TestHost.Keep(old.gameObject);
        // Advancing net time gives the second tombstone a later time. The player then moves off to
        // a third spot, so the test expects the newest tombstone, not one picked by where it was
        // made.
        ZNet.instance.m_netTime += 100;
        _p.transform.position = new Vector3(30f, 0f, 0f);
        var newest = TombStone.Create(_p);
        TestHost.Keep(newest.gameObject);
        _p.transform.position = new Vector3(30f, 0f, 90f);
        TestHost.Offer(Plugin.CorpseFood);
        AssertGuided(newest.transform.position, "VoidWhisper", "seek_corpse");
    }

    [Fact]
    public void NoTargetTellsThePlayerAndGivesNoWind()
    {
        World(null, Vector3.zero);
        TestHost.Offer(Plugin.SeekFood);
        Assert.Equal("The wind finds no altar.", TestHost.LastMessage);
        Assert.False(_p.GetSEMan().HaveStatusEffect(Plugin.GuidingWindSE.NameHash()));
        // With no bed claimed, the bed seek gives its own message instead of a wind.
        TestHost.Offer(Plugin.HomeFood);
        Assert.Equal("You have no bed to return to.", TestHost.LastMessage);
    }
}
