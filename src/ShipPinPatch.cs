/*
 * While the local player rides a ship, keeps a single map pin at that ship's position, labelled
 * from the prefab name, and refreshes it at most every two seconds of fixed time. The pin and the
 * map it belongs to are cached in static fields. On the first refresh for a map, saved pins
 * carrying any of the ship labels are deleted, and a new pin is added through Minimap.AddPin,
 * which is found by reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static EnvReporter.Common;

namespace EnvReporter
{
    // ---------------------------------------------------------------------------
    // Ship map pin — follows the ship the local player is aboard
    // ---------------------------------------------------------------------------

    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    internal static class ShipPinPatch
    {
        private static Minimap.PinData _shipPin;
        private static Minimap _pinMap;
        /// <summary>
        /// Counts down in fixed-step time and is shared by all ships; it starts at 0, so the first
        /// qualifying update runs at once.
        /// </summary>
        private static float _updateTimer;
        private static MethodInfo _addPinMethod;

        private static void Postfix(Ship __instance)
        {
            if (!Plugin.Cfg.Ships.Enabled) return;

            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!__instance.IsPlayerInBoat(player)) return;

            // Throttle to every 2 s
            _updateTimer -= Time.fixedDeltaTime;
            if (_updateTimer > 0f) return;
            _updateTimer = 2f;

            if (Minimap.instance == null) return;

            Vector3 pos = __instance.transform.position;
            string prefabKey = __instance.gameObject.name
                .ToLower().Replace("(clone)", "").Trim();
            // Any prefab not listed here gets the generic label "Ship".
            string shipName = prefabKey switch
            {
                "karve"              => "Karve",
                "vikingship"         => "Longship",
                "vikingship_ashlands"=> "Ashlands Longship",
                _                    => "Ship"
            };

            // Once created on this map, the pin is only moved and renamed; it is never removed when
            // the player leaves the boat. The map of a world loaded again gets a new pin.
            if (_shipPin != null && _pinMap == Minimap.instance)
            {
                _shipPin.m_pos  = pos;
                _shipPin.m_name = shipName;
                return;
            }

            // Remove any stale saved ship pins.
            var pins = typeof(Minimap)
                .GetField("m_pins", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                ?.GetValue(Minimap.instance) as System.Collections.Generic.List<Minimap.PinData>;
            if (pins != null)
            {
                // Every saved pin with one of the four ship labels is removed, whichever ship or
                // source created it.
                var stale = pins.FindAll(p =>
                    (p.m_name == "Karve" || p.m_name == "Longship" ||
                     p.m_name == "Ashlands Longship" || p.m_name == "Ship") && p.m_save);
                foreach (var p in stale)
                    Minimap.instance.RemovePin(p);
            }

            if (_addPinMethod == null)
                _addPinMethod = typeof(Minimap).GetMethod("AddPin",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (_addPinMethod == null) return;

            var ps   = _addPinMethod.GetParameters();
            // The argument array is sized from the method's own parameter list; after the first
            // five, each trailing parameter gets its declared default, or a zeroed instance of its
            // type.
            var args = new object[ps.Length];
            args[0] = pos;
            args[1] = Minimap.PinType.Icon0;
            args[2] = shipName;
            args[3] = true;
            args[4] = false;
            for (int i = 5; i < args.Length; i++)
                args[i] = ps[i].DefaultValue ?? Activator.CreateInstance(ps[i].ParameterType);

            // If the call returns no pin, _shipPin stays null, so the next refresh tries to add
            // one again.
            _shipPin = _addPinMethod.Invoke(Minimap.instance, args) as Minimap.PinData;
            _pinMap = Minimap.instance;
        }
    }
}
