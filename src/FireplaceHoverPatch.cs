/*
 * Adds an "Offerings" panel to the hover text of lit campfires as a Harmony postfix on
 * Fireplace.GetHoverText. Enabled rituals are grouped into pages by domain, and the panel shows
 * overall and per-page learned counts, the cooldown and the prime multiplier. When hints are on,
 * it also lists the rituals on the current page. For structure rituals, nearby building pieces are
 * gathered on the calling thread at most once every two seconds per fireplace, a background task
 * runs a snap-point flood fill over them, and later hover frames show the cached result. The
 * shared Plugin.HintPage is wrapped to the page count on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter
{
    [HarmonyPatch(typeof(Fireplace), "GetHoverText")]
    class FireplaceHoverPatch
    {
        // Per-fireplace cache of most recently computed structure-tag strings, keyed by
        // GetInstanceID(). Updated asynchronously via Task.Run; read on every hover frame.
        private static readonly Dictionary<int, string> _structureTag = new Dictionary<int, string>();
        /// <summary>
        /// Per-fireplace Time.time before which no new structure scan starts. It is touched only
        /// inside Postfix and never by the background task, which is why it is not locked.
        /// </summary>
        private static readonly Dictionary<int, float> _structureNext = new Dictionary<int, float>();

        /// <summary>
        /// Runs after the original GetHoverText. __result already holds the game's text, and every
        /// branch here only appends to it or leaves it unchanged.
        /// </summary>
        static void Postfix(Fireplace __instance, ref string __result)
        {
            // Only hover-display when the fire is lit.
            if (!__instance.IsBurning()) return;
            // Only hover-display specific campfires, not every fireplace in the game.
            string goName = __instance.gameObject.name.ToLower().Replace("(clone)", "").Trim();
            // The name is lowercased and stripped of the clone suffix, so "Fire_Pit(Clone)"
            // becomes "fire_pit" before the prefix match.
            if (!Array.Exists(Plugin.CampfirePrefabs, p => goName.StartsWith(p))) return;
            // Rituals on campfires: hover-display only.
            if (!Plugin.Cfg.Rituals.Enabled) return;
            // Grouped display: one section per domain. Each section lists the learned
            // rituals for that domain.
            Player player = Player.m_localPlayer;
            Dictionary<string, RitualItemConfig> items = Plugin.Cfg.Rituals.Items;
            // With no local player, every enabled ritual counts as listed.
            bool isListed(string key) => items.TryGetValue(key, out var c) && c.Enabled
                && (player == null || Plugin.IsRitualKnown(player, key));
            var domainOrder = new List<string>();
            var domains = new Dictionary<string, List<(string key, string label, string hover)>>();
            var candKeys = new HashSet<string>();
            var progKeys = new HashSet<string>();
            var seen = new HashSet<string>();
            // RitualItemMap may repeat a key, and seen keeps only its first entry, so the first
            // label wins.
            foreach (var (_, _, key, label) in Plugin.RitualItemMap)
            {
                if (!seen.Add(key)) continue;
                if (!items.TryGetValue(key, out var ic) || !ic.Enabled) continue;
                candKeys.Add(key);
                if (player != null && Plugin.IsRitualKnown(player, key)) progKeys.Add(key);
                // candKeys counts every enabled ritual, while sections list only known ones. With
                // no local player, isListed treats every enabled ritual as known, but progress still
                // shows 0 learned.
                if (!isListed(key)) continue;
                // Rituals with an empty Domain fall into "Blessings". domainOrder keeps first-seen
                // order, so page indexes stay stable while the map and the learned set are
                // unchanged.
                string dom = string.IsNullOrEmpty(ic.Domain) ? "Blessings" : ic.Domain;
                if (!domains.ContainsKey(dom)) { domains[dom] = new List<(string, string, string)>(); domainOrder.Add(dom); }
                domains[dom].Add((key, label, ic.HoverText));
            }
            // When nothing is listed, nothing is appended and the original hover text stands.
            if (domainOrder.Count == 0) return;
            int pageCount = domainOrder.Count;
            // Wraps the shared page index, so HintPage 3 with 2 pages becomes 1.
            Plugin.HintPage = Plugin.HintPage % pageCount;
            string section = domainOrder[Plugin.HintPage];
            var sel = domains[section];
            // page-specific progress: for the current domain
            int selLearned = 0, selCand = 0;
            {
                // A second pass over the map counts every enabled ritual in this domain, known or
                // not, so selCand can exceed the number of entries in sel.
                var seenKeys = new HashSet<string>();
                foreach (var (_, _, key, _) in Plugin.RitualItemMap)
                {
                    if (!seenKeys.Add(key)) continue;
                    if (!items.TryGetValue(key, out var cfg) || !cfg.Enabled) continue;
                    string domain = string.IsNullOrEmpty(cfg.Domain) ? "Blessings" : cfg.Domain;
                    if (domain != section) continue;
                    selCand++;
                    if (player != null && Plugin.IsRitualKnown(player, key)) selLearned++;
                }
            }
            // F0 rounds the value, so 12.6 seconds remaining shows as "(13s)".
            string cd = Plugin.RitualCooldownRemaining > 0f
                ? $" <color=red>({Plugin.RitualCooldownRemaining:F0}s)</color>"
                : "";
            // Stays yellow until every enabled ritual is learned.
            string progColor = progKeys.Count < candKeys.Count ? "yellow" : "green";
            string prog = $" <color={progColor}>{progKeys.Count}/{candKeys.Count}</color>";
            float primeMult = Plugin.PrimeMultiplier(__instance);
            // A multiplier of 1.5 is shown as "[×1.50]".
            string primeLabel = Plugin.IsPrimed(__instance)
                ? $" <color=#00FFFF>[×{primeMult:F2}]</color>"
                : "";
            __result += "\n<size=13><color=orange>── Offerings" + prog + cd + " ──</color>" + primeLabel;
            if (Plugin.ShowHintsEnabled)
            {
                // duration estimate: weapons only
                string estimateText = "";
                // Only the first weapons ritual with a positive Duration gives the estimate. For
                // example, Duration 300 with mult 1.25 gives 375, shown as "(~375s)". With no
                // player, the multiplier is 1.
                if (section == "Weapons")
                {
                    float mult = player != null ? Plugin.RitualMultiplier(__instance, player) : 1f;
                    foreach (var (key, _, _) in sel)
                    {
                        if (items.TryGetValue(key, out var ritualCfg) && ritualCfg.Duration > 0f)
                        {
                            int estSec = Mathf.RoundToInt(ritualCfg.Duration * mult);
                            estimateText = $" <color=grey>(~{estSec}s)</color>";
                            break;
                        }
                    }
                }
                string secColor = selLearned < selCand ? "yellow" : "green";
                string secProg = $" <color={secColor}>{selLearned}/{selCand}</color>";
                __result += "\n<color=orange>" + section + secProg + estimateText + "</color>";
                foreach (var (key, label, hover) in sel)
                {
                    string tag = "";
                    if (Plugin.StructureRitualKeys.Contains(key))
                    {
                        int id = __instance.GetInstanceID();
                        float now = Time.time;
                        // Shows whatever an earlier scan cached. On a miss, TryGetValue leaves tag
                        // null, which concatenates as an empty string, so the first hover shows no
                        // tag until a task finishes.
                        lock (_structureTag) _structureTag.TryGetValue(id, out tag);
                        if (!_structureNext.TryGetValue(id, out float next) || now >= next)
                        {
                            // The next scan is set two seconds ahead before starting one, so
                            // repeated hover frames do not pile up tasks.
                            _structureNext[id] = now + 2f;
                            Vector3 fpPos = __instance.transform.position;
                            GameObject fpGo = __instance.gameObject;
                            // Physics and component lookups stay on the calling thread because
                            // Unity APIs are main-thread bound. Distinct removes repeats, because
                            // one piece can own several colliders.
                            var colliders = UnityEngine.Physics.OverlapSphere(fpPos, Plugin.StructureRange);
                            var allWnt = colliders
                                .Select(c => c.GetComponentInParent<WearNTear>())
                                .Where(w => w != null && w.gameObject != fpGo)
                                .Distinct()
                                .ToList();
                            // Snap points are copied into plain Vector3 arrays, so the background
                            // task reads no Unity objects. Their indexes line up with allWnt.
                            var snapLists = allWnt.Select(w =>
                            {
                                var pc = w.GetComponent<Piece>();
                                var snaps = new List<Transform>();
                                pc?.GetSnapPoints(snaps);
                                return snaps.Select(s => s.position).ToArray();
                            }).ToArray();
                            // Seeds are pieces whose own position lies within StructureSeedRange
                            // of the fire. The wider StructureRange only bounds which pieces can
                            // be reached.
                            var seedIdxs = allWnt.Select((w, i) => (w, i))
                                .Where(x => Vector3.Distance(x.w.transform.position, fpPos) <= Plugin.StructureSeedRange)
                                .Select(x => x.i).ToList();
                            Task.Run(() =>
                            {
                                string result;
                                // With no seed, the result is a prompt to build rather than a
                                // count.
                                if (seedIdxs.Count == 0) { result = "\n    <color=red>↳ build a structure around this fire</color>"; lock (_structureTag) _structureTag[id] = result; return; }
                                var visited = new HashSet<int>();
                                var queue = new Queue<int>(seedIdxs);
                                foreach (int idx in seedIdxs) visited.Add(idx);
                                // Breadth-first flood fill: an unvisited piece j joins when any of
                                // its snap points lies within SnapTouch of any snap point of the
                                // dequeued piece. The cost grows with the square of both the piece
                                // count and the snap count.
                                while (queue.Count > 0)
                                {
                                    int cur = queue.Dequeue();
                                    foreach (var sA in snapLists[cur])
                                    {
                                        for (int j = 0; j < allWnt.Count; j++)
                                        {
                                            if (visited.Contains(j)) continue;
                                            bool touches = false;
                                            foreach (var sB in snapLists[j])
                                            {
                                                if (Vector3.Distance(sA, sB) <= Plugin.SnapTouch) { touches = true; break; }
                                            }
                                            if (touches) { visited.Add(j); queue.Enqueue(j); }
                                        }
                                    }
                                }
                                // The count includes the seeds. For example, 2 seeds that reach 5
                                // more pieces give 7.
                                int connected = visited.Count;
                                result = $"\n    <color=green>↳ {connected} pieces connected — will be consumed</color>";
                                lock (_structureTag) _structureTag[id] = result;
                            });
                        }
                    }
                    // The structure tag is attached only to structure rituals; other lines end
                    // with their hover text.
                    __result += "\n  <color=yellow>" + label + "</color> — " + hover + tag;
                }
                // The index is shown 1-based, so page 0 of 3 reads "(1/3)".
                string pageIndicator = pageCount > 1 ? $" <color=grey>({Plugin.HintPage + 1}/{pageCount})</color>" : "";
                string nextHint = pageCount > 1 ? "  <color=grey>[R] Next page</color>" : "";
                __result += "\n<color=grey>[H] Hide</color>" + nextHint + pageIndicator + "</size>";
            }
            else
            {
                // When hints are off, only the show prompt is added, and it still closes the size
                // tag opened by the header.
                __result += "\n<color=grey>[H] Show</color></size>";
            }
        }
    }
}
