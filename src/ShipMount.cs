/*
 * Lets a player mount one fire pit or torch piece on certain ship hulls and remove it again,
 * paying from the inventory and getting a refund on removal. ShipMountPatch adds an invisible
 * trigger box at the mast during the ship's fixed update. That box carries ShipMountInteract,
 * which shows hover text and routes E presses to Attach or Detach. The mounted piece is a separate
 * networked object, and the ship's ZDO stores its id, its piece name and any consumed item under
 * the three keys. Each tick the piece is re-parented to the ship and its ZDO position is kept on
 * the ship.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EnvReporter
{
    internal static class ShipMount
    {
        /// <summary>
        /// Ship ZDO key holding the ZDOID of the mounted piece; ZDOID.None means nothing is
        /// mounted.
        /// </summary>
        internal const string ZdoKey = "pilgrim_firepit";
        /// <summary>
        /// Ship ZDO key for the prefab name of the item consumed when mounting, so Detach can
        /// refund that same item.
        /// </summary>
        internal const string ItemZdoKey = "pilgrim_firepit_item";
        /// <summary>
        /// Ship ZDO key for the mounted piece's prefab name, which lets GetSpec return the spec of
        /// what was actually built.
        /// </summary>
        internal const string PieceZdoKey = "pilgrim_firepit_piece";

        /// <summary>
        /// EnsureMount looks up this child name so that it never adds a second trigger.
        /// </summary>
        private const string MountName = "PilgrimDeckMount";

        /// <summary>
        /// Describes one mountable piece. It covers what to spawn, and the cost: a single item
        /// matched by ItemToken when CostIsItem, otherwise the Resources list. It also names the
        /// Fuel resource left out of refunds, the piece's ship-relative Offset, and the MastOffset
        /// for the trigger.
        /// </summary>
        internal struct Spec
        {
            public string Piece;
            public string Noun;
            public bool CostIsItem;
            public string ItemToken;
            public (string Prefab, int Amount)[] Resources;
            public string Fuel;
            public bool StartUnlit;
            public Vector3 Offset;
            public Vector3 MastOffset;
        }

        private static ShipsConfig Cfg => Plugin.Cfg.Ships;

        /// <summary>
        /// Normalises a spawned ship's name, e.g. "VikingShip(Clone)" becomes "vikingship".
        /// </summary>
        internal static string HullName(Ship ship) =>
            ship.gameObject.name.ToLower().Replace("(clone)", "").Trim();

        private static bool IsLater(string n) => n == "vikingship" || n == "vikingship_ashlands";

        internal static Spec FirePitSpec(Ship ship)
        {
            // The ashlands hull has its own fire pit offset; every other hull uses the shared
            // FirePit coordinates.
            bool ashlands = HullName(ship) == "vikingship_ashlands";
            return new Spec
            {
                Piece = "fire_pit_iron",
                Noun = "fire pit",
                CostIsItem = true,
                ItemToken = "$item_ironpit",
                StartUnlit = true,
                Fuel = "Wood",
                Offset = ashlands
                    ? new Vector3(Cfg.DrakkarFirePitX, Cfg.DrakkarFirePitY, Cfg.DrakkarFirePitZ)
                    : new Vector3(Cfg.FirePitX, Cfg.FirePitY, Cfg.FirePitZ),
                MastOffset = new Vector3(Cfg.MastX, Cfg.MastY, Cfg.MastZ),
            };
        }

        internal static Spec TorchSpec(Ship ship)
        {
            string hull = HullName(ship);
            bool ashlands = hull == "vikingship_ashlands";
            // On non-karve hulls the torch sits 0.75 above the fire pit spot, e.g. FirePitY 1.0
            // gives a torch at Y 1.75.
            Vector3 offset = hull == "karve"
                ? new Vector3(Cfg.TorchX, Cfg.TorchY, Cfg.TorchZ)
                : ashlands
                    ? new Vector3(Cfg.DrakkarFirePitX, Cfg.DrakkarFirePitY + 0.75f, Cfg.DrakkarFirePitZ)
                    : new Vector3(Cfg.FirePitX, Cfg.FirePitY + 0.75f, Cfg.FirePitZ);
            Vector3 mast = hull == "karve"
                ? new Vector3(Cfg.KarveMastX, Cfg.KarveMastY, Cfg.KarveMastZ)
                : new Vector3(Cfg.MastX, Cfg.MastY, Cfg.MastZ);
            return new Spec
            {
                Piece = Cfg.KarveTorchPiece,
                Noun = "torch",
                CostIsItem = false,
                Resources = new[] { ("Wood", Cfg.TorchWood), ("Resin", Cfg.TorchResin) },
                Fuel = "Resin",
                StartUnlit = false,
                Offset = offset,
                MastOffset = mast,
            };
        }

        /// <summary>
        /// Returns the spec that applies now, or null for no mount support. When a piece is
        /// attached, the stored piece name wins, so a torch on a larger hull keeps its torch spec;
        /// without a stored name the hull decides. When nothing is attached, the config flags
        /// decide, and the fire pit is preferred on larger hulls.
        /// </summary>
        internal static Spec? GetSpec(Ship ship)
        {
            if (!Cfg.Enabled || ship == null) return null;
            string hull = HullName(ship);
            var zv = ship.GetComponent<ZNetView>();
            if (IsAttached(ship) && zv != null && zv.IsValid())
            {
                string piece = zv.GetZDO().GetString(PieceZdoKey, "");
                if (piece == Cfg.KarveTorchPiece) return TorchSpec(ship);
                if (piece == "fire_pit_iron") return FirePitSpec(ship);
                if (hull == "karve") return TorchSpec(ship);
                if (!IsLater(hull)) return null;
                return FirePitSpec(ship);
            }
            if (IsLater(hull) && Cfg.FirePit) return FirePitSpec(ship);
            if (hull == "karve" && Cfg.KarveTorch) return TorchSpec(ship);
            // Larger hulls reach the torch only when the fire pit is disabled, because the fire
            // pit check above returns first.
            if (IsLater(hull) && Cfg.KarveTorch) return TorchSpec(ship);
            return null;
        }

        /// <summary>
        /// On larger hulls, picks the first enabled option the player can pay for, fire pit first.
        /// If neither is affordable it still returns one, so Attach can show that option's cost.
        /// Other hulls defer to GetSpec.
        /// </summary>
        internal static Spec? ChooseForMount(Ship ship, Player player)
        {
            if (!Cfg.Enabled || ship == null) return null;
            string hull = HullName(ship);
            if (IsLater(hull))
            {
                Spec? firePit = Cfg.FirePit ? FirePitSpec(ship) : (Spec?)null;
                Spec? torch = Cfg.KarveTorch ? TorchSpec(ship) : (Spec?)null;
                if (firePit != null && CanAfford(player, firePit.Value)) return firePit;
                if (torch != null && CanAfford(player, torch.Value)) return torch;
                return firePit ?? torch;
            }
            return GetSpec(ship);
        }

        /// <summary>
        /// On larger hulls the hover text lists every option the config allows, since
        /// ChooseForMount only decides at interaction time; an empty string hides the prompt.
        /// </summary>
        internal static string OfferNoun(Ship ship)
        {
            string hull = HullName(ship);
            if (IsLater(hull))
            {
                if (Cfg.FirePit && Cfg.KarveTorch) return "fire pit or torch";
                if (Cfg.FirePit) return "fire pit";
                if (Cfg.KarveTorch) return "torch";
                return "";
            }
            return GetSpec(ship)?.Noun ?? "";
        }

        /// <summary>
        /// EnsureMount does work only on the first tick. RideAttached re-checks every tick, so a
        /// piece that loads after the ship still gets parented.
        /// </summary>
        internal static void Tick(Ship ship, Spec spec)
        {
            EnsureMount(ship, spec);
            RideAttached(ship, spec);
        }

        private static void EnsureMount(Ship ship, Spec spec)
        {
            // The trigger is created once per ship instance and carries no ZNetView, so each
            // client builds its own.
            if (ship.transform.Find(MountName) != null) return;
            var go = new GameObject(MountName);
            go.transform.SetParent(ship.transform, false);
            go.transform.localPosition = spec.MastOffset;
            // Uses the piece layer when it exists; otherwise the object stays on its default
            // layer.
            int layer = LayerMask.NameToLayer("piece");
            if (layer >= 0) go.layer = layer;
            var col = go.AddComponent<BoxCollider>();
            col.size = new Vector3(1.4f, 3.5f, 1.4f);
            col.isTrigger = true;
            var interact = go.AddComponent<ShipMountInteract>();
            interact.m_ship = ship;
        }

        internal static bool IsAttached(Ship ship)
        {
            var zv = ship.GetComponent<ZNetView>();
            return zv != null && zv.IsValid() && zv.GetZDO().GetZDOID(ZdoKey) != ZDOID.None;
        }

        /// <summary>
        /// Resolves the stored ZDOID to the loaded instance. Returns null when nothing is stored or
        /// the piece is not currently instantiated.
        /// </summary>
        private static GameObject Attached(Ship ship)
        {
            var zv = ship.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid()) return null;
            var id = zv.GetZDO().GetZDOID(ZdoKey);
            if (id == ZDOID.None) return null;
            return ZNetScene.instance?.FindInstance(id);
        }

        private static void RideAttached(Ship ship, Spec spec)
        {
            var zv = ship.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid()) return;
            var go = Attached(ship);
            if (go == null) return;
            SetupRiding(ship, go, spec);
            // Only the ship owner writes the piece's ZDO position, so the networked position
            // follows the ship instead of staying where the piece was built.
            if (zv.IsOwner())
            {
                var nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid())
                    nv.GetZDO().SetPosition(ship.transform.position);
            }
        }

        /// <summary>
        /// Sets m_noSupportWear to false and adds a kinematic, interpolated Rigidbody if one is
        /// missing. On first parenting, it snaps the piece to spec.Offset and makes every piece
        /// collider ignore every ship collider, so the two do not push each other apart.
        /// </summary>
        private static void SetupRiding(Ship ship, GameObject go, Spec spec)
        {
            var wear = go.GetComponent<WearNTear>();
            if (wear != null) wear.m_noSupportWear = false;
            if (go.GetComponent<Rigidbody>() == null)
            {
                var rb = go.AddComponent<Rigidbody>();
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
            }
            // Reparenting happens only when the parent differs, so the per-tick call leaves an
            // already-riding piece's transform alone.
            if (go.transform.parent != ship.transform)
            {
                go.transform.SetParent(ship.transform, false);
                go.transform.localPosition = spec.Offset;
                go.transform.localRotation = Quaternion.identity;
                var shipCols = ship.GetComponentsInChildren<Collider>();
                foreach (var col in go.GetComponentsInChildren<Collider>())
                    foreach (var sc in shipCols)
                        if (col != null && sc != null)
                            Physics.IgnoreCollision(col, sc, true);
            }
        }

        /// <summary>
        /// Item-cost specs need at least one inventory item whose shared name equals ItemToken.
        /// Resource specs need each listed prefab in at least the listed amount, e.g. with
        /// TorchWood at 2, holding 1 Wood returns false.
        /// </summary>
        internal static bool CanAfford(Player player, Spec spec)
        {
            if (player == null) return false;
            var inv = player.GetInventory();
            if (spec.CostIsItem)
                return inv.GetAllItems().Any(i => i.m_shared.m_name == spec.ItemToken);
            foreach (var (prefab, amount) in spec.Resources)
                if (ItemUtil.CountByPrefab(inv, prefab) < amount) return false;
            return true;
        }

        /// <summary>
        /// Builds the text shown when the player cannot pay, joining "amount name" pairs with
        /// commas.
        /// </summary>
        private static string CostText(Spec spec)
        {
            if (spec.CostIsItem) return "an Iron Fire Pit";
            return string.Join(", ", spec.Resources.Select(r =>
                $"{r.Amount} {CartUpgrade.DisplayName(r.Prefab)}"));
        }

        /// <summary>
        /// Nothing is spawned or charged unless the ship is valid, nothing is mounted and the
        /// player can pay. Ship ownership is claimed before its ZDO is written. The piece is
        /// spawned at its offset, its id and name are stored, the cost is taken, and the piece is
        /// parented at once so it rides before the next tick.
        /// </summary>
        internal static void Attach(Ship ship, Player player, Spec spec)
        {
            var zv = ship.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid() || IsAttached(ship)) return;
            if (!CanAfford(player, spec))
            {
                player.Message(MessageHud.MessageType.Center, "Requires " + CostText(spec));
                return;
            }
            var prefab = ZNetScene.instance?.GetPrefab(spec.Piece);
            if (prefab == null) { Plugin.Log.LogWarning($"[Pilgrim] Mount piece '{spec.Piece}' not found"); return; }
            zv.ClaimOwnership();
            var go = Object.Instantiate(prefab, ship.transform.TransformPoint(spec.Offset), ship.transform.rotation);
            var nv = go.GetComponent<ZNetView>();
            // A piece without a valid ZNetView cannot be recorded on the ship, so it is destroyed
            // before anything is charged.
            if (nv == null || !nv.IsValid()) { Object.Destroy(go); return; }
            // StartUnlit specs begin with zero fuel in the piece's ZDO.
            if (spec.StartUnlit) nv.GetZDO().Set(ZDOVars.s_fuel, 0f);
            zv.GetZDO().Set(ZdoKey, nv.GetZDO().m_uid);
            zv.GetZDO().Set(PieceZdoKey, spec.Piece);
            var inv = player.GetInventory();
            if (spec.CostIsItem)
            {
                var item = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == spec.ItemToken);
                if (item != null)
                {
                    // Stores the consumed item's prefab so Detach can give back that exact item.
                    zv.GetZDO().Set(ItemZdoKey, ItemUtil.PrefabName(item));
                    inv.RemoveOneItem(item);
                }
            }
            else
                foreach (var (prefabName, amount) in spec.Resources)
                    ItemUtil.RemoveByPrefab(inv, prefabName, amount);
            SetupRiding(ship, go, spec);
            player.Message(MessageHud.MessageType.Center, "Mounted " + spec.Noun);
            Plugin.Log.LogInfo($"[Pilgrim] Mounted {spec.Noun} on {HullName(ship)}");
        }

        /// <summary>
        /// Claims both the ship and the piece, destroys the piece, refunds, then clears all three
        /// ZDO keys so IsAttached reports false afterwards. The spec comes from GetSpec, so the
        /// refund follows the stored piece name.
        /// </summary>
        internal static void Detach(Ship ship, Player player, Spec spec)
        {
            var zv = ship.GetComponent<ZNetView>();
            if (zv == null || !zv.IsValid() || !IsAttached(ship)) return;
            zv.ClaimOwnership();
            var go = Attached(ship);
            if (go != null && ZNetScene.instance != null)
            {
                var nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) nv.ClaimOwnership();
                ZNetScene.instance.Destroy(go);
            }
            var inv = player.GetInventory();
            if (spec.CostIsItem)
            {
                string itemPrefab = zv.GetZDO().GetString(ItemZdoKey, "");
                // When no item prefab was stored, falls back to searching ObjectDB for the item
                // token; an empty result means no refund.
                if (string.IsNullOrEmpty(itemPrefab)) itemPrefab = ResolveItemPrefab(spec.ItemToken);
                if (!string.IsNullOrEmpty(itemPrefab))
                    Refund(player, inv, itemPrefab, 1);
            }
            else
                foreach (var (prefab, amount) in spec.Resources)
                    if (prefab != spec.Fuel)
                        Refund(player, inv, prefab, amount);
            zv.GetZDO().Set(ZdoKey, ZDOID.None);
            zv.GetZDO().Set(ItemZdoKey, "");
            zv.GetZDO().Set(PieceZdoKey, "");
            player.Message(MessageHud.MessageType.Center, "Removed " + spec.Noun);
            Plugin.Log.LogInfo($"[Pilgrim] Removed {spec.Noun} from {HullName(ship)}");
        }

        // What does not fit in the inventory is dropped at the player's feet, so nothing is lost.
        private static void Refund(Player player, Inventory inv, string prefab, int amount)
        {
            // A non-null result from AddItem counts as success; otherwise the full amount is
            // dropped one unit above the player.
            if (inv.AddItem(prefab, amount, 1, 0, 0, "", false, false) != null) return;
            var data = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
            if (data != null) ItemDrop.DropItem(data, amount, player.transform.position + Vector3.up, Quaternion.identity);
        }

        /// <summary>
        /// Finds the first ObjectDB prefab whose shared item name equals the token, or an empty
        /// string if none does.
        /// </summary>
        private static string ResolveItemPrefab(string token)
        {
            var go = ObjectDB.instance?.m_items?.Find(g =>
                g != null && g.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name == token);
            return go != null ? go.name : "";
        }
    }

    /// <summary>
    /// Sits on the mast trigger; EnsureMount sets m_ship right after adding the component.
    /// </summary>
    internal class ShipMountInteract : MonoBehaviour, Hoverable, Interactable
    {
        internal Ship m_ship;

        public string GetHoverName() => "Mast";
        public float GetHoverOffset() => 0f;

        /// <summary>
        /// Shows "Remove" with the current spec's noun when a piece is mounted, otherwise "Mount"
        /// with OfferNoun's choices. Returns an empty string when no option applies.
        /// </summary>
        public string GetHoverText()
        {
            if (m_ship == null) return "";
            if (ShipMount.IsAttached(m_ship))
            {
                var spec = ShipMount.GetSpec(m_ship);
                if (spec == null) return "";
                return "Mast\n[<color=yellow><b>E</b></color>] Remove " + spec.Value.Noun;
            }
            string offer = ShipMount.OfferNoun(m_ship);
            if (string.IsNullOrEmpty(offer)) return "";
            return "Mast\n[<color=yellow><b>E</b></color>] Mount " + offer;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key, a missing ship or a non-player user does nothing and reports the
            // interaction as not handled.
            if (hold || m_ship == null || !(user is Player player)) return false;
            if (ShipMount.IsAttached(m_ship))
            {
                var spec = ShipMount.GetSpec(m_ship);
                if (spec == null) return false;
                ShipMount.Detach(m_ship, player, spec.Value);
            }
            else
            {
                var spec = ShipMount.ChooseForMount(m_ship, player);
                if (spec == null) return false;
                ShipMount.Attach(m_ship, player, spec.Value);
            }
            // Returns true once Attach or Detach was called, even if that call stopped early
            // because the player could not pay.
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }

    /// <summary>
    /// Runs after each ship's fixed update; ships without a spec get no trigger and no riding.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
    static class ShipMountPatch
    {
        static void Postfix(Ship __instance)
        {
            var spec = ShipMount.GetSpec(__instance);
            if (spec == null) return;
            ShipMount.Tick(__instance, spec.Value);
        }
    }
}
