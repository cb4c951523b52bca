/*
 * Checks the cart, ship, bed, build reach and equip changes end to end through the game's own
 * components. Each fact spawns prefabs built once in AddPrefabs and acts on them through Interact,
 * ApplyDamage, key presses or the inventory GUI. Where a change runs per frame it steps HostLoop,
 * then asserts on ZDO values, hold sizes, messages, hover texts and minimap pins. The player comes
 * fresh from TestHost.Reset in the constructor, and Dispose hides the GUI so a container opened in
 * one fact is closed for the next. The prefabs and the map are static and are built only while
 * _map is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvReporter;
using UnityEngine;
using Xunit;

// Carts and ships, beds, building reach, instant equip, with the shipped
// settings: a cart has 6 columns and 3 rows, a karve's hold 2 x 2; nobody within 30 m means no
// damage; the reach multiplier is 4.
public class CartsShipsTests : IDisposable
{
    readonly Player _p;
    readonly InventoryGui _gui;
    // One map for all tests but the pin test, which loads the world again and brings a new one.
    static Minimap _map;

    /// <summary>
    /// AddPrefabs runs before the GUI is made, so the prefabs and the map already exist for every
    /// fact.
    /// </summary>
    public CartsShipsTests()
    {
        _p = TestHost.Reset();
        AddPrefabs();
        _gui = TestHost.Keep(new GameObject("Gui")).AddComponent<InventoryGui>();
    }

    public void Dispose() => _gui.Hide();

    static void AddPrefabs()
    {
        // _map serves as the once-only flag: a map that is already set means the prefabs are
        // registered.
        if (_map != null) return;
        _map = new GameObject("Minimap").AddComponent<Minimap>();
        foreach (string n in new[] { "BronzeNails", "IronNails", "Iron" })
            TestHost.Item(n, 100);
        TestHost.Item("SwordBronze", 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;

        // The cart's Body child gets a Renderer with its own material, so the reinforce fact can
        // check that its colour moves away from white.
        var cart = Vehicle("Cart", typeof(Vagon), 6, 3);
        new GameObject("Body").transform.SetParent(cart.transform);
        cart.transform.Find("Body").gameObject.AddComponent<Renderer>().sharedMaterial = new Material((Shader)null);
        Vehicle("Karve", typeof(Ship), 2, 2);
        TestHost.Prefab("bed", typeof(ZNetView), typeof(Bed));
    }

    /// <summary>
    /// Builds a prefab of the given vehicle kind with a child Container of width × height; Hold
    /// finds that container again through GetComponentInChildren.
    /// </summary>
    static GameObject Vehicle(string name, Type kind, int width, int height)
    {
        var go = TestHost.Prefab(name, typeof(ZNetView), typeof(Rigidbody), kind, typeof(WearNTear));
        var hold = new GameObject("Container");
        hold.transform.SetParent(go.transform);
        var c = hold.AddComponent<Container>();
        c.m_width = width;
        c.m_height = height;
        return go;
    }

    Inventory Inv => _p.GetInventory();
    void Give(string prefab, int amount) => Inv.AddItem(prefab, amount, 1, 0, 0L, "");
    static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
    static Inventory Hold(GameObject go) => go.GetComponentInChildren<Container>().GetInventory();
    /// <summary>
    /// The map's pin list is private, so Traverse reads it afresh each time Pins is used.
    /// </summary>
    static List<Minimap.PinData> Pins => Traverse<List<Minimap.PinData>>(_map, "m_pins");
    static T Traverse<T>(object o, string field) => HarmonyLib.Traverse.Create(o).Field(field).GetValue<T>();

    [Fact]
    public void ReinforcingACartPaysTheTierAndShowsItInTheHover()
    {
        var cart = TestHost.Spawn("Cart", new Vector3(3f, 0f, 0f));
        Give("Wood", 25);
        Give("BronzeNails", 10);

        // An alternate use (third argument true) reinforces the cart. Tier 1 takes 20 Wood and 10
        // BronzeNails, so 25 wood leaves 5; it also adds a row to the hold (3 becomes 4) and
        // scales the cart by 1.1.
        cart.GetComponent<Vagon>().Interact(_p, false, true);

        Assert.Equal("Cart reinforced to Tier 1", TestHost.LastMessage);
        Assert.Equal(1, Zdo(cart).GetInt("ath_cart_level"));
        Assert.Equal(4, Hold(cart).GetHeight());
        Assert.Equal(1.1f, cart.transform.localScale.x, 3);
        Assert.NotEqual(Color.white, cart.GetComponentInChildren<Renderer>().material.color);
        Assert.Equal(5, Inv.CountItems("Wood"));
        Assert.Equal(0, Inv.CountItems("BronzeNails"));
        // The hover shows the current tier, the next tier's cost (20 FineWood, 20 IronNails) and
        // the brake and release keys.
        string hover = cart.GetComponent<Vagon>().GetHoverText();
        Assert.StartsWith("Cart - Tier 1", hover);
        Assert.Contains("20x FineWood", hover);
        Assert.Contains("20x IronNails", hover);
        Assert.Contains("Handbrake", hover);
        Assert.Contains("[<color=yellow>Q</color>] Release cart", hover);
    }

    [Fact]
    public void TheBrakeKeyHoldsThePulledCartAndTheReleaseKeyLetsGo()
    {
        var cart = TestHost.Spawn("Cart", new Vector3(0f, 0f, -3f));
        var vagon = cart.GetComponent<Vagon>();
        // A plain use attaches the cart to the player, which the brake and release keys need.
        vagon.Interact(_p, false, false);

        Input.Press(KeyCode.B);
        // After two frames the brake must be on, shown as a rigidbody drag of 80 and in the hover
        // text.
        HostLoop.Frames(2);
        Assert.Equal("Handbrake ON.", TestHost.LastMessage);
        Assert.Equal(80f, cart.GetComponent<Rigidbody>().drag);
        Assert.Contains("Handbrake ON", vagon.GetHoverText());

        Input.Press(KeyCode.Q);
        HostLoop.Step(0.02f);
        Assert.Equal("Cart released.", TestHost.LastMessage);
        Assert.False(vagon.IsAttached(_p));
        Input.Press(KeyCode.Q);     // a cart beside the player, pulled by none, stays where it is
        HostLoop.Step(0.02f);
        Assert.Equal("[Q] No cart nearby.", TestHost.LastMessage);
        Assert.False(vagon.IsAttached(_p));
    }

    [Fact]
    public void PinsFollowCartsAndShipsAndABrokenCartGivesItsMaterialsBack()
    {
        var cart = TestHost.Spawn("Cart", new Vector3(20f, 0f, 0f));
        var other = TestHost.Spawn("Cart", new Vector3(-20f, 0f, 0f));
        // One step is enough for a pin to be placed at each cart.
        HostLoop.Step(0.02f);
        Assert.Contains(Pins, p => p.m_name == "Cart" && p.m_pos == new Vector3(20f, 0f, 0f));
        Assert.Contains(Pins, p => p.m_name == "Cart" && p.m_pos == new Vector3(-20f, 0f, 0f));
        Zdo(cart).Set("ath_cart_level", 1);
        cart.transform.position = new Vector3(25f, 0f, 0f);
        other.transform.position = new Vector3(-25f, 0f, 0f);
        // After 4.5 s both pins must have moved 5 m out with their carts, and the one whose ZDO
        // level is 1 must carry its tier in its name.
        HostLoop.Seconds(4.5f, 0.25f);
        Assert.Contains(Pins, p => p.m_name == "Cart - Tier 1" && p.m_pos == new Vector3(25f, 0f, 0f));
        Assert.Contains(Pins, p => p.m_name == "Cart" && p.m_pos == new Vector3(-25f, 0f, 0f));

        var karve = TestHost.Spawn("Karve", new Vector3(0f, 0f, 60f));
        // The player is put aboard the karve; its pin must be placed within 110 frames.
        _p.transform.position = new Vector3(0f, 0.5f, 60f);
        HostLoop.Frames(110);
        Assert.Contains(Pins, p => p.m_name == "Karve" && p.m_pos == karve.transform.position);
        // The world is loaded again: its new map gets the ship's and the carts' pins.
        UnityEngine.Object.Destroy(_map.gameObject);
        _map = new GameObject("Minimap").AddComponent<Minimap>();
        HostLoop.Frames(110);
        Assert.Contains(Pins, p => p.m_name == "Karve");
        Assert.Contains(Pins, p => p.m_name == "Cart - Tier 1" && p.m_pos == new Vector3(25f, 0f, 0f));

        // Standing 5 m from the cart, inside the 30 m that lets damage through, the player sees
        // 1000 damage destroy it and its pin disappear.
        _p.transform.position = new Vector3(20f, 0f, 0f);
        cart.GetComponent<WearNTear>().ApplyDamage(1000f);
        Assert.True(cart == null);
        Assert.DoesNotContain(Pins, p => p.m_pos == new Vector3(25f, 0f, 0f));
        // The refund is counted as drops within 1 m of the cart: 20 Wood and 10 BronzeNails, the
        // tier 1 cost, one drop for each piece.
        var refund = UnityEngine.Object.FindObjectsOfType<ItemDrop>()
            .Where(d => Vector3.Distance(d.transform.position, new Vector3(25f, 0f, 0f)) < 1f).ToList();
        refund.ForEach(d => TestHost.Keep(d.gameObject));
        Assert.Equal(20, refund.Count(d => d.m_itemData.m_shared.m_name == "Wood"));
        Assert.Equal(10, refund.Count(d => d.m_itemData.m_shared.m_name == "BronzeNails"));
    }

    [Fact]
    public void AReinforcedHoldKeepsItsRowsThroughAReloadWidensTheWindowAndEmpties()
    {
        var cart = TestHost.Spawn("Cart", new Vector3(2f, 0f, 0f));
        Zdo(cart).Set("ath_cart_level", 2);
        // Tier 2 is written to the ZDO and the hold resized to 6 rows by hand, so the wood can be
        // placed at row 5, beyond the base 3 rows.
        CartUpgrade.ResizeInventory(Hold(cart), 2);
        // The stack of 10 wood is added, then placed at column 2, row 5.
        Hold(cart).AddItem(Hold(cart).AddItem("Wood", 10, 1, 0, 0L, ""), new Vector2i(2, 5));

        // The area unloads (the ZDO stays) and loads again.
        ZDO zdo = Zdo(cart);
        UnityEngine.Object.Destroy(cart);
        // CreateObject rebuilds the cart from the same ZDO; the hold must come back with 6 rows
        // and the wood still at (2, 5).
        cart = TestHost.Keep(ZNetScene.instance.CreateObject(zdo));
        Assert.Equal(6, Hold(cart).GetHeight());
        Assert.Equal(10, Hold(cart).GetItemAt(2, 5)?.m_stack);

        _gui.Show(cart.GetComponentInChildren<Container>());
        HostLoop.Step(0.02f);
        // The container panel must be sized for 6 rows: 6 × 64 + 110 = 494.
        Assert.Equal(6 * 64f + 110f, _gui.m_container.sizeDelta.y);
        Assert.Equal(1.2f, cart.transform.localScale.x, 3);     // and its tier's size
        Inv.MoveAll(Hold(cart));
        Assert.Empty(Hold(cart).GetAllItems());
        Assert.Equal(10, Inv.CountItems("Wood"));
        _gui.Hide();
        // Hiding the GUI puts the panel back to a height of 300.
        Assert.Equal(300f, _gui.m_container.sizeDelta.y);
    }

    [Fact]
    public void ShipsAndCartsTakeNoDamageWithNobodyNear()
    {
        var karve = TestHost.Spawn("Karve", new Vector3(0f, 0f, 100f));
        var cart = TestHost.Spawn("Cart", new Vector3(100f, 0f, 0f));

        // With no player within 30 m, 40 damage must leave both at full health, 100.
        karve.GetComponent<WearNTear>().ApplyDamage(40f);
        cart.GetComponent<WearNTear>().ApplyDamage(40f);
        Assert.Equal(100f, karve.GetComponent<WearNTear>().GetHealth());
        Assert.Equal(100f, cart.GetComponent<WearNTear>().GetHealth());

        // From 25 m the karve takes the same 40: 100 − 40 = 60.
        _p.transform.position = new Vector3(0f, 0f, 75f);
        karve.GetComponent<WearNTear>().ApplyDamage(40f);
        Assert.Equal(60f, karve.GetComponent<WearNTear>().GetHealth());
    }

    [Fact]
    public void ATorchIsMountedAtTheKarveMastPaidAndRefunded()
    {
        var karve = TestHost.Spawn("Karve", new Vector3(0f, 0f, 40f));
        // After one step the karve's hold must read 8 rows, though the prefab was given 2, and a
        // PilgrimDeckMount child must exist.
        HostLoop.Step(0.02f);
        Assert.Equal(8, Hold(karve).GetHeight());
        var mast = karve.transform.Find("PilgrimDeckMount").GetComponent<ShipMountInteract>();
        Assert.Contains("Mount torch", mast.GetHoverText());

        // Without the materials the cost is named and nothing is mounted.
        mast.Interact(_p, false, false);
        Assert.Equal("Requires 1 Wood, 1 Resin", TestHost.LastMessage);

        Give("Wood", 3);
        Give("Resin", 1);
        // Mounting takes 1 Wood and 1 Resin (3 wood leaves 2) and puts a Fireplace under the
        // karve.
        mast.Interact(_p, false, false);
        Assert.Equal("Mounted torch", TestHost.LastMessage);
        Assert.Equal(2, Inv.CountItems("Wood"));
        Assert.Equal(0, Inv.CountItems("Resin"));
        Assert.NotNull(karve.GetComponentInChildren<Fireplace>());
        Assert.Contains("Remove torch", mast.GetHoverText());

        // Removing the torch refunds only the wood: back to 3, while the resin stays at 0.
        mast.Interact(_p, false, false);
        Assert.Equal("Removed torch", TestHost.LastMessage);
        Assert.Equal(3, Inv.CountItems("Wood"));
        Assert.Equal(0, Inv.CountItems("Resin"));
        Assert.Null(karve.GetComponentInChildren<Fireplace>());

        // With a full inventory the wood comes back at the player's feet.
        Give("Resin", 1);
        // The torch is mounted again; 48 more wood brings the wood to 50, and Iron is added 100
        // for each empty slot, so the refunded wood has no room left in the inventory.
        mast.Interact(_p, false, false);
        Give("Wood", 48);
        Give("Iron", 100 * Inv.GetEmptySlots());
        mast.Interact(_p, false, false);
        Assert.Equal("Removed torch", TestHost.LastMessage);
        // Exactly one wood drop must lie within 2 m of the player, and it must hold the single
        // refunded piece.
        var dropped = Assert.Single(UnityEngine.Object.FindObjectsOfType<ItemDrop>(),
            d => d.m_itemData.m_shared.m_name == "Wood" && Vector3.Distance(d.transform.position, _p.transform.position) < 2f);
        TestHost.Keep(dropped.gameObject);
        Assert.Equal(1, dropped.m_itemData.m_stack);
    }

    [Fact]
    public void ShiftUseOfABedSleepsWithoutMovingTheSpawnPoint()
    {
        // The small hours of the next night.
        ZNet.instance.m_netTime = Math.Floor(ZNet.instance.m_netTime / 1800.0 + 1.0) * 1800.0 + 60.0;
        var bed = TestHost.Spawn("bed", new Vector3(1f, 0f, 0f)).GetComponent<Bed>();
        Assert.Contains("[<color=yellow>Shift+E</color>] Sleep only", bed.GetHoverText());

        // Shift is held only around the Interact call, so the sleep-only branch is the one taken.
        Input.Hold(KeyCode.LeftShift, true);
        bed.Interact(_p, false, false);
        Input.Hold(KeyCode.LeftShift, false);

        // m_sleeping is protected, so Traverse reads it; a sleeping player with no custom spawn
        // point shows the bed was used without being claimed.
        Assert.True(Traverse<bool>(_p, "m_sleeping"));
        Assert.False(Game.instance.GetPlayerProfile().HaveCustomSpawnPoint());
    }

    [Fact]
    public void TheBuildReachIsMultiplied()
    {
        // A hovered object 15 m away is beyond the stub's base reach of 5 m; multiplied by 4 the
        // reach is 20, so one step's UpdatePlacement must mark it in reach.
        _p.m_hovering = TestHost.Keep(new GameObject("wood_wall"));
        _p.m_hovering.transform.position = new Vector3(0f, 0f, 15f);

        HostLoop.Step(0.02f);

        Assert.Equal(20f, _p.m_maxPlaceDistance);
        Assert.True(_p.m_placementInReach);
    }

    [Fact]
    public void EquippingWhileRunningOrBlockingIsInstantAndWalkingWaits()
    {
        Give("SwordBronze", 1);
        var sword = Inv.GetAllItems().Single(i => i.m_shared.m_name == "SwordBronze");

        // Toggling while running or blocking must equip at once. A toggle while walking goes
        // through the stub's equip queue, so the unequip lands only after the 0.5 s delay, and it
        // is checked at 0.6 s.
        _p.SetControls(false, false, false, false, true);     // running
        _p.ToggleEquipped(sword);
        Assert.True(_p.IsItemEquiped(sword));

        _p.SetControls(false, false, false, false, false);    // walking: the game's timed equip
        _p.ToggleEquipped(sword);
        Assert.True(_p.IsItemEquiped(sword));
        HostLoop.Seconds(0.6f);
        Assert.False(_p.IsItemEquiped(sword));

        _p.SetControls(false, false, true, false, false);     // blocking
        _p.ToggleEquipped(sword);
        Assert.True(_p.IsItemEquiped(sword));
    }

    [Fact]
    public void ACartIsNotReinforcedWithoutTheMaterialsNorPastTheLastTier()
    {
        var cart = TestHost.Spawn("Cart", new Vector3(3f, 0f, 0f));
        Give("Wood", 5);
        // 5 wood against tier 1's 20 Wood and 10 BronzeNails is 15 wood and 10 nails short; the
        // message names the shortfall, and nothing is taken.
        cart.GetComponent<Vagon>().Interact(_p, false, true);
        Assert.Equal("Missing 15x Wood, 10x BronzeNails", TestHost.LastMessage);
        Assert.Equal(0, Zdo(cart).GetInt("ath_cart_level"));
        Assert.Equal(5, Inv.CountItems("Wood"));

        // A level equal to the length of CartUpgrade.Costs is past the last tier, so reinforcing
        // is refused, and the hover says so too.
        Zdo(cart).Set("ath_cart_level", CartUpgrade.Costs.Length);
        cart.GetComponent<Vagon>().Interact(_p, false, true);
        Assert.Equal("The cart is fully reinforced.", TestHost.LastMessage);
        Assert.Contains("Cart fully reinforced", cart.GetComponent<Vagon>().GetHoverText());
    }

    [Fact]
    public void ItemsOutsideASmallerHoldAreMovedToItsFreeSlotsOnLoad()
    {
        // Wood at (5, 5) is saved from a 6 × 6 inventory and loaded into a 6 × 3 one, which has no
        // row 5; it must land in the first free slot, (0, 0).
        var big = new Inventory("big", null, 6, 6);
        big.AddItem("Wood", 10, 1, 0, 0L, "").m_gridPos = new Vector2i(5, 5);
        var pkg = new ZPackage();
        big.Save(pkg);
        var small = new Inventory("small", null, 6, 3);

        small.Load(new ZPackage(pkg.GetArray()));

        Assert.Equal(new Vector2i(0, 0), small.GetAllItems().Single().m_gridPos);
    }
}
