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
    // The single rituals live in the other Plugin.*.cs files.
    // ---------------------------------------------------------------------------
    [BepInPlugin(Guid, "Pilgrim", "1.0.0")]
    public partial class Plugin : BaseUnityPlugin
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
        public static void BroadcastEnv(string envName, string fallback)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Pilgrim_SetEnv",
                    new object[] { envName, fallback });
            else
                SetDebugEnvSafe(envName, fallback);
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
        /// Built on first use, since the hunt and legendary definitions live in another file.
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

        public static bool IsPrimed(Fireplace fp)
            => !string.IsNullOrEmpty(fp?.GetComponent<ZNetView>()?.GetZDO()?.GetString("pilgrim_prime_day", ""));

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
            {
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Pilgrim_SpawnVfx",
                        new object[] { pos, rot, name, RitualVfxLife });
                else if (ZNetScene.instance?.GetPrefab(name) is GameObject prefab)
                    SpawnVfxLocal(prefab, pos, rot, RitualVfxLife);
            }
        }

        /// <summary>
        /// A local copy of the effect, destroyed after destroyDelay seconds (kept when 0 or
        /// less).
        /// </summary>
        public static GameObject SpawnVfxLocal(GameObject prefab, Vector3 pos, Quaternion rot, float destroyDelay)
        {
            if (prefab == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (destroyDelay > 0f) UnityEngine.Object.Destroy(go, destroyDelay);
            return go;
        }
    }
}
