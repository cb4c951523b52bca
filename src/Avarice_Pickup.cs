/*
 * Gives the local player extra valuable drops when they own the Avarice keystone and pick an
 * unpicked pickable whose item prefab is a listed valuable. The prefix records the state before
 * picking, and the postfix spawns the bonus.
 */
using HarmonyLib;
using UnityEngine;

namespace EnvReporter;

[HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
internal static class Avarice_Pickup
{
    private static void Prefix(Pickable __instance, out bool __state)
    {
        // This is captured before Interact runs and passed to the postfix through __state.
        __state = __instance != null && !Traverse.Create(__instance).Field("m_picked").GetValue<bool>();
    }

    private static void Postfix(Pickable __instance, Humanoid character, bool __state)
    {
        if (!__state || !BoonCfg.Enabled || __instance == null) return;
        if (character == null || character != Player.m_localPlayer) return;
        if (!BoonHud.Owns(KeystoneId.Avarice)) return;
        GameObject item = __instance.m_itemPrefab;
        if (item == null || !Avarice.IsValuable(item.name)) return;
        var drop = item.GetComponent<ItemDrop>();
        if (drop == null) return;
        // The bonus is twice the pickable's amount and at least 2: m_amount 3 gives 6, and
        // m_amount 0 gives 2.
        int extra = Mathf.Max(1, __instance.m_amount) * 2;
        ItemDrop.DropItem(drop.m_itemData, extra, __instance.transform.position + Vector3.up * 0.4f, Quaternion.identity);
    }
}
