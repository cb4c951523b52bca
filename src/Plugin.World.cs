using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // The rituals that change the world around the fire — Ward, Sanctuary, Mending,
    // Tar Moat, Wall of Fire, Clear the Mist, the stands of trees and stones — the
    // flags of the sleep blessings, and the forsaken powers claimed at item stands.
    // What another client has to do itself (shield its own player, move the
    // creatures and mend or take the pieces it owns, thin its own mist) goes out
    // through the RPCs registered here, to everybody, this client included.
    // ---------------------------------------------------------------------------
    partial class Plugin
    {
        // The game's shield effect and its sphere's material, kept by ObjectDBAwakePatch.
        internal static SE_Shield ShieldBubbleSE;
        internal static Material WardSphereMat;

        // Blessings offered at the fire and resolved by GrowthBlessingPatch on the next sleep.
        internal static bool GrowthBlessingActive, TameBlessingActive, MeadBlessingActive;

        private const float WardRadius = 10f;        // players shielded around the fire
        private const float SanctuaryRadius = 15f;   // creatures kept this far from the fire
        private const float RepairRadius = 30f;      // pieces mended around the fire
        private const float TarMoatRadius = 12f;     // the smallest ring of tar around the fire
        private const float TarMoatSpacing = 4f;
        private const float FireWallSpacing = 2f;
        private const float TreeSpacing = 4f, RockSpacing = 6f;
        private const float MistClearRange = 40f;
        // The hover panel's structure rule: pieces within 60 of the fire, seeded by those within
        // 2 of it, joined where snap points lie within 0.35 of each other.
        private const float StructureRange = 60f, StructureSeedRange = 2f, SnapTouch = 0.35f;

        private const string TarMoatPrefab = "TarPool";
        private const string FireWallPrefab = "FireWall";

        /// <summary>
        /// Boss trophies and the forsaken power each grants when claimed at an item stand.
        /// </summary>
        internal static readonly Dictionary<string, string> TrophyToPower = new Dictionary<string, string>
        {
            ["TrophyEikthyr"]     = "GP_Eikthyr",
            ["TrophyTheElder"]    = "GP_TheElder",
            ["TrophyBonemass"]    = "GP_Bonemass",
            ["TrophyDragonQueen"] = "GP_Moder",
            ["TrophyGoblinKing"]  = "GP_Yagluth",
            ["TrophySeekerQueen"] = "GP_Queen",
            ["TrophyFader"]       = "GP_Fader",
        };

        static float WorldRitualDuration(string key, float fallback) =>
            Cfg.Rituals.Items.GetValueOrDefault(key)?.Duration is float d && d > 0f ? d : fallback;

        /// <summary>
        /// Sends the RPC to everybody; before the network is up only this client acts.
        /// </summary>
        static void SendToEverybody(string rpc, Action local, params object[] args)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpc, args);
            else
                local();
        }

        // ── Ward: every player near the fire is shielded ─────────────────────────

        internal static void ActivateWard(Player player, Fireplace fp, string message, float strength)
        {
            if (ShieldBubbleSE == null)
            {
                Log?.LogWarning("[Pilgrim] Ward: no shield effect in ObjectDB");
                return;
            }
            Vector3 center = fp.transform.position;
            float ttl = WorldRitualDuration("ward_bubble", ShieldBubbleSE.m_ttl) * strength;
            int warded = Player.GetAllPlayers().Count(p =>
                p != null && Vector3.Distance(p.transform.position, center) <= WardRadius);
            SendToEverybody("Pilgrim_ShieldBubble", () => ApplyShieldBubble(center, WardRadius, ttl),
                center, WardRadius, ttl);
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Ward: {warded} players within {WardRadius}m for {ttl:F0}s");
        }

        internal static void RegisterShieldBubbleRPC() =>
            ZRoutedRpc.instance.Register<Vector3, float, float>("Pilgrim_ShieldBubble",
                (_, center, radius, ttl) => ApplyShieldBubble(center, radius, ttl));

        // Each client shields its own player when it stands within the ward.
        static void ApplyShieldBubble(Vector3 center, float radius, float ttl)
        {
            var p = Player.m_localPlayer;
            if (p == null || ShieldBubbleSE == null) return;
            if (Vector3.Distance(p.transform.position, center) > radius) return;
            var se = p.GetSEMan().AddStatusEffect(ShieldBubbleSE, true);
            if (se != null) se.m_ttl = ttl;
        }

        // ── Sanctuary: creatures are kept out of the fire's circle ───────────────

        internal static void ActivateCampfireWard(Player player, Fireplace fp, string message, float duration)
        {
            Vector3 center = fp.transform.position;
            SendToEverybody("Pilgrim_CampfireWard", () => StartSanctuary(center, SanctuaryRadius, duration),
                center, SanctuaryRadius, duration);
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Sanctuary: {SanctuaryRadius}m for {duration:F0}s");
        }

        internal static void RegisterCampfireWardRPC() =>
            ZRoutedRpc.instance.Register<Vector3, float, float>("Pilgrim_CampfireWard",
                (_, center, radius, duration) => StartSanctuary(center, radius, duration));

        static void StartSanctuary(Vector3 center, float radius, float duration)
        {
            var go = new GameObject("PilgrimSanctuary");
            go.transform.position = center;
            go.transform.localScale = Vector3.one * radius * 2f;
            if (WardSphereMat != null) go.AddComponent<Renderer>().sharedMaterial = WardSphereMat;
            var zone = go.AddComponent<SanctuaryZone>();
            zone.Radius = radius;
            zone.Until = Time.time + duration;
        }

        /// <summary>
        /// Each frame until it ends, moves every untamed creature this client owns that stands
        /// inside the circle out to its edge, straight away from the centre.
        /// </summary>
        internal class SanctuaryZone : MonoBehaviour
        {
            public float Radius, Until;

            void Update()
            {
                if (Time.time >= Until)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "The sanctuary fades.");
                    Destroy(gameObject);
                    return;
                }
                Vector3 center = transform.position;
                foreach (var c in FindObjectsOfType<Character>())
                {
                    if (c is Player || c.IsTamed() || c.IsDead()) continue;
                    var nv = c.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid() && !nv.IsOwner()) continue;
                    Vector3 away = c.transform.position - center;
                    away.y = 0f;
                    if (away.magnitude >= Radius) continue;
                    Vector3 dir = away.magnitude > 0.01f ? away.normalized : Vector3.forward;
                    c.transform.position = ProjectToTerrain(center + dir * Radius);
                }
            }
        }

        // ── The structure around the fire ────────────────────────────────────────

        /// <summary>
        /// The pieces joined to the fire by snap points, by the rule the hover panel counts with;
        /// the fire's own piece is not among them.
        /// </summary>
        internal static List<WearNTear> ConnectedPieces(Fireplace fp)
        {
            Vector3 fpPos = fp.transform.position;
            var all = Physics.OverlapSphere(fpPos, StructureRange)
                .Select(c => c.GetComponentInParent<WearNTear>())
                .Where(w => w != null && w.gameObject != fp.gameObject)
                .Distinct().ToList();
            var snaps = all.Select(w =>
            {
                var list = new List<Transform>();
                w.GetComponent<Piece>()?.GetSnapPoints(list);
                return list.Select(t => t.position).ToArray();
            }).ToArray();
            var visited = new HashSet<int>(Enumerable.Range(0, all.Count)
                .Where(i => Vector3.Distance(all[i].transform.position, fpPos) <= StructureSeedRange));
            var queue = new Queue<int>(visited);
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                for (int j = 0; j < all.Count; j++)
                {
                    if (visited.Contains(j)) continue;
                    if (!snaps[cur].Any(a => snaps[j].Any(b => Vector3.Distance(a, b) <= SnapTouch))) continue;
                    visited.Add(j);
                    queue.Enqueue(j);
                }
            }
            return visited.OrderBy(i => i).Select(i => all[i]).ToList();
        }

        static string PieceId(Component piece)
        {
            var id = piece.GetComponent<ZNetView>()?.GetZDO()?.m_uid ?? ZDOID.None;
            return $"{id.UserID}:{id.ID}";
        }

        // The piece positions with none closer than spacing to one kept before it, so a wall
        // gives a row of trees rather than a thicket.
        static List<Vector3> Spread(IEnumerable<Component> pieces, float spacing)
        {
            var kept = new List<Vector3>();
            foreach (var p in pieces)
            {
                Vector3 pos = p.transform.position;
                if (kept.All(k => Vector3.Distance(k, pos) >= spacing)) kept.Add(pos);
            }
            return kept;
        }

        static string EncodePositions(IEnumerable<Vector3> positions) =>
            string.Join("|", positions.Select(v => string.Format(CultureInfo.InvariantCulture,
                "{0:F2},{1:F2},{2:F2}", v.x, v.y, v.z)));

        /// <summary>
        /// Asks the owners of the pieces to mend ("repair") or take ("consume") them; a piece is
        /// only changed by the client that owns it.
        /// </summary>
        static void SendStructureRitual(string mode, IEnumerable<Component> pieces)
        {
            var ids = pieces.Select(PieceId).ToList();
            var pkg = new ZPackage();
            pkg.Write(mode);
            pkg.Write(ids.Count);
            foreach (var id in ids) pkg.Write(id);
            SendToEverybody("Pilgrim_StructureRitual", () => ApplyStructureRitual(mode, ids), pkg);
        }

        internal static void RegisterStructureRitualRPC() =>
            ZRoutedRpc.instance.Register<ZPackage>("Pilgrim_StructureRitual", (_, pkg) =>
            {
                string mode = pkg.ReadString();
                int count = pkg.ReadInt();
                var ids = new List<string>();
                for (int i = 0; i < count; i++) ids.Add(pkg.ReadString());
                ApplyStructureRitual(mode, ids);
            });

        static void ApplyStructureRitual(string mode, List<string> ids)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            foreach (var id in ids)
            {
                var p = id.Split(':');
                if (p.Length != 2 || !long.TryParse(p[0], out long user) || !uint.TryParse(p[1], out uint uid)) continue;
                var go = scene.FindInstance(new ZDOID(user, uid));
                var nv = go != null ? go.GetComponent<ZNetView>() : null;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                if (mode == "repair") go.GetComponent<WearNTear>()?.Repair();
                else if (mode == "consume") scene.Destroy(go);
            }
        }

        // ── Mending ───────────────────────────────────────────────────────────────

        internal static void ActivateRepair(Player player, Fireplace fp, string message)
        {
            Vector3 center = fp.transform.position;
            var damaged = Physics.OverlapSphere(center, RepairRadius)
                .Select(c => c.GetComponentInParent<WearNTear>())
                .Where(w => w != null && w.GetHealthPercentage() < 1f)
                .Distinct().ToList();
            if (damaged.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "Nothing here needs mending.");
                return;
            }
            SendStructureRitual("repair", damaged);
            player.Message(MessageHud.MessageType.Center, message);
            player.Message(MessageHud.MessageType.TopLeft, $"{damaged.Count} pieces mended.");
            Log?.LogInfo($"[Pilgrim] Repair: {damaged.Count} pieces within {RepairRadius}m");
        }

        // ── Tar Moat and Wall of Fire ─────────────────────────────────────────────

        internal static void ActivateTarMoat(Player player, Fireplace fp, string message)
        {
            var prefab = ZNetScene.instance?.GetPrefab(TarMoatPrefab);
            if (prefab == null)
            {
                Log?.LogWarning($"[Pilgrim] Tar moat: prefab '{TarMoatPrefab}' not found");
                return;
            }
            // Pools about TarMoatSpacing apart on a ring around the fire, outside the structure
            // joined to it (which stays as it is).
            Vector3 center = fp.transform.position;
            float radius = ConnectedPieces(fp).Select(w => Vector3.Distance(w.transform.position, center) + TarMoatSpacing)
                .Append(TarMoatRadius).Max();
            int count = Mathf.RoundToInt(2f * Mathf.PI * radius / TarMoatSpacing);
            for (int i = 0; i < count; i++)
            {
                float a = i * 2f * Mathf.PI / count;
                Vector3 pos = center + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius;
                UnityEngine.Object.Instantiate(prefab, ProjectToTerrain(pos), Quaternion.identity);
            }
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Tar moat: {count} pools at {radius:F1}m");
        }

        /// <summary>
        /// The structure joined to the fire is taken and fire stands where it stood, for the
        /// ritual's duration (60 s when unset).
        /// </summary>
        internal static void ActivateFireWall(Player player, Fireplace fp, string message)
        {
            var prefab = ZNetScene.instance?.GetPrefab(FireWallPrefab);
            if (prefab == null)
            {
                Log?.LogWarning($"[Pilgrim] Fire wall: prefab '{FireWallPrefab}' not found");
                return;
            }
            var pieces = ConnectedPieces(fp);
            if (pieces.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "The fire finds no structure to burn.");
                return;
            }
            var spots = Spread(pieces, FireWallSpacing);
            SendStructureRitual("consume", pieces);
            var fires = spots.Select(pos =>
                UnityEngine.Object.Instantiate(prefab, ProjectToTerrain(pos), Quaternion.identity)).ToList();
            float duration = WorldRitualDuration("fire_wall", 60f);
            Scheduler?.RunDelayed(duration, () =>
            {
                foreach (var f in fires)
                    if (f != null) ZNetScene.instance?.Destroy(f);
            });
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Fire wall: {pieces.Count} pieces burned, {fires.Count} fires for {duration:F0}s");
        }

        // ── Clear the Mist ────────────────────────────────────────────────────────

        /// <summary>
        /// Mist is each client's own, so every client thins it around the fire for the duration
        /// (300 s when unset) times the multiplier.
        /// </summary>
        internal static void ActivateClearMist(Player player, Fireplace fp, string message, float multiplier)
        {
            Vector3 center = fp.transform.position;
            float duration = WorldRitualDuration("clear_mist", 300f) * multiplier;
            SendToEverybody("Pilgrim_ClearMist", () => ClearMistLocal(center, MistClearRange, duration),
                center, MistClearRange, duration);
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Clear mist: {MistClearRange}m for {duration:F0}s");
        }

        internal static void RegisterClearMistRPC() =>
            ZRoutedRpc.instance.Register<Vector3, float, float>("Pilgrim_ClearMist",
                (_, center, range, duration) => ClearMistLocal(center, range, duration));

        static void ClearMistLocal(Vector3 center, float range, float duration)
        {
            var go = new GameObject("PilgrimDemister");
            go.transform.position = center;
            go.AddComponent<Demister>().m_range = range;
            UnityEngine.Object.Destroy(go, duration);
        }

        // ── Stands of trees and stones ────────────────────────────────────────────

        /// <summary>
        /// Records the structure joined to the fire: its pieces are taken when the player next
        /// sleeps, and trees of the seed's kind rise where it stood on waking (TreeStandWakePatch).
        /// </summary>
        internal static void ActivateTreeStand(Player player, Fireplace fp, string seed, string message)
        {
            if (!RecordStand(player, fp, "ath_tree_stand", TreeSpacing, seed + ";"))
                return;
            player.Message(MessageHud.MessageType.Center, message);
        }

        // As the tree stand, with stones (RockStandWakePatch).
        internal static void ActivateRockStand(Player player, Fireplace fp, string message)
        {
            if (!RecordStand(player, fp, "ath_rock_stand", RockSpacing, ""))
                return;
            player.Message(MessageHud.MessageType.Center, message);
        }

        static bool RecordStand(Player player, Fireplace fp, string key, float spacing, string prefix)
        {
            var pieces = ConnectedPieces(fp);
            if (pieces.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "The offering finds no structure around the fire.");
                return false;
            }
            var spots = Spread(pieces, spacing);
            player.m_customData[key + "_pieces"] = string.Join("|", pieces.Select(PieceId));
            player.m_customData[key + "_positions"] = prefix + EncodePositions(spots);
            Log?.LogInfo($"[Pilgrim] {key}: {pieces.Count} pieces, {spots.Count} spots");
            return true;
        }

        /// <summary>
        /// The point moved onto the ground below or above it; unchanged when there is no terrain.
        /// </summary>
        internal static Vector3 ProjectToTerrain(Vector3 pos)
        {
            var zs = ZoneSystem.instance;
            return zs != null ? new Vector3(pos.x, zs.GetGroundHeight(pos), pos.z) : pos;
        }

        // ── Forsaken powers ───────────────────────────────────────────────────────

        /// <summary>
        /// Makes the trophy's power the player's guardian power, with a burst where it was
        /// claimed; message null gives "&lt;boss&gt;'s power is yours.".
        /// </summary>
        internal static void GrantTrophyPower(Player player, string trophyKey, string message, Vector3 fxPos)
        {
            if (player == null || !TrophyToPower.TryGetValue(trophyKey, out var power)) return;
            if (player.GetGuardianPowerName() == power)
            {
                player.Message(MessageHud.MessageType.Center, "This power is already yours.");
                return;
            }
            player.SetGuardianPower(power);
            SpawnRitualVFX(fxPos, fxPos);
            player.Message(MessageHud.MessageType.Center,
                message ?? $"{power.Replace("GP_", "")}'s power is yours.");
            Log?.LogInfo($"[Pilgrim] Forsaken power {power} claimed from {trophyKey}");
        }
    }
}
