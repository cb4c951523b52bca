using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // The personal blessings — restore power, feather fall, clear skies, water
    // walking, kindle, giant, burden, the legendary weapons and the hunts. Each
    // timed one keeps a Time.time deadline that EnvScheduler.Update runs out.
    // ---------------------------------------------------------------------------
    partial class Plugin
    {
        // Expiries in Time.time, watched by EnvScheduler; 0 when not running.
        internal static float ClearSkiesExpiry, RainExpiry, GiantRainExpiry, WaterWalkExpiry;
        internal static float GiantExpiry, BurdenExpiry, FlamingSwordExpiry;

        /// <summary>
        /// The scale the local player grows toward; EnvScheduler writes it to "ath_scale" so
        /// every client eases the player to it.
        /// </summary>
        internal static float GiantTargetScale = 1f;
        private const float GiantScale = 2f;

        // Burden adds this much to the player's carry limit while it lasts.
        private const float BurdenCarryBonus = 150f;

        // Kindle refuels every fire within this range of the player.
        private const float KindleRange = 20f;

        // A hunted creature appears this far from the fire, in a random direction.
        private const float HuntDistance = 40f;

        /// <summary>
        /// The slow-fall status effect feather_fall puts on the player, found in ObjectDB by name.
        /// </summary>
        internal static string FeatherFallEffect = "SlowFall";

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

        // The weapon called now: its definition and prefab name (null when none is).
        internal static LegendaryDef _activeLegendaryDef;
        internal static string _legendaryActivePrefab;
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
        /// The ritual's Duration in seconds times the multiplier; a ritual set to 0 gets the
        /// fallback. Example: giant at 180 s on a ×1.5 fire lasts 270 s.
        /// </summary>
        static float BlessingDuration(string key, float multiplier, float fallback)
        {
            float d = Cfg.Rituals.Items.GetValueOrDefault(key)?.Duration ?? 0f;
            return (d > 0f ? d : fallback) * multiplier;
        }

        // Adds the effect to the player for the duration; null when the effect is not registered.
        static StatusEffect AddTimed(Player player, StatusEffect se, float duration)
        {
            if (se == null) return null;
            StatusEffect added = player.GetSEMan().AddStatusEffect(se, true);
            if (added != null) added.m_ttl = duration;
            return added;
        }

        /// <summary>
        /// The forsaken power is ready again, and a storm answers for a while.
        /// </summary>
        internal static void ActivateCooldownReset(Player player, string message, float multiplier)
        {
            Traverse.Create(player).Field("m_guardianPowerCooldown").SetValue(0f);
            RainExpiry = Time.time + BlessingDuration("restore_power", multiplier, 60f);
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
            float duration = BlessingDuration("feather_fall", multiplier, 120f);
            AddTimed(player, slowFall, duration);
            player.Message(MessageHud.MessageType.Center, primed ? message + " The gods hold you aloft." : message);
            Log?.LogInfo($"[Pilgrim] Feather fall for {duration:F0}s");
        }

        internal static void ActivateClearSkies(Player player, string message, float multiplier)
        {
            ClearSkiesExpiry = Time.time + BlessingDuration("clear_skies", multiplier, 300f);
            BroadcastEnv("Clear", "");
            player.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// The player walks on water, and the wind drops to nothing until the expiry resets it.
        /// </summary>
        internal static void ActivateWaterWalk(Player player, string message, float multiplier)
        {
            WaterWalkExpiry = Time.time + BlessingDuration("water_walk", multiplier, 120f);
            if (WaterWalkSE != null) player.GetSEMan().AddStatusEffect(WaterWalkSE, true);
            EnvMan.instance?.SetDebugWind(0f, 0f);
            VdsSwimSuppressor.Suppress();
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
            float duration = BlessingDuration("giant", multiplier, 180f);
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
            // A second offering while it runs only extends it; the bonus is added once.
            if (BurdenExpiry <= 0f) player.m_maxCarryWeight += BurdenCarryBonus;
            float duration = BlessingDuration("burden", multiplier, 300f);
            BurdenExpiry = Time.time + duration;
            AddTimed(player, BurdenSE, duration);
            player.Message(MessageHud.MessageType.Center, message);
        }

        internal static void DeactivateBurden(Player player)
        {
            if (BurdenExpiry > 0f) player.m_maxCarryWeight -= BurdenCarryBonus;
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
            _legendaryActivePrefab = def.Prefab;
            player.EquipItem(weapon, true);
            float duration = BlessingDuration(def.Key, multiplier, 60f);
            FlamingSwordExpiry = Time.time + duration;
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
            string prefab = _legendaryActivePrefab;
            _legendaryActivePrefab = null;
            FlamingSwordExpiry = 0f;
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
            _activeLegendaryDef = default;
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

            float duration = BlessingDuration(d.Key, 1f, 300f);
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
    }
}
