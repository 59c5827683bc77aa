using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Server.Visit;
using ValheimMMO.Territory;
using ValheimMMO.World.Roads;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// What a ward, or a portal outside a ward, costs to put where it is: the closer to a camp's,
    /// city's or site's no-build area, or to a road, the more expensive. The price falls in a
    /// straight line from Near to Far over Range metres.
    ///
    /// The client pays when it places the piece (the gold and a Landmark Scroll go through
    /// EscrowClient) and sends ward_pay. The server expects a payment for every priced ward or
    /// portal placed, matches the two by peer and spot, and takes the piece down if the payment
    /// is short or never comes. A payment with no piece behind it is refunded.
    /// </summary>
    [HarmonyPatch]
    public static class WardPrice
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Range;
        public static ConfigEntry<float> RoadWeight;
        public static ConfigEntry<int> NearCopper;
        public static ConfigEntry<int> FarCopper;
        public static ConfigEntry<int> MinCopper;

        // How long a placed ward or portal waits for its payment before it is taken down (seconds)
        public const float PayWindow = 45f;
        /// <summary>
        /// Holds the amount paid, written on the piece's ZDO.
        /// </summary>
        public const string PaidKey = "mmo_paid";

        static float _next;
        // The player's level as the server last told it (0 = not known yet)
        public static int ClientLevel;
        /// <summary>
        /// Carries the price, scroll and spot from the TryPlacePiece prefix to its postfix.
        /// </summary>
        static long _pendingPrice;
        static bool _pendingScroll;
        static Vector3 _pendingAt;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Territory", "WardPriceEnabled", true,
                "Wards, and portals outside a ward, cost gold by how close they are to camps, sites and roads (docs/ROADS.md)");
            NearCopper = ServerConfig.Bind(config, "Territory", "WardPriceNear", 200000,
                "The price right outside a camp's, city's or site's no-build area, in copper (200000 = 20 g); the same for every player");
            FarCopper = ServerConfig.Bind(config, "Territory", "WardPriceFar", 1000,
                "The price Range m or more from every no-build area and road, in copper (1000 = 10 s)");
            Range = ServerConfig.Bind(config, "Territory", "WardPriceRange", 400f,
                "Metres beyond a no-build area (or a road's edge) over which the price falls in a straight line from Near to Far");
            RoadWeight = ServerConfig.Bind(config, "Territory", "WardPriceRoadWeight", 0.5f,
                "How much a road counts against a camp (0.5: a road right beside you is half the near price)");
            MinCopper = ServerConfig.Bind(config, "Territory", "WardPriceMinCopper", 10,
                "The least a ward costs (copper)");
        }

        /// <summary>
        /// Counts as on before Bind has run.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        // 1 right at the edge, 0 at Range metres or further
        public static float Fall(float d)
            => 1f - Mathf.Clamp01(Mathf.Max(0f, d) / Mathf.Max(1f, Range?.Value ?? 400f));

        // How much of the near price applies at p, and what is closest
        public static float Share(Vector3 p, out string near, out float metres)
        {
            near = null;
            metres = float.MaxValue;
            var share = 0f;
            var range = Range?.Value ?? 400f;
            foreach (var area in CampNoBuild.Areas)
            {
                // Distance is measured from the edge of the no-build area, and anywhere inside it
                // counts as 0. Example: radius 50 with the centre 120 m away gives d = 70, so
                // Fall(70) = 1 − 70/400 = 0.825.
                var d = Mathf.Max(0f, Utils.DistanceXZ(area.Center, p) - area.Radius);
                if (d > range) continue;
                var s = Fall(d);
                if (s > share)
                {
                    share = s;
                    near = area.Name;
                    metres = d;
                }
            }
            var road = RoadNet.DistanceToRoad(p, range);
            // float.MaxValue is read as no road within range.
            if (road < float.MaxValue)
            {
                // RoadWeight is clamped to 0..1, so a road never costs more than a camp at the
                // same distance. Right at a road with weight 0.5, the share is 0.5.
                var s = Fall(road) * Mathf.Clamp01(RoadWeight?.Value ?? 0.5f);
                // Only a strictly higher share takes over. When nothing is in range, near stays
                // null, metres stays float.MaxValue and the share is 0, which is the Far price.
                if (s > share)
                {
                    share = s;
                    near = "the road";
                    metres = road;
                }
            }
            return share;
        }

        public static long Price(int level, Vector3 p, out string near, out float metres)
            => PriceForShare(Share(p, out near, out metres));

        public static long PriceForShare(float share)
        {
            long near = NearCopper?.Value ?? 200000;
            long far = FarCopper?.Value ?? 1000;
            // The price runs in a straight line from Far at share 0 to Near at share 1, and never
            // drops below MinCopper. With the defaults, share 0.5 gives 1000 + 199000 × 0.5 =
            // 100500c.
            return Math.Max(MinCopper?.Value ?? 10, (long)Math.Round(far + (double)(near - far) * Mathf.Clamp01(share)));
        }

        public static long Price(int level, Vector3 p) => Price(level, p, out _, out _);

        // The price by distance from a camp and from a road, for the admin screens
        public static object Curve()
        {
            var metres = new[] { 0f, 50f, 100f, 200f, 300f, 400f, 500f };
            var roadWeight = RoadWeight?.Value ?? 0.5f;
            return new
            {
                Metres = metres,
                Camp = metres.Select(d => PriceForShare(Fall(d))).ToArray(),
                Road = metres.Select(d => PriceForShare(Fall(d) * roadWeight)).ToArray()
            };
        }

        // A ward is always charged; a portal only outside a ward.
        public static bool Charged(bool ward, bool coveredByWard) => ward || !coveredByWard;

        // What a placement is charged after the Landmark Scroll: the scroll halves the price of a
        // ward that doesn't extend the player's own. Portals are full price regardless.
        public static long Payable(long full, bool ward, bool extendsOwn, bool scroll)
            => scroll && ward && !extendsOwn ? LandmarkScroll.Halve(full) : full;

        // The highest level among the account's characters (1 if none)
        public static int LevelOfAccount(string account)
        {
            if (string.IsNullOrEmpty(account)) return 1;
            var level = 1;
            foreach (var c in CharacterServer.All)
                if (c.Account == account && c.Level > level) level = c.Level;
            return level;
        }

        static void Note(string line)
        {
            Plugin.Log.LogInfo("Ward price: " + line);
            Log.Add($"{DateTime.UtcNow:HH:mm:ss} {line}");
            // Only the last 60 lines are kept.
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        // Server: a ward or portal was placed; wait for its payment.
        internal static void Expect(long peer, ZDO zdo, Vector3 pos, bool ward, string account)
        {
            if (!On || zdo == null || VisitHost.Refuse(peer, "build") != null) return;
            // For a ward, the cover check can't change the outcome, because Charged is true for
            // any ward.
            if (!Charged(ward, PortalWard.CoveredByWard(pos, ward ? zdo.m_uid : ZDOID.None))) return;
            var price = Price(LevelOfAccount(account), pos);
            var extends = ward && TerritoryServer.ExtendsOwnWard(zdo, CharacterServer.CharacterOf(peer), account);
            Pending.Add(new Waiting
            {
                Zdo = zdo.m_uid, Peer = peer, Price = price, Pos = pos,
                Until = Time.time + PayWindow, Ward = ward, Extends = extends
            });
            Note(string.Format("{0} at {1:0},{2:0} waits for {3}c from peer {4}{5}",
                ward ? "ward" : "portal", pos.x, pos.z, price, peer, extends ? " (extends the player's own ward)" : ""));
            // A confirmed payment may already be waiting when the placement is reported, so
            // matching runs straight away.
            Match();
        }

        // Server: the client's ward_pay. The gold (and the scroll) is held in escrow; the payment
        // only counts once the escrow confirms it.
        internal static void Pay(long peer, string me, ZPackage pkg)
        {
            var pos = pkg.ReadVector3();
            var amount = pkg.ReadLong();
            var clientId = pkg.ReadLong();
            // A packet that ends after the client id counts as paid without the scroll.
            var scroll = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
            if (amount <= 0) return;
            var paid = new Paid { Peer = peer, Amount = amount, Pos = pos, At = Time.time, ClientId = clientId, Scroll = scroll };
            // The payment is listed before Hold, so a confirm that arrives during Hold still finds
            // it for Match.
            Payments.Add(paid);
            var claim = new EscrowClaim { Gold = amount };
            if (scroll)
                claim.Add(LandmarkScroll.KeyIn(CharacterServer.BaselineOf(peer)?.Stacks) ?? LandmarkScroll.MissingKey, 1);
            var error = EscrowLedger.Hold(peer, "ward price", claim, () =>
            {
                paid.Confirmed = true;
                EscrowLedger.End(peer, clientId, false, null);
                Match();
            }, why =>
            {
                Payments.Remove(paid);
                EscrowLedger.End(peer, clientId, true, why);
                Note($"{me}'s payment of {amount}c dropped: {why}");
            });
            // A non-null result means Hold refused up front. The payment is dropped and the escrow
            // is ended as failed.
            if (error != null)
            {
                Payments.Remove(paid);
                EscrowLedger.End(peer, clientId, true, error);
                Note($"{me}'s payment of {amount}c refused: {error}");
            }
        }

        static void Match()
        {
            foreach (var w in Pending.ToList())
            {
                // A match takes the first confirmed, unmatched payment from the same peer within
                // 1.5 m horizontally. Pending is walked over a copy because matched entries are
                // removed during the loop.
                var paid = Payments.FirstOrDefault(x => x.Confirmed && !x.Matched && x.Peer == w.Peer && Utils.DistanceXZ(x.Pos, w.Pos) < 1.5f);
                if (paid == null) continue;
                Pending.Remove(w);
                paid.Matched = true;
                Payments.Remove(paid);
                var zdo = ZDOMan.instance?.GetZDO(w.Zdo);
                var due = Payable(w.Price, w.Ward, w.Extends, paid.Scroll);
                // Up to 5% short still counts. Example: due 100500 accepts anything from 95475c
                // up.
                if (paid.Amount < (long)Math.Floor(due * 0.95))
                {
                    // A short payment is handed back in full, never kept, and the piece comes
                    // down.
                    Refund(paid.Peer, paid.Amount, "the price there is higher", paid.Scroll);
                    TakeDown(w, "The price there is " + Economy.Format(due, false) + ": your ward or portal was taken down and the "
                        + Economy.Format(paid.Amount, false) + " handed back" + (paid.Scroll ? ", with your Landmark Scroll" : "") + ".");
                }
                else
                {
                    // The paid amount is written only when the server owns the ZDO or no one does.
                    if (zdo != null && (zdo.GetOwner() == 0 || zdo.IsOwner())) zdo.Set(PaidKey, paid.Amount);
                    Note(string.Format("{0} at {1:0},{2:0} paid {3}c{4}",
                        w.Ward ? "ward" : "portal", w.Pos.x, w.Pos.z, paid.Amount, paid.Scroll ? " with the Landmark Scroll" : ""));
                }
            }
        }

        // Server, once a second: match, take down what wasn't paid, refund what paid for nothing.
        public static void Tick()
        {
            // This runs at most once a second.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            Match();
            // A placement left unpaid for PayWindow (45 s) is taken down.
            foreach (var w in Pending.Where(w => Time.time > w.Until).ToList())
            {
                Pending.Remove(w);
                TakeDown(w, "Its price (" + Economy.Format(w.Price, false) + ") wasn't paid, so it was taken down.");
            }
            // A confirmed payment that matched no piece within 60 s of arriving is refunded, with
            // the scroll if one was spent.
            foreach (var p in Payments.Where(p => p.Confirmed && !p.Matched && Time.time - p.At > 60f).ToList())
            {
                Payments.Remove(p);
                Refund(p.Peer, p.Amount, "no ward or portal was placed", p.Scroll);
            }
            // A payment the escrow never confirmed is forgotten after 60 s, and no refund is made
            // for it here.
            Payments.RemoveAll(p => !p.Confirmed && Time.time - p.At > 60f);
        }

        static void TakeDown(Waiting w, string why)
        {
            var zdo = ZDOMan.instance?.GetZDO(w.Zdo);
            Note(string.Format("took down the {0} at {1:0},{2:0}: {3}", w.Ward ? "ward" : "portal", w.Pos.x, w.Pos.z, why));
            // The peer is told even when the ZDO is already gone.
            TerritoryServer.TellPeer(w.Peer, why);
            if (zdo == null) return;
            var view = ZNetScene.instance?.FindInstance(zdo);
            var piece = view != null ? view.GetComponent<Piece>() : null;
            // Dropping the resources hands the piece's materials back before it is removed.
            if (piece != null) piece.DropResources(null);
            // The server takes ownership of the ZDO before destroying it.
            zdo.SetOwner(ZDOMan.GetSessionID());
            // A loaded instance is destroyed through the scene. Otherwise only the ZDO is
            // destroyed.
            if (view != null)
            {
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            ZDOMan.instance.DestroyZDO(zdo);
        }

        static void Refund(long peer, long amount, string why, bool scroll = false)
        {
            var character = CharacterServer.CharacterOf(peer);
            if (character == null) return;
            CharacterServer.Credit(character, amount, 0, 0);
            TerritoryServer.SendRefund(peer, amount, why, scroll);
            Note(string.Format("refunded {0}c{1} to {2}: {3}", amount, scroll ? " and the Landmark Scroll" : "", character, why));
        }

        // What the server is waiting for and holding, for the admin screens
        public static object ServerState() => new
        {
            On,
            Pending = Pending.Select(w => new
            {
                Zdo = w.Zdo.ToString(), w.Price, w.Ward, w.Extends, X = w.Pos.x, Z = w.Pos.z, Left = w.Until - Time.time
            }).ToArray(),
            Payments = Payments.Select(p => new
            {
                p.Amount, p.Confirmed, p.Scroll, X = p.Pos.x, Z = p.Pos.z
            }).ToArray(),
            Log = Log.ToArray()
        };

        // What a ward costs, in the UI, at the proposed spot (0 = free or no cost to show)
        public static long ClientPrice(Piece piece, Vector3 at, out string line)
            => ClientPrice(piece, at, out line, out _);

        // Whether the spot sits flush against a ward of the player's own side.
        public static bool ExtendsOwn(Vector3 at) => Access.Wards().Any(a =>
        {
            // Only player wards of the local player's own side count.
            if (a != null && Access.IsPlayerWard(a) && a.GetComponent<ZNetView>()?.GetZDO() is { } d
                && WardZoneClient.IsSameSide(d)) return Access.SquaresFlush(a.transform.position, at);
            return false;
        });

        public static long ClientPrice(Piece piece, Vector3 at, out string line, out bool scroll)
        {
            line = null;
            scroll = false;
            if (!On || !TerritoryClient.Active || piece == null || GmBypass.Local
                || (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat())) return 0;
            var isWard = Access.WardPrefabs.Contains(Utils.GetPrefabName(piece.gameObject));
            var isPortal = Access.PortalPrefabs.Contains(Utils.GetPrefabName(piece.gameObject));
            if (!isWard && !isPortal) return 0;

            // A portal inside a ward is free.
            if (!Charged(isWard, PortalWard.CoveredByWard(at, ZDOID.None))) { line = "No price inside a ward."; return 0; }
            // The level comes from the server when known, otherwise from the local player, and is
            // at least 1.
            var price = Price(ClientLevel > 0 ? ClientLevel : Mathf.Max(1, ProgressionGuard.LevelOf(Player.m_localPlayer)), at, out var near, out var metres);
            line = near != null && metres < float.MaxValue
                ? $"Price here: {Economy.Format(price, true)} ({Mathf.RoundToInt(metres)} m from {near}; cheaper further away)"
                : $"Price here: {Economy.Format(price, true)} (far from camps and roads)";
            if (isWard && LandmarkScroll.Find(Player.m_localPlayer) != null)
            {
                if (ExtendsOwn(at)) line += "\nLandmark Scroll: not for extending a ward";
                else
                {
                    scroll = true;
                    var full = price;
                    // extendsOwn is false here because this branch already excludes extending a
                    // ward.
                    price = Payable(full, isWard, false, true);
                    line = $"Price here: {Economy.Format(price, true)} (full price {Economy.Format(full, true)}; cheaper further away)\nLandmark Scroll: half price";
                }
            }
            return price;
        }

        [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo)), HarmonyPostfix]
        static void Hud_SetupPieceInfo(Hud __instance, Piece piece)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (piece == null || p == null || __instance.m_pieceDescription == null) return;
                var ghost = Ghost(p);
                var at = ghost != null && ghost.activeSelf ? ghost.transform.position : p.transform.position;
                ClientPrice(piece, at, out var line);
                if (line != null) __instance.m_pieceDescription.text += "\n<color=#e8c070>" + line + "</color>";
            }
            catch (Exception e) { Plugin.Log.LogDebug("Ward price tooltip: " + e.Message); }
        }

        // Before placing: reject up front if there's no gold, so the message says why. The price
        // is read at the GHOST, which is where the game places the piece.
        [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPrefix, HarmonyPriority(Priority.Low)]
        static bool Player_TryPlacePiece(Player __instance, Piece piece, ref bool __result, bool __runOriginal)
        {
            // The handoff is cleared on every attempt, so a rejected placement leaves no price for
            // the postfix.
            _pendingPrice = 0;
            _pendingScroll = false;
            // When another prefix has already skipped the original, its decision is passed on
            // untouched.
            if (!__runOriginal || __instance != Player.m_localPlayer || piece == null) return __runOriginal;
            var ghost = Ghost(__instance);
            if (ghost == null) return true;
            var price = ClientPrice(piece, ghost.transform.position, out _, out var scroll);
            if (price <= 0) return true;
            // Checking before placement lets the message give the reason, instead of the piece
            // going down and coming back up.
            if (Gold.Get(__instance) < price)
            {
                __instance.Message(MessageHud.MessageType.Center,
                    "Placing this here costs " + Economy.Format(price, false) + ": you don't have that much. It is cheaper further from camps and roads.");
                __result = false;
                return false;
            }
            _pendingPrice = price;
            _pendingScroll = scroll;
            _pendingAt = ghost.transform.position;
            return true;
        }

        // After placing: take the gold (and the scroll) into escrow and tell the server.
        [HarmonyPatch(typeof(Player), "TryPlacePiece"), HarmonyPostfix]
        static void Player_TryPlacePiece_Post(Player __instance, Piece piece, bool __result)
        {
            // The handoff is read and cleared first, so every early return leaves nothing pending.
            var price = _pendingPrice;
            var scroll = _pendingScroll;
            _pendingPrice = 0;
            _pendingScroll = false;
            if (!__result || price <= 0 || __instance != Player.m_localPlayer) return;
            var ghost = Ghost(__instance);
            var at = ghost != null ? ghost.transform.position : _pendingAt;
            // If the ghost moved more than 0.25 m since the prefix, the spot is repriced. A zero
            // result keeps the prefix price.
            if (Utils.DistanceXZ(at, _pendingAt) > 0.25f)
            {
                var moved = ClientPrice(piece, at, out _, out var movedScroll);
                if (moved > 0)
                {
                    price = moved;
                    scroll = movedScroll;
                }
            }
            EscrowClient.Before();
            if (!Gold.TrySpend(__instance, price)) return;
            var item = scroll ? LandmarkScroll.Find(__instance) : null;
            // The scroll leaves the inventory and is recorded with the escrow, so it can be handed
            // back with a refund.
            if (item != null) __instance.GetInventory().RemoveItem(item);
            var id = EscrowClient.Record(price, item == null ? null : new List<ItemDrop.ItemData> { item });
            var claim = item != null;
            // The write order must match Pay's reads: position, amount, id, scroll flag.
            TerritoryClient.Request("ward_pay", p =>
            {
                p.Write(at);
                p.Write(price);
                p.Write(id);
                p.Write(claim);
            });
            EscrowClient.After();
            __instance.Message(MessageHud.MessageType.TopLeft,
                "Paid " + Economy.Format(price, false) + " for the spot" + (claim ? " (Landmark Scroll used)" : "") + ".");
        }

        static readonly List<Paid> Payments = new();
        static readonly List<Waiting> Pending = new();
        // The last price decisions on the server, for ServerState. Nothing persists to disk.
        public static readonly List<string> Log = new();
        /// <summary>
        /// Gives access to the player's private placement ghost, the spot where the piece is
        /// placed.
        /// </summary>
        static readonly AccessTools.FieldRef<Player, GameObject> Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        // A client's payment, as the server holds it
        sealed class Paid
        {
            public long Peer;
            public long Amount;
            public Vector3 Pos;
            public float At;
            public bool Confirmed;
            public bool Matched;
            public bool Scroll;   // the Landmark Scroll was spent with it (refunded with it)
            public long ClientId; // the client's own request id: the escrow verdict is addressed by this
        }
        // A placed ward or portal waiting for its payment
        sealed class Waiting
        {
            public ZDOID Zdo;
            public long Peer;
            public long Price;
            public Vector3 Pos;
            public float Until;
            public bool Ward;
            public bool Extends;
        }
    }
}
