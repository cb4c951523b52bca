/*
 * Defines the mod's timed status effects, registers them into ObjectDB and adds Harmony patches
 * for the giant form, swimming, carts and item-stand hover text. Each effect borrows its icon at
 * Setup from another status effect or an item, and shows its remaining time as icon text. Most
 * read an expiry time on Plugin; the wind effect uses its own m_ttl. The ObjectDB postfix creates
 * the effects and stores each one in a Plugin static field for use elsewhere. The damage and
 * water-surface patches read Plugin.GiantExpiry against Time.time. The swim suppressor removes
 * another mod's patches on Character.OnSwimming and later re-applies them under that mod's owner
 * id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TMPro;

namespace EnvReporter
{
    // Custom status effects with remaining-time text via GetIconText().

    // Guiding Wind: while active, periodically overrides the wind to point
    // from the player toward the current seek target.
    public class SE_GuidingWind : StatusEffect
    {
        /// <summary>
        /// Seconds until the next wind refresh; it starts at 0, so the first update after Setup
        /// refreshes again, then every 3 seconds.
        /// </summary>
        float _windTimer;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // Inherit the icon from a loaded StatusEffect
            string[] preferred = { "Rested" };
            for (int i = 0; i < preferred.Length; i++)
            {
                string candidate = preferred[i];
                var donor = ObjectDB.instance?.m_StatusEffects?.Find(s => s.name == candidate);
                if (donor?.m_icon != null) { m_icon = donor.m_icon; Plugin.Log.LogInfo($"[Pilgrim] GuidingWind icon from {candidate}"); break; }
            }
            if (m_icon == null) Plugin.Log.LogWarning("[Pilgrim] GuidingWind: no icon found from any candidate");
            RefreshWind();
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            _windTimer -= dt;
            if (_windTimer <= 0f) { _windTimer = 3f; RefreshWind(); }
        }

        /// <summary>
        /// On stop, the debug wind is reset and the seek override target is cleared. WarmSnow is
        /// always cleared; each other named environment is cleared only when its matching Plugin
        /// expiry is 0 or less.
        /// </summary>
        public override void Stop()
        {
            base.Stop();
            var env = EnvMan.instance;
            if (env != null)
            {
                env.ResetDebugWind();
                if (env.m_debugEnv == "WarmSnow") env.m_debugEnv = "";
                if (env.m_debugEnv == "DreamWalk" && Plugin.HomeEnvExpiry <= 0f) env.m_debugEnv = "";
                if (env.m_debugEnv == "LastLight" && Plugin.SeekEnvExpiry <= 0f) env.m_debugEnv = "";
                if (env.m_debugEnv == "VoidWhisper" && Plugin.DungeonEnvExpiry <= 0f) env.m_debugEnv = "";
                Plugin.SeekOverrideTarget = null;
            }
        }

        public override string GetIconText()
        {
            // Remaining seconds are clamped at 0 and split into minutes and seconds: 125.7 gives
            // "2m 05s", and 42 gives "42s".
            float rem = Mathf.Max(0f, m_ttl - m_time);
            int mins = (int)(rem / 60f), secs = (int)(rem % 60f);
            return mins > 0 ? $"{mins}m {secs:D2}s" : $"{secs}s";
        }

        void RefreshWind()
        {
            var player = m_character as Player;
            if (player == null || EnvMan.instance == null) return;

            // SeekOverrideTarget takes precedence over BossSeekTarget, and each chooses the
            // environment names passed to BroadcastEnv. With neither set, the wind is left
            // unchanged.
            Vector3 target;
            if (Plugin.SeekOverrideTarget != null)
            {
                target = Plugin.SeekOverrideTarget.Value;
                Plugin.BroadcastEnv("VoidWhisper", "ThunderStorm");
            }
            else if (Plugin.BossSeekTarget != null)
            {
                target = Plugin.BossSeekTarget.Value;
                Plugin.BroadcastEnv("LastLight", "Twilight_Clear");
            }
            else return;

            Vector3 playerPos = player.transform.position;
            // Atan2(dx, dz) measures the angle from +z toward +x. A target due +x gives 90, one
            // due -z gives 180, and one due -x gives -90, which the next line turns into 270,
            // keeping the value in [0, 360).
            float windDeg = Mathf.Atan2(target.x - playerPos.x, target.z - playerPos.z) * Mathf.Rad2Deg;
            if (windDeg < 0) windDeg += 360f;
            EnvMan.instance.SetDebugWind(windDeg, 1.0f);
        }
    }

    // Registers the mod's status effects into each ObjectDB once.
    // Plain ScriptableObject.CreateInstance — clean and minimal.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal class ObjectDBAwakePatch
    {
        /// <summary>
        /// Holds the ObjectDB instance most recently given the effects.
        /// </summary>
        static ObjectDB _registeredDb;

        static void Postfix(ObjectDB __instance)
        {
            // ObjectDB.Awake runs again for each world loaded; the last database set up is kept so
            // the same one never gets the effects twice, while a later one gets its own.
            if (_registeredDb == __instance) return;
            _registeredDb = __instance;

            // Each effect is created in memory, named, given a duration and empty start and stop
            // messages, added to this database's list and published on Plugin.
            var se = ScriptableObject.CreateInstance<SE_GuidingWind>();
            se.name             = "SE_GuidingWind";
            se.m_name           = "Guiding Wind";
            se.m_tooltip        = "The gods guide your path. Follow the wind.";
            se.m_ttl            = 60f;
            se.m_startMessage   = "";
            se.m_stopMessage    = "";
            __instance.m_StatusEffects.Add(se);
            Plugin.GuidingWindSE = se;
            Plugin.Log.LogInfo("[EnvR] Registered SE_GuidingWind");

            var waterWalkSE = ScriptableObject.CreateInstance<SE_WaterWalk>();
            waterWalkSE.name           = "SE_WaterWalk";
            waterWalkSE.m_name         = "Still Waters";
            waterWalkSE.m_tooltip      = "The sea is glass beneath your feet.";
            // A ttl of 0 here goes with icon text that reads Plugin.WaterWalkExpiry rather than
            // m_ttl.
            waterWalkSE.m_ttl          = 0f;
            waterWalkSE.m_startMessage = "";
            waterWalkSE.m_stopMessage  = "";
            __instance.m_StatusEffects.Add(waterWalkSE);
            Plugin.WaterWalkSE = waterWalkSE;

            var giantSE = ScriptableObject.CreateInstance<SE_Giant>();
            giantSE.name           = "SE_Giant";
            giantSE.m_name         = "Ymir's Fury";
            giantSE.m_tooltip      = "You walk as a mountain. Carry more, strike fear.";
            giantSE.m_ttl          = 180f;
            giantSE.m_startMessage = "";
            giantSE.m_stopMessage  = "";
            __instance.m_StatusEffects.Add(giantSE);
            Plugin.GiantSE = giantSE;

            var burdenSE = ScriptableObject.CreateInstance<SE_Burden>();
            burdenSE.name           = "SE_Burden";
            burdenSE.m_name         = "Beast of Burden";
            burdenSE.m_tooltip      = "You carry more than any mortal should.";
            burdenSE.m_ttl          = 60f;
            burdenSE.m_startMessage = "";
            burdenSE.m_stopMessage  = "";
            __instance.m_StatusEffects.Add(burdenSE);
            Plugin.BurdenSE = burdenSE;

            var flamingSE = ScriptableObject.CreateInstance<SE_LegendaryWeapon>();
            flamingSE.name           = "SE_LegendaryWeapon";
            flamingSE.m_name         = "Legendary Weapon";
            flamingSE.m_tooltip      = "A blade of fire, summoned and bound to flicker out in time.";
            flamingSE.m_ttl          = 60f;
            flamingSE.m_startMessage = "";
            flamingSE.m_stopMessage  = "";
            __instance.m_StatusEffects.Add(flamingSE);
            Plugin.LegendarySE = flamingSE;

            // The game's existing shield effect is reused rather than created. Its per-item-level
            // duration bonus is zeroed, and the material of the first start-effect prefab whose
            // first child renderer is named "Sphere" is copied.
            var shieldSE = __instance.m_StatusEffects.Find(s => s is SE_Shield) as SE_Shield;
            if (shieldSE != null)
            {
                shieldSE.m_ttlPerItemLevel = 0; // fixed TTL, no mead duration boost
                Plugin.ShieldBubbleSE = shieldSE;

                foreach (var effect in shieldSE.m_startEffects.m_effectPrefabs)
                {
                    if (effect.m_prefab == null) continue;
                    var r = effect.m_prefab.GetComponentInChildren<Renderer>();
                    if (r != null && r.gameObject.name == "Sphere")
                    {
                        // A new Material copies the shared one, so later edits to the copy do not
                        // touch the prefab's material. The return only ends the loop, as this is
                        // the postfix's last step.
                        Plugin.WardSphereMat = new Material(r.sharedMaterial);
                        return;
                    }
                }
            }
        }
    }

    // Water walking effect; icon text shows the remaining time.
    public class SE_WaterWalk : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            var donor = ObjectDB.instance?.m_StatusEffects?.Find(s => s.name == "Rested");
            if (donor?.m_icon != null) m_icon = donor.m_icon;
        }

        public override string GetIconText()
        {
            // Remaining time is Plugin.WaterWalkExpiry minus Time.time, clamped at 0, so the text
            // shows "0s" once the expiry has passed.
            float rem = Mathf.Max(0f, Plugin.WaterWalkExpiry - Time.time);
            int m = (int)(rem / 60f), s = (int)(rem % 60f);
            return m > 0 ? $"{m}m {s:D2}s" : $"{s}s";
        }
    }

    public class SE_Giant : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            // Candidates are tried in order and the first with an icon wins; if none has one,
            // m_icon stays as it was.
            string[] candidates = { "GP_Yagluth", "GP_Bonemass", "GP_Eikthyr", "SE_Burning", "Rested" };
            for (int i = 0; i < candidates.Length; i++)
            {
                var donor = ObjectDB.instance?.m_StatusEffects?.Find(s => s.name == candidates[i]);
                if (donor?.m_icon != null) { m_icon = donor.m_icon; break; }
            }
        }

        public override string GetIconText()
        {
            float rem = Mathf.Max(0f, Plugin.GiantExpiry - Time.time);
            int m = (int)(rem / 60f), s = (int)(rem % 60f);
            return m > 0 ? $"{m}m {s:D2}s" : $"{s}s";
        }
    }

    public class SE_Burden : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            // Belt of Strength icon from the item prefab itself.
            var icon = ObjectDB.instance?.GetItemPrefab("BeltStrength")
                ?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?.FirstOrDefault();
            if (icon != null) { m_icon = icon; return; }
            string[] candidates = { "GP_Bonemass", "GP_Yagluth", "Rested" };
            for (int i = 0; i < candidates.Length; i++)
            {
                string c = candidates[i];
                var donor = ObjectDB.instance?.m_StatusEffects?.Find(s => s.name == c);
                if (donor?.m_icon != null) { m_icon = donor.m_icon; break; }
            }
        }

        public override string GetIconText()
        {
            float rem = Mathf.Max(0f, Plugin.BurdenExpiry - Time.time);
            int m = (int)(rem / 60f), s = (int)(rem % 60f);
            return m > 0 ? $"{m}m {s:D2}s" : $"{s}s";
        }
    }

    public class SE_LegendaryWeapon : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            // The icon comes from the prefab named by Plugin._activeLegendaryDef at the moment
            // Setup runs, so it follows whichever definition is active then.
            var prefab = ZNetScene.instance?.GetPrefab(Plugin._activeLegendaryDef.Prefab);
            var shared = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared?.m_icons != null && shared.m_icons.Length > 0) { m_icon = shared.m_icons[0]; return; }
            string[] candidates = { "SE_Burning", "GP_Eikthyr", "Rested" };
            for (int i = 0; i < candidates.Length; i++)
            {
                string c = candidates[i];
                var donor = ObjectDB.instance?.m_StatusEffects?.Find(s => s.name == c);
                if (donor?.m_icon != null) { m_icon = donor.m_icon; break; }
            }
        }

        public override string GetIconText()
        {
            float rem = Mathf.Max(0f, Plugin.LegendaryExpiry - Time.time);
            int m = (int)(rem / 60f), s = (int)(rem % 60f);
            return m > 0 ? $"{m}m {s:D2}s" : $"{s}s";
        }
    }

    // ── Giant: 90% damage reduction, 20% fall damage ──────────────────────────
    // Prefix on RPC_Damage: clean, runs before game applies the hit.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal class GiantDamageResistPatch
    {
        /// <summary>
        /// Scales the incoming hit in place before the game applies it, and only for the local
        /// player.
        /// </summary>
        static void Prefix(Character __instance, HitData hit)
        {
            if (__instance != Player.m_localPlayer) return;
            // An expiry of 0 or less means the giant form is not active.
            if (Plugin.GiantExpiry <= 0f || Time.time > Plugin.GiantExpiry) return;
            if (hit.m_hitType == HitData.HitType.Fall)
            {
                // Fall hits scale only the generic damage field: 50 becomes 10.
                hit.m_damage.m_damage *= 0.2f;
                return;
            }
            // The other hits scale each typed damage to a tenth, so 80 slash becomes 8.
            hit.m_damage.m_blunt     *= 0.1f;
            hit.m_damage.m_slash     *= 0.1f;
            hit.m_damage.m_pierce    *= 0.1f;
            hit.m_damage.m_chop      *= 0.1f;
            hit.m_damage.m_pickaxe   *= 0.1f;
            hit.m_damage.m_fire      *= 0.1f;
            hit.m_damage.m_frost     *= 0.1f;
            hit.m_damage.m_lightning *= 0.1f;
            hit.m_damage.m_poison    *= 0.1f;
            hit.m_damage.m_spirit    *= 0.1f;
        }
    }

    // ── Giant: water surface reported 2.4 lower while active ─────────────────
    [HarmonyPatch(typeof(WaterVolume), "GetWaterSurface")]
    internal class GiantWaterSurfacePatch
    {
        static void Postfix(ref float __result)
        {
            // Applies to every GetWaterSurface result while active, not only the player's: a
            // surface at 30 is reported as 27.6.
            if (Plugin.GiantExpiry <= 0f || Time.time >= Plugin.GiantExpiry) return;
            __result -= 2.4f;
        }
    }

    // ── Viking's Do Swim compatibility ────────────────────────────────────────
    // Temporarily removes that mod's patches on Character.OnSwimming and puts
    // them back later. Patches are matched by owner id and re-created from
    // their MethodInfo on restore.
    internal static class VdsSwimSuppressor
    {
        const string VdsGuid = "blacks7ar.VikingsDoSwim";
        /// <summary>
        /// A separate Harmony instance is used to unpatch the other mod's methods.
        /// </summary>
        static readonly Harmony _h = new Harmony("com.jaldevo.pilgrim.vdssuppressor");
        /// <summary>
        /// A Harmony instance created with the other mod's id, so re-applied patches carry that
        /// owner again.
        /// </summary>
        static readonly Harmony _owner = new Harmony(VdsGuid);
        /// <summary>
        /// Looked up by reflection. If the method is not found this is null, and both Suppress and
        /// Restore do nothing.
        /// </summary>
        static readonly System.Reflection.MethodInfo _target =
            typeof(Character).GetMethod("OnSwimming",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Public);
        /// <summary>
        /// Holds the patch methods removed by the last Suppress, with their kind, so Restore can
        /// re-apply each one the same way.
        /// </summary>
        static readonly System.Collections.Generic.List<(System.Reflection.MethodInfo m, HarmonyPatchType t)>
            _saved = new System.Collections.Generic.List<(System.Reflection.MethodInfo, HarmonyPatchType)>();

        internal static void Suppress()
        {
            if (_target == null) return;
            var info = Harmony.GetPatchInfo(_target);
            if (info == null) return;
            // The saved list is cleared and then refilled with only the patches this call removes,
            // matched by the other mod's owner id.
            _saved.Clear();
            foreach (var p in info.Prefixes)
                if (p.owner == VdsGuid) { _h.Unpatch(_target, p.PatchMethod); _saved.Add((p.PatchMethod, HarmonyPatchType.Prefix)); }
            foreach (var p in info.Postfixes)
                if (p.owner == VdsGuid) { _h.Unpatch(_target, p.PatchMethod); _saved.Add((p.PatchMethod, HarmonyPatchType.Postfix)); }
            foreach (var p in info.Transpilers)
                if (p.owner == VdsGuid) { _h.Unpatch(_target, p.PatchMethod); _saved.Add((p.PatchMethod, HarmonyPatchType.Transpiler)); }
        }

        internal static void Restore()
        {
            if (_target == null) return;
            foreach (var s in _saved)
            {
                // Restored patches are registered under the original owner's id again, so a later
                // Suppress finds them.
                var hm = new HarmonyMethod(s.m);
                switch (s.t)
                {
                    case HarmonyPatchType.Prefix:     _owner.Patch(_target, prefix: hm);     break;
                    case HarmonyPatchType.Postfix:    _owner.Patch(_target, postfix: hm);    break;
                    case HarmonyPatchType.Transpiler: _owner.Patch(_target, transpiler: hm); break;
                }
            }
            // Clearing after re-applying keeps a second Restore from patching the same methods
            // twice.
            _saved.Clear();
        }
    }

    // Cart interact: alt-use reinforces the cart.
    [HarmonyPatch(typeof(Vagon), "Interact")]
    internal class VagonInteractPatch
    {
        /// <summary>
        /// Only alt-use by a player is taken over; returning false skips the normal cart
        /// interaction.
        /// </summary>
        static bool Prefix(Vagon __instance, Humanoid character, bool hold, bool alt)
        {
            if (!Plugin.Cfg.Carts.Enabled) return true;
            if (!alt) return true;
            if (character is not Player player) return true;

            CartUpgrade.Upgrade(player, __instance, null);
            return false;
        }
    }

    // Cart hover text: tier, upgrade costs, handbrake and release prompts.
    [HarmonyPatch(typeof(Vagon), "GetHoverText")]
    internal class VagonHoverPatch
    {
        static void Postfix(Vagon __instance, ref string __result)
        {
            if (!Plugin.Cfg.Carts.Enabled) return;
            var nv = __instance.GetComponent<ZNetView>();
            // Cart tier is read from the cart's ZDO and defaults to 0, in which case the label
            // stays "Cart". Level 2 reads "Cart - Tier 2".
            int level = nv?.GetZDO()?.GetInt("ath_cart_level", 0) ?? 0;
            __result = __result.Replace("Cart", level == 0 ? "Cart" : $"Cart - Tier {level}");
            float height = CartUpgrade.Heights[Mathf.Clamp(level, 0, CartUpgrade.Heights.Length - 1)];
            bool braked = nv?.GetZDO()?.GetBool("ath_cart_brake", false) ?? false;
            string handbrakeBit = braked
                ? $"[<color=yellow>{Plugin.CartBrakeKey}</color>] <color=orange>Handbrake ON</color>"
                : $"[<color=yellow>{Plugin.CartBrakeKey}</color>] Handbrake";
            // The last index of Heights is the top tier. Below it, Costs[level] lists what the
            // next reinforcement needs, indexed by the current level.
            if (level >= CartUpgrade.Heights.Length - 1)
                __result += $"\n<color=grey>Cart fully reinforced</color>";
            else
            {
                __result += "\n[<color=yellow>Shift+E</color>] Reinforce cart";
                foreach (var (prefab, count) in CartUpgrade.Costs[level])
                    __result += $"\n  {count}x {CartUpgrade.DisplayName(prefab)}";
            }
            __result += $"\n{handbrakeBit}";
            __result += $"\n[<color=yellow>{Plugin.CartReleaseKey}</color>] Release cart";
        }
    }

    // Item stand hover: append attunement hint for trophies in map.
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
    internal class ItemStandHoverPatch
    {
        /// <summary>
        /// As a finalizer this runs even if GetHoverText threw, and returning the exception passes
        /// it on unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception, ItemStand __instance, ref string __result)
        {
            if (Plugin.Cfg.Trophies.Enabled && __instance.HaveAttachment())
            {
                int attachedHash = __instance.GetAttachedItem();
                string trophyKey = attachedHash == 0 ? "" :
                    ZNetScene.instance?.GetPrefab(attachedHash)?.name ?? "";
                // The Contains check keeps the prompt from being added when the text already
                // carries a Shift+E prompt.
                if (Plugin.TrophyToPower.ContainsKey(trophyKey) && !__result.Contains("Shift+E"))
                    __result += "\n[<color=yellow>Shift+E</color>] Claim Forsaken Power";
            }
            return __exception;
        }
    }
}
