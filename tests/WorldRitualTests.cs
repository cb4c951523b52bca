/*
 * Exercises the rituals that act on the world around the fire: the ward and sanctuary, mending,
 * the tar moat, the fire wall and clear mist, the blessings that wait for the next sleep, the tree
 * and stone stands, and the Forsaken power claimed from an item stand. The constructor resets the
 * player, hovers a fire and registers every prefab these rituals spawn with a ZNetView. Structure
 * builds a fixed layout near the fire that several tests reuse to tell pieces joined to the fire
 * from one standing apart.
 */
using System;
using System.Linq;
using EnvReporter;
using UnityEngine;
using Xunit;

// Fire and structure rituals, sleep blessings and stands, forsaken powers.
public class WorldRitualTests
{
    readonly Player _p;
    readonly Fireplace _fp;
    readonly Vector3 _at;

    public WorldRitualTests()
    {
        _p = TestHost.Reset();
        _fp = TestHost.HoveredFire();
        _at = _fp.transform.position;
        // Each prefab gets a ZNetView because Spawned finds clones by searching ZNetView
        // components.
        foreach (var name in new[] { "TarPool", "FireWall", "FirTree", "RockDolmen_1", "RockDolmen_2", "RockDolmen_3", "Rock_3", "Rock_4", "Rock_7" })
            TestHost.Prefab(name, typeof(ZNetView));
    }

    // A 2 m wall along x with a snap point at each end, kept until the next test.
    static WearNTear Wall(Vector3 center)
    {
        var go = TestHost.Keep(new GameObject("wood_wall"));
        go.transform.position = center;
        go.AddComponent<ZNetView>();
        // The collider is 2 m wide along x, matching the snap points placed 1 m either side of the
        // centre.
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.2f);
        go.AddComponent<Piece>();
        foreach (float dx in new[] { -1f, 1f })
        {
            var snap = new GameObject("_snappoint");
            snap.transform.SetParent(go.transform);
            snap.transform.position = center + Vector3.right * dx;
        }
        return go.AddComponent<WearNTear>();
    }

    // Three walls snapped end to end from beside the fire, and one standing apart.
    (WearNTear[] joined, WearNTear apart) Structure() =>
        (Enumerable.Range(0, 3).Select(i => Wall(_at + Vector3.right * (1f + 2f * i))).ToArray(),
         Wall(_at + new Vector3(-20f, 0f, 20f)));

    static Character Creature(Vector3 pos, params Type[] extra)
    {
        var go = TestHost.Keep(new GameObject("Greyling"));
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        foreach (var t in extra) go.AddComponent(t);
        return go.AddComponent<Character>();
    }

    /// <summary>
    /// Matches clones by the "prefab(Clone)" name prefix and passes each through TestHost.Keep so
    /// it is cleaned up with the test.
    /// </summary>
    static GameObject[] Spawned(string prefab) =>
        UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.gameObject)
            .Where(g => g.name.StartsWith(prefab + "(Clone)")).Select(TestHost.Keep).ToArray();

    [Fact]
    public void WardShieldsThePlayerAtTheFire()
    {
        TestHost.Offer(Plugin.WardFood);
        var se = _p.GetSEMan().GetStatusEffect(Plugin.ShieldBubbleSE.NameHash());
        Assert.NotNull(se);
        Assert.Equal(60f, se.m_ttl);                 // the ritual's duration at fixed strength
        Assert.Equal("A ward rises. None shall pass.", TestHost.LastMessage);
        // The single ward item was used up by the offering.
        Assert.Equal(0, _p.GetInventory().CountItems(Plugin.WardFood));
    }

    [Fact]
    public void SanctuaryKeepsCreaturesOutForItsDuration()
    {
        var wolf = Creature(_at + Vector3.right * 3f);
        var pet = Creature(_at + Vector3.left * 3f);
        pet.SetTamed(true);
        TestHost.Offer(Plugin.CampfireWardFood);
        HostLoop.Step(0.1f);
        // The untamed creature is pushed out to 15 m, while the tamed one keeps its place 3 m
        // away.
        Assert.Equal(15f, Vector3.Distance(wolf.transform.position, _at), 2);
        Assert.Equal(3f, Vector3.Distance(pet.transform.position, _at), 2);
        var sphere = UnityEngine.Object.FindObjectsOfType<Renderer>().Single(r => r.name == "PilgrimSanctuary");
        Assert.Equal("ward_sphere", sphere.sharedMaterial.name);

        // Once the 60 s sanctuary has ended, a creature moved to 1 m stays there.
        HostLoop.Seconds(61f, 1f);
        wolf.transform.position = _at + Vector3.right;
        HostLoop.Step(0.1f);
        Assert.Equal(1f, Vector3.Distance(wolf.transform.position, _at), 2);
        Assert.Contains(_p.m_messages, m => m.text == "The sanctuary fades.");
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void MendingRepairsDamagedPiecesAroundTheFire()
    {
        // Walls centred 1, 3 and 5 m along x from the fire share snap points at 2 and 4 m, so they
        // form one joined structure. The fourth wall is about 28 m away and stands apart.
        var (joined, apart) = Structure();
        joined[0].ApplyDamage(40f);
        // The apart wall is mended as well, so mending also reaches pieces that are not joined to
        // the fire's structure.
        apart.ApplyDamage(70f);
        TestHost.Offer(Plugin.RepairFood);
        Assert.Equal(1f, joined[0].GetHealthPercentage());
        Assert.Equal(1f, apart.GetHealthPercentage());
        Assert.Contains(_p.m_messages, m => m.text == "2 pieces mended.");

        TestHost.Offer(Plugin.RepairFood);
        Assert.Equal("Nothing here needs mending.", TestHost.LastMessage);
    }

    [Fact]
    public void TarMoatRingsTheFireOutsideTheStructure()
    {
        var (joined, _) = Structure();
        TestHost.Offer(Plugin.TarMoatFood);
        var tar = Spawned("TarPool");
        // A 12 m ring is about 75.4 m around, and 75.4 / 4 rounds to 19 pools.
        Assert.Equal(19, tar.Length);                   // 4 m apart on a 12 m ring
        Assert.All(tar, t => Assert.Equal(12f, Vector3.Distance(t.transform.position, _at), 2));
        // The walls lie within the 12 m ring and are left standing by the moat.
        Assert.All(joined, w => Assert.True(w != null));
        Assert.Equal("The earth bleeds black. None shall cross.", TestHost.LastMessage);
    }

    [Fact]
    public void FireWallTakesTheJoinedStructureAndBurnsForItsDuration()
    {
        TestHost.Offer(Plugin.FireWallFood);
        Assert.Equal("The fire finds no structure to burn.", TestHost.LastMessage);

        var (joined, apart) = Structure();
        TestHost.Offer(Plugin.FireWallFood);
        // Destroyed Unity objects compare equal to null, so this checks that the joined walls were
        // removed and the apart one kept.
        Assert.All(joined, w => Assert.True(w == null));
        Assert.True(apart != null);
        var fires = Spawned("FireWall");
        // Fires stand at the wall centres. The expected x values of 1, 3 and 5 hold when the
        // hovered fire stands at x = 0.
        Assert.Equal(new[] { 1f, 3f, 5f }, fires.Select(f => f.transform.position.x).OrderBy(x => x));
        HostLoop.Seconds(61f, 1f);
        Assert.All(fires, f => Assert.True(f == null));
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void ClearMistOnAPrimedFireThinsTheMistLongerAndUsesThePrime()
    {
        // Priming first lets the mist offering take the 1.5 prime factor and use up the prime.
        TestHost.Offer(Plugin.PrimeFood);
        TestHost.Offer(Plugin.MistFood);
        Assert.False(Plugin.IsPrimed(_fp));
        var demister = UnityEngine.Object.FindObjectsOfType<Demister>().Single();
        Assert.Equal(40f, demister.m_range);
        Assert.Equal(_at, demister.transform.position);
        // 300 s times 1.5 is 450 s, so the demister still stands at 440 s and is gone by 460 s.
        HostLoop.Seconds(440f, 10f);                    // 300 s x1.5
        Assert.True(demister != null);
        HostLoop.Seconds(20f, 10f);
        Assert.True(demister == null);
    }

    [Fact]
    public void SleepBlessingsGrowTameAndRipenOnTheNextSleep()
    {
        var grown = TestHost.NewPrefab("Carrot");
        var crop = TestHost.Keep(new GameObject("sapling_carrot"));
        crop.AddComponent<ZNetView>();
        crop.AddComponent<Plant>().m_grownPrefabs = new[] { grown };
        var boar = Creature(_at + Vector3.left * 5f, typeof(Tameable));
        // The boar has 600 s of taming left and the fermenter starts now, so neither finishes on
        // time alone; only the blessings can complete them.
        boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameTimeLeft, 600f);
        var vat = TestHost.Keep(new GameObject("fermenter"));
        vat.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_content, "MeadBase");
        vat.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
        var fermenter = vat.AddComponent<Fermenter>();

        TestHost.Offer(Plugin.GrowthFood);
        TestHost.Offer(Plugin.TameFood);
        TestHost.Offer(Plugin.MeadFood);
        TestHost.Offer(Plugin.GrowthFood);
        Assert.Equal("The seed's blessing already waits in your dreams.", TestHost.LastMessage);
        // All three blessings wait, so nothing changes until the player sleeps.
        Assert.True(crop != null && !boar.IsTamed() && !fermenter.IsReady());

        // Falling asleep applies every waiting blessing and clears its flag.
        _p.SetSleeping(true);
        Assert.True(crop == null);
        TestHost.Keep(UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.name == "Carrot(Clone)").gameObject);
        Assert.True(boar.IsTamed());
        Assert.True(fermenter.IsReady());
        foreach (var text in new[] { "1 crops answered the blessing.", "1 creatures answered the bond.", "1 fermenters answered the blessing." })
            Assert.Contains(_p.m_messages, m => m.text == text);
        Assert.False(Plugin.GrowthBlessingActive || Plugin.TameBlessingActive || Plugin.MeadBlessingActive);
    }

    [Fact]
    public void StandsTakeTheStructureOnSleepAndRaiseTreesAndStonesOnWaking()
    {
        var (joined, apart) = Structure();
        TestHost.Offer("FirCone");
        TestHost.Offer("WitheredBone");
        Assert.Equal("The bones remember stone. Sleep, and the earth will answer.", TestHost.LastMessage);
        Assert.All(joined, w => Assert.True(w != null));

        // The walls are taken when sleep begins, not when the offerings are made.
        _p.SetSleeping(true);
        Assert.All(joined, w => Assert.True(w == null));
        Assert.True(apart != null);
        // Waking runs under a culture that writes decimals with a comma, so the positions recorded
        // for the stands must still read back correctly.
        TestHost.InCommaCulture(() => _p.SetSleeping(false));
        // Trees at least 4 m apart and stones 6 m apart where the walls stood.
        Assert.Equal(new[] { 1f, 5f }, Spawned("FirTree").Select(t => t.transform.position.x).OrderBy(x => x));
        // From wall centres at 1, 3 and 5, a 4 m gap keeps 1 and 5 and drops 3, while a 6 m gap
        // leaves room for only one stone.
        var stones = new[] { "RockDolmen_1", "RockDolmen_2", "RockDolmen_3", "Rock_3", "Rock_4", "Rock_7" }.SelectMany(Spawned);
        Assert.InRange(Assert.Single(stones).transform.position.x, 0f, 6f);
        Assert.Contains(_p.m_messages, m => m.text == "A stand of 2 fir trees has taken root.");
        Assert.Contains(_p.m_messages, m => m.text == "A stand of 1 stones has risen.");
        // The recorded stand positions are removed from the character's data once the stands rise.
        Assert.False(_p.m_customData.ContainsKey("ath_tree_stand_positions"));
    }

    [Fact]
    public void StandWithoutAStructureIsNotRecorded()
    {
        TestHost.Offer("WitheredBone");
        Assert.Equal("The offering finds no structure around the fire.", TestHost.LastMessage);
        Assert.False(_p.m_customData.ContainsKey("ath_rock_stand_positions"));
    }

    [Fact]
    public void AltEOnAnItemStandWithABossTrophyGrantsItsPower()
    {
        var standGo = TestHost.Keep(new GameObject("itemstand"));
        standGo.AddComponent<ZNetView>();
        var stand = standGo.AddComponent<ItemStand>();
        TestHost.PickUp("TrophyEikthyr");
        _p.SetGuardianPower("");
        // Placing the trophy on the stand is what makes the claim prompt appear in its hover text.
        stand.UseItem(_p, _p.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "TrophyEikthyr"));
        Assert.Contains("[<color=yellow>Shift+E</color>] Claim Forsaken Power", stand.GetHoverText());

        // With alt held, the claim takes over the interaction and returns false.
        Assert.False(stand.Interact(_p, false, true));
        Assert.Equal("GP_Eikthyr", _p.GetGuardianPowerName());
        Assert.Equal("Eikthyr's power is yours.", TestHost.LastMessage);
        Assert.True(stand.HaveAttachment());           // the trophy stays on the stand
        stand.Interact(_p, false, true);
        Assert.Equal("This power is already yours.", TestHost.LastMessage);

        Plugin.Cfg.Trophies.Enabled = false;           // off: alt+E is the stand's own use
        // With trophies disabled, alt+E reaches the stand's own interaction, which returns true
        // and takes the trophy off.
        Assert.True(stand.Interact(_p, false, true));
        Assert.False(stand.HaveAttachment());
    }
}
