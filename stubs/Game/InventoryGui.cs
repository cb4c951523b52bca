// Stand-in for the game: the inventory window (player grid, the open container's grid and panel,
// its weight, crafting) and its grids. Written from the mod's calls, not the real thing: the window
// keeps the values the mod reads and sets, nothing is drawn.
using TMPro;
using UnityEngine;

public partial class InventoryGrid : MonoBehaviour
{
    public Vector2 m_elementSpace = new Vector2(64f, 64f);
    Inventory m_inventory;

    public void UpdateInventory(Inventory inventory) => m_inventory = inventory;
    public Inventory GetInventory() => m_inventory;

    /// <summary>Drops amount of a dragged item on slot pos of this grid's inventory.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}

public partial class InventoryGui : MonoBehaviour
{
    /// <summary>The recipe picked in the crafting list and, for an upgrade, the item it upgrades.</summary>
    public struct RecipeDataPair
    {
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData) { Recipe = recipe; ItemData = itemData; }
    }

    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public RectTransform m_container;
    public TextMeshProUGUI m_containerWeight;
    public EffectList m_openInventoryEffects = new EffectList();
    public EffectList m_closeInventoryEffects = new EffectList();
    public float m_autoCloseDistance = 4f;
    /// <summary>Item name and amount of each requirement of the selected recipe, as listed.</summary>
    public readonly System.Collections.Generic.List<(string name, int amount)> m_requirementList =
        new System.Collections.Generic.List<(string, int)>();
    Animator m_animator;
    Container m_currentContainer;
    RecipeDataPair m_selectedRecipe;
    Recipe m_craftRecipe;
    ItemDrop.ItemData m_craftUpgradeItem;

    // The grids and the container panel (its buttons and scroll area) are made when the host gives none.
    void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>() ?? gameObject.AddComponent<Animator>();
        m_playerGrid ??= Child("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid ??= Child("ContainerGrid").AddComponent<InventoryGrid>();
        if (m_container == null)
        {
            m_container = Child("Container").GetComponent<RectTransform>();
            m_container.sizeDelta = new Vector2(570f, 300f);
            foreach (string part in new[] { "TakeAll", "StackAll", "ContainerScroll" })
                new GameObject(part, typeof(RectTransform)).transform.SetParent(m_container, false);
            ((RectTransform)m_container.Find("ContainerScroll")).sizeDelta = new Vector2(550f, 190f);
            m_containerWeight = Child("Weight").AddComponent<TextMeshProUGUI>();
            m_containerWeight.transform.SetParent(m_container, false);
        }
    }

    GameObject Child(string childName)
    {
        var go = new GameObject(childName, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        return go;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_animator.GetBool("visible");

    /// <summary>Opens the window; with a container, that container's grid beside the player's.</summary>
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        if (!IsVisible())
        {
            m_animator.SetBool("visible", true);
            m_openInventoryEffects?.Create(player.transform.position, Quaternion.identity);
        }
        m_playerGrid.UpdateInventory(player.GetInventory());
        if (container == null || container == m_currentContainer) return;
        CloseContainer();
        m_currentContainer = container;
        container.SetInUse(true);
        m_containerGrid.UpdateInventory(container.GetInventory());
    }

    public void Hide()
    {
        if (!IsVisible()) return;
        m_animator.SetBool("visible", false);
        CloseContainer();
        Player player = Player.m_localPlayer;
        if (player != null) m_closeInventoryEffects?.Create(player.transform.position, Quaternion.identity);
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null);
    }

    void Update()
    {
        if (!IsVisible()) return;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { Hide(); return; }
        UpdateContainer(player);
        UpdateContainerWeight(player);
    }

    /// <summary>Keeps the open container's grid current; shuts it when it is gone, not ours, or out of reach.</summary>
    void UpdateContainer(Player player)
    {
        if ((object)m_currentContainer == null) return;
        if (m_currentContainer == null || !m_currentContainer.IsOwner() ||
            Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
        {
            CloseContainer();
            return;
        }
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
    }

    void UpdateContainerWeight(Player player)
    {
        if (m_currentContainer == null || m_containerWeight == null) return;
        m_containerWeight.text = Mathf.CeilToInt(m_currentContainer.GetInventory().GetTotalWeight()).ToString();
    }

    /// <summary>Picks a recipe in the crafting list (with an item, its upgrade) and lists what it needs.</summary>
    public void SetRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem = null)
    {
        m_selectedRecipe = new RecipeDataPair(recipe, upgradeItem);
        int quality = upgradeItem != null ? upgradeItem.m_quality + 1 : 1;
        Player player = Player.m_localPlayer;
        SetupRequirementList(quality, player, player != null);
    }

    void SetupRequirementList(int quality, Player player, bool allowedQuality)
    {
        m_requirementList.Clear();
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe == null) return;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (req.m_resItem != null && req.GetAmount(quality) > 0)
                m_requirementList.Add((req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality)));
    }

    /// <summary>The craft button: crafts or upgrades the selected recipe.</summary>
    public void OnCraftPressed()
    {
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer);
        m_craftRecipe = null;
        m_craftUpgradeItem = null;
    }

    /// <summary>Pays the requirements and gives a new item; an upgrade replaces the old item with one a quality higher.</summary>
    void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null) return;
        Inventory inv = player.GetInventory();
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (quality > m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality) return;
        if (m_craftUpgradeItem != null && !inv.ContainsItem(m_craftUpgradeItem)) return;
        if (!player.HaveRequirements(m_craftRecipe, false, quality)) return;
        if (m_craftUpgradeItem != null) inv.RemoveItem(m_craftUpgradeItem);
        int variant = m_craftUpgradeItem?.m_variant ?? 0;
        if (inv.AddItem(m_craftRecipe.m_item.name, m_craftRecipe.m_amount, quality, variant,
                player.GetPlayerID(), player.GetPlayerName()) == null)
        {
            if (m_craftUpgradeItem != null) inv.AddItem(m_craftUpgradeItem);
            return;
        }
        player.ConsumeResources(m_craftRecipe.m_resources, quality, -1, 1);
    }
}
