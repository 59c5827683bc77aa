using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ValheimMMO.Map;
using ValheimMMO.Social;
using UnityEngine;

namespace ValheimMMO.Npcs.Traders
{
    // What the server has told this client about its NPC traders, the areas it has marked on the map, and the carts drawn
    // behind traders near the local player.
    public static class TraderClient
    {
        /// <summary>
        /// Keyed by trader Id. Each state replaces the whole set.
        /// </summary>
        static readonly Dictionary<string, TraderView> Views = new Dictionary<string, TraderView>();
        static float _receivedAt = -1f;
        /// <summary>
        /// Both logs hold the latest 40 messages, dropping the oldest first.
        /// </summary>
        public static readonly List<string> Announced = new List<string>();
        public static readonly List<string> Told = new List<string>();
        public static readonly Dictionary<string, AreaView> Areas = new Dictionary<string, AreaView>();
        // ----- their carts: each trader whose def has one, escorts aside, has its cart drawn behind it. The cart is an
        // ordinary cart spawn, stripped of its joints and colliders and placed by hand every frame.
        const float CartRange = 90f;
        const float CartBehind = 3.4f;
        /// <summary>
        /// A destroyed TraderUnit compares equal to null while still a key here, which is why
        /// UpdateCarts sweeps such keys.
        /// </summary>
        static readonly Dictionary<TraderUnit, GameObject> Carts = new Dictionary<TraderUnit, GameObject>();
        /// <summary>
        /// Handlers are registered once per ZRoutedRpc instance. A new instance gets them again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        static float _nextRequest;
        public static int States;
        public static Action Changed;

        public class AreaView
        {
            public string Id;
            public string Name;
            public Vector3 At;
            public float Radius;
            public float Until;
            [JsonIgnore] public Minimap.PinData Icon;
            [JsonIgnore] public Minimap.PinData Ring;
        }

        public static IEnumerable<TraderView> All => Views.Values;

        public static TraderView Get(string id)
        {
            TraderView v;
            return id != null && Views.TryGetValue(id, out v) ? v : null;
        }

        // ----- driven from TraderHub.Tick on every instance that is not a dedicated server.
        public static void Tick()
        {
            // Without routed RPCs there is no session, so everything received is dropped and the
            // next session starts with a fresh request cycle.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; Views.Clear(); Areas.Clear(); _receivedAt = -1f; ClearCarts(); return; }

            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_TrState", RPC_State);
                _registeredOn.Register<string>("ValheimMMO_TrAnnounce", RPC_Announce);
                _registeredOn.Register<string>("ValheimMMO_TrTell", RPC_Tell);
                _registeredOn.Register<string, string, Vector3, float>("ValheimMMO_TrArea", RPC_Area);
                _nextRequest = Time.time + 5f; // long enough for the login handshake to be done with us
            }

            // areas past their time are withdrawn.
            foreach (AreaView a in Areas.Values.Where(x => Time.time > x.Until).ToList()) DropArea(a.Id);

            // pins that could not be drawn yet (no minimap) are tried again every tick.
            foreach (AreaView a in Areas.Values) PinArea(a);

            // Carts are placed relative to the local player, and no requests go out until there is
            // one.
            if (Player.m_localPlayer == null) { ClearCarts(); return; }

            // ----- asked again every 300 s, and every 15 s until a first state has arrived, so a request lost on the way is retried.
            if (Time.time >= _nextRequest) { _nextRequest = Time.time + (_receivedAt < 0 ? 15f : 300f); Request(); }

            UpdateCarts();
        }

        // ----- An area the server marks on the map for a while; a radius of 0 withdraws it.
        static void RPC_Area(long sender, string id, string name, Vector3 at, float radius)
        {
            if (!FromServer(sender) || string.IsNullOrEmpty(id)) return;
            DropArea(id); // whatever this client drew for it before
            if (radius <= 0) return; // withdrawn: DropArea above is all there is to do

            // Each resend replaces the area and gives it another 300 s from now.
            var a = new AreaView { Id = id, Name = name, At = at, Radius = radius, Until = Time.time + 300f };
            Areas[id] = a;
            PinArea(a);
        }

        static void PinArea(AreaView a)
        {
            // A set Icon means the area is already drawn, so calling this every tick draws each
            // area once.
            if (Minimap.instance == null || a.Icon != null) return;

            a.Icon = MapFilter.Tag(Minimap.instance.AddPin(a.At, Minimap.PinType.RandomEvent, a.Name + " under attack", false, false), MapCat.Events);
            a.Ring = MapFilter.Tag(Minimap.instance.AddPin(a.At, Minimap.PinType.EventArea, "", false, false), MapCat.Events);
            // The ring pin's size is a diameter.
            a.Ring.m_worldSize = a.Radius * 2f;
        }

        static void DropArea(string id)
        {
            AreaView a;
            if (!Areas.TryGetValue(id, out a)) return;
            // Without a minimap the pins are not removed, but the entry is dropped either way.
            if (Minimap.instance != null) { if (a.Icon != null) Minimap.instance.RemovePin(a.Icon); if (a.Ring != null) Minimap.instance.RemovePin(a.Ring); }
            Areas.Remove(id);
        }

        public static void Request()
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_TrReq");
        }

        static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            // On an instance that is itself the server, the server's messages carry its own UID.
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }

        // ----- a notice for everyone: into the chat and across the screen.
        static void RPC_Announce(long sender, string text)
        {
            if (!FromServer(sender)) return;
            Announced.Add(text);
            if (Announced.Count > 40) Announced.RemoveAt(0);
            ChatClient.Notice("[Traders] " + text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        static void RPC_State(long sender, string json)
        {
            if (!FromServer(sender)) return;
            List<TraderView> list;
            // Malformed JSON is ignored and the last good state stays.
            try { list = JsonConvert.DeserializeObject<List<TraderView>>(json); } catch { return; }
            if (list == null) return;
            // A trader missing from the new list disappears. A null entry or one without an Id is
            // skipped, and on a duplicate Id the later entry wins.
            Views.Clear();
            foreach (TraderView v in list)
                if (v != null && v.Id != null) Views[v.Id] = v;
            // From here on, requests slow to one every 300 s.
            _receivedAt = Time.time;
            States++;
            Changed?.Invoke();
        }

        // The server's word to this client alone, shown across the screen.
        static void RPC_Tell(long sender, string text)
        {
            if (!FromServer(sender) || string.IsNullOrEmpty(text)) return;
            // "offered:" messages are logged too, before they are handled.
            Told.Add(text);
            if (Told.Count > 40) Told.RemoveAt(0);

            // "offered:<prefab>:<how many were taken>" settles an offering instead.
            if (text.StartsWith("offered:", StringComparison.Ordinal)) { TakeOffering(text); return; }
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        // True once a trader already has this errand out.
        public static bool ErrandOffered(string questId)
            => Views.Values.Any(v => v.Alive && v.Errand == questId);

        // True while some trader still wants kills of this prefab.
        public static bool WantsKill(string prefab)
            => prefab != null && Views.Values.Any(v => !v.Alive && v.Killer == prefab && v.Kills < v.KillsNeed);

        // ----- What this client turns a trader's stock price into, for the price it shows and the coins it takes.
        public static int DiscountPct(string id) => Get(id)?.Discount ?? 0;

        public static int Discounted(string id, int price)
        {
            int pct = DiscountPct(id);
            // At 30%, 10 coins become 7. The price never drops below 1, so 1 coin at 90% stays 1,
            // as does any discount of 100 or more. A discount of 0 or less leaves the price as it
            // is.
            return pct <= 0 ? price : Mathf.Max(1, Mathf.RoundToInt(price * (100 - pct) / 100f));
        }

        // ----- Offers items to a trader by prefab name. null means the offer went out; anything else is the reason it did not.
        public static string Offer(string trader, string prefab, int count)
        {
            Player p = Player.m_localPlayer;
            if (p == null || ZRoutedRpc.instance == null) return "not ready";
            // Counted across every stack the player holds, by the item's shared name.
            int have = Have(p, prefab);
            if (have <= 0) return "You have none.";
            // Clamped to what is held. Nothing leaves the inventory here: the server answers with
            // an "offered:" message, and TakeOffering removes what it names.
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_TrOffer", trader, prefab, Mathf.Min(count, have));
            return null;
        }

        // Asks a trader for a rite.
        public static void Rite(string trader)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_TrRite", trader);
        }

        // Their own count: a stack is not the only way to carry several of an item.
        public static int Have(Player p, string prefab)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop d = go != null ? go.GetComponent<ItemDrop>() : null;
            // Returns 0 for an unknown prefab or before ObjectDB exists.
            return d == null ? 0 : p.GetInventory().CountItems(d.m_itemData.m_shared.m_name);
        }

        static void TakeOffering(string text)
        {
            string[] parts = text.Split(':');
            Player p = Player.m_localPlayer;
            int done;
            // "offered:X:3" removes 3 of prefab X's item. Anything without a parsable count is
            // dropped.
            if (p == null || parts.Length < 3 || !int.TryParse(parts[2], out done)) return;

            GameObject go = ObjectDB.instance.GetItemPrefab(parts[1]);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return;

            p.GetInventory().RemoveItem(drop.m_itemData.m_shared.m_name, done);
            p.Message(MessageHud.MessageType.Center, string.Format("You offer {0} {1}.", done, Localization.instance.Localize(drop.m_itemData.m_shared.m_name)));
        }

        // ========================================================== their carts

        static void UpdateCarts()
        {
            Vector3 me = Player.m_localPlayer.transform.position;

            foreach (TraderUnit u in TraderUnit.All)
            {
                // Escorts, defs without a cart and dead bodies are skipped here. A dead trader's
                // cart goes in the sweep below.
                if (u == null || u.Escort || u.Def == null || !u.Def.cart || u.Body == null || u.Body.IsDead()) continue;

                bool near = Utils.DistanceXZ(u.transform.position, me) < CartRange;
                GameObject cart;
                Carts.TryGetValue(u, out cart);

                // Past 90 m the cart is destroyed, and it is spawned afresh when the trader comes
                // back in range.
                if (!near)
                {
                    if (cart != null) UnityEngine.Object.Destroy(cart);
                    Carts.Remove(u);
                    continue;
                }

                if (cart == null)
                {
                    cart = ValheimMMO.World.LocalPrefab.Spawn("Cart", Behind(u.transform), u.transform.rotation, StripCart, false);
                    // A failed spawn is tried again next tick.
                    if (cart == null) continue;
                    Carts[u] = cart;
                }

                Follow(cart.transform, u.transform);
            }

            // a trader we lost sight of has taken their cart with them
            foreach (TraderUnit u in Carts.Keys.Where(k => k == null || k.Body == null || k.Body.IsDead()).ToList())
            {
                if (Carts[u] != null) UnityEngine.Object.Destroy(Carts[u]);
                Carts.Remove(u);
            }
        }

        // A drawn cart is placed by hand, so its joints and colliders go before it is set down.
        static void StripCart(GameObject go)
        {
            // DestroyImmediate, not Destroy. A deferred destroy would leave joints and colliders
            // in place until the end of the frame.
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(j);
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
        }

        static Vector3 Behind(Transform t) => t.position - t.forward * CartBehind;

        // Eased toward the point behind its trader, headed at them, set between its front and back wheels on the ground
        // and pitched to the slope between them.
        static void Follow(Transform cart, Transform trader)
        {
            float Ground(Vector3 at)
            {
                float g;
                return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out g) ? g : at.y;
            }

            Vector3 target = Behind(trader);
            // Clamped, so a long frame snaps onto the target instead of overshooting. At 60 fps
            // the cart moves about 5% of the way each frame.
            Vector3 p = Vector3.Lerp(cart.position, target, Mathf.Clamp01(Time.deltaTime * 3f));

            Vector3 heading = trader.position - p;
            heading.y = 0f;
            // Within 0.1 m of the trader the heading is too short to normalize, so the cart keeps
            // its facing.
            if (heading.sqrMagnitude < 0.01f) heading = cart.forward;
            heading.Normalize();

            // the wheels, 1.2 m ahead and behind (without a ZoneSystem the cart keeps its own height)
            float front = Ground(p + heading * 1.2f);
            float back = Ground(p - heading * 1.2f);

            p.y = (front + back) * 0.5f;                    // it rides between its wheels, not through them

            // The wheels are 2.4 m apart, so a front wheel 1 m higher gives about 22.6°. It is
            // negated because a positive x rotation dips the nose.
            float pitch = -Mathf.Atan2(front - back, 2.4f) * Mathf.Rad2Deg;

            cart.position = p;
            cart.rotation = Quaternion.LookRotation(heading) * Quaternion.Euler(pitch, 0f, 0f);
        }

        static void ClearCarts()
        {
            foreach (GameObject cart in Carts.Values) if (cart != null) UnityEngine.Object.Destroy(cart);
            Carts.Clear();
        }

        /// <summary>
        /// age stays -1 until a first state arrives.
        /// </summary>
        public static object Describe() => new {
            states = States, age = _receivedAt < 0 ? -1 : Mathf.Round(Time.time - _receivedAt),
            traders = Views.Values.ToArray(), announced = Announced.ToArray(), told = Told.ToArray(),
            carts = Carts.Count,
            areas = Areas.Values.Select(a => new { a.Id, x = Mathf.Round(a.At.x), z = Mathf.Round(a.At.z), a.Radius, drawn = a.Icon != null && a.Ring != null }).ToArray(),
            traderUnits = TraderUnit.All.Where(u => u != null && u.Body != null).Select(u => new {
                u.Trader, escort = u.Escort,
                name = u.Body.m_name,
                dead = u.Body.IsDead(),
                sign = u.Escort ? null : u.Body.GetHoverText(),
                dist = Player.m_localPlayer != null ? Mathf.Round(Utils.DistanceXZ(u.transform.position, Player.m_localPlayer.transform.position)) : -1f,
                look = u.Look == null ? null : new { chest = u.Look.Chest, cape = u.Look.Cape, weapon = u.Look.Weapon }
            }).ToArray()
        };
    }
}
