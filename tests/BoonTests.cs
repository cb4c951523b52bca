using System.Linq;
using EnvReporter;
using UnityEngine;
using Xunit;

// Kill XP and levels, boon stats, persistence and respec, keystones; then the XP and
// save rules they rest on. Settings are the shipped defaults: 10 XP a kill at 40 max health, the
// next level needing round(20 × 1.05^level).
public class BoonTests
{
    readonly Player _p;

    public BoonTests() { _p = TestHost.Reset(); }

    static BoonState State => BoonHud.State;

    static Character Creature(float health) => TestHost.Creature(health);
    static HitData Hit(Character from, float slash) => TestHost.Hit(from, slash);

    // Banks a boon the way a pick does: kept, then the stats applied.
    static void Give(params (BoonAxis axis, int net)[] rolls)
    {
        var b = new Boon();
        foreach (var (axis, net) in rolls) b.Rolls.Add(new AxisRoll { Axis = axis, Net = net });
        State.Boons.Add(b);
        BoonStats.Apply(TestHost.Player, State);
    }

    static void Own(params KeystoneId[] ids)
    {
        foreach (var id in ids) State.Boons.Add(new Boon { Keystone = id, Rarity = 3 });
        BoonStats.Apply(TestHost.Player, State);
    }

    ItemDrop.ItemData Equip(string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
        float dmg = 0f, float block = 0f)
    {
        var prefab = TestHost.Item(name, 1);
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_itemType = type;
        shared.m_skillType = skill;
        shared.m_damages = new HitData.DamageTypes { m_slash = dmg, m_blunt = dmg, m_pierce = dmg };
        shared.m_blockPower = block;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        _p.GetInventory().AddItem(item);
        Assert.True(_p.EquipItem(item));
        return item;
    }

    float Food()
    {
        TestHost.Hotbar(Plugin.SeekFood);       // burns for 600 s
        _p.UseHotbarItem(1);
        return _p.GetFoods().Single().m_time;
    }

    [Fact]
    public void KillByThePlayerGrantsXpAndLevels()
    {
        // 80 max health gives 20 XP, just short of the 21 for level 2.
        Creature(80f).Damage(Hit(_p, 1000f));
        Assert.Equal((1, 20, 0), (State.Level, State.Xp, State.Pending));

        // A level 2 creature gives twice as much: 60 XP crosses 21 and 22, one pick a level.
        var strong = Creature(80f);
        strong.SetLevel(2);
        strong.Damage(Hit(_p, 1000f));
        Assert.Equal((3, 17, 2), (State.Level, State.Xp, State.Pending));
        Assert.StartsWith("3|17|2", _p.m_customData["pilgrim.boons.v1"]);
        HostLoop.Step(0.02f);
        Assert.Contains(_p.m_messages, m => m.text == "Boon level 3");

        // A kill someone else landed gives nothing.
        var other = Creature(80f);
        other.Damage(Hit(Creature(10f), 1000f));
        Assert.True(other.IsDead());
        Assert.Equal(17, State.Xp);
    }

    [Fact]
    public void BoonStatsStretchFoodRestAndBlockAndRaiseSkillsJumpAndCrouch()
    {
        Give((BoonAxis.FoodDuration, 50), (BoonAxis.RestedDuration, 50), (BoonAxis.BlockForce, 20),
             (BoonAxis.WoodCutting, 5), (BoonAxis.JumpHeight, 50), (BoonAxis.CrouchSpeed, 50), (BoonAxis.SkillXp, 100));
        Assert.IsType<SE_Stats>(_p.GetSEMan().GetStatusEffect("PilgrimBoons".GetStableHashCode()));

        Assert.Equal(900f, Food(), 2);
        _p.SetSleeping(true);
        _p.SetSleeping(false);                  // waking rested: 300 s at comfort 1, half again
        Assert.Equal(450f, _p.GetSEMan().GetStatusEffect("Rested".GetStableHashCode()).m_ttl, 2);

        // A shield of power 10 now holds back 12 of a 20 slash.
        Equip("ShieldTest", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, block: 10f);
        _p.SetControls(false, false, true, false, false);
        _p.Damage(Hit(Creature(100f), 20f));
        Assert.Equal(92f, _p.GetHealth(), 2);

        Assert.Equal(5f, _p.GetSkills().GetSkillLevel(Skills.SkillType.WoodCutting));
        _p.RaiseSkill(Skills.SkillType.Pickaxes);    // counts twice: level 1, and 1 of the 2 that level 2 takes
        Assert.Equal(1f, _p.GetSkills().GetSkillLevel(Skills.SkillType.Pickaxes));
        _p.SetControls(false, false, false, true, false);
        Assert.Equal(12f, _p.GetComponent<Rigidbody>().velocity.y, 2);
        Assert.Equal(8f, _p.m_jumpForce);       // scaled for the jump only
        Assert.Equal(3f, _p.m_crouchSpeed);
    }

    [Fact]
    public void OffenseBoonsSpeedUpAndStrengthenHitsDealt()
    {
        Give((BoonAxis.Damage, 10), (BoonAxis.AttackSpeed, 50), (BoonAxis.StaggerDealt, 100), (BoonAxis.BackstabDealt, 50));
        Equip("SwordTest", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, dmg: 10f);

        // A 0.6 s swing at 1.5x lands by 0.42 s: 30 damage × 0.4 unskilled × 1.1 = 13.2, staggered
        // since doubled stagger 26.4 reaches 40% of 60 health.
        var boar = Creature(60f);
        boar.GetComponent<BaseAI>().SetAlerted(true);
        _p.StartAttack(boar, false);
        HostLoop.Seconds(0.46f, 0.02f);
        Assert.Equal(46.8f, boar.GetHealth(), 2);
        Assert.True(boar.IsStaggering());

        // A backstab's 3x becomes 4.5x.
        var unaware = Creature(100f);
        var stab = Hit(_p, 10f);
        stab.m_backstabBonus = 3f;
        unaware.Damage(stab);
        Assert.Equal(55f, unaware.GetHealth(), 2);
    }

    [Fact]
    public void BoonsSurviveAReloadAndDeathClearsThem()
    {
        Plugin.Cfg.Boons.GraceEnabled = false;  // an offered Grace would leave the player standing at 1 HP
        Creature(84f).Damage(Hit(_p, 1000f));   // 21 XP: level 2, one pick
        BoonHud.ToggleDraw();
        BoonHud.PickIndex(0);
        string picked = State.Boons.Single().Serialize();

        var again = Game.instance.SpawnPlayer(Vector3.zero);   // saved to the profile, loaded back
        Assert.NotSame(_p, again);
        Assert.Equal((2, 0, 0), (State.Level, State.Xp, State.Pending));
        Assert.Equal(picked, State.Boons.Single().Serialize());
        Assert.NotNull(again.GetSEMan().GetStatusEffect("PilgrimBoons".GetStableHashCode()));

        again.Damage(Hit(Creature(10f), 1000f));
        Assert.True(again.IsDead());
        Assert.Equal((1, 0, 0), (State.Level, State.Xp, State.Pending));
        Assert.Empty(State.Boons);
        Game.instance.SpawnPlayer(Vector3.zero);
        Assert.Equal("1|0|0", TestHost.Player.m_customData["pilgrim.boons.v1"]);
    }

    [Fact]
    public void KeystonesOnThePlayersOwnGains()
    {
        Own(KeystoneId.Sonder, KeystoneId.Regret, KeystoneId.Dread, KeystoneId.Nostalgia,
            KeystoneId.Panic, KeystoneId.Wrath, KeystoneId.Temerity, KeystoneId.Contempt, KeystoneId.Avarice);

        Creature(80f).Damage(Hit(_p, 1000f));   // triple XP: 60
        Assert.Equal((3, 17), (State.Level, State.Xp));
        Assert.Equal(600f, _p.GetMaxCarryWeight());
        Assert.Equal(30f, _p.GetSkills().GetSkillLevel(Skills.SkillType.Sneak));
        Assert.Equal(720f, Food(), 2);

        // A bow held for 0.1 s of a 1 s draw is 40% drawn.
        Equip("BowTest", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows);
        _p.SetControls(false, true, false, false, false);
        HostLoop.Seconds(0.1f, 0.02f);
        Assert.Equal(0.4f, _p.GetAttackDrawPercentage(), 3);

        // Slash, blunt and pierce each doubled: 3 × 10 × 0.4 × 2 = 24.
        Equip("MaceTest", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, dmg: 10f);
        var boar = Creature(100f);
        _p.StartAttack(boar, false);
        HostLoop.Seconds(0.7f);
        Assert.Equal(76f, boar.GetHealth(), 2);

        // Treasure: one coin picked, two more dropped beside it.
        TestHost.Prefab("CoinPile", typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>().m_itemPrefab =
            TestHost.Item("Coins", 999);
        TestHost.Spawn("CoinPile", Vector3.forward).GetComponent<Pickable>().Interact(_p, false, false);
        Assert.Equal(1, _p.GetInventory().CountItems("Coins"));
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.m_itemData.m_shared.m_name == "Coins" && d.m_itemData.m_stack == 2);
    }

    [Fact]
    public void KeystonesInCombat()
    {
        Own(KeystoneId.Grace, KeystoneId.Conviction, KeystoneId.Resent, KeystoneId.Grief, KeystoneId.Betrayal);
        Equip("ShieldTest", ItemDrop.ItemData.ItemType.Shield, Skills.SkillType.Blocking, block: 30f);
        var boar = Creature(100f);

        _p.Damage(Hit(boar, 5f));               // an unblocked hit sends nothing back
        Assert.Equal(100f, boar.GetHealth(), 2);
        _p.Heal(5f);
        _p.SetControls(false, false, true, false, false);
        _p.Damage(Hit(boar, 20f));              // 10 block power to spare goes back as blunt
        Assert.Equal(90f, boar.GetHealth(), 2);
        _p.Damage(Hit(boar, 100f));             // the block breaks (power 30.15 at block skill 1), yet no stagger
        Assert.Equal(30.15f, _p.GetHealth(), 2);
        Assert.False(_p.IsStaggering());
        _p.Damage(Hit(boar, 500f));             // a mortal blow leaves 1 HP
        Assert.Equal((1f, false), (_p.GetHealth(), _p.IsDead()));
        Assert.Equal("With your dying breath", TestHost.LastMessage);

        boar.Heal(50f);                         // the player's 10 damage stays unhealed
        Assert.Equal(90f, boar.GetHealth(), 2);

        var unaware = Creature(200f);           // a knife backstab: 10x instead of 3x
        var stab = Hit(_p, 10f);
        stab.m_skill = Skills.SkillType.Knives;
        stab.m_backstabBonus = 3f;
        unaware.Damage(stab);
        Assert.Equal(100f, unaware.GetHealth(), 2);
    }

    [Fact]
    public void PyrrhicMakesPlainAxesRarerInOffers()
    {
        double PlainShare()
        {
            var rolls = Enumerable.Range(0, 200).SelectMany(_ => BoonRoller.Draw()).SelectMany(b => b.Rolls).ToList();
            return rolls.Count(r => Axes.IsBaseline(r.Axis)) / (double)rolls.Count;
        }
        double before = PlainShare();
        Own(KeystoneId.Pyrrhic);
        Assert.True(PlainShare() < before * 0.75, $"plain share {before:F2} did not drop");
    }

    [Fact]
    public void EachLevelCostsFivePercentMoreRounded()
    {
        Assert.Equal(new[] { 21, 22, 23, 24, 26 }, Enumerable.Range(1, 5).Select(BoonCfg.NeedForNext));
    }

    [Fact]
    public void SavedStateRoundTripsAndABrokenOneKeepsWhatWasRead()
    {
        var st = new BoonState { Level = 4, Xp = 7, Pending = 1 };
        st.Boons.Add(new Boon { Keystone = KeystoneId.Grief, Rarity = 3 });
        st.Boons.Add(Boon.Deserialize("0,1,0:5;2:-3"));
        st.Save(_p);
        var back = BoonState.Load(_p);
        Assert.Equal((4, 7, 1), (back.Level, back.Xp, back.Pending));
        Assert.Equal(st.Boons.Select(b => b.Serialize()), back.Boons.Select(b => b.Serialize()));
        Assert.True(back.HasKeystone(KeystoneId.Grief));

        _p.m_customData["pilgrim.boons.v1"] = "6|x|2";
        var broken = BoonState.Load(_p);
        Assert.Equal((6, 0, 0), (broken.Level, broken.Xp, broken.Pending));
    }
}
