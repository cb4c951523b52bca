using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // The plug-in: start-up (settings, keys, scheduler, patches) and the ritual
    // core shared by every offering (what is known, cooldown, multipliers, VFX).
    // The single rituals follow, a section each.
    // ---------------------------------------------------------------------------
    [BepInPlugin(Guid, "Pilgrim", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.jaldevo.pilgrim";
        /// <summary>
        /// The settings file, read from the folder the plug-in's assembly sits in.
        /// </summary>
        public const string SettingsFile = "EnvReporter.yaml";

        public static ManualLogSource Log;
        public static PilgrimConfig Cfg = new PilgrimConfig();
        public static EnvScheduler Scheduler;

        // Keys parsed from the settings strings; a name that does not parse keeps the default.
        public static KeyCode CartReleaseKey = KeyCode.Q;
        public static KeyCode CartBrakeKey   = KeyCode.B;
        public static KeyCode HintToggleKey  = KeyCode.H;
        public static KeyCode HintPageKey    = KeyCode.R;
        public static KeyCode RelinquishKey  = KeyCode.Z;

        /// <summary>
        /// Set for the length of one Shift bed use, so the bed lets the player sleep without
        /// becoming the spawn point (BedSleepNoSpawnPatch).
        /// </summary>
        internal static bool _suppressSpawnSet;

        private void Awake()
        {
            Log = Logger;
            Cfg = LoadSettings(Path.Combine(
                Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", SettingsFile));

            CartReleaseKey = ParseKey(Cfg.Carts.ReleaseKey, KeyCode.Q);
            CartBrakeKey   = ParseKey(Cfg.Carts.BrakeKey, KeyCode.B);
            HintToggleKey  = ParseKey(Cfg.Rituals.HintToggleKey, KeyCode.H);
            HintPageKey    = ParseKey(Cfg.Rituals.HintPageKey, KeyCode.R);
            RelinquishKey  = ParseKey(Cfg.Rituals.RelinquishKey, KeyCode.Z);
            ShowHintsEnabled = Cfg.Rituals.ShowHints;

            // The scheduler outlives scene loads; it counts the ritual timers down and reads the
            // cart keys.
            var go = new GameObject("PilgrimScheduler");
            DontDestroyOnLoad(go);
            Scheduler = go.AddComponent<EnvScheduler>();

            new Harmony(Guid).PatchAll();
            Log.LogInfo($"[Pilgrim] Loaded: {Cfg.Rituals.Items.Count} ritual items, patches applied");
        }

        /// <summary>
        /// Reads the settings file. A missing, empty or broken file gives the defaults, and any
        /// section or value the file leaves out keeps the default its class declares.
        /// </summary>
        internal static PilgrimConfig LoadSettings(string path)
        {
            if (!File.Exists(path))
            {
                Log?.LogWarning($"[Pilgrim] Settings file not found ({SettingsFile}); using defaults");
                return new PilgrimConfig();
            }
            try
            {
                var yaml = new DeserializerBuilder()
                    .WithNamingConvention(PascalCaseNamingConvention.Instance)
                    .IgnoreUnmatchedProperties()
                    .Build();
                return yaml.Deserialize<PilgrimConfig>(File.ReadAllText(path)) ?? new PilgrimConfig();
            }
            catch (Exception e)
            {
                Log?.LogError($"[Pilgrim] Settings file unreadable, using defaults: {e.Message}");
                return new PilgrimConfig();
            }
        }

        // Key names ignore case, so "q" gives Q.
        internal static KeyCode ParseKey(string name, KeyCode fallback)
            => Enum.TryParse(name, true, out KeyCode k) ? k : fallback;

        /// <summary>
        /// The hint keys act only while a ritual fire is hovered, so they leave the keys free
        /// elsewhere.
        /// </summary>
        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Cfg.Rituals.Enabled) return;
            GameObject hovered = p.GetHoverObject();
            if (hovered == null) return;
            Fireplace fp = hovered.GetComponentInParent<Fireplace>();
            if (fp == null || !fp.IsBurning() || !IsRitualFire(fp)) return;
            if (Input.GetKeyDown(HintToggleKey)) ShowHintsEnabled = !ShowHintsEnabled;
            else if (ShowHintsEnabled && Input.GetKeyDown(HintPageKey)) HintPage++;
        }

        /// <summary>
        /// Sets the sky for every client; the "Pilgrim_SetEnv" handler applies it on each. Before
        /// the network is up it is set here only.
        /// </summary>
        public static void BroadcastEnv(string envName, string fallback) =>
            SendToEverybody("Pilgrim_SetEnv", () => SetDebugEnvSafe(envName, fallback), envName, fallback);

        /// <summary>
        /// Sends the RPC to everybody, this client included; before the network is up only this
        /// client acts.
        /// </summary>
        static void SendToEverybody(string rpc, Action local, params object[] args)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpc, args);
            else
                local();
        }

        // ── Ritual core ─────────────────────────────────────────────────────────

        /// <summary>
        /// Fire pieces that take offerings, matched as a prefix of the lowercased name without
        /// "(clone)", so "fire_pit" also covers "fire_pit_iron".
        /// </summary>
        public static readonly string[] CampfirePrefabs = { "fire_pit", "piece_brazier", "hearth", "bonfire" };

        // Offering items, by the prefab name RitualPatch compares against.
        public static readonly string SeekFood         = "Honey";
        public static readonly string HomeFood         = "Dandelion";
        public static readonly string FeatherFood      = "Feathers";
        public static readonly string TraderFood       = "Coins";
        public static readonly string PlayerSeekFood   = "Blueberries";
        public static readonly string CorpseFood       = "BoneFragments";
        public static readonly string GrowthFood       = "CarrotSeeds";
        public static readonly string KindleFood       = "Resin";
        public static readonly string TameFood         = "Entrails";
        public static readonly string MeadFood         = "Barley";
        public static readonly string GiantFood        = "TrollHide";
        public static readonly string BurdenFood       = "DeerHide";
        public static readonly string WardFood         = "Crystal";
        public static readonly string CampfireWardFood = "Thistle";
        public static readonly string RepairFood       = "FineWood";
        public static readonly string TarMoatFood      = "Tar";
        public static readonly string FireWallFood     = "SurtlingCore";
        public static readonly string MistFood         = "Wisp";
        public static readonly string PrimeFood        = "Amber";

        /// <summary>
        /// Tree-stand seeds and the tree each raises; an unknown seed falls back to "FirTree" on
        /// waking.
        /// </summary>
        public static readonly Dictionary<string, string> TreeStandSeeds = new Dictionary<string, string>
        {
            ["FirCone"]    = "FirTree",
            ["PineCone"]   = "PineTree",
            ["Acorn"]      = "Oak",
            ["BeechSeeds"] = "Beech",
            ["BirchSeeds"] = "Birch",
        };

        /// <summary>
        /// Rituals that take the structure built around the fire; the hover panel counts its
        /// connected pieces for them.
        /// </summary>
        public static readonly HashSet<string> StructureRitualKeys = new HashSet<string>
        {
            "fire_wall", "tree_stand", "rock_stand",
        };

        private static (string item, bool prefix, string key, string label)[] _ritualItemMap;

        /// <summary>
        /// Offering item (prefab name, or prefix when the flag is set), ritual key and label, in
        /// the order the hover panel lists them. Picking up an item teaches the rituals it names.
        /// Built on first use, since the hunt and legendary definitions are set further down.
        /// </summary>
        public static (string item, bool prefix, string key, string label)[] RitualItemMap
            => _ritualItemMap ??= BuildRitualItemMap();

        private static (string, bool, string, string)[] BuildRitualItemMap()
        {
            var map = new List<(string, bool, string, string)>
            {
                (SeekFood,        false, "seek_altar",    "Seek the Altar"),
                (HomeFood,        false, "seek_bed",      "Home Again"),
                (TraderFood,      false, "seek_trader",   "Seek the Trader"),
                ("Trophy",        true,  "seek_dungeon",  "Seek Shelter"),
                (PlayerSeekFood,  false, "seek_player",   "Seek a Friend"),
                (CorpseFood,      false, "seek_corpse",   "Seek the Fallen"),
                ("Mushroom",      true,  "restore_power", "Restore Power"),
                (FeatherFood,     false, "feather_fall",  "Feather Fall"),
                ("GreydwarfEye",  false, "clear_skies",   "Clear Skies"),
                ("Stone",         false, "water_walk",    "Still Waters"),
                (KindleFood,      false, "kindle",        "Kindle"),
                (GiantFood,       false, "giant",         "Ymir's Fury"),
                (BurdenFood,      false, "burden",        "Beast of Burden"),
                (WardFood,        false, "ward_bubble",   "Ward"),
                (CampfireWardFood,false, "campfire_ward", "Sanctuary"),
                (RepairFood,      false, "repair",        "Mending"),
                (TarMoatFood,     false, "tar_moat",      "Tar Moat"),
                (FireWallFood,    false, "fire_wall",     "Wall of Fire"),
                (MistFood,        false, "clear_mist",    "Clear the Mist"),
                (PrimeFood,       false, "prime",         "Prime the Fire"),
                (GrowthFood,      false, "growth",        "Growth Blessing"),
                (TameFood,        false, "tame_flock",    "Tame the Flock"),
                (MeadFood,        false, "mead_ripen",    "Mead Ripening"),
                ("WitheredBone",  false, "rock_stand",    "Stand of Stones"),
            };
            // Every tree seed teaches the one tree-stand ritual.
            foreach (var seed in TreeStandSeeds.Keys)
                map.Add((seed, false, "tree_stand", "Stand of Trees"));
            foreach (var d in HuntDefs)
                map.Add((HuntIngredient(d), false, d.Key, d.Label));
            foreach (var d in LegendaryDefs)
                map.Add((d.Ingredient, false, d.Key, d.Label));
            return map.ToArray();
        }

        // A ritual is known once its key is kept in the player's custom data, so it is saved
        // with the character.
        private static string KnownKey(string ritualKey) => "pilgrim_ritual_" + ritualKey;
        private static string UsesKey(string ritualKey)  => "pilgrim_ritual_uses_" + ritualKey;

        public static bool IsRitualKnown(Player player, string ritualKey)
            => player != null && player.m_customData.ContainsKey(KnownKey(ritualKey));

        public static void LearnRitual(Player player, string ritualKey, string label)
        {
            if (player == null || IsRitualKnown(player, ritualKey)) return;
            player.m_customData[KnownKey(ritualKey)] = "1";
            player.Message(MessageHud.MessageType.Center, $"Ritual learned: {label}");
            Log?.LogInfo($"[Pilgrim] Learned ritual '{ritualKey}'");
        }

        /// <summary>
        /// Counts each ritual's uses on the player. Example: a third seek_altar offering leaves
        /// "3" under "pilgrim_ritual_uses_seek_altar".
        /// </summary>
        public static void RecordRitualUse(Player player, string ritualKey)
        {
            if (player == null) return;
            player.m_customData.TryGetValue(UsesKey(ritualKey), out string raw);
            int.TryParse(raw, out int uses);
            player.m_customData[UsesKey(ritualKey)] = (uses + 1).ToString(CultureInfo.InvariantCulture);
            Log?.LogInfo($"[Pilgrim] Ritual '{ritualKey}' used ({uses + 1})");
        }

        /// <summary>
        /// Seconds left on the global ritual cooldown; EnvScheduler.Update counts it down.
        /// </summary>
        public static float RitualCooldownRemaining;
        public static float RitualCooldownDuration => Cfg.Rituals.Cooldown;

        // Offerings panel state: shown or hidden (H), and the domain page (R).
        public static bool ShowHintsEnabled = true;
        public static int HintPage;

        internal static string FireName(Fireplace fp)
            => fp.gameObject.name.ToLower().Replace("(clone)", "").Trim();

        internal static bool IsRitualFire(Fireplace fp)
        {
            string name = FireName(fp);
            return Array.Exists(CampfirePrefabs, p => name.StartsWith(p));
        }

        /// <summary>
        /// The fire piece's FireMultipliers entry (the longest key the piece name starts with, 1
        /// when none) times the player's comfort level, which counts from 1 up to
        /// ComfortPeakMultiplier. Example: an iron fire pit (1.5) at comfort 3 gives 4.5.
        /// </summary>
        public static float RitualMultiplier(Fireplace fp, Player player)
        {
            string name = FireName(fp);
            float fire = 1f;
            int best = -1;
            foreach (var kv in Cfg.Rituals.FireMultipliers)
            {
                string key = kv.Key.ToLower();
                if (name.StartsWith(key) && key.Length > best) { best = key.Length; fire = kv.Value; }
            }
            float comfort = player != null ? player.GetComfortLevel() : 1f;
            return fire * Mathf.Clamp(comfort, 1f, Mathf.Max(1f, Cfg.Rituals.ComfortPeakMultiplier));
        }

        // Only a primed fire gives more than 1.
        public static bool IsPrimed(Fireplace fp) => PrimeMultiplier(fp) > 1f;

        /// <summary>
        /// 1 on an unprimed fire. A primed fire starts at ×1.5 and grows to ×2 over one game day
        /// from the day the prime offering wrote. Example: primed on day 2.0, read on day 2.5,
        /// gives ×1.75.
        /// </summary>
        public static float PrimeMultiplier(Fireplace fp)
        {
            string day = fp?.GetComponent<ZNetView>()?.GetZDO()?.GetString("pilgrim_prime_day", "");
            if (string.IsNullOrEmpty(day)) return 1f;
            float elapsed = 0f;
            if (float.TryParse(day, NumberStyles.Float, CultureInfo.InvariantCulture, out float primedDay)
                && ZNet.instance != null && EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0)
                elapsed = (float)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec) - primedDay;
            return 1.5f + 0.5f * Mathf.Clamp01(elapsed);
        }

        // Ritual effects: a burst at the fire facing the player, and a sound at the player.
        private const string RitualVfx = "fx_frozenking_aspectspawn";
        private const string RitualSfx = "sfx_dverger_heal_finish";
        private const float RitualVfxLife = 4f;

        /// <summary>
        /// Sent to everybody through "Pilgrim_SpawnVfx", this client included, so all players
        /// near the fire see it; before the network is up it spawns here only.
        /// </summary>
        public static void SpawnRitualVFX(Vector3 firePos, Vector3 playerPos)
        {
            Vector3 toPlayer = playerPos - firePos;
            toPlayer.y = 0f;
            Quaternion rot = toPlayer.sqrMagnitude > 0.001f ? Quaternion.LookRotation(toPlayer) : Quaternion.identity;
            foreach (var (name, pos) in new[] { (RitualVfx, firePos), (RitualSfx, playerPos) })
                SendToEverybody("Pilgrim_SpawnVfx",
                    () => SpawnVfxLocal(ZNetScene.instance?.GetPrefab(name), pos, rot, RitualVfxLife),
                    pos, rot, name, RitualVfxLife);
        }

        /// <summary>
        /// A local copy of the effect (none for a null prefab), destroyed after destroyDelay
        /// seconds (kept when 0 or less).
        /// </summary>
        public static void SpawnVfxLocal(GameObject prefab, Vector3 pos, Quaternion rot, float destroyDelay)
        {
            if (prefab == null) return;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (destroyDelay > 0f) UnityEngine.Object.Destroy(go, destroyDelay);
        }

        /// <summary>
        /// The ritual's Duration in seconds; a ritual left out of the settings or set to 0 gets
        /// the fallback. Callers multiply it by the fire's strength where it applies, so giant at
        /// 180 s on a ×1.5 fire lasts 270 s.
        /// </summary>
        static float RitualDuration(string key, float fallback) =>
            Cfg.Rituals.Items.GetValueOrDefault(key)?.Duration is float d && d > 0f ? d : fallback;

        // Puts the effect on the player for the duration; nothing when it is not registered.
        static void AddTimed(Player player, StatusEffect se, float duration)
        {
            StatusEffect added = se != null ? player.GetSEMan().AddStatusEffect(se, true) : null;
            if (added != null) added.m_ttl = duration;
        }

        // ── Seeking ─────────────────────────────────────────────────────────────
        // The seeking rituals — each finds its target (an altar, the bed, a met trader,
        // a dungeon, another player, the newest tombstone), then Guiding Wind turns the
        // wind toward it and the sky changes for the ritual's duration.

        /// <summary>
        /// Location prefabs the zone system is asked for: the altar of seek_altar and the
        /// dungeons of seek_dungeon.
        /// </summary>
        internal const string SeekAltarLocation = "BossAltar";
        internal static readonly string[] DungeonLocations = { "Crypt", "Cave", "Burrow" };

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

        // The answer seek_dungeon waits on. The tombstone answer calls CompleteCorpseSeek itself
        // and only clears _pendingCorpseCallback, so nothing is kept there.
        internal static Action<Dictionary<string, List<Vector3>>> _pendingLocationsCallback;
        internal static Action<Vector3> _pendingCorpseCallback;

        // seek_altar's message and duration, kept until the server answers.
        private static string _pendingSeekMessage;
        private static float _pendingSeekDuration;

        static string SeekMessage(string key, string fallback) =>
            Cfg.Rituals.Items.GetValueOrDefault(key)?.Message ?? fallback;

        static void SendToServer(string rpc, params object[] args) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), rpc, args);

        internal static void ActivateSeek(Player player, string message, float multiplier, string prefab)
        {
            if (player == null) player = Player.m_localPlayer;
            if (player == null || ZRoutedRpc.instance == null) return;
            _pendingSeekMessage = message;
            _pendingSeekDuration = RitualDuration("seek_altar", 60f) * multiplier;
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
            GuideTo(player, "seek_bed", bed, RitualDuration("seek_bed", 60f), message);
        }

        internal static void ActivateTraderSeek(Player player)
        {
            Vector3? best = Nearest(player, MetTraders(player));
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
                    GuideTo(player, "seek_dungeon", best.Value, RitualDuration("seek_dungeon", 60f), message);
            };
            Log?.LogInfo($"[Pilgrim] DungeonSeek: {prefab} offered");
            var pkg = new ZPackage();
            pkg.Write(DungeonLocations.Length);
            foreach (var name in DungeonLocations) pkg.Write(name);
            SendToServer("Pilgrim_SeekLocationsRequest", pkg);
        }

        internal static void ActivatePlayerSeek(Player player)
        {
            Player other = Player.GetAllPlayers().Where(p => p != null && p != player)
                .OrderBy(p => Vector3.Distance(p.transform.position, player.transform.position))
                .FirstOrDefault();
            if (other == null)
            {
                player.Message(MessageHud.MessageType.Center, "No other soul walks this world.");
                return;
            }
            Log?.LogInfo($"[Pilgrim] PlayerSeek: toward {other.GetPlayerName()}");
            ApplySeekTargetLocal("seek_player", other.transform.position, SeekArrivedRange);
        }

        // The answer's handler shows the ritual's message from the settings.
        internal static void ActivateCorpseSeek(Player player, string message)
        {
            if (ZRoutedRpc.instance != null)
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
            GuideTo(player, "seek_corpse", pos, RitualDuration("seek_corpse", 60f), msg);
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
            GuideTo(player, name, pos, RitualDuration(name, 60f), SeekMessage(name, "The wind turns."));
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
            if (MetTraders(player).Any(t => Vector3.Distance(t, pos) < SeekArrivedRange)) return;
            player.m_customData.TryGetValue(TradersMetKey, out var met);
            player.m_customData[TradersMetKey] = met + FormatPos(pos) + ";";
        }

        // The traders kept by MarkTraderMet, "x,y,z;" each.
        static IEnumerable<Vector3> MetTraders(Player player) =>
            player.m_customData.TryGetValue(TradersMetKey, out var met)
                ? met.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(ParsePos)
                : Enumerable.Empty<Vector3>();

        /// <summary>
        /// Starts Guiding Wind toward the target for the duration, with the ritual's sky: the altar
        /// is the boss target with "LastLight", every other seek but the bed's "VoidWhisper" (the
        /// dungeon's kept by its own expiry, the rest ended with the wind). The bed gets no wind:
        /// "DreamWalk" for the duration, and crows sent to this player alone fly toward it.
        /// </summary>
        static void GuideTo(Player player, string ritual, Vector3 target, float duration, string message)
        {
            // A running wind is stopped first, since its stop drops the override target.
            if (GuidingWindSE != null) player.GetSEMan().RemoveStatusEffect(GuidingWindSE.NameHash(), true);
            string env = "VoidWhisper", fallback = "ThunderStorm";
            if (ritual == "seek_altar")
            {
                BossSeekTarget = target;
                SeekOverrideTarget = null;
                SeekEnvExpiry = Time.time + duration;
                env = "LastLight"; fallback = "Twilight_Clear";
            }
            else if (ritual == "seek_bed")
            {
                HomeEnvExpiry = Time.time + duration;
                env = "DreamWalk"; fallback = "Twilight_Clear";
            }
            else
            {
                SeekOverrideTarget = target;
                if (ritual == "seek_dungeon") DungeonEnvExpiry = Time.time + duration;
            }
            if (ritual != "seek_bed") AddTimed(player, GuidingWindSE, duration);
            else if (ZRoutedRpc.instance != null && ZNet.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetUID(), "Pilgrim_SendBird",
                    target - player.transform.position, 10f);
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

        // A position as "x,y,z" in the invariant culture, read back by ParsePos.
        static string FormatPos(Vector3 v) =>
            string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2}", v.x, v.y, v.z);

        internal static Vector3 ParsePos(string s)
        {
            var p = s.Split(',');
            return new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture),
                float.Parse(p[1], CultureInfo.InvariantCulture),
                float.Parse(p[2], CultureInfo.InvariantCulture));
        }

        // ── Personal blessings ──────────────────────────────────────────────────
        // The personal blessings — restore power, feather fall, clear skies, water
        // walking, kindle, giant, burden, the legendary weapons and the hunts. Each
        // timed one keeps a Time.time deadline that EnvScheduler.Update runs out.

        // Expiries in Time.time, watched by EnvScheduler; 0 when not running.
        internal static float ClearSkiesExpiry, RainExpiry, GiantRainExpiry, WaterWalkExpiry;
        internal static float GiantExpiry, BurdenExpiry, LegendaryExpiry;

        /// <summary>
        /// The scale the local player grows toward; EnvScheduler writes it to "ath_scale" so
        /// every client eases the player to it.
        /// </summary>
        internal static float GiantTargetScale = 1f;
        private const float GiantScale = 2f;

        // Burden adds this much to the player's carry limit while it lasts.
        private const float BurdenCarryBonus = 150f;
        // The body that holds the bonus, so a respawned one is not charged for it.
        private static Player _burdenedPlayer;

        // Kindle refuels every fire within this range of the player.
        private const float KindleRange = 20f;

        // A hunted creature appears this far from the fire, in a random direction.
        private const float HuntDistance = 40f;

        /// <summary>
        /// The slow-fall status effect feather_fall puts on the player, found in ObjectDB by name.
        /// </summary>
        internal const string FeatherFallEffect = "SlowFall";

        // Registered by ObjectDBAwakePatch.
        internal static SE_WaterWalk WaterWalkSE;
        internal static SE_Giant GiantSE;
        internal static SE_Burden BurdenSE;
        internal static SE_LegendaryWeapon LegendarySE;

        /// <summary>
        /// A weapon called by an offering while one of its kind (SkillType) is held, for the
        /// ritual's duration. Ingredient is the offered prefab, Prefab the weapon summoned.
        /// </summary>
        internal struct LegendaryDef
        {
            public string Key, Label, Ingredient, Prefab, SkillLabel, DefaultActivateMsg;
            public Skills.SkillType SkillType;
        }

        internal static readonly LegendaryDef[] LegendaryDefs =
        {
            new LegendaryDef { Key = "legendary_sword", Label = "Blade of Flame", Ingredient = "Obsidian",
                Prefab = "SwordFlame", SkillType = Skills.SkillType.Swords, SkillLabel = "sword",
                DefaultActivateMsg = "A blade of fire answers your hand." },
            new LegendaryDef { Key = "legendary_axe", Label = "Axe of Frost", Ingredient = "FreezeGland",
                Prefab = "AxeFrost", SkillType = Skills.SkillType.Axes, SkillLabel = "axe",
                DefaultActivateMsg = "Frost gathers along the edge." },
            new LegendaryDef { Key = "legendary_club", Label = "Storm Mace", Ingredient = "Thunderstone",
                Prefab = "MaceStorm", SkillType = Skills.SkillType.Clubs, SkillLabel = "club",
                DefaultActivateMsg = "Thunder rolls in your grip." },
        };

        // The weapon called now, and its prefab name; default (the name null) when none is.
        internal static LegendaryDef _activeLegendaryDef;
        internal static string _legendaryActivePrefab => _activeLegendaryDef.Prefab;
        // The weapon held before the call, taken up again when the legendary one goes.
        private static ItemDrop.ItemData _legendaryPrevItem;

        /// <summary>
        /// A creature called by its bait to a spot near the fire, at a higher level. It leaves
        /// again if it still lives when the ritual's time runs out.
        /// </summary>
        internal struct HuntDef
        {
            public string Key, Label, Creature, Bait, DefaultMessage;
            public int Level;
        }

        internal static readonly HuntDef[] HuntDefs =
        {
            new HuntDef { Key = "hunt_boar", Label = "Hunt the Boar", Creature = "Boar", Bait = "Raspberry",
                Level = 3, DefaultMessage = "A great boar stirs in the brush." },
            new HuntDef { Key = "hunt_deer", Label = "Hunt the Stag", Creature = "Deer", Bait = "Cloudberry",
                Level = 3, DefaultMessage = "A white stag steps out of the trees." },
            new HuntDef { Key = "hunt_troll", Label = "Hunt the Troll", Creature = "Troll", Bait = "Ooze",
                Level = 2, DefaultMessage = "The ground shakes. A troll comes for the bait." },
        };

        internal static string HuntIngredient(HuntDef d) => d.Bait;

        // The creature of the hunt under way; null (or destroyed) when none is.
        private static Character _huntQuarry;

        // The legendary ritual key whose ingredient is this prefab, or null.
        internal static string LegendaryIngredientMatch(string prefab) =>
            Array.Find(LegendaryDefs, d => d.Ingredient == prefab).Key;

        // Time of day as a share of the day: 0 at midnight, 0.5 at noon.
        internal static float GetTod() => EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0f;

        /// <summary>
        /// The forsaken power is ready again, and a storm answers for a while.
        /// </summary>
        internal static void ActivateCooldownReset(Player player, string message, float multiplier)
        {
            Traverse.Create(player).Field("m_guardianPowerCooldown").SetValue(0f);
            RainExpiry = Time.time + RitualDuration("restore_power", 60f) * multiplier;
            BroadcastEnv("Rain", "");
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo("[Pilgrim] Restore power: guardian power ready");
        }

        internal static void ActivateFeatherRitual(Player player, string message, float multiplier, bool primed)
        {
            StatusEffect slowFall = ObjectDB.instance?.m_StatusEffects?.Find(s => s.name == FeatherFallEffect);
            if (slowFall == null)
            {
                Log?.LogWarning($"[Pilgrim] Feather fall: no '{FeatherFallEffect}' status effect");
                player.Message(MessageHud.MessageType.Center, "The feathers find no wind.");
                return;
            }
            float duration = RitualDuration("feather_fall", 120f) * multiplier;
            AddTimed(player, slowFall, duration);
            player.Message(MessageHud.MessageType.Center, primed ? message + " The gods hold you aloft." : message);
            Log?.LogInfo($"[Pilgrim] Feather fall for {duration:F0}s");
        }

        internal static void ActivateClearSkies(Player player, string message, float multiplier)
        {
            ClearSkiesExpiry = Time.time + RitualDuration("clear_skies", 300f) * multiplier;
            BroadcastEnv("Clear", "");
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// The player walks on water, and the wind drops to nothing until the expiry resets it.
        /// </summary>
        internal static void ActivateWaterWalk(Player player, string message, float multiplier)
        {
            // A second offering while it runs only extends it: a second Suppress would forget the
            // swim patches the first one took off, and the expiry could not put them back.
            if (WaterWalkExpiry <= 0f) VdsSwimSuppressor.Suppress();
            WaterWalkExpiry = Time.time + RitualDuration("water_walk", 120f) * multiplier;
            if (WaterWalkSE != null) player.GetSEMan().AddStatusEffect(WaterWalkSE, true);
            EnvMan.instance?.SetDebugWind(0f, 0f);
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Fills every fire near the player with fuel, lighting those that had burnt out.
        /// </summary>
        internal static void ActivateKindle(Player player, string message)
        {
            int lit = 0;
            foreach (Fireplace fp in UnityEngine.Object.FindObjectsOfType<Fireplace>())
            {
                if (Vector3.Distance(fp.transform.position, player.transform.position) > KindleRange) continue;
                var nv = fp.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) continue;
                nv.ClaimOwnership();
                nv.GetZDO().Set(ZDOVars.s_fuel, fp.m_maxFuel);
                lit++;
            }
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Kindle: {lit} fires refuelled");
        }

        /// <summary>
        /// The player grows to a giant (damage and water patches in BossSoul.cs) under a storm.
        /// </summary>
        internal static void ActivateGiant(Player player, string message, float multiplier)
        {
            float duration = RitualDuration("giant", 180f) * multiplier;
            GiantExpiry = GiantRainExpiry = Time.time + duration;
            GiantTargetScale = GiantScale;
            AddTimed(player, GiantSE, duration);
            BroadcastEnv("Rain", "");
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Giant for {duration:F0}s");
        }

        internal static void DeactivateGiant(Player player)
        {
            GiantExpiry = 0f;
            GiantTargetScale = 1f;
            if (GiantSE != null) player.GetSEMan().RemoveStatusEffect(GiantSE.NameHash(), true);
            player.Message(MessageHud.MessageType.Center, "You return to mortal size.");
        }

        internal static void ActivateBurden(Player player, string message, float multiplier)
        {
            // A second offering while it runs only extends it; the bonus is added once a body.
            if (_burdenedPlayer != player) player.m_maxCarryWeight += BurdenCarryBonus;
            _burdenedPlayer = player;
            float duration = RitualDuration("burden", 300f) * multiplier;
            BurdenExpiry = Time.time + duration;
            AddTimed(player, BurdenSE, duration);
            player.Message(MessageHud.MessageType.Center, message);
        }

        internal static void DeactivateBurden(Player player)
        {
            if (_burdenedPlayer == player) player.m_maxCarryWeight -= BurdenCarryBonus;
            _burdenedPlayer = null;
            BurdenExpiry = 0f;
            if (BurdenSE != null) player.GetSEMan().RemoveStatusEffect(BurdenSE.NameHash(), true);
            player.Message(MessageHud.MessageType.Center, "The weight settles back on mortal shoulders.");
        }

        /// <summary>
        /// Puts the definition's weapon in the player's hand for the ritual's duration; it cannot
        /// be dropped or moved away (Pilgrim.cs) and goes when the time runs out or is relinquished.
        /// </summary>
        internal static void ActivateLegendaryWeapon(LegendaryDef def, Player player, string message, float multiplier)
        {
            if (_legendaryActivePrefab != null) DeactivateLegendaryWeapon(player, true);
            ItemDrop.ItemData held = player.GetCurrentWeapon();
            ItemDrop.ItemData weapon = player.GetInventory().AddItem(def.Prefab, 1, 1, 0, 0, "", false, false);
            if (weapon == null)
            {
                player.Message(MessageHud.MessageType.Center, "No weapon answers the call.");
                return;
            }
            _legendaryPrevItem = held;
            _activeLegendaryDef = def;
            player.EquipItem(weapon, true);
            float duration = RitualDuration(def.Key, 60f) * multiplier;
            LegendaryExpiry = Time.time + duration;
            AddTimed(player, LegendarySE, duration);
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Legendary {def.Prefab} for {duration:F0}s");
        }

        /// <summary>
        /// Takes the legendary weapon away and gives the earlier weapon back to the hand;
        /// relinquished when the player gave it up before its time.
        /// </summary>
        internal static void DeactivateLegendaryWeapon(Player player, bool relinquished)
        {
            // Cleared first, so the patches that guard the weapon let it be taken.
            string prefab = _legendaryActivePrefab;
            _activeLegendaryDef = default;
            LegendaryExpiry = 0f;
            Inventory inv = player.GetInventory();
            foreach (var item in inv.GetAllItems().Where(i => ItemUtil.PrefabName(i) == prefab).ToList())
            {
                player.UnequipItem(item, false);
                inv.RemoveItem(item);
            }
            if (_legendaryPrevItem != null && inv.ContainsItem(_legendaryPrevItem))
                player.EquipItem(_legendaryPrevItem, false);
            _legendaryPrevItem = null;
            if (LegendarySE != null) player.GetSEMan().RemoveStatusEffect(LegendarySE.NameHash(), true);
            player.Message(MessageHud.MessageType.Center,
                relinquished ? "You give the legendary weapon back." : "The legendary weapon fades.");
        }

        /// <summary>
        /// Calls the hunt's creature to a spot near the fire. False (the bait kept) while another
        /// hunt's creature lives or when the creature is unknown.
        /// </summary>
        internal static bool ActivateHunt(HuntDef d, Player player, Fireplace fp, string message)
        {
            if (_huntQuarry != null && !_huntQuarry.IsDead())
            {
                player.Message(MessageHud.MessageType.Center, "The hunt is already on.");
                return false;
            }
            GameObject prefab = ZNetScene.instance?.GetPrefab(d.Creature);
            if (prefab == null)
            {
                Log?.LogWarning($"[Pilgrim] Hunt: creature '{d.Creature}' not found");
                player.Message(MessageHud.MessageType.Center, "Nothing answers the call.");
                return false;
            }
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            GameObject go = UnityEngine.Object.Instantiate(prefab, fp.transform.position + dir * HuntDistance,
                Quaternion.LookRotation(-dir));
            Character quarry = go.GetComponent<Character>();
            if (quarry != null) quarry.SetLevel(d.Level);
            _huntQuarry = quarry;

            float duration = RitualDuration(d.Key, 300f);
            Scheduler?.RunDelayed(duration, () =>
            {
                // Only this hunt's creature leaves, and only if it still lives.
                if (go == null || (quarry != null && quarry.IsDead())) return;
                if (_huntQuarry == quarry) _huntQuarry = null;
                UnityEngine.Object.Destroy(go);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The quarry slips away.");
            });
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Hunt {d.Key}: {d.Creature} level {d.Level} for {duration:F0}s");
            return true;
        }

        // ── Fire, structure and sleep rituals; forsaken powers ──────────────────
        // The rituals that change the world around the fire — Ward, Sanctuary, Mending,
        // Tar Moat, Wall of Fire, Clear the Mist, the stands of trees and stones — the
        // flags of the sleep blessings, and the forsaken powers claimed at item stands.
        // What another client has to do itself (shield its own player, move the
        // creatures and mend or take the pieces it owns, thin its own mist) goes out
        // through the RPCs registered here, to everybody, this client included.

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
        internal const float StructureRange = 60f, StructureSeedRange = 2f, SnapTouch = 0.35f;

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

        // Ward, Sanctuary and Clear the Mist send a centre, a radius and a time; every client, the
        // sender included, applies them through the same method.
        static void SendAreaRitual(string rpc, Action<Vector3, float, float> apply, Vector3 c, float r, float t) =>
            SendToEverybody(rpc, () => apply(c, r, t), c, r, t);

        static void RegisterAreaRitual(string rpc, Action<Vector3, float, float> apply) =>
            ZRoutedRpc.instance.Register<Vector3, float, float>(rpc, (_, c, r, t) => apply(c, r, t));

        // ── Ward: every player near the fire is shielded ────────────────────────

        internal static void ActivateWard(Player player, Fireplace fp, string message, float strength)
        {
            if (ShieldBubbleSE == null)
            {
                Log?.LogWarning("[Pilgrim] Ward: no shield effect in ObjectDB");
                return;
            }
            Vector3 center = fp.transform.position;
            float ttl = RitualDuration("ward_bubble", ShieldBubbleSE.m_ttl) * strength;
            SendAreaRitual("Pilgrim_ShieldBubble", ApplyShieldBubble, center, WardRadius, ttl);
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Ward: {WardRadius}m for {ttl:F0}s");
        }

        internal static void RegisterShieldBubbleRPC() =>
            RegisterAreaRitual("Pilgrim_ShieldBubble", ApplyShieldBubble);

        // Each client shields its own player when it stands within the ward.
        static void ApplyShieldBubble(Vector3 center, float radius, float ttl)
        {
            var p = Player.m_localPlayer;
            if (p != null && Vector3.Distance(p.transform.position, center) <= radius)
                AddTimed(p, ShieldBubbleSE, ttl);
        }

        // ── Sanctuary: creatures are kept out of the fire's circle ──────────────

        internal static void ActivateCampfireWard(Player player, Fireplace fp, string message, float duration)
        {
            Vector3 center = fp.transform.position;
            SendAreaRitual("Pilgrim_CampfireWard", StartSanctuary, center, SanctuaryRadius, duration);
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Sanctuary: {SanctuaryRadius}m for {duration:F0}s");
        }

        internal static void RegisterCampfireWardRPC() =>
            RegisterAreaRitual("Pilgrim_CampfireWard", StartSanctuary);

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

        // ── The structure around the fire ───────────────────────────────────────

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

        // ── Mending ─────────────────────────────────────────────────────────────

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

        // ── Tar Moat and Wall of Fire ───────────────────────────────────────────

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
            float duration = RitualDuration("fire_wall", 60f);
            Scheduler?.RunDelayed(duration, () =>
            {
                foreach (var f in fires)
                    if (f != null) ZNetScene.instance?.Destroy(f);
            });
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Fire wall: {pieces.Count} pieces burned, {fires.Count} fires for {duration:F0}s");
        }

        // ── Clear the Mist ──────────────────────────────────────────────────────

        /// <summary>
        /// Mist is each client's own, so every client thins it around the fire for the duration
        /// (300 s when unset) times the multiplier.
        /// </summary>
        internal static void ActivateClearMist(Player player, Fireplace fp, string message, float multiplier)
        {
            Vector3 center = fp.transform.position;
            float duration = RitualDuration("clear_mist", 300f) * multiplier;
            SendAreaRitual("Pilgrim_ClearMist", ClearMistLocal, center, MistClearRange, duration);
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] Clear mist: {MistClearRange}m for {duration:F0}s");
        }

        internal static void RegisterClearMistRPC() =>
            RegisterAreaRitual("Pilgrim_ClearMist", ClearMistLocal);

        static void ClearMistLocal(Vector3 center, float range, float duration)
        {
            var go = new GameObject("PilgrimDemister");
            go.transform.position = center;
            go.AddComponent<Demister>().m_range = range;
            UnityEngine.Object.Destroy(go, duration);
        }

        // ── Stands of trees and stones ──────────────────────────────────────────

        /// <summary>
        /// Records the structure joined to the fire: its pieces are taken when the player next
        /// sleeps, and trees of the seed's kind rise where it stood on waking (TreeStandWakePatch).
        /// </summary>
        internal static void ActivateTreeStand(Player player, Fireplace fp, string seed, string message)
            => RecordStand(player, fp, "ath_tree_stand", TreeSpacing, seed + ";", message);

        // As the tree stand, with stones (RockStandWakePatch).
        internal static void ActivateRockStand(Player player, Fireplace fp, string message)
            => RecordStand(player, fp, "ath_rock_stand", RockSpacing, "", message);

        static void RecordStand(Player player, Fireplace fp, string key, float spacing, string prefix, string message)
        {
            var pieces = ConnectedPieces(fp);
            if (pieces.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "The offering finds no structure around the fire.");
                return;
            }
            var spots = Spread(pieces, spacing);
            player.m_customData[key + "_pieces"] = string.Join("|", pieces.Select(PieceId));
            player.m_customData[key + "_positions"] = prefix + string.Join("|", spots.Select(FormatPos));
            player.Message(MessageHud.MessageType.Center, message);
            Log?.LogInfo($"[Pilgrim] {key}: {pieces.Count} pieces, {spots.Count} spots");
        }

        /// <summary>
        /// The point moved onto the ground below or above it; unchanged when there is no terrain.
        /// </summary>
        internal static Vector3 ProjectToTerrain(Vector3 pos)
        {
            var zs = ZoneSystem.instance;
            return zs != null ? new Vector3(pos.x, zs.GetGroundHeight(pos), pos.z) : pos;
        }

        // ── Forsaken powers ─────────────────────────────────────────────────────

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

        // ── The Pilgrim's Cache ─────────────────────────────────────────────────
        // Pilgrim's Cache — the item, its recipe, its own container panel and the
        // contents kept in the item's custom data while the panel is shut.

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
            AddCrateToZNetScene(_cratePrefabGo);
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
            LoadCrateInv(item);
            return _crateInventory;
        }

        // Loads the item's contents, unless they are the ones loaded already.
        private static void LoadCrateInv(ItemDrop.ItemData item)
        {
            if (item == _crateItem && _crateInventory != null) return;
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
            LoadCrateInv(item);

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
