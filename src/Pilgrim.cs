/*
 * Harmony patches change local-player inventory, crafting, building, equipping and damage rules
 * around a carried "Pilgrim's Cache" item and a legendary weapon. The cache's contents live in a
 * separate Inventory held on Plugin (_crateInventory). Postfixes and prefixes on the player
 * inventory's weight, ammo, HaveItem, CountItems and RemoveItem calls fold that inventory in, so
 * its items weigh on the player and can be spent. Other patches keep the player to one cache and
 * allow one stack per item type inside it. They also open and save the cache panel along with the
 * inventory GUI, and keep the cache's upgrade recipe and custom data consistent through crafting.
 * The legendary patches stop the weapon whose drop prefab name matches
 * Plugin._legendaryActivePrefab from leaving the player's inventory.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using TMPro;
using Color = UnityEngine.Color;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // CrateWeightPatch  (cache contents count toward the player's carry weight)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), "GetTotalWeight")]
    internal static class CrateWeightPatch
    {
        private static void Postfix(Inventory __instance, ref float __result)
        {
            // A missing config or Cache section counts as enabled, so contents are weighted by
            // default.
            if (!(Plugin.Cfg?.Cache?.WeightContents ?? true)) return;

            var player = Player.m_localPlayer;
            // Only the local player's own inventory gets the extra weight; containers and other
            // inventories keep their vanilla totals.
            if (player == null || player.GetInventory() != __instance) return;

            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
            {
                if (item.m_shared.m_name != "Pilgrim's Cache") continue;
                // The weight is stored as a string in the item's custom data under
                // pilgrim_crate_weight. A cache without that key, or with a value that does not
                // parse, adds nothing.
                if (!item.m_customData.TryGetValue("pilgrim_crate_weight", out string raw)) continue;
                if (!float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float weight)) continue;
                // WeightScale is clamped to 0..1, so contents never weigh more than their raw
                // total. For example, a stored "12.5" at scale 0.5 adds 6.25, and a scale of 1.5
                // acts as 1.
                float scale = Mathf.Clamp01(Plugin.Cfg?.Cache?.WeightScale ?? 1f);
                __result += weight * scale;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // CrateContainerWeightDisplayPatch  (scaled weight shown in the cache panel)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainerWeight")]
    internal static class CrateContainerWeightDisplayPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (Plugin._fakeCrateContainer == null) return;

            // m_currentContainer is private, so it is read by reflection; if the field is not
            // found, the patch stops without changing anything.
            var current = typeof(InventoryGui).GetField("m_currentContainer", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(__instance) as Container;
            if (current is null || current != Plugin._fakeCrateContainer) return;

            float scale = Mathf.Clamp01(Plugin.Cfg?.Cache?.WeightScale ?? 1f);
            // At scale 1 the vanilla label already shows the true weight, so nothing is rewritten.
            if (Mathf.Approximately(scale, 1f)) return;

            // The label's text property is found at runtime, so any label type that exposes a
            // settable text property works.
            object label = typeof(InventoryGui).GetField("m_containerWeight", BindingFlags.Public | BindingFlags.Instance)
                ?.GetValue(__instance);
            if (label == null) return;

            // Example: contents weighing 37.2 at scale 0.5 give 18.6, which is shown rounded up as
            // 19.
            float weight = Plugin._crateInventory?.GetTotalWeight() ?? 0f;
            label.GetType().GetProperty("text")?.SetValue(label, Mathf.CeilToInt(weight * scale).ToString());
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class CrateGridDropBlockPatch
    {
        /// <summary>
        /// Refuses to drop a cache into the player's inventory grid when another cache is already
        /// there. Returning false skips the original drop.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item)
        {
            if (item?.m_shared?.m_name != "Pilgrim's Cache") return true;

            var player = Player.m_localPlayer;
            if (player == null) return true;

            if (__instance.GetInventory() != player.GetInventory()) return true;

            // The dragged item is excluded from the check, so the one carried cache can still be
            // moved around within the player's own grid.
            bool hasPlayerCrate = player.GetInventory().GetAllItems()
                .Any(i => i.m_shared.m_name == "Pilgrim's Cache" && i != item);
            if (!hasPlayerCrate) return true;

            player.Message(MessageHud.MessageType.Center, "You can only carry one Pilgrim's Cache.");
            return false;
        }
    }

    // Direct inventory.MoveItemToThis(fromInventory, item)
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    internal static class CrateMoveBlockPatch
    {
        // Applies the same one-cache rule when an item is moved straight into the player's
        // inventory by the two-argument MoveItemToThis.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            if (item?.m_shared?.m_name != "Pilgrim's Cache") return true;

            var player = Player.m_localPlayer;
            if (player == null) return true;

            if (__instance != player.GetInventory()) return true;

            bool hasPlayerCrate = player.GetInventory().GetAllItems()
                .Any(i => i.m_shared.m_name == "Pilgrim's Cache" && i != item);
            if (!hasPlayerCrate) return true;

            player.Message(MessageHud.MessageType.Center, "You can only carry one Pilgrim's Cache.");
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // LegendaryDropBlockPatch
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
    internal static class LegendaryDropBlockPatch
    {
        /// <summary>
        /// Stops the local player from dropping the active legendary weapon into the world. Setting
        /// __result to false reports the drop as failed to the caller.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!(__instance is Player player)) return true;
            if (player != Player.m_localPlayer) return true;
            if (Plugin._legendaryActivePrefab == null) return true;
            // The weapon is matched by drop prefab name against Plugin._legendaryActivePrefab, so
            // every item of that prefab is covered, not one particular instance.
            if (item.m_dropPrefab?.name != Plugin._legendaryActivePrefab) return true;
            player.Message(MessageHud.MessageType.Center, "You cannot drop a legendary weapon.");
            __result = false;
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // LegendaryGridDropBlockPatch
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class LegendaryGridDropBlockPatch
    {
        /// <summary>
        /// Blocks dragging the legendary weapon onto any grid other than the player's own, for
        /// example a chest or the cache panel.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item)
        {
            if (Plugin._legendaryActivePrefab == null) return true;
            if (item.m_dropPrefab?.name != Plugin._legendaryActivePrefab) return true;

            var player = Player.m_localPlayer;
            if (player == null) return true;

            // Allow transfers within the player's own inventory
            if (__instance.GetInventory() == player.GetInventory()) return true;

            player.Message(MessageHud.MessageType.Center, "You cannot transfer a legendary weapon.");
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // LegendaryMoveBlockPatch  (MoveItemToThis: from legendary → player only)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    internal static class LegendaryMoveBlockPatch
    {
        // With the two-argument MoveItemToThis, the weapon may only enter the player's inventory;
        // a move into any other inventory is refused with a message.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            if (Plugin._legendaryActivePrefab == null) return true;
            if (item.m_dropPrefab?.name != Plugin._legendaryActivePrefab) return true;

            var player = Player.m_localPlayer;
            if (player == null) return true;

            // Allow moving INTO the player's inventory
            if (__instance == player.GetInventory()) return true;

            player.Message(MessageHud.MessageType.Center, "You cannot transfer a legendary weapon.");
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    internal static class LegendaryMoveToSlotBlockPatch
    {
        // Applies the same rule to the overload that also takes a slot and amount, so both move
        // paths are covered.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item)
        {
            if (Plugin._legendaryActivePrefab == null) return true;
            if (item.m_dropPrefab?.name != Plugin._legendaryActivePrefab) return true;

            var player = Player.m_localPlayer;
            if (player == null) return true;

            // Allow moving INTO the player's inventory
            if (__instance == player.GetInventory()) return true;

            player.Message(MessageHud.MessageType.Center, "You cannot transfer a legendary weapon.");
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // CrateWakeOnLoadPatch
    // Wakes the Rigidbody one frame after the ItemDrop spawns (on world load).
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    internal static class CrateWakeOnLoadPatch
    {
        /// <summary>
        /// Only caches are handled; every other spawned item keeps its default physics.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            if (__instance.m_itemData?.m_shared?.m_name != "Pilgrim's Cache") return;
            var rb = __instance.GetComponent<Rigidbody>();
            if (rb == null) return;
            // The coroutine runs on the ItemDrop itself, so it stops if that object is destroyed
            // first.
            __instance.StartCoroutine(WakeNextFrame(rb));
        }

        private static System.Collections.IEnumerator WakeNextFrame(Rigidbody rb)
        {
            // Waits one frame before waking the body.
            yield return null;
            // Unity's null check covers a body that was destroyed during the wait.
            if (rb != null) rb.WakeUp();
        }
    }

    // ---------------------------------------------------------------------------
    // CrateAmmoGetPatch  (Inventory.GetAmmoItem — arrow selection filter)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetAmmoItem))]
    internal static class CrateAmmoGetPatch
    {
        /// <summary>
        /// A non-null vanilla result always wins. Only when the player's own inventory has no
        /// matching ammo is the cache asked, so a bow can draw arrows stored there.
        /// </summary>
        private static void Postfix(Inventory __instance, string ammoName, ref ItemDrop.ItemData __result)
        {
            if (__result != null) return;
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return;
            Inventory crateInv = Plugin.GetCrateInvForRead(player);
            __result = crateInv?.GetAmmoItem(ammoName, null);
        }
    }

    // ---------------------------------------------------------------------------
    // CrateAmmoRemovePatch  (Inventory.RemoveItem — arrow consumption redirect)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    internal static class CrateAmmoRemovePatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return true;
            // An item that really sits in the player's inventory goes through the vanilla path;
            // only an item found in the cache instead is redirected.
            if (__instance.ContainsItem(item)) return true;

            Inventory crateInv = Plugin.GetCrateInvForRead(player);
            if (crateInv == null || !crateInv.ContainsItem(item)) return true;

            // The cache inventory is changed directly and then passed to
            // Plugin.SaveCrateInvIfClosed. __result is set to true because the original removal
            // never runs.
            crateInv.RemoveItem(item, amount);
            Plugin.SaveCrateInvIfClosed(player, crateInv);
            __result = true;
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // ShipNoPlayerNoDamagePatch
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    internal static class ShipNoPlayerNoDamagePatch
    {
        /// <summary>
        /// Skips damage to pieces under a Ship or Vagon when no player is within NoDamageRadius of
        /// the piece. Returning false skips ApplyDamage.
        /// </summary>
        private static bool Prefix(WearNTear __instance)
        {
            if (!Plugin.Cfg.Ships.NoDamageFilter) return true;
            bool hasShip  = __instance.GetComponentInParent<Ship>()  != null;
            bool hasVagon = __instance.GetComponentInParent<Vagon>() != null;
            // Pieces that are not part of a ship or cart are never filtered.
            if (!hasShip && !hasVagon) return true;

            float radius = Plugin.Cfg.Ships.NoDamageRadius;
            foreach (Player p in Player.GetAllPlayers())
            {
                // Example: with a radius of 30, a player 25 units away lets the damage through,
                // while one 40 units away does not count. With no players at all, the damage is
                // dropped.
                if (Vector3.Distance(p.transform.position, __instance.transform.position) <= radius)
                    return true;
            }
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // CrateHaveItemPatch  (crafting resource availability)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveItem), new[] { typeof(string), typeof(bool) })]
    internal static class CrateHaveItemPatch
    {
        // Can only turn a false answer into true. When the player's inventory lacks the item, the
        // cache is checked as well, so crafting treats cache contents as available.
        private static void Postfix(Inventory __instance, string name, ref bool __result)
        {
            if (__result) return;
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return;
            Inventory crateInv = Plugin.GetCrateInvForRead(player);
            if (crateInv != null) __result = crateInv.HaveItem(name);
        }
    }

    // ---------------------------------------------------------------------------
    // CrateCountForCraftingPatch  (crafting resource counts)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
    internal static class CrateCountForCraftingPatch
    {
        private static void Postfix(Inventory __instance, string name, ref int __result)
        {
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return;
            Inventory crateInv = Plugin.GetCrateInvForRead(player);
            // Cache counts are added to the player's own count. A recipe needing 10, with 4
            // carried and 6 in the cache, sees 10.
            if (crateInv != null) __result += crateInv.CountItems(name);
        }
    }

    // ---------------------------------------------------------------------------
    // CrateRemoveForCraftingPatch  (ConsumeItem spillover into crate)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class CrateRemoveForCraftingPatch
    {
        // Carries the player's own count of the item from Prefix to Postfix of the same RemoveItem
        // call. Prefix resets it to 0 first, so a call on any other inventory leaves no stale
        // value.
        private static int _hadBefore;
        private static void Prefix(Inventory __instance, string name)
        {
            _hadBefore = 0;
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return;
            // Counts every stack by shared name, which is how this RemoveItem overload selects the
            // items it takes.
            _hadBefore = __instance.GetAllItems().Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
        }
        private static void Postfix(Inventory __instance, string name, int amount)
        {
            var player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory()) return;
            // The shortfall that the player's inventory could not cover is taken from the cache.
            // With 3 carried and amount 5, 2 are removed from the cache; with 7 carried, the
            // result is 0 and nothing happens.
            int removed = amount - Math.Min(_hadBefore, amount);
            if (removed <= 0) return;
            Inventory crateInv = Plugin.GetCrateInvForRead(player);
            if (crateInv == null) return;
            crateInv.RemoveItem(name, removed);
            Plugin.SaveCrateInvIfClosed(player, crateInv);
        }
    }

    // ---------------------------------------------------------------------------
    // CrateCraftLimitPatch
    // Creation: blocks HaveRequirements when a cache already exists.
    // Upgrade: returns correct material requirements for q1→q2/q2→q3 using the
    // recipe's own items/amounts — required for the Upgrades panel to fire.
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    internal static class CrateCraftLimitPatch
    {
        private static bool Prefix(Player __instance, Recipe recipe, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // Only the cache recipe is answered here; every other recipe runs the vanilla check.
            if (recipe != Plugin._crateRecipe) return true;

            // A quality level of 1 or less means a new cache is being made; a higher value is the
            // target quality of an upgrade.
            if (qualityLevel <= 1)
            {
                // Creation craft
                if (__instance.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == "Pilgrim's Cache"))
                { __result = false; return false; }
                // Creation cost is fixed here at 10 Copper and 6 LeatherScraps per unit and must
                // match the removal in CrateUpgradeConsumePatch, or a craft could pass this check
                // and then take the wrong amount. Items are counted by their shared name.
                __result = __instance.GetInventory().CountItems(CartUpgrade.DisplayName("Copper")) >= 10 * amount
                        && __instance.GetInventory().CountItems(CartUpgrade.DisplayName("LeatherScraps")) >= 6 * amount;
                return false;
            }
            else
            {
                // Upgrade craft: look up by qualityLevel from our table
                if (qualityLevel >= Plugin.CrateUpgrades.Length) { __result = false; return false; }
                (string itemName, int cost) = Plugin.CrateUpgrades[qualityLevel];
                // A table row with no item name blocks the upgrade instead of letting it pass at
                // no cost.
                if (string.IsNullOrEmpty(itemName)) { __result = false; return false; }
                // CrateUpgrades is indexed by target quality and gives an item and a per-unit
                // cost. For example, a row with cost 5 and amount 2 needs 10 of that item. The
                // name is passed through CartUpgrade.DisplayName before counting, as in the
                // creation branch.
                __result = __instance.GetInventory().CountItems(CartUpgrade.DisplayName(itemName)) >= cost * amount;
                return false;
            }
        }
    }

    // Consume: redirect ConsumeResources call to our own material removal
    // (required so the vanilla path doesn't check/consume from the player inventory incorrectly)
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    internal static class CrateUpgradeConsumePatch
    {
        /// <summary>
        /// Takes over ConsumeResources for the cache recipe, so materials are removed with the same
        /// fixed costs and table that CrateCraftLimitPatch checks. The vanilla consume never runs
        /// for this recipe.
        /// </summary>
        private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            // The match is by reference against the recipe's current m_resources array.
            // CrateUpgradeUIRequirementsPatch may have swapped that array, so the check follows
            // whichever array is assigned at craft time.
            if (Plugin._crateRecipe == null || requirements != Plugin._crateRecipe.m_resources) return true;

            if (qualityLevel <= 1)
            {
                // Creation: base cost — Copper*10, LeatherScraps*6
                __instance.GetInventory().RemoveItem(CartUpgrade.DisplayName("Copper"), 10 * multiplier);
                // Example: a multiplier of 2 removes 20 Copper and 12 LeatherScraps.
                __instance.GetInventory().RemoveItem(CartUpgrade.DisplayName("LeatherScraps"), 6 * multiplier);
                return false;
            }
            else
            {
                // Upgrade craft: look up by qualityLevel from our table
                if (qualityLevel >= Plugin.CrateUpgrades.Length) return false;
                (string itemName, int cost) = Plugin.CrateUpgrades[qualityLevel];
                // Out-of-range or empty table rows consume nothing but still skip the vanilla
                // consume.
                if (!string.IsNullOrEmpty(itemName))
                    __instance.GetInventory().RemoveItem(CartUpgrade.DisplayName(itemName), cost * multiplier);
                return false;
            }
        }
    }

    // We must preserve the customData on the cache item that DoCrafting created.
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class CrateUpgradeDataPreservePatch
    {
        /// <summary>
        /// Holds a copy of the upgraded cache's custom data, taken in Prefix and written back in
        /// Postfix of the same DoCrafting call.
        /// </summary>
        private static Dictionary<string, string> _saved;
        private static bool Prefix(InventoryGui __instance)
        {
            _saved = null;
            var fi = typeof(InventoryGui).GetField("m_craftUpgradeItem", BindingFlags.NonPublic | BindingFlags.Instance);
            var fr = typeof(InventoryGui).GetField("m_craftRecipe",      BindingFlags.NonPublic | BindingFlags.Instance);
            var selectedItem   = fi?.GetValue(__instance) as ItemDrop.ItemData;
            var selectedRecipe = fr?.GetValue(__instance) as Recipe;
            // A base craft has no upgrade item selected. It is refused here when the player
            // already carries a cache, as a second guard behind the HaveRequirements block.
            bool isBaseCreate = selectedItem == null && selectedRecipe == Plugin._crateRecipe;
            if (isBaseCreate)
            {
                var player = Player.m_localPlayer;
                if (player != null && player.GetInventory().GetAllItems()
                    .Any(i => i.m_shared.m_name == "Pilgrim's Cache"))
                {
                    player.Message(MessageHud.MessageType.Center, "You already carry a Pilgrim's Cache.");
                    return false;
                }
            }
            if (selectedItem?.m_shared?.m_name == "Pilgrim's Cache")
                _saved = new Dictionary<string, string>(selectedItem.m_customData);
            return true;
        }
        /// <summary>
        /// Harmony fills player from the patched method's parameter of that name. Postfixes run
        /// even after a prefix returns false, so a null _saved is the first check.
        /// </summary>
        private static void Postfix(Player player)
        {
            if (_saved == null || player == null) return;
            var found = player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_shared.m_name == "Pilgrim's Cache");
            if (found != null)
                foreach (var kv in _saved)
                    found.m_customData[kv.Key] = kv.Value;
            _saved = null;
        }
    }

    // Swaps the material requirements shown for the cache upgrade panel.
    [HarmonyPatch(typeof(InventoryGui), "SetupRequirementList")]
    internal static class CrateUpgradeUIRequirementsPatch
    {
        /// <summary>
        /// m_selectedRecipe is private. Its value is read by reflection, and its Recipe and
        /// ItemData properties are then looked up the same way.
        /// </summary>
        private static readonly FieldInfo _fSelectedRecipe =
            typeof(InventoryGui).GetField("m_selectedRecipe", BindingFlags.NonPublic | BindingFlags.Instance);
        private static void Prefix(InventoryGui __instance, int quality)
        {
            // Nothing is swapped unless the saved creation resources are known, because that list
            // is what gets restored.
            if (Plugin._crateRecipe == null || Plugin._crateCraftResources == null) return;
            var sel = _fSelectedRecipe?.GetValue(__instance);
            var recipe = sel?.GetType().GetProperty("Recipe")?.GetValue(sel) as Recipe;
            if (recipe != Plugin._crateRecipe) { return; }
            var itemData = sel?.GetType().GetProperty("ItemData")?.GetValue(sel) as ItemDrop.ItemData;
            if (itemData?.m_shared?.m_name == "Pilgrim's Cache")
            {
                int itemQuality = itemData.m_quality;
                // Example: a quality 2 cache shows the costs for reaching quality 3.
                int nextQuality = itemQuality + 1;
                // Only show upgrade costs for proper upgrades; fall back to creation resources at max quality
                if (nextQuality < 2 || nextQuality >= Plugin.CrateUpgrades.Length)
                { Plugin._crateRecipe.m_resources = Plugin._crateCraftResources; return; }
                (string itemName, int total) = Plugin.CrateUpgrades[nextQuality];
                // Here the table's item name is used directly as an ObjectDB prefab name. If the
                // prefab or its ItemDrop is missing, the creation list is restored.
                GameObject prefab   = ObjectDB.instance?.GetItemPrefab(itemName);
                var itemUsed    = prefab?.GetComponent<ItemDrop>();
                if (itemUsed == null) { Plugin._crateRecipe.m_resources = Plugin._crateCraftResources; return; }
                // Only a per-level amount is set, with a base of 0, so the total is spread over
                // the levels above 1. A total of 20 for quality 3 gives 10 per level; integer
                // division drops any remainder.
                int perLevel    = total / (nextQuality - 1);
                // This replaces the shared recipe's resources. Every non-cache selection, and
                // every quality outside the table, puts the creation list back.
                Plugin._crateRecipe.m_resources = new[]
                {
                    new Piece.Requirement { m_resItem = itemUsed, m_amount = 0, m_amountPerLevel = perLevel }
                };
            }
            else
                Plugin._crateRecipe.m_resources = Plugin._crateCraftResources;
        }
    }

    // ---------------------------------------------------------------------------
    // CratePickupLimitPatch  (1 cache max at pickup)
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class CratePickupLimitPatch
    {
        /// <summary>
        /// Stops the local player from picking up a cache from the ground while already carrying
        /// one.
        /// </summary>
        private static bool Prefix(Humanoid __instance, GameObject go)
        {
            if (!(__instance is Player player)) return true;
            if (player != Player.m_localPlayer) return true;
            if (go?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name != "Pilgrim's Cache") return true;
            // Unlike the grid and move checks, no item is excluded here, because the cache being
            // picked up is not yet in the inventory.
            bool hasPlayerCrate = player.GetInventory().GetAllItems().Any(i => i.m_shared.m_name == "Pilgrim's Cache");
            if (hasPlayerCrate) { player.Message(MessageHud.MessageType.Center, "You can only carry one Pilgrim's Cache."); return false; }
            return true;
        }
    }

    // ---------------------------------------------------------------------------
    // CrateGuiHidePatch
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class CrateGuiHidePatch
    {
        /// <summary>
        /// _hidingInventory stays true from before Hide runs until the cache UI has been saved and
        /// closed after it.
        /// </summary>
        private static void Prefix() { Plugin._hidingInventory = true; }
        private static void Postfix()
        {
            Plugin.SaveAndCloseCrateUI();
            Plugin._hidingInventory = false;
        }
    }

    // ---------------------------------------------------------------------------
    // CrateAutoOpenPatch
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class CrateAutoOpenPatch
    {
        /// <summary>
        /// Keeps the cache panel in step with the inventory GUI. Opening a real container closes
        /// the cache panel and records that container; opening the plain inventory opens the cache
        /// panel when the player has a cache.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Container container)
        {
            // This flag is set while OpenCrateUI runs, so a Show call made during that time is
            // ignored here.
            if (Plugin._openingCrateUI) return;
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (container != null && container != Plugin._fakeCrateContainer)
            {
                if (Plugin._crateUIOpen) { Plugin._previousContainer = null; Plugin.SaveAndCloseCrateUI(); }
                Plugin._previousContainer = container;
                return;
            }
            if (container == null)
            {
                Plugin._previousContainer = null;
                // Nothing opens when FindCacheItem returns no cache for the player.
                ItemDrop.ItemData cacheItem = Plugin.FindCacheItem(player);
                if (cacheItem == null) return;
                Plugin._openingCrateUI = true;
                Plugin.OpenCrateUI(player, cacheItem);
                Plugin._openingCrateUI = false;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // CrateItemRemovedPatch
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData) })]
    internal static class CrateItemRemovedPatch
    {
        // When the very item whose cache is open is removed from an inventory, the panel is saved
        // and closed.
        private static void Postfix(ItemDrop.ItemData item)
        {
            if (item == Plugin._crateItem) Plugin.SaveAndCloseCrateUI();
        }
    }

    // ---------------------------------------------------------------------------
    // CrateFilter + add patches
    // ---------------------------------------------------------------------------
    internal static class CrateFilter
    {
        /// <summary>
        /// Keeps the cache to one stack per item prefab and refuses to put caches inside it. With a
        /// slot given, the item may only go onto a slot that holds the same prefab; without a slot,
        /// it needs a stack of that prefab that is not full. A prefab the cache does not yet hold
        /// is always allowed. Example: with 50 arrows at (0,0), adding to (0,0) passes, while
        /// adding to an empty (1,0) is refused.
        /// </summary>
        internal static bool Allow(Inventory inv, ItemDrop.ItemData item, int x = -1, int y = -1)
        {
            var player = Player.m_localPlayer;
            // Items are compared by ItemUtil.PrefabName, not by shared name.
            string prefab = ItemUtil.PrefabName(item);
            if (item.m_shared.m_name == "Pilgrim's Cache") return false;

            bool stackSlotFree;
            if (x >= 0 && y >= 0)
            {
                var occupant = inv.GetItemAt(x, y);
                stackSlotFree = occupant != null && ItemUtil.PrefabName(occupant) == prefab;
            }
            else
            {
                var existing = inv.GetAllItems().FirstOrDefault(i => ItemUtil.PrefabName(i) == prefab);
                // Only the first stack of the prefab is checked for room.
                stackSlotFree = existing != null && existing.m_stack < existing.m_shared.m_maxStackSize;
            }

            if (!stackSlotFree && inv.GetAllItems().Any(i => ItemUtil.PrefabName(i) == prefab))
            {
                // The message is shown only when a local player exists; the refusal holds either
                // way.
                if (!(player is null)) player.Message(MessageHud.MessageType.Center, "The cache already holds one stack of that.");
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    internal static class CrateAddItemPatch
    {
        // Runs the filter on positional adds into the cache inventory. Setting __result to false
        // makes the caller treat the add as failed.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            if (__instance != Plugin._crateInventory) return true;
            // An item already inside the cache is being moved within it, so the filter is
            // bypassed.
            if (__instance.ContainsItem(item)) return true; // internal swap
            if (CrateFilter.Allow(__instance, item, pos.x, pos.y)) return true;
            __result = false;
            return false;
        }
    }

    // Stack-aware AddItem(ItemData) with no position — called by the game when
    // picking up an item of a type already in the cache, or receiving a transfer.
    // Merges as much as possible, leaves overflow on the incoming item.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    internal static class CrateAddItemNoPosPatch
    {
        // Handles adds into the cache that give no position, merging the incoming item into the
        // existing stack of its prefab.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance != Plugin._crateInventory) return true;
            if (__instance.ContainsItem(item)) return true; // internal swap
            if (!CrateFilter.Allow(__instance, item)) { __result = false; return false; }

            string prefab = ItemUtil.PrefabName(item);
            var existing = __instance.GetAllItems().FirstOrDefault(i => ItemUtil.PrefabName(i) == prefab);
            // The prefab is not in the cache yet, so vanilla places it in a new slot.
            if (existing == null) return true; // new slot — let vanilla place it

            int room = existing.m_shared.m_maxStackSize - existing.m_stack;
            if (room <= 0)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The cache already holds one stack of that.");
                __result = false; return false;
            }
            // Example: with a max stack of 100, 80 held and 30 incoming, 20 merge and 10 stay on
            // the incoming item. __result is then false, so the caller keeps the rest.
            int transfer = Mathf.Min(item.m_stack, room);
            existing.m_stack += transfer;
            item.m_stack     -= transfer;
            __result = (item.m_stack == 0);
            // The original never runs, so the change event is raised here to let listeners
            // refresh.
            __instance.m_onChanged?.Invoke();
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class CrateDropItemSwapPatch
    {
        /// <summary>
        /// Guards drags that involve the cache. A cache can never be dropped into the cache, and a
        /// whole-stack drag out of the cache onto an occupied slot elsewhere is refused when
        /// CrateFilter would not let the occupant into the cache.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            Inventory dest = __instance.GetInventory();
            if (dest == Plugin._crateInventory && item.m_shared.m_name == "Pilgrim's Cache")
            { __result = false; return false; }
            if (fromInventory != Plugin._crateInventory) return true;
            // Moves within the cache are left to the vanilla drop and the AddItem patches.
            if (dest == Plugin._crateInventory) return true;
            ItemDrop.ItemData occupant = dest.GetItemAt(pos.x, pos.y);
            // Empty target slots, dropping an item onto itself and partial-stack drags all skip
            // the occupant check.
            if (occupant == null || occupant == item || item.m_stack != amount) return true;
            if (!CrateFilter.Allow(fromInventory, occupant)) { __result = false; return false; }
            return true;
        }
    }

    // ---------------------------------------------------------------------------
    // InstantEquipWhileMovingPatch
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
    internal static class InstantEquipWhileMovingPatch
    {
        /// <summary>
        /// When enabled, equipping or unequipping while running or blocking calls EquipItem or
        /// UnequipItem directly, instead of going through the vanilla toggle. Standing or walking
        /// without blocking keeps the vanilla path.
        /// </summary>
        private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!Plugin.Cfg.Equipment.InstantEquipWhileMoving) return true;
            if (!item.IsEquipable()) return true;
            // During an attack the toggle is swallowed: __result reports success, but nothing is
            // equipped or unequipped.
            if (__instance.InAttack()) { __result = true; return false; }
            // m_run and m_blocking are not public, so Traverse reads them.
            var t        = Traverse.Create(__instance);
            bool running = t.Field<bool>("m_run").Value;
            bool blocking = t.Field<bool>("m_blocking").Value;
            if (!running && !blocking) return true;
            // The action follows the current state: an equipped item is unequipped, and any other
            // item is equipped.
            if (__instance.IsItemEquiped(item)) __instance.UnequipItem(item, true);
            else __instance.EquipItem(item, true);
            __result = true;
            return false;
        }
    }

    // ---------------------------------------------------------------------------
    // HammerReachPatch
    // ---------------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    internal static class HammerReachPatch
    {
        /// <summary>
        /// Holds the local player's original placement distance; -1 means it has not been captured
        /// yet.
        /// </summary>
        private static float _baseReach = -1f;
        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The distance is captured only once, so applying the multiplier every call never
            // compounds.
            if (_baseReach < 0f) _baseReach = __instance.m_maxPlaceDistance;
            float mult = Plugin.Cfg.Build.ReachMultiplier;
            // A zero or negative multiplier is treated as 1.
            if (mult <= 0f) mult = 1f;
            // Example: a base of 8 with multiplier 1.5 gives 12. Disabling the feature puts 8 back
            // on the next call.
            __instance.m_maxPlaceDistance = Plugin.Cfg.Build.Enabled ? _baseReach * mult : _baseReach;
        }
    }
}
