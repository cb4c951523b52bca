/*
 * Checks what each blessing does when it starts and when it ends, on a player TestHost.Reset has
 * just rebuilt. Every fact makes an offering through TestHost.Offer and asserts the immediate
 * result: a status effect, the forced sky, the guardian power cooldown, a called weapon or a
 * spawned creature. It then steps HostLoop past the effect's time and asserts what the ending
 * restores and which message it leaves last. EnvMan, Game and Plugin are static, so each fact
 * relies on the constructor's reset having run first. CallSword is the shared setup for the
 * legendary weapon facts.
 */
using System.Linq;
using EnvReporter;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Personal blessings and their timers: each offering made on a hovered burning fire pit
// (×1) with the shipped settings, then frames stepped until its time runs out.
public class BlessingTests
{
    /// <summary>
    /// The local player from TestHost.Reset; every fact offers as this player and inspects it.
    /// </summary>
    readonly Player _p;

    /// <summary>
    /// xUnit builds a new instance for every fact, so the reset and the hovered fire are redone
    /// before each test.
    /// </summary>
    public BlessingTests()
    {
        _p = TestHost.Reset();
        TestHost.HoveredFire();
    }

    /// <summary>
    /// Looks the effect up by the stable hash of its name, the same key SEMan matches against each
    /// effect's NameHash.
    /// </summary>
    static bool Has(Player p, string se) => p.GetSEMan().HaveStatusEffect(se.GetStableHashCode());
    /// <summary>
    /// The environment name EnvMan is forced to, which the weather blessings set and clear.
    /// </summary>
    static string Sky => EnvMan.instance.m_debugEnv;

    /// <summary>
    /// Registers the item prefab with TestHost.Item and turns it into a one-handed weapon of the
    /// given skill, so it can be equipped and held in hand.
    /// </summary>
    static GameObject Item(string name, Skills.SkillType skill)
    {
        var go = TestHost.Item(name, 1);
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        shared.m_skillType = skill;
        return go;
    }

    [Fact]
    public void RestorePowerReadiesTheGuardianPowerUnderAPassingStorm()
    {
        _p.SetGuardianPower("GP_Eikthyr");
        // The cooldown is not public, so Traverse sets it to 600 s directly; the offering must
        // bring it back to exactly 0.
        Traverse.Create(_p).Field("m_guardianPowerCooldown").SetValue(600f);
        TestHost.Offer("MushroomYellow");
        Assert.Equal(0f, Traverse.Create(_p).Field<float>("m_guardianPowerCooldown").Value);
        Assert.Equal("Rain", Sky);
        Assert.Equal("The storm answers.", TestHost.LastMessage);
        // Within 61 s the storm must have ended, clearing the forced sky and posting its own
        // closing message.
        HostLoop.Seconds(61f);
        Assert.Equal("", Sky);
        Assert.Equal("The rain passes.", TestHost.LastMessage);
    }

    [Fact]
    public void FeatherFallSlowsTheFallForItsDuration()
    {
        TestHost.Offer(Plugin.FeatherFood);
        Assert.True(Has(_p, Plugin.FeatherFallEffect));
        // 119 s and then 2 s more bracket the effect's end: it must still run just short of two
        // minutes and be gone by 121 s.
        HostLoop.Seconds(119f);
        Assert.True(Has(_p, Plugin.FeatherFallEffect));
        HostLoop.Seconds(2f);
        Assert.False(Has(_p, Plugin.FeatherFallEffect));
    }

    [Fact]
    public void ClearSkiesHoldsTheSkyClearThenLetsItGo()
    {
        TestHost.Offer("GreydwarfEye");
        Assert.Equal("Clear", Sky);
        // By 301 s the hold on the sky must have lapsed, with its closing message shown last.
        HostLoop.Seconds(301f);
        Assert.Equal("", Sky);
        Assert.Equal("The skies begin to darken again.", TestHost.LastMessage);
    }

    /// <summary>
    /// A prefix that returns true lets the original OnSwimming run, so this patch changes nothing
    /// except its presence in the patch info.
    /// </summary>
    static bool OtherModSwims() => true;

    [Fact]
    public void WaterWalkStillsTheWindUntilItEnds()
    {
        // Another mod's swimming patch is set aside while the sea is still, every time.
        var onSwimming = AccessTools.Method(typeof(Character), "OnSwimming");
        // Patching under its own Harmony ID lets OtherPatched tell this prefix apart from anything
        // the plugin adds, by its owner.
        var other = new Harmony("blacks7ar.VikingsDoSwim");
        other.Patch(onSwimming, prefix: new HarmonyMethod(typeof(BlessingTests), nameof(OtherModSwims)));
        bool OtherPatched() => Harmony.GetPatchInfo(onSwimming).Prefixes.Any(p => p.owner == other.Id);

        // Stone calls up water walk: the other prefix must be lifted, the effect running and the
        // wind at zero.
        TestHost.Offer("Stone");
        Assert.False(OtherPatched());
        Assert.True(Has(_p, "SE_WaterWalk"));
        Assert.Equal(0f, EnvMan.instance.GetWindIntensity());
        HostLoop.Step(0.5f);  // half a second in, off the whole seconds the clock may round across
        // The expected text is in minutes and seconds, not in the stub StatusEffect's whole
        // seconds followed by an s.
        Assert.Equal("1m 59s", _p.GetSEMan().GetStatusEffect("SE_WaterWalk".GetStableHashCode()).GetIconText());
        // Sunk half a metre under a water surface, the walker is lifted back up.
        TestHost.Keep(new GameObject("Water")).AddComponent<WaterVolume>().transform.position = Vector3.up * 0.5f;
        // A single 0.02 s step must be enough to give the rigidbody an upward velocity.
        HostLoop.Step(0.02f);
        Assert.True(_p.GetComponent<Rigidbody>().velocity.y > 0f);
        HostLoop.Seconds(121f);
        Assert.False(Has(_p, "SE_WaterWalk"));
        // When it ends, the wind must be back at 0.5 and the other prefix restored.
        Assert.Equal(0.5f, EnvMan.instance.GetWindIntensity());
        Assert.Equal("The sea stirs once more.", TestHost.LastMessage);
        Assert.True(OtherPatched());
        // A second offering must lift the restored prefix again, so it is set aside on every water
        // walk and not only the first.
        TestHost.Offer("Stone");
        Assert.False(OtherPatched());
        HostLoop.Seconds(121f);
        // The effect is let run out and this ID's patches are removed, so later facts do not see
        // this prefix on OnSwimming.
        other.UnpatchAll(other.Id);
    }

    [Fact]
    public void KindleRefuelsTheFiresAround()
    {
        // A fire pit 5 m away whose ZDO fuel is set to 0 is not burning; Kindle must relight it
        // and fill it to 10/10.
        var cold = TestHost.Spawn("fire_pit", _p.transform.position + Vector3.right * 5f).GetComponent<Fireplace>();
        cold.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
        Assert.False(cold.IsBurning());
        TestHost.Offer(Plugin.KindleFood);
        Assert.True(cold.IsBurning());
        Assert.StartsWith("Fire ( 10/10 )", cold.GetHoverText());
        Assert.Equal("The darkness yields.", TestHost.LastMessage);
    }

    [Fact]
    public void GiantGrowsThePlayerAndShrinksThemWhenItEnds()
    {
        TestHost.Offer(Plugin.GiantFood);
        Assert.True(Has(_p, "SE_Giant"));
        // After three seconds the growth must be complete, on the transform and in the ZDO's
        // ath_scale alike.
        HostLoop.Seconds(3f);
        Assert.Equal(2f, _p.transform.localScale.x, 2);
        Assert.Equal(2f, _p.GetComponent<ZNetView>().GetZDO().GetFloat("ath_scale"));
        _p.Damage(TestHost.Hit(TestHost.Creature(10f), 50f));  // a giant takes a tenth of a blow
        // 50 damage cut to a tenth is 5, so 95 remains, which assumes the player starts at 100
        // health.
        Assert.Equal(95f, _p.GetHealth(), 2);
        HostLoop.Seconds(181f);
        Assert.False(Has(_p, "SE_Giant"));
        Assert.Contains(_p.m_messages, m => m.text == "You return to mortal size.");
        Assert.Equal(1f, _p.transform.localScale.x, 2);
    }

    [Fact]
    public void BurdenRaisesTheCarryLimitForItsDuration()
    {
        float before = _p.GetMaxCarryWeight();
        TestHost.Offer(Plugin.BurdenFood);
        // Burden adds 150 through the SEMan carry weight pass that GetMaxCarryWeight runs over the
        // base limit.
        Assert.Equal(before + 150f, _p.GetMaxCarryWeight());
        Assert.True(Has(_p, "SE_Burden"));
        HostLoop.Seconds(301f);
        Assert.Equal(before, _p.GetMaxCarryWeight());
        Assert.False(Has(_p, "SE_Burden"));

        TestHost.Offer(Plugin.BurdenFood);   // dead while burdened: the new body keeps its own limit
        _p.Damage(TestHost.Hit(TestHost.Creature(10f), 10000f));
        // The profile name is unchanged, so SpawnPlayer keeps the profile, saves the dead body's
        // data and loads it into the new body; Save writes no status effects, and after 301 s the
        // new body's limit must be the base value.
        Player reborn = Game.SpawnLocalPlayer(_p.GetPlayerName(), Vector3.zero);
        HostLoop.Seconds(301f);
        Assert.Equal(before, reborn.GetMaxCarryWeight());
    }

    // Holding an iron sword, the obsidian offering calls the flaming sword into the hand.
    ItemDrop.ItemData CallSword()
    {
        // SwordFlame is registered first so the offering has a prefab to call; the iron sword is a
        // clone put in slot (7, 3) and equipped, so it is the current weapon.
        Item("SwordFlame", Skills.SkillType.Swords);
        var iron = Item("SwordIron", Skills.SkillType.Swords).GetComponent<ItemDrop>().m_itemData.Clone();
        _p.GetInventory().AddItem(iron, new Vector2i(7, 3));
        _p.EquipItem(iron);
        TestHost.Offer("Obsidian");
        Assert.Equal("SwordFlame", _p.GetCurrentWeapon()?.m_dropPrefab.name);
        Assert.True(Has(_p, "SE_LegendaryWeapon"));
        // The iron item itself is returned, so callers can check that the very same instance comes
        // back into the hand.
        return iron;
    }

    [Fact]
    public void LegendaryWeaponStaysInHandUntilItsTimeRunsOut()
    {
        var iron = CallSword();
        // Dropping the called weapon must be refused, and so must moving it into a chest, each
        // with its own message.
        _p.DropItem(_p.GetInventory(), _p.GetCurrentWeapon(), 1);
        Assert.Equal("You cannot drop a legendary weapon.", TestHost.LastMessage);
        var chest = new Inventory("chest", null, 4, 2);      // nor put it in a chest
        Assert.False(chest.MoveItemToThis(_p.GetInventory(), _p.GetCurrentWeapon(), 1, 0, 0));
        Assert.Equal("You cannot transfer a legendary weapon.", TestHost.LastMessage);
        HostLoop.Seconds(61f);
        // Assert.Same requires the original iron item object to be back in hand after 61 s, not an
        // equal copy.
        Assert.Same(iron, _p.GetCurrentWeapon());
        Assert.DoesNotContain(_p.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "SwordFlame");
        Assert.False(Has(_p, "SE_LegendaryWeapon"));
        Assert.Equal("The legendary weapon fades.", TestHost.LastMessage);
    }

    [Fact]
    public void RelinquishKeyGivesTheWeaponUpAtOnce()
    {
        var iron = CallSword();
        // Pressing the key ends the effect on the next step, with the iron sword back in hand and
        // Plugin.LegendaryExpiry reset to 0.
        Input.Press(Plugin.RelinquishKey);
        HostLoop.Step(0.02f);
        Assert.Same(iron, _p.GetCurrentWeapon());
        Assert.Equal(0f, Plugin.LegendaryExpiry);
        Assert.Equal("You give the legendary weapon back.", TestHost.LastMessage);
    }

    [Fact]
    public void LegendaryOfferingIsRefusedAndKeptWithoutTheRightWeapon()
    {
        TestHost.Offer("Obsidian");
        Assert.Equal("You must hold a sword to answer the call.", TestHost.LastMessage);
        // A refused offering is kept: the single obsidian is still in the inventory.
        Assert.Equal(1, ItemUtil.CountByPrefab(_p.GetInventory(), "Obsidian"));
    }

    [Fact]
    public void HuntCallsAStrongCreatureThatLeavesWhenTimeRunsOut()
    {
        TestHost.Offer("Raspberry");
        // The called boar is the only character at level 3; Single fails if there is none or more
        // than one.
        var boar = Object.FindObjectsOfType<Character>().Single(c => c.GetLevel() == 3);
        // It must appear 40 m from the hovered fire pit, give or take 1 m.
        Assert.Equal(40f, Vector3.Distance(boar.transform.position, _p.m_hovering.transform.position), 1);
        Assert.Equal("A great boar stirs in the brush.", TestHost.LastMessage);
        Assert.Equal(0, ItemUtil.CountByPrefab(_p.GetInventory(), "Raspberry"));

        // A second call while the boar lives is refused, and the raspberry stays in the inventory.
        TestHost.Offer("Raspberry");
        Assert.Equal("The hunt is already on.", TestHost.LastMessage);
        Assert.Equal(1, ItemUtil.CountByPrefab(_p.GetInventory(), "Raspberry"));
        HostLoop.Seconds(301f);
        // Unity's overloaded == makes a destroyed object compare equal to null, so this checks the
        // boar was removed when time ran out.
        Assert.True(boar == null);
        Assert.Equal("The quarry slips away.", TestHost.LastMessage);
    }
}
