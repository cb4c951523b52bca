/*
 * Harmony patches that change how the game handles the local player's sleep, item stands and beds.
 * When the player goes to sleep, networked objects whose ids were saved in the player's custom
 * data are destroyed. On waking, random rock prefabs are spawned at saved positions, then scaled,
 * tilted and partly buried. Alt-interacting with an item stand that holds a mapped trophy grants a
 * power instead of the normal interaction. For beds, holding Shift during Bed.Interact sets the
 * static Plugin._suppressSpawnSet, the IsCurrent and SetCustomSpawnPoint prefixes read it, and
 * Interact's postfix clears it, so the flag only lives for that one call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using YamlDotNet.Serialization.NamingConventions;

namespace EnvReporter
{
    // On sleep, despawns the previous rock stand pieces; on wake, spawns rocks
    // at the positions stored in the player's custom data.
    [HarmonyPatch(typeof(Player), nameof(Player.SetSleeping))]
    internal class RockStandWakePatch
    {
        /// <summary>
        /// Each spawned rock picks one of these uniformly; the integer Random.Range excludes its
        /// upper bound, so indices run 0 to 5.
        /// </summary>
        static readonly string[] RockPrefabs = { "RockDolmen_1", "RockDolmen_2", "RockDolmen_3", "Rock_3", "Rock_4", "Rock_7" };

        /// <summary>
        /// Runs after SetSleeping: sleep true means the player is going to sleep, false means
        /// waking.
        /// </summary>
        static void Postfix(Player __instance, bool sleep)
        {
            if (__instance != Player.m_localPlayer) return;

            if (sleep)
            {
                // Pieces are stored as "user:id" ZDOIDs separated by '|'.
                if (!__instance.m_customData.TryGetValue("ath_rock_stand_pieces", out var pieces)) return;
                // The key is removed before any object is destroyed, so the next sleep does not
                // walk the same list again.
                __instance.m_customData.Remove("ath_rock_stand_pieces");

                foreach (var id in pieces.Split('|'))
                {
                    var p = id.Split(':');
                    // Entries that are malformed are skipped: "123:45" gives user 123 and id 45,
                    // while "abc" splits into one part and is dropped.
                    if (p.Length != 2 || !long.TryParse(p[0], out long user) || !uint.TryParse(p[1], out uint uid)) continue;
                    // With no scene, the null-conditional yields null and nothing is destroyed.
                    var go = ZNetScene.instance?.FindInstance(new ZDOID(user, uid));
                    if (go != null) ZNetScene.instance.Destroy(go);
                }
                return;
            }

            // Waking branch: the encoded positions are consumed once and removed, even if the
            // scene check below then returns early.
            if (!__instance.m_customData.TryGetValue("ath_rock_stand_positions", out var enc)) return;
            __instance.m_customData.Remove("ath_rock_stand_positions");

            var scene = ZNetScene.instance;
            if (scene == null) return;

            // Only entries with exactly three comma-separated parts reach Plugin.ParsePos, so
            // "1,2,3" is parsed and "1,2" is dropped.
            var positions = enc.Split('|').Where(s => s.Split(',').Length == 3)
                .Select(Plugin.ParsePos)
                .ToList();
            Plugin.Log.LogInfo($"[Pilgrim] Rock stand wake: {positions.Count} positions encoded");

            int spawned = 0;
            foreach (var pos in positions)
            {
                string name = RockPrefabs[UnityEngine.Random.Range(0, RockPrefabs.Length)];
                var prefab  = scene.GetPrefab(name);
                Plugin.Log.LogInfo($"[Pilgrim] Rock stand: GetPrefab({name}) = {(prefab == null ? "NULL" : "found")}");
                if (prefab == null) continue;

                // The rock's base point comes from Plugin.ProjectToTerrain applied to the stored
                // position.
                var ground = Plugin.ProjectToTerrain(pos);
                // The rock is tilted up to 15 degrees on x and z and can face any yaw.
                var rot = Quaternion.Euler(UnityEngine.Random.Range(-15f, 15f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-15f, 15f));
                float scale = UnityEngine.Random.Range(2.5f, 3.5f);

                var go = UnityEngine.Object.Instantiate(prefab, ground, rot);
                go.transform.localScale *= scale;
                // The rock is sunk by a fifth of its scaled height, measured after the scale is
                // applied; a prefab y scale of 1 times 3 gives 3, so it drops 0.6.
                ground.y -= go.transform.localScale.y * 0.2f; // partial burial
                go.transform.position = ground;

                var nv = go.GetComponent<ZNetView>();
                // The uniform scale is written to the object's ZDO under the game's scale key, so
                // it is kept with the networked object's data.
                if (nv != null && nv.IsValid())
                    nv.GetZDO().Set(ZDOVars.s_scaleHash, go.transform.localScale.x);
                spawned++;
            }

            // The message appears only when at least one prefab was found and spawned.
            if (spawned > 0)
                __instance.Message(MessageHud.MessageType.TopLeft, $"A stand of {spawned} stones has risen.");
            Plugin.Log.LogInfo($"[Pilgrim] Rock stand: spawned {spawned} rocks");
        }
    }

    // ── ItemStand: Forsaken Power attunement trigger ─────────────────────────────
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact))]
    internal class ItemStandPatch
    {
        /// <summary>
        /// Returning true lets the normal Interact run; returning false replaces it with the power
        /// grant.
        /// </summary>
        static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt)
        {
            if (!Plugin.Cfg.Trophies.Enabled) return true;
            if (hold || !alt) return true;                     // only intercept alt+E
            if (!__instance.HaveAttachment()) return true;

            int attachedHash = __instance.GetAttachedItem();
            // A hash of 0 means nothing is attached; an unknown hash or a missing scene also
            // yields "", which falls through below.
            string trophyKey = attachedHash == 0 ? "" :
                ZNetScene.instance?.GetPrefab(attachedHash)?.name ??
                "";
            Console.instance?.AddString($"[EnvR] ItemStand attached='{trophyKey}' hasAttach={__instance.HaveAttachment()}");
            if (string.IsNullOrEmpty(trophyKey)) return true;
            if (!Plugin.TrophyToPower.ContainsKey(trophyKey)) { Console.instance?.AddString($"[EnvR] '{trophyKey}' not in TrophyToPower map"); return true; }
            if (user is not Player player) return true;

            Plugin.GrantTrophyPower(player, trophyKey, null, player.transform.position);
            return false;
        }
    }

    // Bed prompt suffix for sleeping without setting the spawn point.
    // Lowest priority so it runs after other postfixes.
    [HarmonyPatch(typeof(Bed), nameof(Bed.GetHoverText))]
    [HarmonyPriority(Priority.Last)]
    internal static class BedHoverTextPatch
    {
        static void Postfix(Bed __instance, ref string __result)
        {
            if (!Plugin.Cfg.Beds.SleepWithoutSpawn) return;
            var profile = Game.instance?.GetPlayerProfile();
            // The prompt is left out when this bed lies within 1 unit of the player's custom spawn
            // point.
            if (profile != null && profile.HaveCustomSpawnPoint() &&
                Vector3.Distance(profile.GetCustomSpawnPoint(), __instance.transform.position) < 1f)
                return; // suppression irrelevant here; don't bother the player
            __result += "\n[<color=yellow>Shift+E</color>] Sleep only";
        }
    }

    // Sleep without binding the spawn point. Holding Shift while using a bed
    // sets a flag for the duration of Bed.Interact: while it is set,
    // PlayerProfile.SetCustomSpawnPoint is skipped and Bed.IsCurrent reports
    // true, so the bed lets the player sleep without becoming the spawn.
    [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
    internal static class BedSleepNoSpawnPatch
    {
        /// <summary>
        /// Runs before Bed.Interact, so the flag is already set when IsCurrent and
        /// SetCustomSpawnPoint are reached inside it.
        /// </summary>
        static void Prefix()
        {
            if (!Plugin.Cfg.Beds.SleepWithoutSpawn) return;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                Plugin._suppressSpawnSet = true;
        }

        /// <summary>
        /// Clears the flag after every Interact, whether or not it was set.
        /// </summary>
        static void Postfix() => Plugin._suppressSpawnSet = false;
    }

    [HarmonyPatch(typeof(Bed), "IsCurrent")]
    internal static class BedIsCurrentPatch
    {
        /// <summary>
        /// Returning false skips the original and makes IsCurrent report true while the flag is
        /// set.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!Plugin._suppressSpawnSet) return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SetCustomSpawnPoint))]
    internal static class PlayerSetSpawnPointPatch
    {
        /// <summary>
        /// Returning false while the flag is set skips the original, so the spawn point stays as it
        /// was.
        /// </summary>
        static bool Prefix() => !Plugin._suppressSpawnSet;
    }
}
