/*
 * Hooks game methods with Harmony postfixes for four jobs: cart teardown behaviour, recording
 * traders the player opens a store with, registering the mod's routed RPCs once networking starts,
 * and learning rituals from item pickups. Each request RPC runs on the peer that receives it and
 * answers the sender with a matching Response RPC. On the requesting side, that response handler
 * passes the result to Plugin. Cart map pins are shared with VagonUpdatePatch through its
 * _cartPins dictionary, keyed by the cart's ZDO uid. Ritual learning reads Plugin.RitualItemMap
 * and the ritual config.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter
{
    /// <summary>
    /// Runs after every WearNTear wakes, but only objects that also carry a Vagon get the destroy
    /// handler.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Awake")]
    class VagonDestroyPatch
    {
        static void Postfix(WearNTear __instance)
        {
            if (!Plugin.Cfg.Carts.Enabled) return;
            if (__instance.GetComponent<Vagon>() == null) return;

            // The handler removes the map pin on every peer, but only the owner refunds upgrade
            // materials, so each refund spawns once across the network.
            __instance.m_onDestroyed += () =>
            {
                var zv = __instance.GetComponent<ZNetView>();
                if (zv == null || !zv.IsValid()) return;
                var zdoUid = zv.GetZDO().m_uid;

                // The pin cleanup sits before the owner check so that non-owners also clear their
                // local pin.
                if (VagonUpdatePatch._cartPins.TryGetValue(zdoUid, out var pin) && pin != null)
                {
                    Minimap.instance?.RemovePin(pin);
                    VagonUpdatePatch._cartPins.Remove(zdoUid);
                }

                if (!zv.IsOwner()) return;

                // A missing ZDO or a missing key counts as level 0, meaning no upgrades were paid
                // and nothing is refunded.
                int level = zv.GetZDO()?.GetInt("ath_cart_level", 0) ?? 0;
                if (level <= 0) return;

                var scene = ZNetScene.instance;
                if (scene == null) return;
                var pos = __instance.transform.position;

                // Refunds every tier paid so far: level 2 walks Costs[0] and Costs[1], and a level
                // above Costs.Length is capped at the table size. Each unit spawns as its own
                // object, scattered within 0.5 of the cart, so an entry with amount 3 spawns three
                // objects.
                for (int i = 0; i < level && i < CartUpgrade.Costs.Length; i++)
                    foreach (var (prefabPath, amount) in CartUpgrade.Costs[i])
                    {
                        var prefab = scene.GetPrefab(prefabPath);
                        // An unknown prefab name is skipped rather than aborting the rest of the
                        // refund.
                        if (prefab == null) continue;
                        for (int j = 0; j < amount; j++)
                            scene.SpawnObject(pos + Random.insideUnitSphere * 0.5f,
                                Quaternion.identity, prefab);
                    }
            };
        }
    }

    [HarmonyPatch(typeof(StoreGui), "Show")]
    static class TraderInteractPatch
    {
        /// <summary>
        /// Harmony binds the trader parameter to StoreGui.Show's argument by name, and the trader
        /// is recorded by its world position.
        /// </summary>
        static void Postfix(Trader trader)
        {
            if (trader == null) return;
            Plugin.MarkTraderMet(trader.transform.position);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Start")]
    static class GameStartRpcPatch
    {
        /// <summary>
        /// Every peer registers the same handlers once ZNet has started, so requests and responses
        /// can be routed to any peer.
        /// </summary>
        static void Postfix()
        {
            Plugin.RegisterShieldBubbleRPC();
            Plugin.RegisterCampfireWardRPC();
            Plugin.RegisterStructureRitualRPC();
            Plugin.RegisterClearMistRPC();

            // The call is dropped when no scheduler exists.
            ZRoutedRpc.instance.Register<Vector3, float>("Pilgrim_SendBird",
                (_, dir, speed) => Plugin.Scheduler?.SendBird(dir, speed));

            ZRoutedRpc.instance.Register<Vector3, Quaternion, string, float>(
                "Pilgrim_SpawnVfx",
                (_, pos, rot, prefabName, destroyDelay) =>
                {
                    // The prefab travels by name and is resolved locally, so an unknown name or a
                    // missing scene means the effect simply does not appear.
                    var prefab = ZNetScene.instance?.GetPrefab(prefabName);
                    if (prefab == null) return;
                    Plugin.SpawnVfxLocal(prefab, pos, rot, destroyDelay);
                });

            ZRoutedRpc.instance.Register<string, string>("Pilgrim_SetEnv",
                (_, envName, fallback) => Plugin.SetDebugEnvSafe(envName, fallback));

            ZRoutedRpc.instance.Register<float, float>("Pilgrim_SetWind",
                (_, angle, intensity) => Plugin.ApplyWind(angle, intensity));

            // Answered with the receiving peer's ZoneSystem. Vector3.zero is sent back when no
            // location of that prefab is found or the zone system is absent.
            ZRoutedRpc.instance.Register<string, Vector3>("Pilgrim_SeekAltarRequest",
                (senderPeer, prefabName, refPos) =>
                {
                    Vector3 altarPos = Vector3.zero;
                    if (ZoneSystem.instance != null &&
                        ZoneSystem.instance.FindClosestLocation(prefabName, refPos, out var loc))
                        altarPos = loc.m_position;
                    ZRoutedRpc.instance.InvokeRoutedRPC(senderPeer,
                        "Pilgrim_SeekAltarResponse", new object[] { altarPos });
                });

            ZRoutedRpc.instance.Register<Vector3>("Pilgrim_SeekAltarResponse",
                (_, altarPos) => Plugin.CompleteSeek(altarPos));

            // Request layout is an int count followed by that many prefab name strings. A negative
            // count is dropped with no reply.
            ZRoutedRpc.instance.Register<ZPackage>("Pilgrim_SeekLocationsRequest",
                (senderPeer, pkg) =>
                {
                    int count = pkg.ReadInt();
                    if (count < 0) return;
                    var prefabs = new List<string>();
                    for (int i = 0; i < count; i++) prefabs.Add(pkg.ReadString());
                    var found = Plugin.GatherAllLocations(prefabs.ToArray());
                    // The total is counted first because the response is a flat list: an int
                    // total, then for each position its key string and x, y, z floats. Two prefabs
                    // with 3 and 2 hits give total 5 and five records.
                    int total = 0;
                    foreach (var kv in found) total += kv.Value.Count;
                    var outPkg = new ZPackage();
                    outPkg.Write(total);
                    foreach (var kv in found)
                        foreach (var pos in kv.Value)
                        {
                            outPkg.Write(kv.Key);
                            outPkg.Write(pos.x);
                            outPkg.Write(pos.y);
                            outPkg.Write(pos.z);
                        }
                    ZRoutedRpc.instance.InvokeRoutedRPC(senderPeer,
                        "Pilgrim_SeekLocationsResponse", new object[] { outPkg });
                });

            ZRoutedRpc.instance.Register<ZPackage>("Pilgrim_SeekLocationsResponse",
                (_, pkg) =>
                {
                    // Reads the flat records back and regroups them by prefab name. The callback
                    // is invoked once and then cleared, so a later response with no new callback
                    // set does nothing.
                    int total = pkg.ReadInt();
                    var result = new Dictionary<string, List<Vector3>>();
                    for (int i = 0; i < total; i++)
                    {
                        string key = pkg.ReadString();
                        var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                        if (!result.TryGetValue(key, out var list))
                            result[key] = list = new List<Vector3>();
                        list.Add(pos);
                    }
                    Plugin._pendingLocationsCallback?.Invoke(result);
                    Plugin._pendingLocationsCallback = null;
                });

            ZRoutedRpc.instance.Register<long>("Pilgrim_CorpseSeekRequest",
                (senderPeer, playerID) =>
                {
                    // The receiving peer looks up the newest tombstone for the given player id and
                    // sends that position back to the sender.
                    var pos = Plugin.FindNewestTombstonePos(playerID);
                    ZRoutedRpc.instance.InvokeRoutedRPC(senderPeer,
                        "Pilgrim_CorpseSeekResponse", new object[] { pos });
                });

            ZRoutedRpc.instance.Register<Vector3>("Pilgrim_CorpseSeekResponse",
                (_, pos) =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null) return;
                    // Falls back to a built-in message when there is no seek_corpse ritual entry
                    // or its Message is null.
                    var ritual = Plugin.Cfg.Rituals.Items.GetValueOrDefault("seek_corpse");
                    string msg = ritual?.Message ?? "The bones remember. Return to what was lost.";
                    Plugin.CompleteCorpseSeek(player, pos, msg);
                    Plugin._pendingCorpseCallback = null;
                });

            ZRoutedRpc.instance.Register<ZPackage>("Pilgrim_SetSeekTarget",
                (_, pkg) =>
                {
                    // Field order must match the sender: name string, then x, y, z floats, then
                    // the range float.
                    string name = pkg.ReadString();
                    var pos = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                    float range = pkg.ReadSingle();
                    Plugin.ApplySeekTargetLocal(name, pos, range);
                });
        }
    }

    // ── Ritual discovery ──────────────────────────────────────────────────────

    [HarmonyPatch(typeof(Character), "ShowPickupMessage")]
    class RitualDiscoveryPatch
    {
        /// <summary>
        /// Only the local player's pickups count; pickup messages for other characters on this
        /// client are ignored.
        /// </summary>
        static void Postfix(Character __instance, ItemDrop.ItemData item)
        {
            if (__instance is not Player player || player != Player.m_localPlayer) return;
            if (!Plugin.Cfg.Rituals.Enabled) return;

            // A null drop prefab leaves an empty string, which triggers the ObjectDB fallback
            // below.
            string prefab = item.m_dropPrefab?.name ?? "";

            // Resolve the prefab via ObjectDB by matching the shared item name.
            if (string.IsNullOrEmpty(prefab))
            {
                // Takes the first ObjectDB entry whose ItemDrop shared name equals the picked
                // item's, so items sharing a name resolve to whichever comes first.
                prefab = ObjectDB.instance?.m_items?.Find(go =>
                    go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name == item.m_shared?.m_name)?.name ?? "";
                if (!string.IsNullOrEmpty(prefab))
                    Plugin.Log.LogInfo($"[Pilgrim] RitualDiscovery: resolved '{prefab}' via ObjectDB (m_dropPrefab was null)");
                else
                    Plugin.Log.LogWarning($"[Pilgrim] RitualDiscovery: m_dropPrefab null and ObjectDB lookup failed for '{item.m_shared?.m_name}'");
            }

            if (string.IsNullOrEmpty(prefab)) return;

            // Grants the power only when the player holds no guardian power, so an existing power
            // is never replaced.
            if (prefab == "TrophyEikthyr" && string.IsNullOrEmpty(player.GetGuardianPowerName()))
            {
                player.SetGuardianPower("GP_Eikthyr");
                player.Message(MessageHud.MessageType.Center, "Eikthyr's power is yours.");
                Plugin.Log.LogInfo("[Pilgrim] Auto-granted GP_Eikthyr on TrophyEikthyr pickup.");
            }

            // An entry matches the prefab either exactly or, when isPrefix is set, when the prefab
            // starts with it. A ritual is learned only if it is configured, enabled and not yet
            // known, so one pickup can teach several rituals but never relearns one.
            foreach (var (itemPrefab, isPrefix, ritualKey, learnMsg) in Plugin.RitualItemMap)
            {
                bool match = isPrefix
                    ? prefab.StartsWith(itemPrefab)
                    : prefab == itemPrefab;
                if (match &&
                    Plugin.Cfg.Rituals.Items.TryGetValue(ritualKey, out var cfg) && cfg.Enabled &&
                    !Plugin.IsRitualKnown(player, ritualKey))
                    Plugin.LearnRitual(player, ritualKey, learnMsg);
            }

            // Marks the prefab as seen in the player's custom data on every resolved pickup,
            // whether or not a ritual matched.
            player.m_customData[Plugin.CrateMetalSeenKey(prefab)] = "1";
        }
    }
}
