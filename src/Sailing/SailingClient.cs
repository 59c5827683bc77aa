/*
 * Client side of a sailing skill and the requests tied to it. On every call, Tick keeps the reply
 * handler registered on the current routed-RPC instance and says hello to the server for the
 * current character. Until the "mine" reply sets Tier and Ready, it repeats that hello every ten
 * seconds. It then publishes the capped skill to the player's ZDO, turns ship movement into skill,
 * and polls the helm keys. Learning and upgrades spend gold and materials locally, record them
 * through EscrowClient, send a routed RPC and keep a pending entry until OnReply gets the matching
 * answer.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Professions;
using ValheimMMO.Server;
using ValheimMMO.UI;

namespace ValheimMMO.Sailing
{
    // Sailing, on the client. The server says which hull you may captain. The skill is one
    // number on the player, capped by that hull and copied to the player's ZDO so the ship can
    // read it. It grows with the metres sailed aboard, at a full share for the captain.
    public static class SailingClient
    {
        /// <summary>
        /// Zero means no training. Knows and Skill treat any value below one as untrained.
        /// </summary>
        public static int Tier;            // the highest ship you may captain
        public static bool Ready;          // the server has answered since we connected
        /// <summary>
        /// Bumped whenever the server state is reset or any reply arrives, so readers can tell that
        /// something changed.
        /// </summary>
        public static int Version;
        /// <summary>
        /// Holds the text of the last Tell or server reply. The public action methods also hand it
        /// back as their failure result.
        /// </summary>
        public static string LastMessage = "";
        public static string LastDeny = "";

        /// <summary>
        /// Both keys default to None, and Keys ignores a None key, so the actions stay unreachable
        /// by keyboard until bound.
        /// </summary>
        public static ConfigEntry<KeyCode> PushOffKey, BurstKey;
        public static void Bind(ConfigFile config)
        {
            PushOffKey = config.Bind("Keys", "SailPushOff", KeyCode.None, "Push off: at a ship's helm, shove it off a beach or a rock (unbound by default)");
            BurstKey = config.Bind("Keys", "SailBurst", KeyCode.None, "Rowing burst: at a ship's helm, spend stamina for a short burst of speed (unbound by default)");
        }

        public static bool Knows => Tier >= 1;

        // ---- the skill -----------------------------------------------------------------
        // One number on the player, capped at the ship you are trained for.
        public static float Skill(Player p)
        {
            // The stored value is clamped to the current tier's cap. A stored 37 under a cap of 25
            // reports 25, and an untrained player always reads 0.
            if (p == null || Tier <= 0) return 0;
            return Mathf.Min(Crafting.Skill(p, "Sailing"), SailingCatalog.Cap(Tier));
        }
        /// <summary>
        /// Writes the raw stored value without the cap. Gain clamps before it calls this.
        /// </summary>
        public static void SetSkill(Player p, float value) => Crafting.SetSkill(p, "Sailing", value);

        public static string KeyName(ConfigEntry<KeyCode> key) =>
            key != null && key.Value != KeyCode.None ? key.Value.ToString() : "a key you bind in Settings";

        // ---- the link to the server ------------------------------------------------------
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Holds the player name the last hello was sent for. A different name means a different
        /// character and forces a reset and a new hello.
        /// </summary>
        static string _helloFor;
        /// <summary>
        /// Due times in Time.time seconds for the hello retry, the once-a-second publish and
        /// sample, and the two helm cooldowns.
        /// </summary>
        static float _nextHello, _nextSample, _nextPublish, _nextNudge, _nextBurst;
        /// <summary>
        /// Maps a request id to the gold held for it. PendingUpg also keeps the materials paid.
        /// Entries leave on the server's answer or when the connection drops.
        /// </summary>
        static readonly Dictionary<int, long> Pending = new Dictionary<int, long>();
        static readonly Dictionary<int, KeyValuePair<long, Dictionary<string, int>>> PendingUpg =
            new Dictionary<int, KeyValuePair<long, Dictionary<string, int>>>();
        /// <summary>
        /// One counter serves both learn and upgrade requests, so their ids never collide.
        /// </summary>
        static int _nextId;
        /// <summary>
        /// Starts at -1 so the first Publish always differs by at least 0.01 and writes.
        /// </summary>
        static float _published = -1f;
        public static int PendingCount => Pending.Count + PendingUpg.Count;

        public static void Tick()
        {
            // Races tick even while disconnected.
            SailRaceClient.Tick();

            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                // Without a connection nothing pending can be answered, so it is dropped. Tier is
                // reset only if it had been set, which bumps Version once per disconnect.
                _registeredOn = null; _helloFor = null; Pending.Clear(); PendingUpg.Clear();
                if (Ready) { Ready = false; Tier = 0; Version++; }
                return;
            }
            // A new ZRoutedRpc instance means a new session. The handler is registered on it and
            // the hello is resent.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_SailingReply", OnReply);
                _helloFor = null;
            }
            Player me = Player.m_localPlayer;
            if (me == null || !SailingCatalog.On) return;

            string mine = me.GetPlayerName();
            // Sends a hello when the character changes, or every ten seconds while the server has
            // not yet answered.
            if (_helloFor != mine || (Time.time >= _nextHello && !Ready))
            {
                // A new character must not inherit the last one's tier or published skill.
                if (_helloFor != mine) { Ready = false; Tier = 0; Version++; _published = -1; }
                _helloFor = mine;
                _nextHello = Time.time + 10f;
                Request("hello", null);
            }

            Publish(me);
            Sample(me);
            Keys(me);
        }

        // What you have learned, on the character. Copied on board for the ship's own UI.
        static void Publish(Player me)
        {
            // Runs at most once a second.
            if (Time.time < _nextPublish) return;
            _nextPublish = Time.time + 1f;
            float now = Skill(me);
            if (Mathf.Abs(now - _published) < 0.01f) return;

            ZNetView nview = me.GetComponent<ZNetView>();
            // Only the owner may write the ZDO. _published stays unchanged here, so the write is
            // tried again next second.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            nview.GetZDO().Set(ShipPatches.SkillKey, now);
            _published = now;
        }

        // Once a second, while you are aboard, the metres the ship has made good become Sailing.
        static Ship _sampleShip;
        static Vector3 _samplePos;
        /// <summary>
        /// LastGain is the skill added by the latest Gain. Sailed totals metres counted by Gain for
        /// trained players, including metres sailed at the cap, and is never reset here.
        /// </summary>
        public static float LastGain, Sailed;

        static void Sample(Player me)
        {
            if (Time.time < _nextSample) return;
            _nextSample = Time.time + 1f;

            Ship ship = Ship.GetLocalShip();
            // Leaving the ship or dying forgets it, so re-boarding takes a fresh baseline and the
            // gap earns nothing.
            if (ship == null || me.IsDead()) { _sampleShip = null; return; }

            Vector3 at = ship.transform.position;
            // The first sample on a ship only sets the baseline.
            if (ship != _sampleShip) { _sampleShip = ship; _samplePos = at; return; }

            // Horizontal distance over about one second, so vertical bobbing is ignored.
            float metres = Utils.DistanceXZ(at, _samplePos);
            _samplePos = at;
            // Below 0.5 m or above 60 m in a second counts as nothing. The baseline has already
            // moved, so a teleport is not counted later either.
            if (metres < 0.5f || metres > 60f) return;               // at anchor, or a jump

            Gain(me, metres, IsCaptain(me, ship));
        }

        // The captain stands at the helm of this very ship.
        public static bool IsCaptain(Player me, Ship ship)
        {
            if (me != null && ship != null && me.GetDoodadController() is ShipControlls ctrl)
                return ctrl.m_ship == ship;
            return false;
        }

        /// <summary>
        /// Adds GainPer100(have) per 100 metres, scaled by the crew share for non-captains, then
        /// clamps at the cap. With a per-100 rate of 2, 50 m gives 1.0 to a captain and 0.25 to
        /// crew at the default share. Returns the amount actually added.
        /// </summary>
        public static float Gain(Player p, float metres, bool captain)
        {
            LastGain = 0;
            if (!Knows || metres <= 0) return 0;
            Sailed += metres;

            float have = Skill(p);
            float cap = SailingCatalog.Cap(Tier);
            if (have >= cap) return 0;                       // learn your way further before you learn more out here

            float gain = SailingCatalog.GainPer100(have) * metres / 100f;
            // The crew earns Sailing as well, but only a share of the metre.
            if (!captain) gain *= SailingCatalog.CrewGainShare?.Value ?? 0.25f;
            float now = Mathf.Min(cap, have + gain);
            SetSkill(p, now);
            LastGain = now - have;

            // Announces only when the whole number is crossed, as from 9.8 to 10.1.
            if (Mathf.FloorToInt(now) > Mathf.FloorToInt(have))
            {
                ((Character)p).Message(MessageHud.MessageType.TopLeft, $"<color=#7fd4ff>Sailing {Mathf.FloorToInt(now)}</color>");
                // At the cap with a higher tier in the catalogue, it points to the next tier. Tier
                // numbers are assumed to run from 1 to the tier count.
                if (now >= cap && Tier < SailingCatalog.Tiers.Count)
                    Tell($"Sailing has reached {cap}, all {SailingCatalog.Tier(Tier).Name} allows. Learn {SailingCatalog.Tier(Tier + 1).Name} to grow further.");
            }
            return LastGain;
        }

        // ---- the captain's keys ------------------------------------------------------------
        // At a ship's helm only.
        static void Keys(Player me)
        {
            // Keys are ignored while another input context holds the keyboard or the player is
            // dead.
            if (!AbilityRunner.CanTakeInput() || me.IsDead()) return;
            if (PushOffKey != null && PushOffKey.Value != KeyCode.None && ZInput.GetKeyDown(PushOffKey.Value, false)) PushOff(me);
            if (BurstKey != null && BurstKey.Value != KeyCode.None && ZInput.GetKeyDown(BurstKey.Value, false)) RowBurst(me);
        }

        /// <summary>
        /// Returns a ship only while the player is steering one, not merely standing aboard.
        /// </summary>
        public static Ship Helm(Player me) =>
            me != null && me.GetDoodadController() is ShipControlls ctrl ? ctrl.m_ship : null;

        // Off the beach or the rock you just fetched up on. It is checked here, then carried
        // out by an RPC on the ship's NetView.
        public static string PushOff(Player me)
        {
            Ship ship = Helm(me);
            if (ship == null) { Tell("Push off works at a ship's helm."); return LastMessage; }
            if (Time.time < _nextNudge) { Tell("You pushed off a moment ago."); return LastMessage; }
            // The cooldown starts once the checks pass, before the RPC is sent.
            _nextNudge = Time.time + (SailingCatalog.NudgeCooldown?.Value ?? 10f);

            // Shoves backward when the sail setting is Back, otherwise forward. The sign travels
            // with the RPC.
            float dir = ship.GetSpeedSetting() == Ship.Speed.Back ? -1f : 1f;
            // Returns null on success. Failures return the same text that Tell shows.
            ship.GetComponent<ZNetView>().InvokeRPC("ValheimMMO_PushOff", dir);
            return null;
        }

        // A few seconds of extra speed, paid for in stamina.
        public static string RowBurst(Player me)
        {
            Ship ship = Helm(me);
            if (ship == null) { Tell("A rowing burst is called from a ship's helm."); return LastMessage; }
            if (Time.time < _nextBurst) { Tell("The crew needs a breather."); return LastMessage; }

            float cost = SailingCatalog.BurstStamina?.Value ?? 40f;
            // Stamina is checked before it is spent. A failed check flashes the bar and leaves the
            // cooldown unset.
            if (!me.HaveStamina(cost)) { Hud.instance?.StaminaBarEmptyFlash(); Tell("Not enough stamina for a burst."); return LastMessage; }
            me.UseStamina(cost);
            _nextBurst = Time.time + (SailingCatalog.BurstCooldown?.Value ?? 30f);

            ship.GetComponent<ZNetView>().InvokeRPC("ValheimMMO_Burst");
            return null;
        }

        // ---- learning the next hull -----------------------------------------------------------
        public static string CanLearn(Player p, SailingTier t)
        {
            // Checks run in order and the first failure is returned. Tiers are learned one at a
            // time, so Tier 1 asking for tier 3 is told to learn tier 2.
            if (!Ready) return "The harbour master is still checking your records.";
            if (Tier >= t.Tier) return $"You already know {t.Name}.";
            if (Tier < t.Tier - 1) return $"Learn {SailingCatalog.Tier(t.Tier - 1).Name} first.";
            if (ProgressionData.Get(p).Level < t.Level) return $"{t.Name} needs level {t.Level}.";
            if (Gold.Get(p) < t.Price) return $"{t.Name} costs {Economy.Format(t.Price)}.";
            return null;
        }

        public static string Learn(Player p, SailingTier t)
        {
            string why = CanLearn(p, t);
            if (why != null) return why;
            return Pay(p, t.Price, t.Name, t.Tier, pay: true);
        }

        /// <summary>
        /// Gold is spent locally before the request leaves. The price stays in Pending until the
        /// server decides. With pay false, nothing is spent and escrow records 0, but the price is
        /// still sent.
        /// </summary>
        static string Pay(Player p, long price, string name, int tier, bool pay)
        {
            if (pay) EscrowClient.Before();
            if (pay && price > 0 && !Gold.TrySpend(p, price))
                return $"{name} costs {Economy.Format(price)}.";

            int id = ++_nextId;
            Pending[id] = price;                               // held until the server answers
            long escrow = EscrowClient.Record(pay ? price : 0L);
            // The payload after the "learn" op is id, tier, price and escrow, in that order.
            Request("learn", pkg => { pkg.Write(id); pkg.Write(tier); pkg.Write(price); pkg.Write(escrow); });
            EscrowClient.After();
            return null;
        }

        /// <summary>
        /// Skips CanLearn entirely and always names the skill "Sailing" in its messages.
        /// </summary>
        public static void RawLearn(Player p, int tier, long price, bool pay = true)
        {
            Pay(p, price, "Sailing", tier, pay);
        }

        // ---- fitting upgrades to a ship ----------------------------------------------------
        // The ship remembers it; the payment is worked out here, where the materials live.
        public static string CanUpgrade(Player p, Ship ship, string id, string variant)
        {
            if (!Ready) return "Still checking your records.";
            ZDO zdo = ship?.GetComponent<ZNetView>()?.GetZDO();
            // ShipUpgrades.Check runs first and receives a possibly null ZDO. Any text it returns
            // ends the check.
            string fitted = ShipUpgrades.Check(ship, zdo, id, variant, Tier);
            if (fitted != null) return fitted;
            // The player must be within 12 metres of the ship.
            if (Vector3.Distance(p.transform.position, ship.transform.position) > 12f)
                return "Stand by the ship to fit it.";

            // Materials and copper are priced by the ship's own tier, not the player's.
            int tier = SailingCatalog.TierFor(ship);
            foreach (var need in ShipUpgrades.Materials(id, variant, tier))
            {
                int have = Count(p, need.Key);
                if (have < need.Value) return $"Needs {need.Value} {ShipUpgrades.ItemName(need.Key)} (you have {have}).";
            }
            long gold = ShipUpgrades.Copper(id, tier);
            if (Gold.Get(p) < gold) return $"Costs {Economy.Format(gold)}.";
            return null;
        }

        /// <summary>
        /// Counts by the item's shared name. An unknown prefab counts as zero.
        /// </summary>
        static int Count(Player p, string prefab)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
            return item == null ? 0 : p.GetInventory().CountItems(item.m_itemData.m_shared.m_name);
        }

        // raw: skip the checks; the gold and materials on hand are still taken.
        public static string Upgrade(Player p, Ship ship, string id, string variant, bool raw = false)
        {
            if (!raw)
            {
                string why = CanUpgrade(p, ship, id, variant);
                if (why != null) return why;
            }
            int tier = SailingCatalog.TierFor(ship);
            var wanted = ShipUpgrades.Materials(id, variant, tier);
            long gold = ShipUpgrades.Copper(id, tier);
            EscrowClient.Before();
            // The gold is taken before any materials, so a failed spend leaves the inventory
            // untouched.
            if (gold > 0 && !Gold.TrySpend(p, gold)) return $"Costs {Economy.Format(gold)}.";

            // take what is there, up to what is needed
            var paid = new Dictionary<string, int>();
            var taken = new List<ItemDrop.ItemData>();
            foreach (var need in wanted)
            {
                var item = ObjectDB.instance.GetItemPrefab(need.Key)?.GetComponent<ItemDrop>();
                // Takes the smaller of what is on hand and what is needed. On a raw call this can
                // be less than needed, and paid records the real amount.
                int take = Mathf.Min(item == null ? 0 : p.GetInventory().CountItems(item.m_itemData.m_shared.m_name), need.Value);
                if (take > 0)
                {
                    p.GetInventory().RemoveItem(item.m_itemData.m_shared.m_name, take);
                    // A copy of what was removed, with its stack and drop prefab, goes to escrow
                    // alongside the gold.
                    var it = item.m_itemData.Clone(); it.m_stack = take; it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(need.Key); taken.Add(it);
                }
                // Every wanted material gets an entry, even when nothing was taken.
                paid[need.Key] = take;
            }

            int req = ++_nextId;
            long escrow = EscrowClient.Record(gold, taken);
            PendingUpg[req] = new KeyValuePair<long, Dictionary<string, int>>(gold, paid);
            var nview = ship.GetComponent<ZNetView>();
            var pkg = new ZPackage();
            // The payload is the request id, the ship's ZDO id, the upgrade id, the variant or an
            // empty string, the paid materials, the gold and the escrow id.
            pkg.Write(req); pkg.Write(nview.GetZDO().m_uid); pkg.Write(id); pkg.Write(variant ?? "");
            pkg.Write(ShipUpgrades.Paid(paid)); pkg.Write(gold); pkg.Write(escrow);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_ShipUpg", pkg);
            EscrowClient.After();
            return null;
        }

        /// <summary>
        /// The op string is written first and any body follows. Nothing is sent without a
        /// routed-RPC instance.
        /// </summary>
        static void Request(string op, System.Action<ZPackage> body)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Sailing", pkg);
        }

        /// <summary>
        /// Reads the op string and then that op's fields. Version is bumped after every reply, even
        /// one with an unknown op.
        /// </summary>
        public static void OnReply(long sender, ZPackage pkg)
        {
            string op = pkg.ReadString();
            Player me = Player.m_localPlayer;
            switch (op)
            {
                case "mine":                                    // what you may captain
                    Tier = pkg.ReadInt(); Ready = true;
                    // A newly trained player starts at Sailing 1 rather than 0.
                    if (me != null && Tier >= 1 && Crafting.Skill(me, "Sailing") < 1f)
                        SetSkill(me, 1f);
                    break;
                case "result":                                  // you asked to learn, and the server decided
                {
                    int id = pkg.ReadInt(); bool ok = pkg.ReadBool(); string msg = pkg.ReadString();
                    // The pending entry is only removed here. No gold or materials are handed back
                    // in this method.
                    Pending.Remove(id);
                    if (msg.Length > 0) Toast.Show(msg, ok ? Theme.Good : Theme.Bad);
                    LastMessage = msg;
                    break;
                }
                case "upgrade":
                {
                    int id = pkg.ReadInt(); bool ok = pkg.ReadBool(); string msg = pkg.ReadString();
                    PendingUpg.Remove(id);
                    if (msg.Length > 0) Toast.Show(msg, ok ? Theme.Good : Theme.Bad);
                    LastMessage = msg;
                    break;
                }
                case "shipupg":
                    ShipUpgrades.OnAnnounced(pkg.ReadZDOID(), pkg.ReadString());
                    break;
                case "deny":
                {
                    string reason = pkg.ReadString(); bool off = pkg.ReadBool();
                    LastDeny = reason;
                    // When the server asks for it, a player steering a ship is taken off the helm.
                    if (off && me != null && me.GetDoodadController() is ShipControlls)
                        me.StopDoodadControl();
                    Tell(reason);
                    break;
                }
            }
            Version++;
        }

        /// <summary>
        /// Sets LastMessage and shows the text in the centre of the screen.
        /// </summary>
        public static void Tell(string text)
        {
            LastMessage = text;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Builds a snapshot of the whole sailing state as an anonymous object. For each tier,
        /// hours divides its price by Economy.Hour at that tier's level, rounded to one decimal.
        /// </summary>
        public static object State()
        {
            Player me = Player.m_localPlayer;
            Ship ship = Ship.GetLocalShip();
            return new
            {
                ready = Ready,
                tier = Tier, tier_name = SailingCatalog.Tier(Tier)?.Name ?? "",
                skill = me != null ? System.Math.Round(Skill(me), 3) : 0,
                cap = SailingCatalog.Cap(Tier), trained = me != null ? System.Math.Round(Crafting.Skill(me, "Sailing"), 3) : 0,
                message = LastMessage, deny = LastDeny, pending = PendingCount,
                gained = System.Math.Round(LastGain, 4), sailed = System.Math.Round(Sailed, 1),
                ship = ship != null ? SailingCatalog.ShipName(ship) : null,
                captain = IsCaptain(me, ship), helm = Helm(me) != null,
                explore = System.Math.Round(ShipPatches.ExploreRadiusNow(me), 1),
                keys = new { push = PushOffKey?.Value.ToString(), burst = BurstKey?.Value.ToString() },
                catalogue = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(SailingCatalog.Tiers, t => new
                {
                    tier = t.Tier, name = t.Name, ship = t.Ship, prefab = t.Prefab, forzone = t.ForZone,
                    level = t.Level, price = t.Price, cap = t.SkillCap,
                    hours = System.Math.Round((double)t.Price / Economy.Hour(t.Level), 1)
                })),
                max_speed_factor = SailingCatalog.MaxSpeedFactor,
                max_ship_speed = SailingCatalog.MaxShipSpeed
            };
        }
    }

    /// <summary>
    /// A Harmony postfix on Terminal.InitTerminal adds the "sail" console command.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class SailCommands
    {
        [HarmonyPostfix]
        static void Register()
        {
            new Terminal.ConsoleCommand("sail", "[push|burst] - your sailing, or Push off / a rowing burst at the helm",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    Player me = Player.m_localPlayer;
                    if (me == null) return;
                    // "push" and "burst" run the helm actions. Any other text prints the current
                    // tier and skill.
                    string verb = (args.ArgsAll ?? "").Trim().ToLowerInvariant();
                    if (verb == "push") { SailingClient.PushOff(me); return; }
                    if (verb == "burst") { SailingClient.RowBurst(me); return; }
                    var t = SailingCatalog.Tier(SailingClient.Tier);
                    args.Context?.AddString(t == null
                        ? "You have no sailing training. " + SailingCatalog.HarbourMasterHint()
                        : $"{t.Name}: Sailing {Mathf.FloorToInt(SailingClient.Skill(me))} / {t.SkillCap}. You may captain a {t.Ship} and smaller ships.");
                });
        }
    }

    // One rank of the catalogue. Public fields and properties only: this is what the
    // settings panel reads.
    public class SailingTier
    {
        /// <summary>
        /// Level, Price and SkillCap fall back to 1, 0 and 100 when their config entries are
        /// absent.
        /// </summary>
        public int Tier;
        public string Name, Ship, Prefab, ForZone;
        public ConfigEntry<int> LevelEntry, CapEntry;
        public ConfigEntry<long> PriceEntry;
        public int Level => LevelEntry?.Value ?? 1;
        public long Price => PriceEntry?.Value ?? 0;
        public int SkillCap => CapEntry?.Value ?? 100;
    }
}
