using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static EnvReporter.Common;

namespace EnvReporter
{
    // -----------------------------------------------------------------------
    // Cart brake (drag alteration) and cart map pin.
    // -----------------------------------------------------------------------

    [HarmonyPatch(typeof(Vagon), "Update")]
    internal static class VagonUpdatePatch
    {
        private static readonly BindingFlags RF = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Keyed by cart ZDO id so the unbraked drag is captured once and survives toggling the
        /// brake on and off.
        /// </summary>
        private static readonly Dictionary<ZDOID, (float lin, float ang)> _origDrags
            = new Dictionary<ZDOID, (float, float)>();

        private static readonly Dictionary<ZDOID, float> _pinUpdateTimers = new Dictionary<ZDOID, float>();

        internal static readonly Dictionary<ZDOID, Minimap.PinData> _cartPins
            = new Dictionary<ZDOID, Minimap.PinData>();
        private static Minimap _pinMap;

        private static System.Reflection.MethodInfo _addPinMethod;

        /// <summary>
        /// Keeps at most one pin per cart, moves it while the cart is free and removes it while the
        /// local player is attached.
        /// </summary>
        internal static void EnsurePin(Vagon vagon)
        {
            if (Minimap.instance == null) return;
            // The pins held belong to the map they were added to; a world loaded again has a new one.
            if (_pinMap != Minimap.instance) { _cartPins.Clear(); _pinMap = Minimap.instance; }
            ZNetView nv = vagon.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;

            ZDOID id    = nv.GetZDO().m_uid;
            int   level = nv.GetZDO().GetInt("ath_cart_level", 0);
            // A tier 2 cart is labelled "Cart - Tier 2"; an unupgraded one is just "Cart".
            string label = level > 0 ? $"Cart - Tier {level}" : "Cart";
            bool  attached = vagon.IsAttached(Player.m_localPlayer);

            if (_cartPins.TryGetValue(id, out var pin) && pin != null)
            {
                if (attached)
                {
                    Minimap.instance.RemovePin(pin);
                    _cartPins.Remove(id);
                    return;
                }
                pin.m_pos  = vagon.transform.position;
                pin.m_name = label;
                return;
            }

            if (attached) return;

            // Remove any stale fixed cart pin
            var pins = typeof(Minimap)
                .GetField("m_pins", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetValue(Minimap.instance) as System.Collections.Generic.List<Minimap.PinData>;
            if (pins != null)
            {
                // Only a saved pin with the same label that no live cart holds is removed, so one
                // leftover of an earlier load per call, matched by name rather than by cart.
                var stale = pins.Find(p => p.m_name == label && p.m_save && !_cartPins.ContainsValue(p));
                if (stale != null) Minimap.instance.RemovePin(stale);
            }

            if (_addPinMethod == null)
                _addPinMethod = typeof(Minimap).GetMethod("AddPin",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (_addPinMethod == null) return;

            // AddPin is called by reflection with its first five arguments fixed; any extra
            // parameters get their declared default or a zeroed value.
            var ps   = _addPinMethod.GetParameters();
            var args = new object[ps.Length];
            args[0] = vagon.transform.position;
            args[1] = Minimap.PinType.Icon0;
            args[2] = label;
            args[3] = true;
            args[4] = false;
            for (int i = 5; i < args.Length; i++)
                args[i] = ps[i].DefaultValue ?? Activator.CreateInstance(ps[i].ParameterType);

            var newPin = _addPinMethod.Invoke(Minimap.instance, args) as Minimap.PinData;
            if (newPin != null) _cartPins[id] = newPin;
        }

        // Postfix on Update — runs after the original every frame.
        // On the owner, drives rigidbody drag from the brake flag stored in the ZDO.
        private static void Postfix(Vagon __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;

            // Apply/remove brake every frame — local, no network round-trip.
            if (nv.IsOwner())
            {
                Rigidbody rb = __instance.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    ZDOID cartId = nv.GetZDO().m_uid;
                    // The first drag seen on the owner becomes the baseline; only this owner
                    // branch writes the drag, after the baseline is stored, so it is the cart's own.
                    if (!_origDrags.ContainsKey(cartId))
                        _origDrags[cartId] = (rb.drag, rb.angularDrag);

                    var orig = _origDrags[cartId];
                    // Re-read brake state every frame so releasing the brake takes effect.
                    bool on  = nv.GetZDO()?.GetBool("ath_cart_brake", false) ?? false;
                    rb.drag        = on ? 80f : orig.lin;
                    rb.angularDrag = on ? 80f : orig.ang;
                }
            }

            // Each cart keeps its own timer, so every cart's pin is refreshed each 2 s.
            ZDOID pinId = nv.GetZDO().m_uid;
            _pinUpdateTimers.TryGetValue(pinId, out float left);
            left -= Time.deltaTime;
            _pinUpdateTimers[pinId] = left > 0f ? left : 2f;
            if (left > 0f) return;

            EnsurePin(__instance);
        }
    }
}
