using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // Pilgrim's Cache — the item, its recipe, its own container panel and the
    // contents kept in the item's custom data while the panel is shut.
    // ---------------------------------------------------------------------------
    partial class Plugin
    {
        private const string CrateName       = "Pilgrim's Cache";
        private const string CratePrefabName = "PilgrimCrate";
        private const string CrateItemsKey   = "pilgrim_crate_items";
        private const string CrateWeightKey  = "pilgrim_crate_weight";
        private const int    CrateWidth      = 8;

        /// <summary>
        /// Upgrade cost by the quality reached: index 2 is paid going from quality 1 to 2. Indexes
        /// 0 and 1 are empty because quality 1 is the crafted cache. The last index is the
        /// highest quality.
        /// </summary>
        internal static readonly (string item, int cost)[] CrateUpgrades =
        {
            ("", 0), ("", 0), ("Bronze", 10), ("Iron", 20), ("Silver", 30),
        };

        internal static GameObject _cratePrefabGo;
        internal static Recipe _crateRecipe;
        internal static Piece.Requirement[] _crateCraftResources;

        // The hidden container the cache panel is shown through; it follows the player.
        internal static GameObject _fakeCrateGo;
        internal static Container _fakeCrateContainer;

        /// <summary>
        /// The contents of _crateItem, loaded from its custom data. Kept while the panel is shut so
        /// arrows handed out from it can be found again when they are removed.
        /// </summary>
        internal static Inventory _crateInventory;
        internal static ItemDrop.ItemData _crateItem;

        internal static bool _crateUIOpen;
        internal static Container _previousContainer;
        internal static bool _openingCrateUI;
        internal static bool _hidingInventory;
        internal static bool _suppressContainerAwake;
        internal static bool _suppressZNetViewAwake;

        private static bool CacheEnabled => Cfg?.Cache?.Enabled ?? true;

        /// <summary>
        /// Player custom-data key the discovery patch sets for every prefab picked up.
        /// </summary>
        internal static string CrateMetalSeenKey(string prefab) => "pilgrim_crate_metal_seen_" + prefab;

        // Rows grow with quality: quality 1 has 2 rows, quality 4 has 5.
        private static int CrateRows(int quality) => Mathf.Max(1, quality) + 1;

        internal static void RegisterCrateItem(ObjectDB odb)
        {
            if (!CacheEnabled) return;
            if (_cratePrefabGo == null)
            {
                // Kept under an inactive holder, so the prefab never acts in the world while its
                // copies (dropped caches) wake as usual.
                var holder = new GameObject("PilgrimCratePrefabs");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                var go = new GameObject(CratePrefabName);
                go.transform.SetParent(holder.transform);
                // The prefab's own view must not register an object in the world.
                _suppressZNetViewAwake = true;
                try { go.AddComponent<ZNetView>(); }
                finally { _suppressZNetViewAwake = false; }
                var drop = go.AddComponent<ItemDrop>();
                var shared = drop.m_itemData.m_shared;
                shared.m_name         = CrateName;
                shared.m_itemType     = ItemDrop.ItemData.ItemType.Misc;
                shared.m_description  = "A pilgrim's pack of its own. Use it to open.";
                shared.m_maxStackSize = 1;
                shared.m_maxQuality   = CrateUpgrades.Length - 1;
                shared.m_weight       = 4f;
                drop.m_itemData.m_dropPrefab = go;
                _cratePrefabGo = go;
                Log?.LogInfo("[Pilgrim] Cache prefab created.");
            }
            if (ZNetScene.instance != null) AddCrateToZNetScene(_cratePrefabGo);
            if (odb == null || odb.m_items.Contains(_cratePrefabGo)) return;
            odb.m_items.Add(_cratePrefabGo);
            Log?.LogInfo("[Pilgrim] Cache item registered in ObjectDB.");
        }

        /// <summary>
        /// Crafted by hand from 10 Copper and 6 LeatherScraps; the items are looked up in ObjectDB
        /// and then in the scene's prefabs, since either may be filled first.
        /// </summary>
        internal static void RegisterCrateRecipe(ObjectDB odb, ZNetScene zns)
        {
            if (!CacheEnabled || odb == null || _cratePrefabGo == null) return;
            if (_crateRecipe == null)
            {
                ItemDrop copper = FindItemDrop(odb, zns, "Copper");
                ItemDrop scraps = FindItemDrop(odb, zns, "LeatherScraps");
                if (copper == null || scraps == null)
                {
                    Log?.LogWarning("[Pilgrim] Cache recipe: Copper or LeatherScraps not found yet.");
                    return;
                }
                _crateCraftResources = new[]
                {
                    new Piece.Requirement { m_resItem = copper, m_amount = 10 },
                    new Piece.Requirement { m_resItem = scraps, m_amount = 6 },
                };
                _crateRecipe = ScriptableObject.CreateInstance<Recipe>();
                _crateRecipe.name        = "Recipe_" + CratePrefabName;
                _crateRecipe.m_item      = _cratePrefabGo.GetComponent<ItemDrop>();
                _crateRecipe.m_amount    = 1;
                _crateRecipe.m_enabled   = true;
                _crateRecipe.m_resources = _crateCraftResources;
            }
            if (odb.m_recipes.Contains(_crateRecipe)) return;
            odb.m_recipes.Add(_crateRecipe);
            Log?.LogInfo("[Pilgrim] Cache recipe registered.");
        }

        private static ItemDrop FindItemDrop(ObjectDB odb, ZNetScene zns, string prefab) =>
            (odb.GetItemPrefab(prefab) ?? zns?.GetPrefab(prefab))?.GetComponent<ItemDrop>();

        internal static void AddCrateToZNetScene(GameObject prefab)
        {
            ZNetScene zns = ZNetScene.instance;
            if (zns == null || prefab == null || zns.m_prefabs.Contains(prefab)) return;
            zns.m_prefabs.Add(prefab);
            zns.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        internal static ItemDrop.ItemData FindCacheItem(Player player) =>
            player?.GetInventory()?.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == CrateName);

        /// <summary>
        /// The cache's contents: the open panel's inventory, or the one loaded from the carried
        /// item. Null when no cache is carried.
        /// </summary>
        internal static Inventory GetCrateInvForRead(Player player)
        {
            ItemDrop.ItemData item = FindCacheItem(player);
            if (item == null) return null;
            if (item != _crateItem || _crateInventory == null) LoadCrateInv(item);
            return _crateInventory;
        }

        private static void LoadCrateInv(ItemDrop.ItemData item)
        {
            _crateItem = item;
            _crateInventory = new Inventory(CrateName, null, CrateWidth, CrateRows(item.m_quality));
            if (item.m_customData.TryGetValue(CrateItemsKey, out string raw) && !string.IsNullOrEmpty(raw))
                _crateInventory.Load(new ZPackage(Convert.FromBase64String(raw)));
        }

        private static void SaveCrateInv(ItemDrop.ItemData item, Inventory inv)
        {
            var pkg = new ZPackage();
            inv.Save(pkg);
            item.m_customData[CrateItemsKey]  = Convert.ToBase64String(pkg.GetArray());
            item.m_customData[CrateWeightKey] = inv.GetTotalWeight().ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes a change made while the panel is shut back into the item; an open panel is
        /// saved when it closes.
        /// </summary>
        internal static void SaveCrateInvIfClosed(Player player, Inventory inv)
        {
            if (_crateUIOpen || inv == null || inv != _crateInventory) return;
            ItemDrop.ItemData item = FindCacheItem(player);
            if (item != null) SaveCrateInv(item, inv);
        }

        internal static void OpenCrateUI(Player player, ItemDrop.ItemData item)
        {
            if (!CacheEnabled || player == null || item == null || InventoryGui.instance == null) return;
            if (item != _crateItem || _crateInventory == null) LoadCrateInv(item);

            if (_fakeCrateGo == null)
            {
                _fakeCrateGo = new GameObject("PilgrimCrateContainer");
                UnityEngine.Object.DontDestroyOnLoad(_fakeCrateGo);
                _fakeCrateGo.AddComponent<PilgrimCrateMarker>();
                // The hidden container has no world object to load from.
                _suppressContainerAwake = true;
                try { _fakeCrateContainer = _fakeCrateGo.AddComponent<Container>(); }
                finally { _suppressContainerAwake = false; }
                _fakeCrateContainer.m_name = CrateName;
            }
            _fakeCrateGo.transform.position = player.transform.position;
            _fakeCrateContainer.m_width  = _crateInventory.GetWidth();
            _fakeCrateContainer.m_height = _crateInventory.GetHeight();
            Traverse.Create(_fakeCrateContainer).Field("m_inventory").SetValue(_crateInventory);

            _crateUIOpen = true;
            bool wasOpening = _openingCrateUI;
            _openingCrateUI = true;
            try { InventoryGui.instance.Show(_fakeCrateContainer); }
            finally { _openingCrateUI = wasOpening; }
            Log?.LogInfo($"[Pilgrim] Cache opened ({_crateInventory.GetAllItems().Count} stacks).");
        }

        /// <summary>
        /// Saves the open panel into the item and closes it. Unless the whole inventory is being
        /// hidden, the container that was open before the cache is shown again.
        /// </summary>
        internal static void SaveAndCloseCrateUI()
        {
            if (!_crateUIOpen) return;
            if (_crateItem != null && _crateInventory != null) SaveCrateInv(_crateItem, _crateInventory);
            _crateUIOpen = false;

            Container previous = _previousContainer;
            _previousContainer = null;
            InventoryGui gui = InventoryGui.instance;
            if (_hidingInventory || gui == null) return;
            if (Traverse.Create(gui).Field("m_currentContainer").GetValue<Container>() == _fakeCrateContainer)
                gui.CloseContainer();
            if (previous != null) gui.Show(previous);
        }

        // ---------------------------------------------------------------------------
        // CrateDeathKeepPatch  (the cache stays with the player on death)
        // ---------------------------------------------------------------------------
        [HarmonyPatch(typeof(Player), "OnDeath")]
        internal static class CrateDeathKeepPatch
        {
            // The cache is taken out before the inventory goes to the grave and given back after.
            private static void Prefix(Player __instance, out ItemDrop.ItemData __state)
            {
                __state = null;
                if (!(Cfg?.Cache?.SurvivesDeath ?? true) || __instance != Player.m_localPlayer) return;
                ItemDrop.ItemData item = FindCacheItem(__instance);
                if (item == null) return;
                __instance.GetInventory().RemoveItem(item);
                __state = item;
            }

            private static void Postfix(Player __instance, ItemDrop.ItemData __state)
            {
                if (__state == null) return;
                __instance.GetInventory().AddItem(__state);
                Log?.LogInfo("[Pilgrim] Cache kept on death.");
            }
        }
    }
}
