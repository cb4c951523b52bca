using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // The seeking rituals — each finds its target (an altar, the bed, a met trader,
    // a dungeon, another player, the newest tombstone), then Guiding Wind turns the
    // wind toward it and the sky changes for the ritual's duration.
    // ---------------------------------------------------------------------------
    partial class Plugin
    {
        /// <summary>
        /// Location prefabs the zone system is asked for: the altar of seek_altar and the
        /// dungeons of seek_dungeon.
        /// </summary>
        internal static string SeekAltarLocation = "BossAltar";
        internal static string[] DungeonLocations = { "Crypt", "Cave", "Burrow" };

        // A target closer than this is already reached and gives no wind.
        private const float SeekArrivedRange = 10f;
        private const string TradersMetKey = "pilgrim_traders_met";

        // Sky expiries in Time.time, watched by EnvScheduler; 0 when not running.
        internal static float SeekEnvExpiry, DungeonEnvExpiry, HomeEnvExpiry;

        /// <summary>
        /// The target of every seek but the altar's; wins over BossSeekTarget and is dropped when
        /// Guiding Wind stops.
        /// </summary>
        internal static Vector3? SeekOverrideTarget;
        internal static Vector3? BossSeekTarget;

        internal static SE_GuidingWind GuidingWindSE;

        // The seek answers waited on: the locations of seek_dungeon, the tombstone of seek_corpse.
        internal static Action<Dictionary<string, List<Vector3>>> _pendingLocationsCallback;
        internal static Action<Vector3> _pendingCorpseCallback;

        // seek_altar's message and duration, kept until the server answers.
        private static string _pendingSeekMessage;
        private static float _pendingSeekDuration;

        static float SeekDuration(string key) =>
            Cfg.Rituals.Items.GetValueOrDefault(key)?.Duration ?? 60f;

        static string SeekMessage(string key, string fallback) =>
            Cfg.Rituals.Items.GetValueOrDefault(key)?.Message ?? fallback;

        static void SendToServer(string rpc, params object[] args) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), rpc, args);

        internal static void ActivateSeek(Player player, string message, float multiplier, string prefab)
        {
            if (player == null) player = Player.m_localPlayer;
            if (player == null || ZRoutedRpc.instance == null) return;
            _pendingSeekMessage = message;
            _pendingSeekDuration = SeekDuration("seek_altar") * multiplier;
            Log?.LogInfo($"[Pilgrim] Seek: {prefab} offered, asking for the nearest {SeekAltarLocation}");
            SendToServer("Pilgrim_SeekAltarRequest", SeekAltarLocation, player.transform.position);
        }

        // The server's answer to seek_altar; Vector3.zero when it found no altar.
        internal static void CompleteSeek(Vector3 altarPos)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (altarPos == Vector3.zero)
            {
                player.Message(MessageHud.MessageType.Center, "The wind finds no altar.");
                return;
            }
            GuideTo(player, "seek_altar", altarPos, _pendingSeekDuration, _pendingSeekMessage);
        }

        internal static void ActivateHomeSeek(Player player, string message)
        {
            var profile = Game.instance?.GetPlayerProfile();
            if (profile == null || !profile.HaveCustomSpawnPoint())
            {
                player.Message(MessageHud.MessageType.Center, "You have no bed to return to.");
                return;
            }
            Vector3 bed = profile.GetCustomSpawnPoint();
            if (Arrived(player, bed, SeekArrivedRange)) return;
            GuideTo(player, "seek_bed", bed, SeekDuration("seek_bed"), message);
        }

        internal static void ActivateTraderSeek(Player player)
        {
            Vector3? best = null;
            if (player.m_customData.TryGetValue(TradersMetKey, out var met))
                best = Nearest(player, met.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ParsePos));
            if (best == null)
            {
                player.Message(MessageHud.MessageType.Center, "You have met no trader to seek.");
                return;
            }
            ApplySeekTargetLocal("seek_trader", best.Value, SeekArrivedRange);
        }

        internal static void ActivateDungeonSeek(Player player, string prefab, string message)
        {
            if (ZRoutedRpc.instance == null) return;
            _pendingLocationsCallback = found =>
            {
                var best = Nearest(player, found.Values.SelectMany(l => l));
                if (best == null)
                    player.Message(MessageHud.MessageType.Center, "The veil holds. No dungeon answers.");
                else
                    GuideTo(player, "seek_dungeon", best.Value, SeekDuration("seek_dungeon"), message);
            };
            Log?.LogInfo($"[Pilgrim] DungeonSeek: {prefab} offered");
            var pkg = new ZPackage();
            pkg.Write(DungeonLocations.Length);
            foreach (var name in DungeonLocations) pkg.Write(name);
            SendToServer("Pilgrim_SeekLocationsRequest", pkg);
        }

        internal static void ActivatePlayerSeek(Player player)
        {
            Player other = null;
            foreach (var p in Player.GetAllPlayers())
                if (p != null && p != player && (other == null ||
                    Vector3.Distance(p.transform.position, player.transform.position) <
                    Vector3.Distance(other.transform.position, player.transform.position)))
                    other = p;
            if (other == null)
            {
                player.Message(MessageHud.MessageType.Center, "No other soul walks this world.");
                return;
            }
            Log?.LogInfo($"[Pilgrim] PlayerSeek: toward {other.GetPlayerName()}");
            ApplySeekTargetLocal("seek_player", other.transform.position, SeekArrivedRange);
        }

        internal static void ActivateCorpseSeek(Player player, string message)
        {
            if (ZRoutedRpc.instance == null) return;
            _pendingCorpseCallback = pos => CompleteCorpseSeek(player, pos, message);
            SendToServer("Pilgrim_CorpseSeekRequest", player.GetPlayerID());
        }

        // The server's answer to seek_corpse; Vector3.zero when the player has no tombstone.
        internal static void CompleteCorpseSeek(Player player, Vector3 pos, string msg)
        {
            if (pos == Vector3.zero)
            {
                player.Message(MessageHud.MessageType.Center, "The bones find nothing of yours.");
                return;
            }
            GuideTo(player, "seek_corpse", pos, SeekDuration("seek_corpse"), msg);
        }

        // Server side of "Pilgrim_SeekLocationsRequest": every placed location of the given
        // prefabs, by prefab.
        internal static Dictionary<string, List<Vector3>> GatherAllLocations(string[] prefabs)
        {
            var found = new Dictionary<string, List<Vector3>>();
            if (ZoneSystem.instance == null) return found;
            foreach (var loc in ZoneSystem.instance.GetLocationList())
            {
                string name = loc.m_location?.m_prefabName;
                if (name == null || Array.IndexOf(prefabs, name) < 0) continue;
                if (!found.TryGetValue(name, out var list)) found[name] = list = new List<Vector3>();
                list.Add(loc.m_position);
            }
            return found;
        }

        // Server side of "Pilgrim_CorpseSeekRequest": where the player's latest tombstone lies,
        // Vector3.zero when there is none.
        internal static Vector3 FindNewestTombstonePos(long playerID)
        {
            TombStone newest = null;
            foreach (var ts in UnityEngine.Object.FindObjectsOfType<TombStone>())
                if (ts.GetOwner() == playerID &&
                    (newest == null || ts.GetTimeOfDeath() > newest.GetTimeOfDeath()))
                    newest = ts;
            return newest != null ? newest.transform.position : Vector3.zero;
        }

        /// <summary>
        /// A seek target for this client ("Pilgrim_SetSeekTarget"), name being the ritual key whose
        /// duration, sky and message apply. A player already within range of it is told so instead.
        /// </summary>
        internal static void ApplySeekTargetLocal(string name, Vector3 pos, float range)
        {
            var player = Player.m_localPlayer;
            if (player == null || Arrived(player, pos, range)) return;
            GuideTo(player, name, pos, SeekDuration(name), SeekMessage(name, "The wind turns."));
        }

        // "Pilgrim_SetEnv": an empty name clears the sky; one this world does not know gives way
        // to the fallback.
        internal static void SetDebugEnvSafe(string envName, string fallback)
        {
            var em = EnvMan.instance;
            if (em == null) return;
            em.m_debugEnv = string.IsNullOrEmpty(envName) || em.GetEnv(envName) != null
                ? envName : fallback ?? "";
        }

        // "Pilgrim_SetWind"
        internal static void ApplyWind(float angle, float intensity) =>
            EnvMan.instance?.SetDebugWind(angle, intensity);

        /// <summary>
        /// Remembers a trader the local player has traded with, in the player's custom data, for
        /// seek_trader. One within SeekArrivedRange of a known one is the same trader.
        /// </summary>
        internal static void MarkTraderMet(Vector3 pos)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            player.m_customData.TryGetValue(TradersMetKey, out var met);
            met ??= "";
            if (met.Split(';', StringSplitOptions.RemoveEmptyEntries)
                   .Any(s => Vector3.Distance(ParsePos(s), pos) < SeekArrivedRange)) return;
            player.m_customData[TradersMetKey] = met + string.Format(CultureInfo.InvariantCulture,
                "{0:F1},{1:F1},{2:F1};", pos.x, pos.y, pos.z);
        }

        /// <summary>
        /// Starts Guiding Wind toward the target for the duration, with the ritual's sky: the altar
        /// is the boss target with "LastLight", the bed "DreamWalk", every other seek "VoidWhisper"
        /// (the dungeon's kept by its own expiry, the rest ended with the wind).
        /// </summary>
        static void GuideTo(Player player, string ritual, Vector3 target, float duration, string message)
        {
            var sem = player.GetSEMan();
            // A running wind is stopped first, since its stop drops the override target.
            if (GuidingWindSE != null) sem.RemoveStatusEffect(GuidingWindSE.NameHash(), true);
            string env = "VoidWhisper", fallback = "ThunderStorm";
            if (ritual == "seek_altar")
            {
                BossSeekTarget = target;
                SeekOverrideTarget = null;
                SeekEnvExpiry = Time.time + duration;
                env = "LastLight"; fallback = "Twilight_Clear";
            }
            else
            {
                SeekOverrideTarget = target;
                if (ritual == "seek_bed")
                {
                    HomeEnvExpiry = Time.time + duration;
                    env = "DreamWalk"; fallback = "Twilight_Clear";
                }
                else if (ritual == "seek_dungeon") DungeonEnvExpiry = Time.time + duration;
            }
            var se = GuidingWindSE != null ? sem.AddStatusEffect(GuidingWindSE, true) : null;
            if (se != null) se.m_ttl = duration;
            BroadcastEnv(env, fallback);
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] {ritual}: guiding toward {target} for {duration:F0}s");
        }

        static bool Arrived(Player player, Vector3 pos, float range)
        {
            if (Vector3.Distance(player.transform.position, pos) > range) return false;
            player.Message(MessageHud.MessageType.Center, "You already stand where the wind would lead.");
            return true;
        }

        static Vector3? Nearest(Player player, IEnumerable<Vector3> spots)
        {
            Vector3 from = player.transform.position;
            Vector3? best = null;
            foreach (var s in spots)
                if (best == null || Vector3.Distance(s, from) < Vector3.Distance(best.Value, from))
                    best = s;
            return best;
        }

        static Vector3 ParsePos(string s)
        {
            var p = s.Split(',');
            return new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture),
                float.Parse(p[1], CultureInfo.InvariantCulture),
                float.Parse(p[2], CultureInfo.InvariantCulture));
        }
    }
}
