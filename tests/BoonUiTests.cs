using System;
using System.Linq;
using EnvReporter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

// Boon chooser, XP HUD, level-up and UI effects, character sheet; then the rules they
// rest on. The game's HUD and inventory window stand on their canvas as they do once the world is
// up; the inventory opens and closes with a sound of its own.
public class BoonUiTests : IDisposable
{
    readonly Player _p;
    readonly Hud _hud;
    readonly InventoryGui _inv;

    public BoonUiTests()
    {
        _p = TestHost.Reset();
        var canvas = TestHost.Keep(new GameObject("GUI", typeof(RectTransform)));
        canvas.AddComponent<Canvas>();
        _hud = Under<Hud>(canvas, "Hud");
        _inv = Under<InventoryGui>(canvas, "Inventory");
        _inv.m_openInventoryEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = TestHost.Prefab("sfx_inventory_open") } };
        _inv.m_closeInventoryEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = TestHost.Prefab("sfx_inventory_close") } };
        Frame();
    }

    public void Dispose() => BoonHud.ForceClose();

    static BoonState State => BoonHud.State;

    static T Under<T>(GameObject parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    // A creature killed by the player: 10 XP per 40 max health.
    void Kill(float health)
    {
        TestHost.Creature(health).Damage(TestHost.Hit(_p, 10000f));
        Frame();
    }

    static void Frame() => HostLoop.Step(0.02f);

    static Transform Find(string name) =>
        Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t != null && t.name == name);

    static string Text(string name) => Find(name).GetComponent<TextMeshProUGUI>().text;

    static string[] Texts(Component c) => c.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();

    // The chooser's card buttons, then its reroll button (the one whose label shows).
    static Button[] Cards() =>
        Find("ChooserPanel").GetComponentsInChildren<Button>().Where(b => !b.transform.Find("Text").gameObject.activeSelf).ToArray();
    static Button Reroll() =>
        Find("ChooserPanel").GetComponentsInChildren<Button>().Single(b => b.transform.Find("Text").gameObject.activeSelf);

    static int Clones(string prefab) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == prefab + "(Clone)");

    [Fact]
    public void ChooserOffersCardsPicksRerollsAndCloses()
    {
        Kill(172f);                             // 43 XP: two levels, two picks
        Input.Press(KeyCode.B);
        Frame();
        Assert.True(InventoryGui.IsVisible());
        var offer = BoonHud.Offer;
        Assert.Equal(offer.Select(b => b.Name), Cards().Select(c => Texts(c)[1]));

        // The one reroll draws a new offer; a second click on the spent button does nothing.
        Reroll().OnPointerClick(null);
        Frame();
        Assert.NotSame(offer, BoonHud.Offer);
        Assert.Equal("Reroll (0)", Texts(Reroll()).Single());
        offer = BoonHud.Offer;
        Reroll().OnPointerClick(null);
        Assert.Same(offer, BoonHud.Offer);

        // A card click keeps and saves that boon; the next offer follows with its reroll back.
        Cards()[1].OnPointerClick(null);
        Frame();
        Assert.Equal(offer[1].Serialize(), State.Boons.Single().Serialize());
        Assert.EndsWith("|" + offer[1].Serialize(), _p.m_customData["pilgrim.boons.v1"]);
        Assert.Equal(1, State.Pending);
        Assert.Equal("Reroll (1)", Texts(Reroll()).Single());
        Assert.Equal(BoonHud.Offer.Select(b => b.Name), Cards().Select(c => Texts(c)[1]));

        // Esc closes, the XP icon opens it again, the backdrop closes it.
        Input.Press(KeyCode.Escape);
        Frame();
        Assert.False(InventoryGui.IsVisible());
        Assert.False(Find("PilgrimBoonChooserRoot").gameObject.activeSelf);
        Find("XpIcon").GetComponent<Button>().OnPointerClick(null);
        Frame();
        Assert.True(InventoryGui.IsVisible());
        Find("Dim").GetComponent<EventTrigger>().OnPointerClick(null);
        Frame();
        Assert.False(InventoryGui.IsVisible());
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void XpHudFillsBesideTheFoodBarAndAlertsPendingPicks()
    {
        Kill(80f);                              // 20 of the 21 XP level 2 needs
        var track = (RectTransform)Find("XpTrack");
        Assert.Equal(20f / 21f, Find("XpFill").GetComponent<Image>().fillAmount, 3);
        Assert.Equal("XP", Text("XpLabel"));
        Assert.False(Find("XpRing").gameObject.activeSelf);

        // Left of the food bar and as tall.
        Vector3[] bar = new Vector3[4], gauge = new Vector3[4];
        _hud.m_foodBarRoot.GetWorldCorners(bar);
        track.GetWorldCorners(gauge);
        Assert.InRange(bar[0].x - gauge[3].x, 6f, 60f);
        Assert.Equal(bar[1].y - bar[0].y, gauge[1].y - gauge[0].y, 2);

        // One more kill levels up: the icon shows the pick waiting and the ping ring grows round it.
        Kill(8f);
        Assert.Equal(1f / 22f, Find("XpFill").GetComponent<Image>().fillAmount, 3);
        Assert.Equal("1", Text("XpLabel"));
        Assert.True(Find("XpRing").gameObject.activeSelf);
        float icon = ((RectTransform)Find("XpIcon")).sizeDelta.x;
        Assert.InRange(((RectTransform)Find("XpRing")).sizeDelta.x, icon, icon * 2.2f);

        // Another alert style throbs instead; with the HUD hidden the gauge goes too.
        Plugin.Cfg.Boons.BoonAlert = "throb";
        // Over one whole beat (1.25 s), wherever in it the clock stands.
        float widest = Enumerable.Range(0, 64).Max(_ => { Frame(); return Find("XpIcon").localScale.x; });
        Assert.InRange(widest, 1.15f, 1.22f);
        Assert.False(Find("XpRing").gameObject.activeSelf);
        _hud.m_rootObject.SetActive(false);
        Frame();
        Assert.False(track.gameObject.activeInHierarchy);
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void LevelUpAndChooserPlayTheirEffects()
    {
        var fx = TestHost.Prefab("fx_boon_burst", typeof(ParticleSystem));
        TestHost.Prefab("fx_boon_glow");
        TestHost.Prefab("sfx_frozenking_charge_whoosh");
        Plugin.Cfg.Boons.LevelUpVfx = "fx_boon_burst density=2 scale=0.5 lifetime=3 tint=1,0,0; fx_boon_glow delay=1";

        var proto = fx.GetComponent<ParticleSystem>();
        proto.emission.SetBursts(new[] { new ParticleSystem.Burst { count = new ParticleSystem.MinMaxCurve(5f) } });

        TestHost.InCommaCulture(() => Kill(84f));   // 21 XP: level 2; the settings keep their points
        Assert.Equal("Boon level 2", TestHost.LastMessage);
        var burst = _p.transform.Find("fx_boon_burst(Clone)");
        var ps = burst.GetComponent<ParticleSystem>();
        Assert.Equal(proto.emission.rateOverTime.constant * 2f, ps.emission.rateOverTime.constant);
        var bursts = new ParticleSystem.Burst[1];
        ps.emission.GetBursts(bursts);
        Assert.Equal(10f, bursts[0].count.constant);
        Assert.Equal(proto.main.startLifetime.constant * 3f, ps.main.startLifetime.constant);
        Assert.Equal(Color.red, ps.main.startColor.color);
        Assert.Equal(0.5f, burst.localScale.x);

        // The delayed layer follows a second later; the effects go after eight seconds.
        Assert.Equal(0, Clones("fx_boon_glow"));
        HostLoop.Seconds(1.1f);
        Assert.NotNull(_p.transform.Find("fx_boon_glow(Clone)"));
        HostLoop.Seconds(8f);
        Assert.Null(_p.transform.Find("fx_boon_burst(Clone)"));

        // Opening sounds as the inventory does; the pick cues its sound and, the last pick
        // taken, the chooser closes with the inventory's closing sound.
        int opened = Clones("sfx_inventory_open"), closed = Clones("sfx_inventory_close");
        Input.Press(KeyCode.B);
        Frame();
        Assert.Equal(opened + 1, Clones("sfx_inventory_open"));
        Cards()[0].OnPointerClick(null);
        Frame();
        Assert.NotNull(_p.transform.Find("sfx_frozenking_charge_whoosh(Clone)"));
        Assert.Equal(closed + 1, Clones("sfx_inventory_close"));
        Assert.False(BoonHud.Choosing);
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void SheetSlidesInWithNameLevelXpAxesAndKeystones()
    {
        var b = new Boon();
        b.Rolls.Add(new AxisRoll { Axis = BoonAxis.Damage, Net = 10 });
        b.Rolls.Add(new AxisRoll { Axis = BoonAxis.AtkStamina, Net = 15 });
        State.Boons.Add(b);
        State.Boons.Add(new Boon { Keystone = KeystoneId.Grief, Rarity = 3 });

        int sounds = Clones("sfx_inventory_open") + Clones("sfx_inventory_close");
        Input.Press(KeyCode.Y);
        Frame();
        var panel = (RectTransform)Find("Title").parent;
        Assert.True(panel.anchoredPosition.y < 0f);   // still rising from below the screen
        HostLoop.Seconds(0.3f, 0.02f);
        Assert.Equal(24f, panel.anchoredPosition.y);
        Assert.Equal(_p.GetPlayerName(), Text("Title"));
        Assert.Equal(new[] { "Level", "1", "Experience", "0 / 21",
            "Attack stamina use", "<color=#7FB950>-15%</color>", "Damage", "<color=#7FB950>+10%</color>" },
            Texts(panel).Skip(1).Take(8));
        Assert.Equal(new[] { "Grief", "Damage you inflict cannot be healed" }, Texts(panel.Find("LegPanel")));

        Input.Press(KeyCode.Y);
        HostLoop.Seconds(0.3f, 0.02f);
        Assert.False(panel.gameObject.activeInHierarchy);
        Assert.Equal(sounds + 2, Clones("sfx_inventory_open") + Clones("sfx_inventory_close"));
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void ChooserKeepsItsOfferWhenClosedAndIgnoresBWithoutPicksOrWhileTyping()
    {
        Input.Press(KeyCode.B);                 // nothing pending
        Frame();
        Assert.False(BoonHud.Choosing);

        Kill(84f);
        var chat = TestHost.Keep(new GameObject("Chat")).AddComponent<Chat>();
        chat.m_focused = true;                  // a B typed into chat
        Input.Press(KeyCode.B);
        Frame();
        Assert.False(BoonHud.Choosing);
        chat.m_focused = false;

        // Closed (B again) and opened, it shows the same offer with the reroll still spent.
        Input.Press(KeyCode.B);
        Frame();
        Reroll().OnPointerClick(null);
        var offer = BoonHud.Offer;
        Input.Press(KeyCode.B);
        Frame();
        Assert.False(InventoryGui.IsVisible());
        Input.Press(KeyCode.B);
        Frame();
        Assert.Same(offer, BoonHud.Offer);
        Assert.Equal("Reroll (0)", Texts(Reroll()).Single());
        BoonHud.PickIndex(3);                   // no fourth card
        Assert.Empty(State.Boons);
        Assert.Empty(HostLoop.Exceptions);
    }

    [Fact]
    public void SheetOpensWithTheInventoryListsOnlyNonZeroTotalsAndScrolls()
    {
        // Defense counts into each of its parts; a give and a take of one axis cancel out.
        var axes = new[] { BoonAxis.Damage, BoonAxis.MoveSpeed, BoonAxis.HpRegen, BoonAxis.StamRegen,
            BoonAxis.FlatArmor, BoonAxis.EitrRegen, BoonAxis.SwimSpeed, BoonAxis.CarryWeight };
        var b = new Boon();
        foreach (var a in axes) b.Rolls.Add(new AxisRoll { Axis = a, Net = 5 });
        b.Rolls.Add(new AxisRoll { Axis = BoonAxis.Defense, Net = 4 });
        b.Rolls.Add(new AxisRoll { Axis = BoonAxis.Stealth, Net = 3 });
        b.Rolls.Add(new AxisRoll { Axis = BoonAxis.Stealth, Net = -3 });
        State.Boons.Add(b);

        _inv.Show(null);
        HostLoop.Seconds(0.3f, 0.02f);
        var panel = (RectTransform)Find("Title").parent;
        string[] Keys() => Enumerable.Range(2, 10).Select(r => Text("k" + r)).ToArray();
        var first = Keys();
        Assert.DoesNotContain("Sneak", first);
        Assert.DoesNotContain("Defense", first);
        Assert.Contains("Parry bonus", first);

        // 13 totals, 10 rows: the wheel over the sheet moves the list by one row a notch.
        Input.mousePosition = new Vector3(panel.anchoredPosition.x + 20f, 60f, 0f);
        Input.mouseScrollDelta = new Vector2(0f, -1f);
        Frame();
        Assert.Equal(first.Skip(1), Keys().Take(9));
        Assert.Equal(new[] { "Level", "Experience" }, new[] { Text("k0"), Text("k1") });

        _inv.Hide();
        HostLoop.Seconds(0.3f, 0.02f);
        Assert.False(panel.gameObject.activeInHierarchy);
        Assert.Empty(HostLoop.Exceptions);
    }
}
