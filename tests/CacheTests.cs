using System;
using System.Linq;
using EnvReporter;
using UnityEngine;
using Xunit;

// The Pilgrim's Cache: crafted from 10 Copper and 6 LeatherScraps, opened, filled, weighed at
// the shipped WeightScale 0.5, drawn from by the bow and by crafting, refused a second time,
// upgraded with Bronze and kept on death.
public class CacheTests : IDisposable
{
    readonly Player _p;
    readonly InventoryGui _gui;
    static Recipe _torch;

    public CacheTests()
    {
        _p = TestHost.Reset();
        AddItems();
        _gui = TestHost.Keep(new GameObject("Gui")).AddComponent<InventoryGui>();
    }

    // Hiding the window saves and shuts the cache panel, so nothing stays open for the next test.
    public void Dispose() => _gui.Hide();

    Inventory Inv => _p.GetInventory();

    // The game copies its item data from the menu's database; the copy registers the cache.
    static void AddItems()
    {
        if (_torch != null) return;
        var go = new GameObject("MenuObjectDB");
        go.SetActive(false);
        var menu = go.AddComponent<ObjectDB>();
        foreach (var (name, weight) in new[] { ("Copper", 1f), ("LeatherScraps", 0.5f), ("Bronze", 1f), ("Flint", 1f), ("Torch", 1f) })
            Item(menu, name, weight, 50);
        // The game names its metals and scraps by a display token, not by their prefab name.
        foreach (string token in new[] { "Copper", "LeatherScraps", "Bronze" })
            menu.m_items.Find(i => i.name == token).GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + token.ToLowerInvariant();
        var bow = Item(menu, "Bow", 2f, 1);
        bow.m_itemType = ItemDrop.ItemData.ItemType.Bow;
        bow.m_ammoType = "arrow";
        var arrow = Item(menu, "ArrowWood", 0.1f, 100);
        arrow.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
        arrow.m_ammoType = "arrow";
        ObjectDB.instance.CopyOtherDB(menu);

        _torch = ScriptableObject.CreateInstance<Recipe>();
        _torch.m_item = ObjectDB.instance.GetItemPrefab("Torch").GetComponent<ItemDrop>();
        _torch.m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Flint").GetComponent<ItemDrop>(), m_amount = 2 } };
    }

    static ItemDrop.SharedData Item(ObjectDB db, string name, float weight, int maxStack)
    {
        var go = TestHost.NewItem(name, maxStack);
        db.m_items.Add(go);
        var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_weight = weight;
        return shared;
    }

    ItemDrop.ItemData Give(string prefab, int amount) => Inv.AddItem(prefab, amount, 1, 0, 0L, "");

    void CraftPressed(Recipe recipe, ItemDrop.ItemData upgrade = null)
    {
        _gui.SetRecipe(recipe, upgrade);
        _gui.OnCraftPressed();
    }

    ItemDrop.ItemData Craft()
    {
        Give("Copper", 10);
        Give("LeatherScraps", 6);
        CraftPressed(Plugin._crateRecipe);
        return Plugin.FindCacheItem(_p);
    }

    // Opens the cache by using it, drags each stack into its own slot, and closes the window.
    void Store(ItemDrop.ItemData cache, params (string prefab, int amount)[] stacks)
    {
        _p.UseItem(null, cache, false);
        for (int n = 0; n < stacks.Length; n++)
            Assert.True(_gui.m_containerGrid.DropItem(Inv, Give(stacks[n].prefab, stacks[n].amount), stacks[n].amount, new Vector2i(n, 0)));
        _gui.Hide();
    }

    // Saves and loads the character: the cache comes back with what was saved into it.
    Player Reload() => Game.SpawnLocalPlayer(_p.GetPlayerName(), Vector3.zero);

    [Fact]
    public void CacheIsCraftedOpenedFilledWeighedAndSavedIntoTheItem()
    {
        // Found by hash too, as saved inventories look their items up.
        Assert.Same(ZNetScene.instance.GetPrefab("PilgrimCrate"), ObjectDB.instance.GetItemPrefab("Pilgrim's Cache".GetStableHashCode()));

        ItemDrop.ItemData cache = Craft();
        Assert.NotNull(cache);
        Assert.Equal((0, 0), (Inv.CountItems("$item_copper"), Inv.CountItems("$item_leatherscraps")));

        _p.UseItem(null, cache, false);
        Assert.True(InventoryGui.IsVisible());
        Inventory shown = _gui.m_containerGrid.GetInventory();
        Assert.Same(Plugin._crateInventory, shown);
        Assert.True(_gui.m_containerGrid.DropItem(Inv, Give("Flint", 20), 20, new Vector2i(0, 0)));
        Assert.True(_gui.m_containerGrid.DropItem(Inv, Give("ArrowWood", 30), 30, new Vector2i(1, 0)));
        HostLoop.Step(0.02f);
        // 20 × 1 + 30 × 0.1 = 23, shown at half: 11.5 rounds up to 12; the panel stays at the player.
        Assert.Equal("12", _gui.m_containerWeight.text);
        Assert.Same(shown, _gui.m_containerGrid.GetInventory());

        // Using it again shuts the panel; the window stays.
        _p.UseItem(null, cache, false);
        Assert.Null(_gui.m_containerGrid.GetInventory());
        Assert.Equal(4f + 23f * 0.5f, Inv.GetTotalWeight(), 3);

        // After a save and load, opening the inventory opens the carried cache with what it held.
        Player again = Reload();
        Assert.Equal(4f + 23f * 0.5f, again.GetInventory().GetTotalWeight(), 3);
        _gui.Hide();
        _gui.Show(null);
        Inventory kept = _gui.m_containerGrid.GetInventory();
        Assert.Equal((20, 30), (kept.CountItems("Flint"), kept.CountItems("ArrowWood")));
    }

    [Fact]
    public void ArrowsAndCraftingMaterialsAreDrawnFromTheShutCache()
    {
        Store(Craft(), ("ArrowWood", 30), ("Flint", 20));
        ItemDrop.ItemData bow = Give("Bow", 1);
        Assert.True(_p.EquipItem(bow));
        Assert.True(_p.StartAttack(null, false));

        Give("Flint", 1);       // one of the torch's two carried, the other from the cache
        CraftPressed(_torch);
        Assert.Equal(1, Inv.CountItems("Torch"));

        Inventory kept = Plugin.GetCrateInvForRead(Reload());
        Assert.Equal((29, 19), (kept.CountItems("ArrowWood"), kept.CountItems("Flint")));
    }

    [Fact]
    public void SecondCacheAndSecondStackAreRefused()
    {
        ItemDrop.ItemData cache = Craft();
        Give("Copper", 10);
        Give("LeatherScraps", 6);
        CraftPressed(Plugin._crateRecipe);
        Assert.Equal("You already carry a Pilgrim's Cache.", TestHost.LastMessage);
        Assert.Equal(10, Inv.CountItems("$item_copper"));

        ItemDrop dropped = ItemDrop.DropItem(cache, 1, Vector3.forward, Quaternion.identity);
        TestHost.Keep(dropped.gameObject);
        Assert.False(_p.Pickup(dropped.gameObject));
        Assert.Equal("You can only carry one Pilgrim's Cache.", TestHost.LastMessage);
        Assert.Single(Inv.GetAllItems(), i => i.m_shared.m_name == "Pilgrim's Cache");

        // 60 Flint lie in two stacks of 50 and 10; the cache takes the first, not the second.
        Give("Flint", 60);
        var stacks = Inv.GetAllItems().Where(i => i.m_shared.m_name == "Flint").ToList();
        _p.UseItem(null, cache, false);
        Assert.True(_gui.m_containerGrid.DropItem(Inv, stacks[0], 50, new Vector2i(0, 0)));
        Assert.False(_gui.m_containerGrid.DropItem(Inv, stacks[1], 10, new Vector2i(1, 0)));
        Assert.Equal("The cache already holds one stack of that.", TestHost.LastMessage);
        Assert.Single(Plugin._crateInventory.GetAllItems());
    }

    [Fact]
    public void UpgradeCostsBronzeAndKeepsTheContents()
    {
        ItemDrop.ItemData cache = Craft();
        Store(cache, ("Flint", 20));
        Give("Bronze", 10);

        _gui.SetRecipe(Plugin._crateRecipe, cache);
        Assert.Equal(("$item_bronze", 10), Assert.Single(_gui.m_requirementList));
        _gui.OnCraftPressed();

        ItemDrop.ItemData upgraded = Plugin.FindCacheItem(_p);
        Assert.Equal(2, upgraded.m_quality);
        Assert.Equal(0, Inv.CountItems("$item_bronze"));
        _p.UseItem(null, upgraded, false);
        Inventory shown = _gui.m_containerGrid.GetInventory();
        Assert.Equal((3, 20), (shown.GetHeight(), shown.CountItems("Flint")));
    }

    [Fact]
    public void CacheStaysWithThePlayerOnDeath()
    {
        ItemDrop.ItemData cache = Craft();
        Store(cache, ("Flint", 20));
        Give("Copper", 5);
        _p.UseItem(null, cache, false);

        var hit = new HitData();
        hit.m_damage.m_blunt = 10000f;
        _p.Damage(hit);

        Assert.True(_p.IsDead());
        Assert.Equal(new[] { cache }, Inv.GetAllItems());
        Assert.False(Plugin._crateUIOpen);
        Assert.Equal(20, Plugin.GetCrateInvForRead(_p).CountItems("Flint"));
        var grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Single(t => t.GetOwner() == _p.GetPlayerID());
        TestHost.Keep(grave.gameObject);
        Assert.Equal(5, grave.GetComponent<Container>().GetInventory().CountItems("$item_copper"));
    }
}
