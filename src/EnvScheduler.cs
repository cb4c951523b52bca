/*
 * Rolls random environment names into EnvMan.m_debugEnv and runs per-frame upkeep for timed mod
 * effects. Start launches Loop, which waits 10 seconds and then, every 5 seconds while Active,
 * picks from NightPool once per 1800-second block of network time at night, or from NoonPool
 * inside a midday window. Each pick is remembered in _setByUs so that ClearIfOurs only clears a
 * value this component wrote. Update expires timers kept as static fields on Plugin, eases every
 * player's scale toward the synced "ath_scale" value, keeps the local player on the water surface
 * during the water-walk effect, and handles the cart keys. SendBird sends nearby birds and spawned
 * local crows flying in one direction.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EnvReporter
{
    // Attach to any persistent GameObject — checks the environment every 5 seconds while active
    public class EnvScheduler : MonoBehaviour
    {
        /// <summary>
        /// Loop skips every pass while this is false, and it starts false, so nothing is rolled
        /// until another piece of code sets it.
        /// </summary>
        public bool Active = false;
        /// <summary>
        /// TrySet goes ahead only when NextDouble() is at most this value. With 0.6, about 60% of
        /// rolls succeed, and any value of 1 or more always passes.
        /// </summary>
        public float Probability = 0.6f;
        /// <summary>
        /// These names are written verbatim into m_debugEnv by night rolls. An empty list makes
        /// TrySet return without changing anything.
        /// </summary>
        public List<string> NightPool = new()
        {
            "DreamWalk",
            "VoidWhisper",
            "MidnightVeil",
        };

        /// <summary>
        /// These are the candidates for the midday roll and are used the same way as NightPool.
        /// </summary>
        public List<string> NoonPool = new()
        {
            "Twilight_Clear",
            "PilgrimDawn",
            "TropicalHaze"
        };
        /// <summary>
        /// This holds the half-hour block index of the last night roll. Starting at -1 guarantees
        /// the first night check sees a different block and rolls.
        /// </summary>
        private long _lastNightPeriod = -1;
        /// <summary>
        /// This holds the block index of the last midday roll, which limits midday rolls to one per
        /// 1800-second block.
        /// </summary>
        private long _lastNoonPeriod = -1;
        /// <summary>
        /// Loop stores the isNight value here at the end of each full pass, so the next pass can
        /// detect the night-to-day change.
        /// </summary>
        private bool _lastNight;
        private bool _noonRolled;
        /// <summary>
        /// This holds the environment name this component last wrote, or null. ClearIfOurs resets
        /// m_debugEnv only while it still equals this value.
        /// </summary>
        private string _setByUs;
        /// <summary>
        /// One generator serves both the probability roll and the pool index in TrySet.
        /// </summary>
        private readonly System.Random _rng = new();

        // Hotbar key array — indices 0-7 match keys 1-8
        private static readonly KeyCode[] HotbarKeys =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
            KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8,
        };

        // Coroutine helper — run a delayed action
        public void RunDelayed(float delay, System.Action action)
        {
            // The coroutine runs on this component, so Unity stops it if the component is
            // destroyed or its GameObject is deactivated before the delay ends.
            StartCoroutine(DelayedAction(delay, action));
        }

        private IEnumerator DelayedAction(float delay, System.Action action)
        {
            // WaitForSeconds counts scaled game time, so a time scale of 0 holds the action back.
            yield return new WaitForSeconds(delay);
            action();
        }

        /// <summary>
        /// Runs in a fixed order each frame: timers first, then scale sync and easing, then water
        /// floating. The cart and relinquish keys come last, because the early return skips them
        /// when there is no local player.
        /// </summary>
        private void Update()
        {
            // === Ritual cooldown ===
            if (Plugin.RitualCooldownRemaining > 0f)
                Plugin.RitualCooldownRemaining -= Time.deltaTime;

            // === Clear Skies timer ===
            if (Plugin.ClearSkiesExpiry > 0f)
            {
                EnvMan em = EnvMan.instance;
                // An expiry of 0 means the timer is off. When Time.time reaches the expiry, the
                // environment is cleared only if it is still "Clear", so a value someone else set
                // in the meantime is kept.
                if (Time.time >= Plugin.ClearSkiesExpiry)
                {
                    if (em != null && em.m_debugEnv == "Clear")
                        Plugin.BroadcastEnv("", "");
                    Plugin.ClearSkiesExpiry = 0f;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        "The skies begin to darken again.");
                }
                else if (em != null && em.m_debugEnv != "Clear")
                    Plugin.ClearSkiesExpiry = 0f;
            }

            // === Giant Rain timer ===
            if (Plugin.GiantRainExpiry > 0f)
            {
                EnvMan em = EnvMan.instance;
                if (Time.time >= Plugin.GiantRainExpiry)
                {
                    // The Giant Rain and Rain timers both guard on "Rain". Whichever expires first
                    // clears it, and the other then sees a different environment and cancels
                    // itself.
                    if (em != null && em.m_debugEnv == "Rain")
                        Plugin.BroadcastEnv("", "");
                    Plugin.GiantRainExpiry = 0f;
                }
                else if (em != null && em.m_debugEnv != "Rain")
                    Plugin.GiantRainExpiry = 0f;
            }

            // === Rain timer ===
            if (Plugin.RainExpiry > 0f)
            {
                EnvMan em = EnvMan.instance;
                if (Time.time >= Plugin.RainExpiry)
                {
                    if (em != null && em.m_debugEnv == "Rain")
                        Plugin.BroadcastEnv("", "");
                    Plugin.RainExpiry = 0f;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "The rain passes.");
                }
                else if (em != null && em.m_debugEnv != "Rain")
                    Plugin.RainExpiry = 0f;
            }

            // === Seek the Mist timer ===
            if (Plugin.SeekEnvExpiry > 0f)
            {
                EnvMan em = EnvMan.instance;
                if (Time.time >= Plugin.SeekEnvExpiry)
                {
                    // This writes only this client's EnvMan, with no broadcast step.
                    if (em != null && em.m_debugEnv == "LastLight")
                        em.m_debugEnv = "";
                    Plugin.SeekEnvExpiry = 0f;
                }
                else if (em != null && em.m_debugEnv != "LastLight")
                    Plugin.SeekEnvExpiry = 0f;
            }

            // === Seek Shelter timer ===
            if (Plugin.DungeonEnvExpiry > 0f)
            {
                EnvMan em = EnvMan.instance;
                if (Time.time >= Plugin.DungeonEnvExpiry)
                {
                    if (em != null && em.m_debugEnv == "VoidWhisper")
                        em.m_debugEnv = "";
                    Plugin.DungeonEnvExpiry = 0f;
                }
                else if (em != null && em.m_debugEnv != "VoidWhisper")
                    Plugin.DungeonEnvExpiry = 0f;
            }

            // === Home Again timer ===
            if (Plugin.HomeEnvExpiry > 0f)
            {
                EnvMan em = EnvMan.instance;
                if (Time.time >= Plugin.HomeEnvExpiry)
                {
                    if (em != null && em.m_debugEnv == "DreamWalk")
                        em.m_debugEnv = "";
                    Plugin.HomeEnvExpiry = 0f;
                }
                else if (em != null && em.m_debugEnv != "DreamWalk")
                    Plugin.HomeEnvExpiry = 0f;
            }

            // Giant timer
            if (Plugin.GiantExpiry > 0f && Time.time >= Plugin.GiantExpiry)
            {
                Player p = Player.m_localPlayer;
                // Without a local player, only the timer and the target scale are reset here. A
                // target of 1 then makes the easing below bring sizes back to normal.
                if (p != null)
                    Plugin.DeactivateGiant(p);
                else
                {
                    Plugin.GiantExpiry = 0f;
                    Plugin.GiantTargetScale = 1f;
                }
            }

            // Burden timer
            if (Plugin.BurdenExpiry > 0f && Time.time >= Plugin.BurdenExpiry)
            {
                Player p = Player.m_localPlayer;
                if (p != null) Plugin.DeactivateBurden(p);
                else Plugin.BurdenExpiry = 0f;
            }

            // Legendary weapon timer
            if (Plugin.LegendaryExpiry > 0f && Time.time >= Plugin.LegendaryExpiry)
            {
                Player p = Player.m_localPlayer;
                if (p != null) Plugin.DeactivateLegendaryWeapon(p, false);
                else Plugin.LegendaryExpiry = 0f;
            }

            // Sync local player ZDO so other clients can read the target scale
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                // The target scale is written to the local player's ZDO every frame. Other clients
                // read it in the loop below, which is how remote players appear resized.
                ZDO localZdo = local.GetComponent<ZNetView>()?.GetZDO();
                if (localZdo != null)
                    localZdo.Set("ath_scale", Plugin.GiantTargetScale);
            }

            // All players (local + remote)
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;
                ZNetView nv = p.GetComponent<ZNetView>();
                ZDO zdo = nv?.GetZDO();
                // A player with no ZNetView or ZDO defaults to a target of 1 and eases back to
                // normal size.
                float target = zdo?.GetFloat("ath_scale", 1f) ?? 1f;
                float current = p.transform.localScale.x;
                if (!Mathf.Approximately(current, target))
                {
                    // Scale changes by at most 0.4 per second. For example, going from 1 to 2
                    // takes 2.5 seconds, or about 0.0067 per frame at 60 fps.
                    float next = Mathf.MoveTowards(current, target, Time.deltaTime * 0.4f);
                    // Only the x component is read as the current scale, and the result is written
                    // uniformly to all three axes.
                    p.transform.localScale = Vector3.one * next;
                }
            }

            // Storm Tossed timer expiry
            if (Plugin.WaterWalkExpiry > 0f && Time.time >= Plugin.WaterWalkExpiry)
            {
                // The expiry is zeroed first, so this block runs only once per activation.
                Plugin.WaterWalkExpiry = 0f;
                EnvMan.instance?.ResetDebugWind();
                VdsSwimSuppressor.Restore();
                Player wp = Player.m_localPlayer;
                if (wp != null)
                {
                    // A null WaterWalkSE makes the hash 0 here.
                    wp.GetSEMan().RemoveStatusEffect(Plugin.WaterWalkSE?.NameHash() ?? 0, false);
                    wp.Message(MessageHud.MessageType.Center, "The sea stirs once more.");
                }
            }

            // Float player above water surface while effect is active
            if (Player.m_localPlayer is Player floater
                && Plugin.WaterWalkExpiry > 0f)
            {
                // Private Character fields are cleared through reflection on every frame the
                // effect lasts, so the in-water and swimming flags stay false while floating.
                BindingFlags wf = BindingFlags.Instance | BindingFlags.NonPublic;
                typeof(Character).GetField("m_inWater", wf)?.SetValue(floater, false);
                typeof(Character).GetField("m_swimming", wf)?.SetValue(floater, false);

                Rigidbody rb = typeof(Character).GetField("m_body", wf)
                    ?.GetValue(floater) as Rigidbody;
                if (rb != null)
                {
                    WaterVolume dummy = null;
                    float waterLevel = Floating.GetWaterLevel(
                        floater.transform.position, ref dummy);
                    // A positive distance means the player is below the water level. For example,
                    // 0.3 m under gives an upward speed of min(3, 5) = 3 m/s, while 0.8 m under is
                    // capped at 5 m/s.
                    float distance = waterLevel - floater.transform.position.y;
                    // The player counts as on the surface anywhere from 2 cm above the water level
                    // down to below it.
                    bool onSurface = distance > -0.02f;

                    // The push applies only while the player is not already rising, so a jump's
                    // upward velocity is left alone.
                    if (distance > 0.05f && rb.velocity.y <= 0f)
                        rb.velocity = new Vector3(rb.velocity.x,
                            Mathf.Min(distance * 10f, 5f), rb.velocity.z);
                    else if (onSurface && rb.velocity.y < 0f)
                        rb.velocity = new Vector3(rb.velocity.x, 0f, rb.velocity.z);

                    // Setting ground contact with an upward normal makes the character code treat
                    // the water surface as ground while the player is not rising.
                    if (onSurface && rb.velocity.y <= 0f)
                    {
                        typeof(Character).GetField("m_groundContact", wf)?.SetValue(floater, true);
                        typeof(Character).GetField("m_groundContactNormal", wf)?.SetValue(floater, Vector3.up);
                    }
                }
            }

            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return;

            // This only does something while a legendary weapon prefab is recorded as active, and
            // the true flag marks the player-requested release.
            if (Input.GetKeyDown(Plugin.RelinquishKey) && Plugin._legendaryActivePrefab != null)
                Plugin.DeactivateLegendaryWeapon(localPlayer, true);

            if (Input.GetKeyDown(Plugin.CartReleaseKey))
            {
                Vagon nearest = null;
                // Only carts closer than 15 m that the player pulls are considered, and the
                // nearest one wins.
                float nearestDist = 15f;
                // Every cart in the scene is scanned on each key press.
                foreach (Vagon v in FindObjectsOfType<Vagon>())
                {
                    float d = Vector3.Distance(localPlayer.transform.position,
                        v.transform.position);
                    if (d < nearestDist && v.IsAttached(localPlayer))
                    {
                        nearestDist = d;
                        nearest = v;
                    }
                }
                if (nearest != null)
                {
                    // Interact on an attached cart toggles the attachment off.
                    nearest.Interact(localPlayer, false, false);
                    localPlayer.Message(MessageHud.MessageType.Center, "Cart released.");
                }
                else
                    localPlayer.Message(MessageHud.MessageType.Center,
                        $"[{Plugin.CartReleaseKey}] No cart nearby.");
            }

            if (Input.GetKeyDown(Plugin.CartBrakeKey))
            {
                // The brake uses the first attached cart found, with no distance limit.
                Vagon vagonUnderPlayer = null;
                foreach (Vagon v in FindObjectsOfType<Vagon>())
                {
                    if (v.IsAttached(localPlayer)) { vagonUnderPlayer = v; break; }
                }
                if (vagonUnderPlayer != null)
                {
                    ZNetView nv = vagonUnderPlayer.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid())
                    {
                        // Ownership is claimed before the write, so the toggle is made from the
                        // owning client.
                        nv.ClaimOwnership();
                        // A missing key reads as false, so the first press turns the brake on. The
                        // message shows the new state, which is the opposite of current.
                        bool current = nv.GetZDO()?.GetBool("ath_cart_brake", false) ?? false;
                        nv.GetZDO().Set("ath_cart_brake", !current);
                        localPlayer.Message(MessageHud.MessageType.Center,
                            current ? "Handbrake OFF." : "Handbrake ON.");
                    }
                }
            }
        }

        private void Start()
        {
            // Loop is started once here and runs for the lifetime of this component.
            StartCoroutine(Loop());
        }

        /// <summary>
        /// The flight direction is normalized first, so speed alone sets how fast birds travel. The
        /// same vector drives both redirected real birds and the spawned formation.
        /// </summary>
        public void SendBird(Vector3 direction, float speed = 10f)
        {
            Vector3 fwd = direction.normalized;

            // Redirect real birds nearby
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                // Birds are matched by type name, and only those within 150 m of the player are
                // taken. Each one is redirected after a 10-second delay.
                MonoBehaviour[] allMB = FindObjectsOfType<MonoBehaviour>();
                foreach (MonoBehaviour mb in allMB)
                {
                    if (mb == null) continue;
                    if (mb.GetType().Name != "RandomFlyingBird") continue;
                    if (Vector3.Distance(mb.transform.position, localPlayer.transform.position) > 150f)
                        continue;
                    StartCoroutine(DelayedRedirect(mb.gameObject, fwd, speed, 10f));
                }
            }

            // Crow noises
            ZNetScene zns = ZNetScene.instance;
            if (zns != null && localPlayer != null)
            {
                GameObject crowSFX = zns.GetPrefab("sfx_crow_death");
                if (crowSFX != null)
                {
                    // Spawn 3 at random positions around the player
                    for (int i = 0; i < 3; i++)
                    {
                        // Three sound instances are spawned at points within a 3 m sphere around
                        // the player.
                        Vector3 offset = Random.insideUnitSphere * 3f;
                        Instantiate(crowSFX, localPlayer.transform.position + offset, Quaternion.identity);
                    }
                }
            }

            // Real crow watcher formation
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            // There are 30 formation slots. The leader is at zero, and the rest trail behind along
            // -fwd, spread left and right by the perpendicular vector, with some raised up to 4 m.
            Vector3[] offsets = new[]
            {
                Vector3.zero,
                -right * 3f + fwd * -4f,
                 right * 3f + fwd * -4f,
                -right * 6f + fwd * -8f,
                 right * 6f + fwd * -8f,
                -right * 9f + fwd * -12f,
                 right * 9f + fwd * -12f,
                -right * 12f + fwd * -16f,
                 right * 12f + fwd * -16f,
                -right * 2f + fwd * -6f,
                 right * 2f + fwd * -6f,
                -right * 5f + fwd * -10f,
                 right * 5f + fwd * -10f,
                -right * 8f + fwd * -14f,
                 right * 8f + fwd * -14f,
                -right * 11f + fwd * -18f,
                 right * 11f + fwd * -18f,
                -right * 14f + fwd * -20f,
                 right * 14f + fwd * -20f,
                Vector3.up * 4f + fwd * -2f,
                -right * 4f + fwd * -5f + Vector3.up * 1.5f,
                 right * 4f + fwd * -5f + Vector3.up * 1.5f,
                -right * 7f + fwd * -9f + Vector3.up * 1f,
                 right * 7f + fwd * -9f + Vector3.up * 1f,
                -right * 10f + fwd * -13f + Vector3.up * 2f,
                 right * 10f + fwd * -13f + Vector3.up * 2f,
                -right * 13f + fwd * -17f + Vector3.up * 1f,
                 right * 13f + fwd * -17f + Vector3.up * 1f,
                -right * 1f + fwd * -3f + Vector3.up * 2.5f,
                 right * 1f + fwd * -3f + Vector3.up * 2.5f,
            };

            // Launches are staggered by 3 + i * 0.25 seconds, so the last bird (i = 29) leaves
            // about 10.25 seconds after the first call.
            for (int i = 0; i < offsets.Length; i++)
                StartCoroutine(SingleBird(fwd, speed, offsets[i], 3f + i * 0.25f));
        }

        private IEnumerator DelayedRedirect(GameObject bird, Vector3 dir, float speed, float delay)
        {
            yield return new WaitForSeconds(delay);
            // The bird is checked again after the wait because it may have been destroyed in the
            // meantime.
            if (bird != null)
                StartCoroutine(RedirectWorldBird(bird, dir, speed));
        }

        private IEnumerator RedirectWorldBird(GameObject bird, Vector3 dir, float speed)
        {
            if (bird == null) yield break;

            BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

            // Swap models directly before anything else
            foreach (MonoBehaviour mb in bird.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (mb.GetType().Name != "RandomFlyingBird") continue;

                // The private model fields are read from the first matching component, which shows
                // the flying model and hides the landed one.
                GameObject flyingModel = mb.GetType().GetField("m_flyingModel", flags)?.GetValue(mb) as GameObject;
                GameObject landedModel = mb.GetType().GetField("m_landedModel", flags)?.GetValue(mb) as GameObject;
                if (flyingModel != null) flyingModel.SetActive(true);
                if (landedModel != null) landedModel.SetActive(false);
                break;
            }

            // Disable RandomFlyingBird, ZSyncAnimation, ZSFX
            string[] toDisable = { "RandomFlyingBird", "ZSyncAnimation", "ZSFX" };
            // Components are disabled by type name, so their own movement and sound updates stop
            // fighting the scripted flight.
            foreach (MonoBehaviour mb in bird.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                if (System.Array.IndexOf(toDisable, mb.GetType().Name) >= 0)
                    mb.enabled = false;
            }

            // Disable BaseAI so it can't override rotation/fly back
            foreach (BaseAI ai in bird.GetComponentsInChildren<BaseAI>(true))
                ai.enabled = false;

            // Force flapping via animator
            foreach (Component c in bird.GetComponentsInChildren<Component>())
            {
                // SetBool(string, bool) is called on the first component that exposes it, and the
                // loop stops after that single call.
                System.Reflection.MethodInfo setBool = c?.GetType().GetMethod("SetBool",
                    new System.Type[] { typeof(string), typeof(bool) });
                if (setBool != null) { setBool.Invoke(c, new object[] { "flapping", true }); break; }
            }

            yield return new WaitForSeconds(0.3f);
            if (bird == null) yield break;

            float elapsed = 0f;
            float wobbleOffset = Random.Range(0f, Mathf.PI * 2f);

            // The flight lasts 200 / speed seconds. At the default speed of 10 that is 20 seconds,
            // covering about 200 m along dir plus the wobble.
            while (bird != null && elapsed < 200f / speed)
            {
                elapsed += Time.deltaTime;

                Vector3 right = Vector3.Cross(Vector3.up, dir);
                // This fallback covers a vertical or zero direction, where the cross product with
                // up is nearly zero.
                if (right.sqrMagnitude < 0.001f) right = Vector3.right;
                else right.Normalize();

                // The wobble sways up to 0.4 sideways and 0.2 vertically. A random phase per bird
                // keeps the birds from swaying in step.
                Vector3 wobble = right * Mathf.Sin(elapsed * 1.3f + wobbleOffset) * 0.4f
               + Vector3.up * Mathf.Sin(elapsed * 0.9f + wobbleOffset + 1f) * 0.2f;
                bird.transform.position += (dir + wobble) * speed * Time.deltaTime;

                Vector3 lookTarget = dir + wobble * 0.5f;
                if (lookTarget.sqrMagnitude > 0.001f)
                    bird.transform.rotation = Quaternion.LookRotation(lookTarget);

                yield return null;
            }

            if (bird != null)
            {
                // Destroy(GameObject) on ZNetScene is looked up by reflection and preferred.
                // Unity's Destroy is the fallback when there is no scene or the method is not
                // found.
                if (ZNetScene.instance != null)
                {
                    MethodInfo destroyMethod = null;
                    foreach (MethodInfo m in typeof(ZNetScene).GetMethods(BindingFlags.Instance | BindingFlags.Public))
                    {
                        if (m.Name != "Destroy") continue;
                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length == 1 && ps[0].ParameterType == typeof(GameObject))
                        {
                            destroyMethod = m;
                            break;
                        }
                    }

                    if (destroyMethod != null)
                        destroyMethod.Invoke(ZNetScene.instance, new object[] { bird });
                    else
                        Destroy(bird);
                }
                else
                    Destroy(bird);
            }
        }

        /// <summary>
        /// Spawns a local, non-networked crow copy that flies one formation slot and is then
        /// destroyed.
        /// </summary>
        private IEnumerator SingleBird(Vector3 dir, float speed, Vector3 formationOffset, float delay)
        {
            ZNetScene zns = ZNetScene.instance;
            if (zns == null) yield break;

            GameObject crowPrefab = zns.GetPrefab("Crow");
            if (crowPrefab == null) yield break;

            Player player = Player.m_localPlayer;
            if (player == null) yield break;

            yield return new WaitForSeconds(delay);

            // The crow starts 22 to 28 m above the player and 100 m behind along dir. At speed 10
            // it flies for 25 seconds, covering 250 m, and ends about 150 m ahead.
            float height = Random.Range(22f, 28f);
            Vector3 startPos = player.transform.position + Vector3.up * height
                             - dir * 100f + formationOffset;

            // The prefab is instantiated while inactive, so the clone's Awake does not run before
            // its network and AI components are stripped. The prefab is reactivated right after.
            crowPrefab.SetActive(false);
            GameObject bird = Instantiate(crowPrefab, startPos, Quaternion.LookRotation(dir));
            crowPrefab.SetActive(true);

            // DestroyImmediate removes these components before activation, so they never run and
            // the copy stays local.
            string[] toDestroy = { "ZNetView", "ZSyncAnimation", "ZSyncTransform", "RandomFlyingBird", "ZSFX" };
            foreach (MonoBehaviour mb in bird.GetComponentsInChildren<MonoBehaviour>(true))
                if (mb != null && System.Array.IndexOf(toDestroy, mb.GetType().Name) >= 0)
                    DestroyImmediate(mb);

            foreach (ZNetView znv in bird.GetComponentsInChildren<ZNetView>(true))
                DestroyImmediate(znv);

            foreach (BaseAI ai in bird.GetComponentsInChildren<BaseAI>(true))
                ai.enabled = false;

            // Activation runs Awake on the components that remain.
            bird.SetActive(true);

            // The Animator is located by type name, and flapping is set on it if one is found.
            Component animator = bird.GetComponentsInChildren<Component>()
                .FirstOrDefault(c => c.GetType().Name == "Animator");
            animator?.GetType().GetMethod("SetBool",
                new System.Type[] { typeof(string), typeof(bool) })
                ?.Invoke(animator, new object[] { "flapping", true });

            float elapsed = 0f;
            float wobbleOffset = Random.Range(0f, Mathf.PI * 2f);

            while (bird != null && elapsed < 250f / speed)
            {
                elapsed += Time.deltaTime;

                Vector3 right = Vector3.Cross(Vector3.up, dir);
                if (right.sqrMagnitude < 0.001f) right = Vector3.right;
                else right.Normalize();

                Vector3 wobble = right * Mathf.Sin(elapsed * 1.3f + wobbleOffset) * 0.4f
               + Vector3.up * Mathf.Sin(elapsed * 0.9f + wobbleOffset + 1f) * 0.2f;
                bird.transform.position += (dir + wobble) * speed * Time.deltaTime;

                Vector3 lookTarget = dir + wobble * 0.5f;
                if (lookTarget.sqrMagnitude > 0.001f)
                    bird.transform.rotation = Quaternion.LookRotation(lookTarget);

                yield return null;
            }

            // Plain Destroy is enough here because the copy no longer has any network components.
            if (bird != null)
                Destroy(bird);
        }

        private IEnumerator Loop()
        {
            // After an initial 10-second wait, every pass waits 5 seconds, including passes
            // skipped by continue. Skipped passes do not update _lastNight.
            yield return new WaitForSeconds(10f);
            while (true)
            {
                yield return new WaitForSeconds(5f);
                if (!Active) continue;
                if (EnvMan.instance == null) continue;
                if (ZNet.instance == null) continue;
                bool isNight = EnvMan.IsNight();
                float tod = Plugin.GetTod();
                // Example: network time 5400 s gives block 3, and 5399 s gives block 2.
                long currentHalfHour = (long)(ZNet.instance.GetTimeSeconds() / 1800.0);

                if (isNight)
                {
                    // A night roll happens once per block. The previous pick is cleared first, so
                    // a new pick replaces only this component's own value.
                    if (_lastNightPeriod != currentHalfHour)
                    {
                        _lastNightPeriod = currentHalfHour;
                        ClearIfOurs();
                        TrySet(NightPool);
                    }
                }
                else
                {
                    if (_lastNight)
                        ClearIfOurs(); // night ended
                    // The midday window is checked every 5 seconds, and the block guard keeps it
                    // to one roll per block. A window that straddles a block boundary can
                    // therefore roll twice.
                    if (tod >= 0.47f && tod <= 0.53f && _lastNoonPeriod != currentHalfHour)
                    {
                        _lastNoonPeriod = currentHalfHour;
                        ClearIfOurs();
                        TrySet(NoonPool);
                    }
                }
                _lastNight = isNight;
            }
        }

        /// <summary>
        /// The checks run in order: empty pool, probability, then any running Clear Skies or Rain
        /// timer. Each failed check counts as used, because the caller has already recorded the
        /// block.
        /// </summary>
        private void TrySet(List<string> pool)
        {
            if (pool.Count == 0) return;
            if (_rng.NextDouble() > Probability) return; // silent miss
            if (Plugin.ClearSkiesExpiry > 0f && Time.time < Plugin.ClearSkiesExpiry) return;
            if (Plugin.RainExpiry > 0f && Time.time < Plugin.RainExpiry) return;
            // Next(Count) picks each entry with equal chance.
            string chosen = pool[_rng.Next(pool.Count)];
            // Never touches player config
            EnvMan.instance.m_debugEnv = chosen;
            _setByUs = chosen;
        }

        private void ClearIfOurs()
        {
            // The value is cleared only if it still matches our last write. _setByUs is reset
            // either way, so a later call will not clear a value someone else set.
            EnvMan em = EnvMan.instance;
            if (em != null && em.m_debugEnv == _setByUs)
                em.m_debugEnv = "";
            _setByUs = null;
        }
    }
}
