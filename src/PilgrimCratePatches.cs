using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter
{
    // Registers the crate item into ObjectDB once it's fully populated
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class CrateCopyDbPatch
    {
        /// <summary>
        /// Runs after ObjectDB copies its data, so the crate is added to a full item list.
        /// </summary>
        private static void Postfix(ObjectDB __instance)
        {
            Plugin.RegisterCrateItem(__instance);
            Plugin.RegisterCrateRecipe(__instance, ZNetScene.instance);
        }
    }

    // Prevents ZNetView.Awake from running on the cached crate prefab during registration
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class CratePrefabZNetViewPatch
    {
        /// <summary>
        /// When the flag is set, this skips Awake for every ZNetView, not only the crate.
        /// </summary>
        private static bool Prefix() => !Plugin._suppressZNetViewAwake;
    }

    // ObjectDB.GetItemPrefab by string name — intercept only when game returns null
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), new[] { typeof(string) })]
    internal static class CrateGetItemPrefabPatch
    {
        private static void Postfix(string name, ref GameObject __result)
        {
            // The crate is returned only when the game found nothing, so real items are never
            // overridden.
            if (__result == null)
            {
                if (name == "Pilgrim's Cache" || name == "PilgrimCrate")
                {
                    if (Plugin._cratePrefabGo != null)
                        __result = Plugin._cratePrefabGo;
                }
            }
        }
    }

    // ObjectDB.GetItemPrefab by hash (used internally by inventory/drop code)
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), new[] { typeof(int) })]
    internal static class CrateGetItemPrefabHashPatch
    {
        private static int _crateHash;
        private static int _nameHash;

        private static void Postfix(int hash, ref GameObject __result)
        {
            if (__result != null || Plugin._cratePrefabGo == null) return;
            // Hashes are computed lazily, and 0 marks them as not yet set.
            if (_crateHash == 0)
            {
                _crateHash = ("PilgrimCrate").GetStableHashCode();
                _nameHash = ("Pilgrim's Cache").GetStableHashCode();
            }
            if (hash == _crateHash || hash == _nameHash)
                __result = Plugin._cratePrefabGo;
        }
    }

    // Register crate in ZNetScene so ZDO thinks it exists as a real prefab
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CrateZNetScenePatch
    {
        /// <summary>
        /// Both registrations are repeated on scene load. ObjectDB.instance may not be set yet, so
        /// a scene search is used as a fallback.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            if (Plugin._cratePrefabGo != null)
                Plugin.AddCrateToZNetScene(Plugin._cratePrefabGo);

            ObjectDB odb = ObjectDB.instance ?? UnityEngine.Object.FindObjectOfType<ObjectDB>();
            Plugin.RegisterCrateItem(odb);
            Plugin.RegisterCrateRecipe(odb, __instance);
        }
    }

    // Suppress Container.Awake for streamed fake prefab instances
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class FakeContainerAwakePatch
    {
        private static bool Prefix() => !Plugin._suppressContainerAwake;
    }

    // Skip the server ZDO save for the crate container while its UI is open
    [HarmonyPatch(typeof(Container), "Save")]
    internal static class FakeContainerSavePatch
    {
        /// <summary>
        /// While the crate UI is open, Save and Load are skipped only for the crate container.
        /// Other containers run normally.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            return !Plugin._crateUIOpen ||
                   __instance != Plugin._fakeCrateContainer;
        }
    }

    // Skip the server ZDO load for the crate container while its UI is open
    [HarmonyPatch(typeof(Container), "Load")]
    internal static class FakeContainerLoadPatch
    {
        private static bool Prefix(Container __instance)
        {
            return !Plugin._crateUIOpen ||
                   __instance != Plugin._fakeCrateContainer;
        }
    }

    // Bypass IsOwner check for crate
    [HarmonyPatch(typeof(Container), nameof(Container.IsOwner))]
    internal static class FakeContainerIsOwnerPatch
    {
        /// <summary>
        /// This applies only to the crate container while the crate UI is open.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!Plugin._crateUIOpen || __instance != Plugin._fakeCrateContainer) return true;
            __result = true;
            return false;
        }
    }

    // Bypass IsInUse check for crate
    [HarmonyPatch(typeof(Container), nameof(Container.IsInUse))]
    internal static class FakeContainerIsInUsePatch
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!Plugin._crateUIOpen || __instance != Plugin._fakeCrateContainer) return true;
            __result = false;
            return false;
        }
    }

    // Suppress SetInUse ZDO writes for crate
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    internal static class FakeContainerSetInUsePatch
    {
        /// <summary>
        /// The crate container's SetInUse calls are skipped while the crate UI is open.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            return !Plugin._crateUIOpen || __instance != Plugin._fakeCrateContainer;
        }
    }

    // Intercept equipping the crate item to open/close the UI
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem),
        new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
    internal static class CrateUseItemPatch
    {
        private static readonly System.Reflection.BindingFlags RF =
            BindingFlags.Instance | BindingFlags.NonPublic;

        private static bool Prefix(Humanoid __instance,
            Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
        {
            if (!(__instance is Player player)) return true;
            if (player != Player.m_localPlayer) return true;
            // Matched by display name, so only the crate item triggers this. Returning false stops
            // the game's own equip.
            if (item?.m_shared?.m_name != "Pilgrim's Cache") return true;

            if (Plugin._crateUIOpen)
            {
                Plugin.SaveAndCloseCrateUI();
            }
            else
            {
                Container cur = typeof(InventoryGui)
                    .GetField("m_currentContainer", RF)
                    ?.GetValue(InventoryGui.instance) as Container;
                // The container open before the crate is remembered, except the crate itself, so
                // it can be restored after closing.
                Plugin._previousContainer =
                    cur != null && cur != Plugin._fakeCrateContainer
                        ? cur : null;
                Plugin.OpenCrateUI(player, item);
            }

            return false;
        }
    }
}
