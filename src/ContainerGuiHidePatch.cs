/*
 * Each time the inventory GUI hides, puts the container panel back to its default layout and
 * clears the remembered row count.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static EnvReporter.Common;

namespace EnvReporter
{
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class ContainerGuiHidePatch
    {
        private static void Postfix() => ContainerWindowResizePatch.Reset();
    }
}
