using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Server;

namespace ValheimMMO.Sailing
{
    // Ship upgrades: paid, installed ONLY by the server, stored as a ZDO key on the
    // ship so every machine shows the same thing. The two that change gameplay
    // (rim, cargo) are checked on the server and re-applied from the ship's own
    // state; the two that only look different (sail color, figurehead) never
    // affect a roll.
    //
    // Cargo height and rim health are the two built-in levers: ship containers
    // read m_height when they Awake, and WearNTear health is set from the ship's
    // state. Both are reapplied idempotently from the ZDO, so a ship that reloads
    // keeps them.
    [HarmonyPatch]
    public static class ShipUpgrades
    {
        public const float RimHealth = 0.25f;   // +25% on hull health

        /// <summary>Server transaction: request id, ship zdo id, upgrade id, variant (or ""), what was paid
        /// (prefab:qty pairs joined by commas), the copper, escrow id.</summary>
        public const string ReqRpc = "ValheimMMO_ShipUpg";

        // Upgrade state on the ship. Comma-joined upgrade ids; variant as "id:variant".
        public static readonly int UpgKey = "ValheimMMO.ShipUpg".GetStableHashCode();

        // What the cosmetics offer.
        public static readonly string[] SailColors = { "red", "blue", "black", "white", "green" };
        private static readonly Dictionary<string, Color> Colors = new Dictionary<string, Color>
        {
            { "red", new Color(0.75f, 0.18f, 0.14f) },
            { "blue", new Color(0.2f, 0.35f, 0.75f) },
            { "black", new Color(0.18f, 0.18f, 0.2f) },
            { "white", new Color(1f, 1f, 0.97f) },
            { "green", new Color(0.25f, 0.55f, 0.25f) }
        };
        public static readonly string[] Trophies =
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
        };

        public static readonly List<ShipUpgradeDef> All = new List<ShipUpgradeDef>
        {
            new ShipUpgradeDef { Id = "rim", Name = "Shield rim",
                Description = "A row of shields along the gunwale: +" +
                    Mathf.RoundToInt(RimHealth * 100f) + "% hull health." },
            new ShipUpgradeDef { Id = "cargo", Name = "Cargo hold",
                Description = "Lashings and a deeper hold: one more row of cargo." },
            new ShipUpgradeDef { Id = "sail", Name = "Sail color",
                Description = "A dyed sail. Looks only.", Cosmetic = true, Variants = SailColors },
            new ShipUpgradeDef { Id = "figurehead", Name = "Figurehead",
                Description = "A boss trophy mounted on the prow (the trophy is used up). Looks only.",
                Cosmetic = true, Variants = Trophies }
        };

        public static ShipUpgradeDef Get(string id)
        {
            return All.FirstOrDefault(u => u.Id == id);
        }

        // Server-side log of upgrade requests, the last 50.
        public static readonly List<string> Log = new List<string>();

        // What a ship is wearing right now, read from its ZDO. Never null.
        public static List<string> Installed(ZDO zdo)
        {
            // A null ZDO or a missing key gives an empty list. Empty entries such as those in ",,"
            // are dropped.
            return zdo == null ? new List<string>() : zdo.GetString(UpgKey, "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public static bool Has(ZDO zdo, string id)
        {
            // An entry matches either the bare id or "id:" followed by something. Example:
            // "sail:red" counts as having "sail".
            return Installed(zdo).Any(x => x == id || x.StartsWith(id + ":", StringComparison.Ordinal));
        }

        public static string VariantOf(ZDO zdo, string id)
        {
            // Example: "figurehead:TrophyEikthyr" yields "TrophyEikthyr". This is null when the
            // upgrade is absent.
            return Installed(zdo).Where(x => x.StartsWith(id + ":", StringComparison.Ordinal))
                .Select(x => x.Substring(id.Length + 1)).FirstOrDefault();
        }

        /// <summary>What an upgrade of this tier costs in materials, on top of the copper.</summary>
        public static Dictionary<string, int> Materials(string id, string variant, int tier)
        {
            var m = new Dictionary<string, int>();
            switch (id)
            {
                case "rim":
                    // Tier 1 or lower uses the first row, and tier 3 or above uses the last.
                    if (tier <= 1) { m["BronzeNails"] = 20; m["Wood"] = 10; }
                    else if (tier == 2) { m["IronNails"] = 30; m["FineWood"] = 10; }
                    else { m["IronNails"] = 40; m["YggdrasilWood"] = 10; }
                    break;
                case "cargo":
                    if (tier <= 1) { m["Wood"] = 20; m["DeerHide"] = 6; }
                    else if (tier == 2) { m["FineWood"] = 20; m["TrollHide"] = 4; }
                    else { m["YggdrasilWood"] = 20; m["LoxPelt"] = 4; }
                    break;
                case "figurehead":
                    // The figurehead costs one of the chosen trophy. The sail has no materials and
                    // falls through to an empty dictionary.
                    if (!string.IsNullOrEmpty(variant)) m[variant] = 1;   // the trophy itself
                    break;
            }
            return m;
        }

        /// <summary>The copper price: only the sail color costs copper, more for higher tiers.</summary>
        public static long Copper(string id, int tier)
        {
            // Example: a tier 2 ship pays 10000 copper for a sail color.
            if (id == "sail") return tier <= 1 ? 2000L : tier == 2 ? 10000L : 50000L;
            return 0L;
        }

        public static string Describe(string id, string variant, int tier)
        {
            var parts = Materials(id, variant, tier).Select(kv => kv.Value + " " + ItemName(kv.Key)).ToList();
            long copper = Copper(id, tier);
            if (copper > 0) parts.Add(Economy.Format(copper, false));
            // An upgrade with no materials and no copper reads "free".
            return parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "free";
        }

        public static string ItemName(string prefab)
        {
            // Falls back to the raw prefab name when ObjectDB, the item or Localization is
            // unavailable.
            var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var item = p != null ? p.GetComponent<ItemDrop>() : null;
            return item != null && Localization.instance != null
                ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>Why this ship can't take this upgrade right now, or null. Server-side;
        /// the client runs the same test first so a refusal costs one message.</summary>
        public static string Check(Ship ship, ZDO zdo, string id, string variant, int tier)
        {
            ShipUpgradeDef def = Get(id);
            if (def == null || ship == null || zdo == null) return "There is no such upgrade.";

            int shipTier = SailingCatalog.TierFor(ship);
            if (shipTier == 0) return "Rafts take no upgrades.";
            // The player's tier must be at least the ship's tier.
            if (tier < shipTier) return SailingCatalog.Refusal(ship, tier);

            // A variant upgrade needs one of its listed variants; a null variant is never listed.
            // Plain upgrades fit once, while variant upgrades may be refitted with a different
            // variant.
            if (def.Variants.Length > 0 && !def.Variants.Contains(variant)) return "Pick one of the choices.";
            if (def.Variants.Length == 0 && Has(zdo, id)) return "This " + SailingCatalog.ShipName(ship)
                + " already has a " + def.Name.ToLowerInvariant() + ".";
            if (def.Variants.Length > 0 && VariantOf(zdo, id) == variant) return "It already has that.";
            if (zdo.GetLong(ZDOVars.s_user, 0L) != 0L) return "Not while someone holds the helm.";
            return null;
        }

        // ------------------------------------------------------------------
        // Server: serve the RPC.
        // ------------------------------------------------------------------

        private static ZRoutedRpc _registeredOn;

        public static void ServerTick()
        {
            if (!SailingServer.Active || ZRoutedRpc.instance == null)
            {
                // The remembered instance is cleared only once ZNet is gone, so the next session
                // registers the handler again.
                if (ZNet.instance == null) _registeredOn = null;   // new session: register again
                return;
            }
            // Registration happens once per ZRoutedRpc instance, and later ticks skip it.
            if (_registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZPackage>(ReqRpc, RPC_Upgrade);
        }

        private static void RPC_Upgrade(long sender, ZPackage pkg)
        {
            int reqId = pkg.ReadInt();
            ZDOID shipId = pkg.ReadZDOID();
            string upg = pkg.ReadString();
            string variant = pkg.ReadString();
            string paid = pkg.ReadString();
            long copper = pkg.ReadLong();
            long escrowId = pkg.ReadLong();
            string name = SailingServer.NameOf(sender);

            Action<bool, string> reply = (ok, why) =>
            {
                Log.Add(string.Format("{0:HH:mm:ss} {1}: {2}:{3} on {4} {5}", DateTime.UtcNow,
                    name, upg, variant, shipId, ok ? "installed" : "refused: " + why));
                // Only the newest 50 entries are kept, and the oldest is dropped first.
                if (Log.Count > 50) Log.RemoveAt(0);

                var r = new ZPackage();
                r.Write("upgrade");
                r.Write(reqId);
                r.Write(ok);
                // Null means success. The ?? binds looser than +, so the success text is the
                // upgrade name plus " fitted.".
                r.Write(why ?? Get(upg)?.Name + " fitted.");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimMMO_SailingReply", r);
            };

            if (name == null) { EscrowLedger.End(sender, escrowId, true, "Unknown player."); reply(false, "Unknown player."); return; }

            var pay = new EscrowClaim();
            Ship ship = ShipOf(shipId);
            // The escrow claim is priced from the server's view of the ship's tier. If the ship or
            // upgrade is unknown, the claim stays empty and InstallProblem refuses.
            if (ship != null && Get(upg) != null)
            {
                int tier = SailingCatalog.TierFor(ship);
                pay.Gold = Copper(upg, tier);
                foreach (var mat in Materials(upg, variant, tier))
                {
                    var p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(mat.Key) : null;
                    var item = p != null ? p.GetComponent<ItemDrop>() : null;
                    // Materials whose prefab is not found are left out of the claim.
                    if (item != null) pay.Add(EscrowItems.Key(mat.Key, item.m_itemData.m_quality), mat.Value);
                }
            }
            EscrowPurchase.Run(sender, name, "ship upgrade " + upg, pay, escrowId,
                () => InstallProblem(sender, name, shipId, upg, variant, paid, copper),
                () => Install(sender, name, shipId, upg, variant, paid, copper), reply);
        }

        private static Ship ShipOf(ZDOID shipId)
        {
            GameObject inst = ZDOMan.instance.GetZDO(shipId) != null && ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(shipId) : null;
            return inst != null ? inst.GetComponent<Ship>() : null;
        }

        /// <summary>Why this install cannot happen right now, or null (runs at commit).</summary>
        public static string InstallProblem(long peer, string name, ZDOID shipId, string upg,
            string variant, string paid, long copper)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(shipId);
            Ship ship = ShipOf(shipId);
            if (ship == null) return "That ship is out of reach.";
            var pos = ValheimMMO.Pets.PetServer.PositionOf(peer);
            // The player must be within 15 m of the ship. An unknown position is refused.
            if (!pos.HasValue || Vector3.Distance(pos.Value, ship.transform.position) > 15f) return "Stand by the ship to fit it.";
            int playerTier = SailingServer.TierOf(name);
            string refusal = Check(ship, zdo, upg, variant, playerTier);
            if (refusal != null) return refusal;

            int shipTier = SailingCatalog.TierFor(ship);
            // The price is recomputed at the ship's tier and compared as text, so the client must
            // build the paid string with the same sorted Paid format. Example:
            // "BronzeNails:20,Wood:10" with copper 0 for a tier 1 rim.
            if (paid != Paid(Materials(upg, variant, shipTier)) || copper != Copper(upg, shipTier))
                return "The price has changed; try again.";
            return null;
        }

        /// <summary>The transaction. Re-validated; never trusts the client.</summary>
        public static string Install(long peer, string name, ZDOID shipId, string upg,
            string variant, string paid, long copper)
        {
            // The checks run again at commit, so a ship that moved, changed tier or got the
            // upgrade since the request is refused here.
            string why = InstallProblem(peer, name, shipId, upg, variant, paid, copper);
            if (why != null) return why;

            ZDO zdo = ZDOMan.instance.GetZDO(shipId);
            Ship ship = ShipOf(shipId);

            // Any earlier entry for this upgrade, plain or "id:variant", is dropped first, so a
            // new sail color replaces the old one and each id appears at most once.
            var installed = Installed(zdo).Where(x => x != upg && !x.StartsWith(upg + ":", StringComparison.Ordinal)).ToList();
            installed.Add(Get(upg).Variants.Length > 0 ? upg + ":" + variant : upg);

            ZdoTake.ToServer(zdo);
            string csv = string.Join(",", installed.ToArray());
            zdo.Set(UpgKey, csv);
            Refresh(ship);
            Announce(shipId, csv);
            return null;
        }

        // ------------------------------------------------------------------
        // Apply from state (every machine). Idempotent.
        // ------------------------------------------------------------------

        // Besides setting the ZDO key, the server announces a fitted upgrade to
        // everyone as a routed RPC, so every machine refreshes the ship at once.
        private static void Announce(ZDOID shipId, string csv)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write("shipupg");
            pkg.Write(shipId);
            pkg.Write(csv ?? "");
            // Target 0 sends the announcement to every peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ValheimMMO_SailingReply", pkg);
        }

        public static void OnAnnounced(ZDOID shipId, string csv)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(shipId);
            if (zdo == null) return;
            // Only the owner writes the key, and only when it differs. Other machines just refresh
            // from what they have.
            if (zdo.IsOwner() && zdo.GetString(UpgKey, "") != csv) zdo.Set(UpgKey, csv);
            Ship ship = ShipOf(shipId);
            if (ship != null) Refresh(ship);
        }

        /// <summary>What was paid, as prefab:qty pairs sorted by prefab and joined by commas.</summary>
        public static string Paid(Dictionary<string, int> m)
        {
            // Sorting by prefab makes the string independent of dictionary order. Example:
            // {Wood:10, BronzeNails:20} becomes "BronzeNails:20,Wood:10".
            return string.Join(",", m.OrderBy(kv => kv.Key).Select(kv => kv.Key + ":" + kv.Value).ToArray());
        }

        public static void AdminSet(ZDO zdo, string csv)
        {
            ZdoTake.ToServer(zdo);
            zdo.Set(UpgKey, csv ?? "");
        }

        private sealed class Applied
        {
            public string Upgrades;
            /// <summary>
            /// -1 means not yet captured.
            /// </summary>
            public float BaseHealth = -1f;
            public float BuiltMul = -1f;
            public GameObject Figurehead;
            public string SailColor;
            public bool CargoDone;
        }

        // Re-read every couple of seconds: the build health multiplier can change
        // after the ship spawns, and other ships can load.
        public static void Refresh(Ship ship)
        {
            ZNetView nview = ship.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null) return;                      // a ghost (removed from the world)
            Applied a = AppliedTo.GetOrCreateValue(ship);
            var upgrades = zdo.GetString(UpgKey, "");
            // A missing build multiplier counts as 1, and the value is held within 1 to
            // MaxHealthFactor.
            float built = Mathf.Clamp(zdo.GetFloat(ShipPatches.BuiltKey, 1f), 1f, SailingCatalog.MaxHealthFactor);
            // Nothing is reapplied unless the upgrade string or the build multiplier changed, or a
            // cargo, sail or figurehead pass is still outstanding. The
            // -1 starting values can never equal a clamped multiplier of at least 1, so the first
            // pass always runs.
            string sail = VariantOf(zdo, "sail"), fig = VariantOf(zdo, "figurehead");
            bool pending = (Has(zdo, "cargo") && !a.CargoDone) || sail != a.SailColor
                || (fig != null ? "ValheimMMO_Figurehead_" + fig : null) != (a.Figurehead != null ? a.Figurehead.name : null);
            if (!pending && upgrades == a.Upgrades && Mathf.Approximately(built, a.BuiltMul)) return;
            a.Upgrades = upgrades;
            a.BuiltMul = built;

            WearNTear wnt = ship.GetComponent<WearNTear>();
            if (wnt != null)
            {
                // Base health is captured once, from the value before any multiplier, and every
                // later pass recomputes from it so refreshes never compound. Example: base 1000,
                // built 1.5, rim fitted gives 1000 * 1.5 * 1.25 = 1875.
                if (a.BaseHealth < 0f) a.BaseHealth = wnt.m_health;
                wnt.m_health = a.BaseHealth * built * (Has(zdo, "rim") ? 1f + RimHealth : 1f);
            }
            // CargoDone stays false while Cargo fails, so it is tried again on a later pass. Once
            // true, it is not rerun for this Ship instance.
            if (Has(zdo, "cargo") && !a.CargoDone) a.CargoDone = Cargo(ship);
            Sail(ship, a, VariantOf(zdo, "sail"));
            Figurehead(ship, a, VariantOf(zdo, "figurehead"));
        }

        // A ship's container wakes with the extra row when the ship has the cargo hold.
        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPrefix]
        private static void Container_Awake(Container __instance)
        {
            if (__instance.m_rootObjectOverride == null || __instance.m_rootObjectOverride.GetComponent<Ship>() == null) return;
            ZNetView nview = __instance.m_rootObjectOverride.GetComponent<ZNetView>();
            ZDO zdo = nview != null ? nview.GetZDO() : null;
            // As a prefix this runs before Awake, so the inventory is built with the extra row
            // from the start.
            if (zdo != null && Has(zdo, "cargo")) __instance.m_height += 1;
        }

        // Raises a live ship's cargo inventory to one row above its prefab's, for
        // ships whose container woke before the upgrade was fitted.
        private static bool Cargo(Ship ship)
        {
            Container c = ship.GetComponentInChildren<Container>();
            Inventory inv = c != null ? c.GetInventory() : null;
            int? baseRows = BaseRows(ship);
            if (inv == null || !baseRows.HasValue) return false;
            // This only raises the height. If the Awake prefix already added the row, nothing
            // changes. Example: prefab 2 rows, live 2 rows, so it becomes 3.
            if (inv.GetHeight() < baseRows.Value + 1)
            {
                // The inventory's height field is set by reflection, and the container's own
                // m_height is kept in step with it.
                Traverse.Create(inv).Field("m_height").SetValue(baseRows.Value + 1);
                c.m_height = baseRows.Value + 1;
            }
            return true;
        }

        private static int? BaseRows(Ship ship)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(ship.gameObject));
            Container c = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            // Base rows come from the prefab, not the live container, so an upgraded height is
            // never counted as the base. This is null when the prefab has no container, and Cargo
            // then returns false.
            return c != null ? c.m_height : (int?)null;
        }

        // ------------------------------------------------------------------
        // Cosmetics (applied locally on every machine from the ship's state).
        // ------------------------------------------------------------------

        private static void Sail(Ship ship, Applied a, string color)
        {
            if (color == a.SailColor) return;
            List<Renderer> found = SailRenderers(ship);
            if (found.Count == 0) return;   // not rendered near enough yet; retried every 2s
            a.SailColor = color;
            // No sail variant, or an unknown color, tints the sail white.
            Color tint = color != null && Colors.TryGetValue(color, out Color c) ? c : Color.white;
            // Reading Renderer.materials gives this renderer its own material copies, so the tint
            // does not reach other ships sharing the material.
            foreach (Renderer r in found)
                foreach (Material m in r.materials)
                    if (m != null && m.HasProperty("_Color")) m.color = tint;
        }

        // The sail's renderers: those under the sail object, those of the sail cloth
        // and its source renderers, then any renderer named like a sail (or under
        // one), leaving out our own objects and particle renderers.
        private static List<Renderer> SailRenderers(Ship ship)
        {
            var found = new List<Renderer>();
            void add(Renderer r)
            {
                // The three sources overlap, so duplicates are skipped. Particle renderers are
                // never tinted.
                if (r != null && !found.Contains(r) && !(r is ParticleSystemRenderer)) found.Add(r);
            }

            if (ship.m_sailObject != null)
                foreach (Renderer r in ship.m_sailObject.GetComponentsInChildren<Renderer>(true)) add(r);

            Component cloth = AccessTools.Field(typeof(Ship), "m_sailCloth")?.GetValue(ship) as Component;
            if (cloth != null)
            {
                foreach (Renderer r in cloth.GetComponentsInChildren<Renderer>(true)) add(r);
                object data = AccessTools.Property(cloth.GetType(), "SerializeData")?.GetValue(cloth, null);
                if ((data != null ? AccessTools.Field(data.GetType(), "sourceRenderers")?.GetValue(data) : null) is System.Collections.IEnumerable enumerable)
                    foreach (object o in enumerable) add(o as Renderer);
            }

            foreach (Renderer r in ship.GetComponentsInChildren<Renderer>(true))
            {
                Transform t = r.transform;
                if ((t.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     (t.parent != null && t.parent.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0)) &&
                    !t.name.StartsWith("ValheimMMO_", StringComparison.Ordinal))
                    add(r);
            }
            return found;
        }

        private static void Figurehead(Ship ship, Applied a, string trophy)
        {
            // The figurehead's object name doubles as its state. The same trophy is a no-op, and a
            // different one or none replaces it.
            string want = trophy != null ? "ValheimMMO_Figurehead_" + trophy : null;
            string key = a.Figurehead != null ? a.Figurehead.name : null;
            if (want == key) return;

            if (a.Figurehead != null) UnityEngine.Object.Destroy(a.Figurehead);
            a.Figurehead = null;
            if (want == null || ObjectDB.instance == null) return;

            // The trophy item's "attach" visual, stripped of colliders and
            // rigidbodies and welded ahead of the ship's float collider.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(trophy);
            Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
            if (attach == null || ship.m_floatCollider == null) return;

            Transform fp = ship.m_floatCollider.transform;
            // The figurehead sits half the float collider's length plus 0.2 ahead of its centre,
            // and 1.4 up along the ship's up axis. Example: a length of 10 puts it 5.2 ahead.
            Vector3 pos = fp.position + fp.forward * (ship.m_floatCollider.size.z * 0.5f + 0.2f) + ship.transform.up * 1.4f;
            GameObject fig = UnityEngine.Object.Instantiate(attach.gameObject, pos,
                Quaternion.LookRotation(ship.transform.forward, ship.transform.up));
            fig.name = want;

            // Colliders are removed so the figurehead cannot collide with the hull or with
            // players.
            foreach (Collider c in fig.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            // The figurehead must move with the hull, so its rigidbodies go.
            foreach (Rigidbody rb in fig.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.Destroy(rb);
            // The world pose is kept while parenting, so the placement computed above holds.
            fig.transform.SetParent(ship.transform, true);
            a.Figurehead = fig;
        }
        public static object AppliedState(Ship ship)
        {
            Applied a = AppliedTo.GetOrCreateValue(ship);
            Container c = ship.GetComponentInChildren<Container>();
            return new
            {
                Upgrades = a.Upgrades,
                BaseHealth = a.BaseHealth,
                BuiltMul = a.BuiltMul,
                Health = ship.GetComponent<WearNTear>()?.m_health ?? 0f,
                Rows = c?.GetInventory()?.GetHeight() ?? 0,
                BaseRows = BaseRows(ship) ?? 0,
                SailColor = a.SailColor,
                Figurehead = a.Figurehead != null ? a.Figurehead.name : null
            };
        }

        /// <summary>
        /// Keyed by object identity and held weakly, so the applied state dies with the Ship. A
        /// reloaded ship gets a fresh entry and recaptures its base health.
        /// </summary>
        private static readonly ConditionalWeakTable<Ship, Applied> AppliedTo = new ConditionalWeakTable<Ship, Applied>();

        // Per-tick driver.
        private static float _nextRefresh;

        public static void Tick()
        {
            if (Time.time < _nextRefresh || ZNetScene.instance == null) return;
            _nextRefresh = Time.time + 2f;
            // Iterating a copied list means the loop is unaffected if the instance list changes,
            // and the null test skips destroyed Ships.
            foreach (IMonoUpdater u in Ship.Instances.ToList())
                if (u is Ship ship && ship != null) Refresh(ship);
        }
    }
}
