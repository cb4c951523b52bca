/*
 * Hooks the player's hotbar use and sleep state to run campfire offering rituals. When the local
 * player uses a hotbar item while hovering a burning campfire, the prefix works out the item's
 * prefab name and checks that a matching ritual is configured, enabled and known. It then applies
 * a global cooldown and dispatches to the matching Plugin.Activate* call, returning false so the
 * game's own item use is skipped. Growth, tame and mead rituals only raise Plugin flags, and the
 * first SetSleeping postfix spends those flags when the player falls asleep. The second postfix
 * removes recorded tree stand pieces on falling asleep and spawns trees from the recorded tree
 * stand positions on waking. A priming offering writes "pilgrim_prime_day" onto the fire's ZDO,
 * and every other offering that goes through ConsumeOffering clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter
{
    /// <summary>
    /// Harmony prefix: returning true lets the game's normal hotbar use run, and returning false
    /// swallows it. Every ritual branch returns false, including refusals, so an offering is never
    /// eaten or equipped by accident.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    class UseHotbarItemPatch
    {
        /// <summary>
        /// index is the 1-based hotbar slot, as the GetItemAt(index - 1, 0) call shows: slot 1
        /// reads inventory column 0, row 0.
        /// </summary>
        static bool Prefix(Player __instance, int index)
        {
            // Other players' Player instances fall straight through to the game's handling.
            if (__instance != Player.m_localPlayer) return true;

            // Only trigger rituals when the player is hovering a burning campfire.
            // Cooked meat near a fire without looking at it won't trigger anything.
            GameObject hovered = __instance.GetHoverObject();
            if (hovered == null) return true;

            // Looking up the parent chain finds the Fireplace even when the hovered collider sits
            // on a child object of the fire.
            Fireplace fp = hovered.GetComponentInParent<Fireplace>();
            if (fp == null || !fp.IsBurning()) return true;

            // Only valid campfires
            string goName = fp.gameObject.name.ToLower().Replace("(clone)", "").Trim();
            // The name is lowercased and stripped of "(clone)", so "Fire_Pit(Clone)" becomes
            // "fire_pit" and must start with an entry of CampfirePrefabs. Entries containing
            // uppercase letters can never match.
            if (!Array.Exists(Plugin.CampfirePrefabs,
                p => goName.StartsWith(p)))
                return true;

            if (!Plugin.Cfg.Rituals.Enabled) return true;

            // Determine what was offered
            ItemDrop.ItemData item = __instance.GetInventory()
                                            .GetItemAt(index - 1, 0);
            // An empty slot gives the game its normal behaviour.
            if (item == null) return true;

            // The drop prefab's name is the key that every ritual match below compares against.
            string prefab = item.m_dropPrefab?.name ?? "";

            // Items without a drop prefab — match by shared name
            if (string.IsNullOrEmpty(prefab))
            {
                // Fallback scan over ObjectDB for the first item prefab whose shared m_name equals
                // the held item's. If ObjectDB or its list is not ready, the result is null and
                // prefab stays empty.
                var found = ObjectDB.instance?.m_items?.Find(go =>
                    go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name
                    == item.m_shared?.m_name);
                prefab = found?.name ?? "";
            }

            // Items that cannot be resolved to a prefab name are left to the game.
            if (string.IsNullOrEmpty(prefab)) return true;

            var ritualItems = Plugin.Cfg.Rituals.Items;

            // Returns null when the ritual key has no config entry. The local functions capture
            // ritualItems and __instance for the rest of the prefix.
            RitualItemConfig GetItemConfig(string key)
            {
                ritualItems.TryGetValue(key, out var ic);
                return ic;
            }

            // The fallback text is used only when the key has no config entry. A configured
            // entry's Message is passed through as it is.
            string ResolveMessage(string key, string fallback)
            {
                var ic = GetItemConfig(key);
                return ic != null ? ic.Message : fallback;
            }

            // A ritual is ready when it is configured, enabled and known to the player
            bool IsRitualReady(string key)
            {
                return ritualItems.TryGetValue(key, out var ic) && ic.Enabled
                    && Plugin.IsRitualKnown(__instance, key);
            }

            // Gate mirroring the dispatch below. If no clause holds, the prefix returns true
            // before the cooldown check, so ordinary items near a fire behave normally. The "not
            // ready" message appears only for offerings that would otherwise have worked. A new
            // ritual needs a clause here as well as a branch below.
            bool ready = (prefab == Plugin.SeekFood             && IsRitualReady("seek_altar"))
                      || (prefab.StartsWith("Mushroom")         && IsRitualReady("restore_power"))
                      || (prefab == Plugin.HomeFood             && IsRitualReady("seek_bed"))
                      || (prefab == Plugin.FeatherFood          && IsRitualReady("feather_fall"))
                      || (prefab == Plugin.TraderFood           && IsRitualReady("seek_trader"))
                      || (prefab.StartsWith("Trophy")           && IsRitualReady("seek_dungeon"))
                      || (prefab == "GreydwarfEye"              && IsRitualReady("clear_skies"))
                      || (prefab == "Stone"                     && IsRitualReady("water_walk"))
                      || (prefab == Plugin.GrowthFood           && IsRitualReady("growth"))
                      || (prefab == Plugin.PlayerSeekFood       && IsRitualReady("seek_player"))
                      || (prefab == Plugin.KindleFood           && IsRitualReady("kindle"))
                      || (prefab == Plugin.TameFood             && IsRitualReady("tame_flock"))
                      || (prefab == Plugin.MeadFood             && IsRitualReady("mead_ripen"))
                      || (prefab == Plugin.GiantFood            && IsRitualReady("giant"))
                      || (prefab == Plugin.BurdenFood           && IsRitualReady("burden"))
                      || (prefab == Plugin.WardFood             && IsRitualReady("ward_bubble"))
                      || (prefab == Plugin.CampfireWardFood     && IsRitualReady("campfire_ward"))
                      || (prefab == Plugin.RepairFood           && IsRitualReady("repair"))
                      || (prefab == Plugin.TarMoatFood          && IsRitualReady("tar_moat"))
                      || (prefab == Plugin.FireWallFood         && IsRitualReady("fire_wall"))
                      || (prefab == Plugin.CorpseFood           && IsRitualReady("seek_corpse"))
                      || (prefab == Plugin.MistFood             && IsRitualReady("clear_mist"))
                      || (Plugin.TreeStandSeeds.ContainsKey(prefab) && IsRitualReady("tree_stand"))
                      || (prefab == "WitheredBone"              && IsRitualReady("rock_stand"))
                      || (prefab == Plugin.PrimeFood            && IsRitualReady("prime"))
                      || Plugin.HuntDefs.Any(d =>
                             prefab == Plugin.HuntIngredient(d) && IsRitualReady(d.Key))
                      || (Plugin.LegendaryIngredientMatch(prefab) is string leg && IsRitualReady(leg));

            if (!ready) return true;

            // Consume the offering and start the ritual cooldown
            void ConsumeOffering(string ritualKey = "", bool clearPrime = true)
            {
                CartUpgrade.RemoveByPrefab(__instance.GetInventory(), prefab, 1);
                Plugin.RitualCooldownRemaining = Plugin.RitualCooldownDuration;
                // Record the use of this ritual
                if (!string.IsNullOrEmpty(ritualKey))
                    Plugin.RecordRitualUse(__instance, ritualKey);
                // Clear Prime state — each ritual requires a fresh prime input.
                if (clearPrime)
                {
                    var znv = fp.GetComponent<ZNetView>();
                    // An empty string marks the fire as unprimed, which is exactly what the prime
                    // branch tests with IsNullOrEmpty.
                    znv?.GetZDO()?.Set("pilgrim_prime_day", "");
                }
            }

            // Ritual cooldown — global gate
            if (Plugin.RitualCooldownRemaining > 0f)
            {
                // The cooldown is global across all rituals. Nothing is consumed while it runs,
                // and the game's own item use is still blocked.
                __instance.Message(MessageHud.MessageType.Center,
                    "The fire is not ready...");
                return false;
            }

            // The VFX plays before the per-ritual checks, so it also shows when a branch below
            // refuses the offering, for example when the wind already guides the player.
            Plugin.SpawnRitualVFX(fp.transform.position,
                                   __instance.transform.position);

            float primeMultiplier  = Plugin.PrimeMultiplier(fp);
            // The two multipliers combine by product. For example, a ritual multiplier of 1.5 on a
            // fire whose prime multiplier is 2 scales effects by 3.
            float effectMultiplier = Plugin.RitualMultiplier(fp, __instance) * primeMultiplier;

            if (prefab == Plugin.SeekFood)
            {
                // Guiding Wind already active — no need to seek again
                bool windGuards = __instance.GetSEMan().HaveStatusEffect(Plugin.GuidingWindSE?.NameHash() ?? 0);
                if (windGuards)
                {
                    __instance.Message(MessageHud.MessageType.Center,
                                       "The wind already guides you.");
                    return false;
                }
                ConsumeOffering("seek_altar");
                Plugin.ActivateSeek(null, ResolveMessage("seek_altar", "The wind stirs."), effectMultiplier, prefab);
                return false;
            }

            if (prefab.StartsWith("Mushroom"))
            {
                // Reads the guardian power cooldown by reflection. If the field cannot be found,
                // cd becomes 0 and the offering is refused as if the power were already ready.
                float cd = (float)(typeof(Player).GetField("m_guardianPowerCooldown",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance)
                    ?.GetValue(__instance) ?? 0f);

                // A cooldown of zero or less means the power can already be used, so the mushroom
                // would be wasted.
                if (cd <= 0f)
                {
                    __instance.Message(MessageHud.MessageType.Center,
                                       "Your power is already ready.");
                    return false;
                }
                ConsumeOffering("restore_power");
                Plugin.ActivateCooldownReset(__instance,
                                              ResolveMessage("restore_power", "The storm answers."), effectMultiplier);
                return false;
            }

            if (prefab == Plugin.HomeFood)
            {
                ConsumeOffering("seek_bed");
                Plugin.ActivateHomeSeek(__instance,
                    ResolveMessage("seek_bed", "The flower carries you home..."));
                return false;
            }

            if (prefab == Plugin.FeatherFood)
            {
                ConsumeOffering("feather_fall");
                Plugin.ActivateFeatherRitual(__instance,
                    ResolveMessage("feather_fall", "The feathers catch the wind."), effectMultiplier,
                    primed: primeMultiplier > 1f);
                return false;
            }

            if (prefab == Plugin.TraderFood)
            {
                ConsumeOffering("seek_trader");
                Plugin.ActivateTraderSeek(__instance);
                return false;
            }

            if (prefab.StartsWith("Trophy"))
            {
                ConsumeOffering("seek_dungeon");
                Plugin.ActivateDungeonSeek(__instance, prefab,
                    ResolveMessage("seek_dungeon", "The veil parts — something stirs nearby."));
                return false;
            }

            if (prefab == "GreydwarfEye")
            {
                ConsumeOffering("clear_skies");
                Plugin.ActivateClearSkies(__instance,
                                           ResolveMessage("clear_skies", "The clouds part."), effectMultiplier);
                return false;
            }

            if (prefab == "Stone")
            {
                ConsumeOffering("water_walk");
                Plugin.ActivateWaterWalk(__instance,
                                          ResolveMessage("water_walk", "The sea grows still beneath your feet."), effectMultiplier);
                return false;
            }

            if (prefab == Plugin.GrowthFood)
            {
                // The blessing only takes effect in GrowthBlessingPatch on the next sleep. A
                // second offering before then is refused so it isn't wasted on a flag that is
                // already set.
                if (Plugin.GrowthBlessingActive)
                {
                    __instance.Message(MessageHud.MessageType.Center,
                        "The seed's blessing already waits in your dreams.");
                    return false;
                }
                ConsumeOffering("growth");
                Plugin.GrowthBlessingActive = true;
                __instance.Message(MessageHud.MessageType.Center,
                    ResolveMessage("growth", "The seed remembers the earth. Sleep, and your crops will answer."));
                return false;
            }

            if (prefab == Plugin.PlayerSeekFood)
            {
                ConsumeOffering("seek_player");
                Plugin.ActivatePlayerSeek(__instance);
                return false;
            }

            if (prefab == Plugin.KindleFood)
            {
                ConsumeOffering("kindle");
                Plugin.ActivateKindle(__instance,
                    ResolveMessage("kindle", "The darkness yields."));
                return false;
            }

            if (prefab == Plugin.TameFood)
            {
                // Same pending-flag rule as growth: spent by GrowthBlessingPatch when the player
                // falls asleep.
                if (Plugin.TameBlessingActive)
                {
                    __instance.Message(MessageHud.MessageType.Center,
                        "The bond already waits in your dreams.");
                    return false;
                }
                ConsumeOffering("tame_flock");
                Plugin.TameBlessingActive = true;
                __instance.Message(MessageHud.MessageType.Center,
                    ResolveMessage("tame_flock", "The bones remember loyalty. Sleep, and your flock will answer."));
                return false;
            }

            if (prefab == Plugin.MeadFood)
            {
                // Same pending-flag rule: the mead flag is spent on the next sleep.
                if (Plugin.MeadBlessingActive)
                {
                    __instance.Message(MessageHud.MessageType.Center,
                        "The mead already ripens in your dreams.");
                    return false;
                }
                ConsumeOffering("mead_ripen");
                Plugin.MeadBlessingActive = true;
                __instance.Message(MessageHud.MessageType.Center,
                    ResolveMessage("mead_ripen", "The grain remembers the harvest. Sleep, and your mead will answer."));
                return false;
            }

            // From here on, each branch rechecks IsRitualReady for its own key rather than relying
            // only on the gate above.
            if (prefab == Plugin.GiantFood && IsRitualReady("giant"))
            {
                ConsumeOffering("giant");
                Plugin.ActivateGiant(__instance,
                    ResolveMessage("giant", "The mountain answers. You are vast."), effectMultiplier);
                return false;
            }

            if (prefab == Plugin.BurdenFood && IsRitualReady("burden"))
            {
                ConsumeOffering("burden");
                Plugin.ActivateBurden(__instance,
                    ResolveMessage("burden", "The weight is yours to bear."), effectMultiplier);
                return false;
            }

            if (prefab == Plugin.WardFood)
            {
                // Fixed strength, independent of the ritual multiplier
                ConsumeOffering("ward_bubble");
                // The ward is always activated at strength 1, independent of the ritual
                // multiplier.
                Plugin.ActivateWard(__instance, fp,
                    ResolveMessage("ward_bubble", "A ward rises. None shall pass."), 1f);
                return false;
            }

            if (prefab == Plugin.CampfireWardFood && IsRitualReady("campfire_ward"))
            {
                // The duration comes from the config, defaulting to 60 when it is missing, and is
                // scaled by the multiplier. For example, 60 * 1.5 gives 90.
                float wardDuration = (Plugin.Cfg.Rituals.Items.GetValueOrDefault("campfire_ward")?.Duration ?? 60f) * effectMultiplier;
                ConsumeOffering("campfire_ward");
                Plugin.ActivateCampfireWard(__instance, fp,
                    ResolveMessage("campfire_ward", "A sanctuary rises. None shall enter."), wardDuration);
                return false;
            }

            if (prefab == Plugin.RepairFood && IsRitualReady("repair"))
            {
                ConsumeOffering("repair");
                Plugin.ActivateRepair(__instance, fp,
                    ResolveMessage("repair", "The fire remembers. Your works are mended."));
                return false;
            }

            if (prefab == Plugin.TarMoatFood && IsRitualReady("tar_moat"))
            {
                ConsumeOffering("tar_moat");
                Plugin.ActivateTarMoat(__instance, fp,
                    ResolveMessage("tar_moat", "The earth bleeds black. None shall cross."));
                return false;
            }

            if (prefab == Plugin.FireWallFood && IsRitualReady("fire_wall"))
            {
                ConsumeOffering("fire_wall");
                Plugin.ActivateFireWall(__instance, fp,
                    ResolveMessage("fire_wall", "The structure burns. None shall pass."));
                return false;
            }

            if (prefab == Plugin.CorpseFood && IsRitualReady("seek_corpse"))
            {
                ConsumeOffering("seek_corpse");
                Plugin.ActivateCorpseSeek(__instance,
                    ResolveMessage("seek_corpse", "The bones remember. Return to what was lost."));
                return false;
            }

            if (prefab == Plugin.MistFood && IsRitualReady("clear_mist"))
            {
                ConsumeOffering("clear_mist");
                Plugin.ActivateClearMist(__instance, fp,
                    ResolveMessage("clear_mist", "The wisp answers. Mist retreats."),
                    effectMultiplier);
                return false;
            }

            if (Plugin.TreeStandSeeds.ContainsKey(prefab) && IsRitualReady("tree_stand"))
            {
                // A stored positions entry means a stand is still pending. TreeStandWakePatch
                // removes that entry on waking, after which a new offering is allowed.
                if (__instance.m_customData.ContainsKey("ath_tree_stand_positions"))
                {
                    __instance.Message(MessageHud.MessageType.Center,
                        "The forest already waits in your dreams.");
                    return false;
                }
                ConsumeOffering("tree_stand");
                Plugin.ActivateTreeStand(__instance, fp, prefab,
                    ResolveMessage("tree_stand",
                        "The seeds remember the earth. Sleep, and the forest will answer."));
                return false;
            }

            if (prefab == "WitheredBone" && IsRitualReady("rock_stand"))
            {
                // Same pending rule as the tree stand, using the rock stand positions key.
                if (__instance.m_customData.ContainsKey("ath_rock_stand_positions"))
                {
                    __instance.Message(MessageHud.MessageType.Center,
                        "A stand of stones already awaits your rest.");
                    return false;
                }
                ConsumeOffering("rock_stand");
                Plugin.ActivateRockStand(__instance, fp,
                    ResolveMessage("rock_stand",
                        "The bones remember stone. Sleep, and the earth will answer."));
                return false;
            }

            if (prefab == Plugin.PrimeFood && IsRitualReady("prime"))
            {
                var primeZnv = fp.GetComponent<ZNetView>();
                var primeZdo = primeZnv?.GetZDO();
                // Any non-empty day string on the fire's ZDO counts as primed.
                bool alreadyPrimed = !string.IsNullOrEmpty(
                    primeZdo?.GetString("pilgrim_prime_day", "") ?? "");

                if (alreadyPrimed)
                {
                    __instance.Message(MessageHud.MessageType.Center,
                        "The gods already listen.");
                    return false;
                }

                // Consume without clearing Prime so the prime set below is not cleared
                ConsumeOffering("prime", clearPrime: false);
                // Stores the current in-game day as a fraction with four decimals in invariant
                // culture. For example, 4500 seconds with a 1800-second day gives "2.5000". If the
                // fire has no ZDO, the offering is still consumed but nothing is recorded.
                primeZdo?.Set("pilgrim_prime_day",
                    ((float)(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec))
                        .ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
                __instance.Message(MessageHud.MessageType.Center,
                    ResolveMessage("prime", "The offering is made. The gods will answer."));
                return false;
            }

            {
                // Array.Find returns the default element when nothing matches, so a null Key means
                // no hunt ritual applies to this prefab.
                var huntDef = Array.Find(Plugin.HuntDefs, d =>
                    prefab == Plugin.HuntIngredient(d) && IsRitualReady(d.Key));
                if (huntDef.Key != null)
                {
                    // The offering is consumed, and the cooldown started, only when ActivateHunt
                    // reports success. A failed hunt keeps the item.
                    if (Plugin.ActivateHunt(huntDef, __instance, fp, ResolveMessage(huntDef.Key, huntDef.DefaultMessage)))
                        ConsumeOffering(huntDef.Key);
                    return false;
                }
            }

            {
                string legendaryKey = Plugin.LegendaryIngredientMatch(prefab);
                if (legendaryKey != null && IsRitualReady(legendaryKey))
                {
                    // Finds the definition whose Key equals the matched legendary ritual, which
                    // supplies the required skill type and messages.
                    var legDef = Array.Find(Plugin.LegendaryDefs, d => d.Key == legendaryKey);

                    // Reads the right-hand item by reflection. An empty hand, or a missing field,
                    // yields null, which never equals the required skill type, so the player is
                    // told what to hold.
                    var rightItem = typeof(Humanoid).GetField("m_rightItem",
                        System.Reflection.BindingFlags.NonPublic |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.Instance)
                        ?.GetValue(__instance) as ItemDrop.ItemData;
                    if (rightItem?.m_shared?.m_skillType != legDef.SkillType)
                    {
                        __instance.Message(MessageHud.MessageType.Center,
                            "You must hold a " + legDef.SkillLabel + " to answer the call.");
                        return false;
                    }

                    ConsumeOffering(legendaryKey);
                    Plugin.ActivateLegendaryWeapon(legDef, __instance,
                        ResolveMessage(legendaryKey, legDef.DefaultActivateMsg), effectMultiplier);
                    return false;
                }

                // Catch-all for offerings listed in RitualItemMap that no branch above handled. An
                // enabled, known ritual only produces a log warning, and anything else gets a hint
                // message. Either way the item use is swallowed.
                foreach (var (refItem, isPrefix, ritualKey, _) in Plugin.RitualItemMap)
                {
                    // Map entries match either by prefix or by exact prefab name, depending on
                    // isPrefix.
                    bool prefixMatch = isPrefix
                        ? prefab.StartsWith(refItem)
                        : prefab == refItem;
                    if (!prefixMatch) continue;
                    if (GetItemConfig(ritualKey)?.Enabled == true && Plugin.IsRitualKnown(__instance, ritualKey))
                        Plugin.Log.LogWarning($"[Pilgrim] Ritual '{ritualKey}' matched but not handled above — check UseHotbarItemPatch");
                    else
                        __instance.Message(MessageHud.MessageType.Center,
                            "You sense a ritual here, but don't yet understand this offering.");
                    return false;
                }
            }

            // Items with no ritual mapping fall through to normal game use.
            return true;
        }
    }




    // Fires when the player actually sleeps — handles pending growth, tame and mead blessings
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    class GrowthBlessingPatch
    {
        /// <summary>
        /// Runs after SetSleeping. sleep is true when the player falls asleep, which is when
        /// pending blessings are spent.
        /// </summary>
        static void Postfix(Player __instance, bool sleep)
        {
            if (!sleep || __instance != Player.m_localPlayer) return;

            Vector3 pos = __instance.transform.position;

            // Growth Blessing — instantly grow nearby crops
            if (Plugin.GrowthBlessingActive)
            {
                // The flag is cleared first, so the blessing is spent even when no crops are in
                // range.
                Plugin.GrowthBlessingActive = false;

                int planted = 0;
                // Only plant instances currently loaded in the scene are found, and only those
                // within 50 m of the sleeper are affected.
                foreach (var plant in UnityEngine.Object.FindObjectsOfType<Plant>())
                {
                    if (Vector3.Distance(plant.transform.position, pos) > 50f) continue;
                    var plantView = plant.GetComponent<ZNetView>();
                    if (plantView == null || !plantView.IsValid()) continue;
                    // Ownership is claimed before writing, then the planting time is moved 10000
                    // seconds into the past before Grow is called on the plant.
                    plantView.ClaimOwnership();
                    long plantTicks = (ZNet.instance.GetTime() - TimeSpan.FromSeconds(10000.0)).Ticks;
                    plantView.GetZDO().Set(ZDOVars.s_plantTime, plantTicks);
                    plant.Grow();
                    planted++;
                }

                if (planted > 0)
                    __instance.Message(MessageHud.MessageType.TopLeft,
                        $"{planted} crops answered the blessing.");
            }

            // Tame Blessing — instant tame nearby tameables
            if (Plugin.TameBlessingActive)
            {
                Plugin.TameBlessingActive = false;

                int tamed = 0;
                foreach (var tameable in UnityEngine.Object.FindObjectsOfType<Tameable>())
                {
                    if (Vector3.Distance(tameable.transform.position, pos) > 50f) continue;
                    var tameableView = tameable.GetComponent<ZNetView>();
                    if (tameableView == null || !tameableView.IsValid()) continue;
                    // Creatures whose ZDO has no stored tame time left return the -1 default and
                    // are skipped. Only those with a stored value of zero or more are tamed.
                    if (tameableView.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, -1f) < 0f) continue;
                    tameableView.ClaimOwnership();
                    var ch = tameable.GetComponent<Character>();
                    if (ch != null) ch.SetTamed(true);
                    tamed++;
                }

                if (tamed > 0)
                    __instance.Message(MessageHud.MessageType.TopLeft,
                        $"{tamed} creatures answered the bond.");
            }

            // Mead Ripening — instant ripen nearby fermenters
            if (Plugin.MeadBlessingActive)
            {
                Plugin.MeadBlessingActive = false;

                int ripened = 0;
                foreach (var fermenter in UnityEngine.Object.FindObjectsOfType<Fermenter>())
                {
                    if (Vector3.Distance(fermenter.transform.position, pos) > 50f) continue;
                    var fermenterView = fermenter.GetComponent<ZNetView>();
                    if (fermenterView == null || !fermenterView.IsValid()) continue;
                    // Fermenters that are empty, have no start time, or have already run their
                    // full duration are skipped.
                    string content = fermenterView.GetZDO().GetString(ZDOVars.s_content, "");
                    if (string.IsNullOrEmpty(content)) continue;
                    long startTicks = fermenterView.GetZDO().GetLong(ZDOVars.s_startTime, 0L);
                    if (startTicks == 0L) continue;
                    if ((ZNet.instance.GetTime() - new System.DateTime(startTicks)).TotalSeconds
                        >= fermenter.m_fermentationDuration) continue;
                    fermenterView.ClaimOwnership();
                    // The start time is moved back by exactly one fermentation duration, so
                    // elapsed time equals the duration. For example, with a 2400 s duration
                    // started 600 s ago, the start becomes 2400 s ago.
                    long ripeTicks = (ZNet.instance.GetTime() - TimeSpan.FromSeconds(
                        fermenter.m_fermentationDuration)).Ticks;
                    fermenterView.GetZDO().Set(ZDOVars.s_startTime, ripeTicks);
                    ripened++;
                }

                if (ripened > 0)
                    __instance.Message(MessageHud.MessageType.TopLeft,
                        $"{ripened} fermenters answered the blessing.");
            }
        }
    }

    // On falling asleep, removes the pieces of a previous tree stand; on waking,
    // spawns the tree stand recorded by the ritual.
    [HarmonyPatch(typeof(Player), "SetSleeping")]
    class TreeStandWakePatch
    {
        /// <summary>
        /// Runs on both transitions. Falling asleep clears the old stand's pieces, and waking
        /// spawns the new stand.
        /// </summary>
        static void Postfix(Player __instance, bool sleep)
        {
            // Both branches strictly local-only
            if (__instance != Player.m_localPlayer) return;

            if (sleep)
            {
                // The pieces string holds "userId:id" pairs separated by '|', each naming a ZDOID.
                // The key is removed before the loop, so the cleanup happens only once.
                if (!__instance.m_customData.TryGetValue("ath_tree_stand_pieces", out var pieces))
                    return;

                __instance.m_customData.Remove("ath_tree_stand_pieces");

                foreach (var entry in pieces.Split('|'))
                {
                    var parts = entry.Split(':');
                    // Malformed pairs, or pairs with numbers that won't parse, are skipped
                    // silently.
                    if (parts.Length != 2) continue;
                    if (!long.TryParse(parts[0], out var userId)) continue;
                    if (!uint.TryParse(parts[1], out var id)) continue;

                    var zdoid = new ZDOID(userId, id);
                    GameObject? instance = ZNetScene.instance?.FindInstance(zdoid);
                    // Instances not currently loaded are not found, and are left alone.
                    if (instance != null) ZNetScene.instance.Destroy(instance);
                }
                return;
            }

            // The entry is read as "seed;x,y,z|x,y,z". It is removed up front, so a failed spawn
            // below does not retry on the next wake.
            if (!__instance.m_customData.TryGetValue("ath_tree_stand_positions", out var data)) return;

            __instance.m_customData.Remove("ath_tree_stand_positions");
            var zns = ZNetScene.instance;
            if (zns == null) return;

            // Without a ';', halves[0] is the whole string, so the seed lookup fails and falls
            // back to "FirTree", while the positions are still read from the full data.
            var halves = data.Split(';');
            string encSeed = halves.Length > 0 ? halves[0] : "FirCone";
            string posStr = halves.Length > 1 ? halves[1] : data;

            if (!Plugin.TreeStandSeeds.TryGetValue(encSeed, out string? prefabName))
                prefabName = "FirTree";

            GameObject? prefab = zns.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[Pilgrim] Tree prefab '{prefabName}' not found");
                return;
            }

            // Only entries with exactly three comma-separated parts reach Plugin.ParsePos.
            var positions = posStr.Split('|')
                .Where(s => s.Split(',').Length == 3)
                .Select(Plugin.ParsePos)
                .ToList();

            int spawned = 0;
            foreach (var rawPos in positions)
            {
                // Each stored position is passed through Plugin.ProjectToTerrain before spawning.
                Vector3 pos = Plugin.ProjectToTerrain(rawPos);

                // Each tree gets a random yaw from 0 to 360 degrees and a scale within ±5 %.
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                float scale = UnityEngine.Random.Range(0.95f, 1.05f);

                GameObject tree = UnityEngine.Object.Instantiate(prefab, pos, rot);

                // Apply a slight random scale
                var treeView = tree.GetComponent<ZNetView>();
                if (treeView != null && treeView.IsValid())
                {
                    // The scale is written to the ZDO's scale entry when the view is valid, and is
                    // always applied to the local transform.
                    treeView.GetZDO().Set(ZDOVars.s_scaleHash, scale);
                }
                tree.transform.localScale = Vector3.one * scale;

                spawned++;
            }

            // The display name follows the seed key, so the fallback case prints "trees".
            string? treeName = encSeed switch
            {
                "FirCone"    => "fir trees",
                "PineCone"   => "pine trees",
                "Acorn"      => "oaks",
                "BeechSeeds" => "beech trees",
                "BirchSeeds" => "birch trees",
                _            => "trees"
            };

            if (spawned > 0)
                __instance.Message(MessageHud.MessageType.TopLeft,
                    $"A stand of {spawned} {treeName} has taken root.");

            Plugin.Log.LogInfo($"[Pilgrim] Tree stand: spawned {spawned} {prefabName}");
        }
    }
}
