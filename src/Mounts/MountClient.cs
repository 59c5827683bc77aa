/*
 * Keeps the local player's riding state (known tier and owned mount ids, both refilled from the
 * server's "mine" reply) and drives summoning, mounting and dismounting from the per-frame Tick.
 * Tick registers the reply handler on each new routed RPC instance and sends "hello" when the
 * character changes or every 10 seconds until Ready, then runs ClimbOn, Watch and Drive in that
 * order. A summon goes to the server as a "summon" request, and its "ride" reply names the spawned
 * creature, which ClimbOn polls until the player holds its saddle. Learn and Buy take gold locally
 * before sending an id-tagged request, and the matching "result" reply clears that id from
 * Pending. Version is bumped on each state change so readers can tell when to refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Mounts
{
    /// <summary>
    /// Riding, client side: which tier this player knows and which mounts they
    /// own (mirrored from the server), summoning a mount and climbing into its
    /// saddle, dismounting, and the trainer's learn and buy requests.
    /// </summary>
    public static class MountClient
    {
        /// <summary>
        /// Replaced wholesale by each "mine" reply; MountCatalog.Split drops ids the catalogue
        /// doesn't know before they land here.
        /// </summary>
        public static readonly HashSet<string> Owned = new HashSet<string>();

        /// <summary>0 unhorsed, then a RidingTier.Tier you know.</summary>
        public static int Tier;

        /// <summary>
        /// Set only when a "mine" reply arrives and cleared on disconnect or a character change; it
        /// gates CanSummon, CanLearn and CanBuy and keeps the hello retry running.
        /// </summary>
        public static bool Ready;
        /// <summary>
        /// Incremented on every reply, mount and dismount, so a view can redraw only when the value
        /// differs from the one it last saw.
        /// </summary>
        public static int Version;
        /// <summary>
        /// Holds the text of the latest Tell or "result" reply, which State reports.
        /// </summary>
        public static string LastMessage = "";

        /// <summary>Why the last ride ended, when the rider didn't choose it.</summary>
        public static string LastDismount = "";

        /// <summary>Id of the mount summoned last.</summary>
        public static string Last = "";

        /// <summary>Wind-up of the utility cast: long enough to open with, so a summon isn't free.</summary>
        public const float SummonCast = 1.5f;

        /// <summary>
        /// KeyCode.None, the default, turns the hotkey check in Tick off.
        /// </summary>
        public static ConfigEntry<KeyCode> MountKey;
        /// <summary>
        /// Compared by reference in Tick, so a new session's RPC instance gets the reply handler
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Player name the last hello was sent for; a different name means another character, which
        /// resets the mirrored state.
        /// </summary>
        private static string _helloFor;
        private static float _nextHello;
        /// <summary>
        /// Pre-incremented in Pay, so the first request id is 1.
        /// </summary>
        private static int _nextId;

        // The horse has to spawn before the saddle exists for us to climb;
        // until then we summon and wait.
        private static ZDOID _awaiting = ZDOID.None;
        /// <summary>
        /// Set to 8 seconds after a "ride" reply; past it ClimbOn gives up and asks the server to
        /// dismiss.
        /// </summary>
        private static float _awaitUntil;
        /// <summary>
        /// Throttles RequestControl to once a second; a new "ride" reply resets it to 0 so the
        /// first ask goes out at once.
        /// </summary>
        private static float _nextAsk;
        /// <summary>
        /// Set by ClimbOn once the player sits in this creature's saddle, and cleared by Gone.
        /// </summary>
        private static Character _riding;
        /// <summary>
        /// Health snapshot from the previous frame, which Watch compares against to notice a hit.
        /// </summary>
        private static HealthMark _lastHealth;

        /// <summary>
        /// Request id to price for learn and buy requests still awaiting a "result" reply; a
        /// disconnect clears it.
        /// </summary>
        private static readonly Dictionary<int, long> Pending = new Dictionary<int, long>();

        // Test hook: pushes the mount forward until the deadline, then sends
        // one backward input and stops.
        private static float _driveUntil = -1;

        /// <summary>Seconds the driving key reaches the input path.</summary>
        public static void TestDrive(float seconds) => _driveUntil = Time.time + seconds;

        /// <summary>Direct review hook: grant and remove riding without opening the trainer UI.</summary>
        public static void RawLearn(Player p, int tier, long price, bool pay = true) => Pay(p, price, "learn", "Riding",
            pkg => { pkg.Write(tier); pkg.Write(price); }, pay);

        /// <summary>Direct review hook: grant a saddle without opening the market UI.</summary>
        public static void RawBuy(Player p, string mount, long price, bool pay = true) => Pay(p, price, "buy", "Mount",
            pkg => { pkg.Write(mount ?? ""); pkg.Write(price); }, pay);

        /// <summary>
        /// Key in the player's custom data that holds the last summoned mount id, so Last is
        /// restored per character in Tick.
        /// </summary>
        private const string KeyLast = "ValheimMMO.MountLast";

        public static int PendingCount => Pending.Count;

        public static void Bind(ConfigFile config)
        {
            MountKey = config.Bind("Keys", "Mount", KeyCode.None,
                "Summon (or dismiss) your last mount; unbound by default: mounts also go on the action bar (riding trainer, Mounts tab)");
        }

        /// <summary>
        /// Unity's implicit bool check fails on a destroyed creature, so a despawned mount stops
        /// counting as ridden even before Watch clears it.
        /// </summary>
        public static bool Riding => _riding && Player.m_localPlayer != null && Player.m_localPlayer.IsRiding();
        public static Character Mount => Riding ? _riding : null;
        public static MountDef RidingDef => Mount && Mount.TryGetComponent(out MountTag m) ? m.Def : null;

        public static bool RidingThis(Character c) => c && Riding && _riding == c;
        public static bool Owns(string id) => Owned.Contains(id);
        /// <summary>
        /// True from a "ride" reply until ClimbOn either seats the player or times out.
        /// </summary>
        public static bool Summoning => _awaiting != ZDOID.None;

        /// <summary>
        /// Whether the local player may summon this mount right now: it must be
        /// owned and its tier known, and the player alive, outdoors, out of the
        /// arena, out of water, out of combat and not otherwise busy.
        /// </summary>
        /// <returns>null if free, otherwise the reason.</returns>
        public static string CanSummon(Player p, MountDef def)
        {
            // The checks run in a fixed order and the first failure gives the message; someone who
            // owns nothing and knows no tier hears about ownership, not riding skill.
            if (def == null) return "You have no mount. Riding trainers sell them.";
            if (!Ready) return "Your mounts are still loading.";
            if (!Owns(def.Id)) return "You don't own the " + def.Name + ".";
            if (Tier <= 0) return "You don't know how to ride. Arnbjorn at Fuling Front, on the Plains, teaches it.";
            if (Tier < def.MinTier) return "The " + def.Name + " needs " + MountCatalog.Tier(def.MinTier).Name + ".";
            if (p.IsDead() || DeathSystem.IsSpirit(p)) return "You can't ride now.";
            if (MountServer.Indoors(p.transform.position)) return "You can't summon a mount indoors.";
            if (Battlegrounds.BgClient.InArena) return "No mounts in battlegrounds.";
            // Besides swimming, refuses when the water surface is more than 0.6 above the feet:
            // with feet at y 30, water at 30.4 passes and water at 30.7 fails.
            if (p.IsSwimming() || (p.InWater() && p.GetLiquidLevel() > p.transform.position.y + 0.6f)) return "You can't summon a mount in water.";
            if (LogoutGuard.InCombat(p, out string why)) return "You can't summon a mount in combat (" + why + ").";
            if (p.IsAttached() || p.GetDoodadController() != null || Travel.Busy) return "You can't summon a mount now.";
            return null;
        }

        /// <summary>
        /// The hotkey and /mount both come here: off the mount if riding,
        /// otherwise a utility cast that summons it.
        /// </summary>
        public static void Toggle(MountDef def)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Checked before CanSummon, so getting off works in combat or water, where summoning
            // would be refused.
            if (Riding) { Dismount(""); return; } // stepping off is free

            string why = CanSummon(p, def);
            if (why != null) { Tell(why); return; }

            // CanCast and Execute both rerun CanSummon, because the player can enter combat, water
            // or death during the 1.5 second wind-up.
            AbilityDef summon = new AbilityDef
            {
                Name = def.Name,
                Utility = true,
                CastTime = SummonCast,
                IconItem = def.Icon,
                Description = "Summon your mount",
                CanCast = me => CanSummon(me, def) == null,
                Execute = (me, rank) =>
                {
                    string reason = CanSummon(me, def);
                    if (reason != null) { Tell(reason); return false; }
                    SummonNow(def);
                    return true;
                }
            };
            AbilityRunner.BeginUtility(p, summon);
        }

        public static void SummonNow(MountDef def)
        {
            Player p = Player.m_localPlayer;
            if (p == null || def == null) return;
            // Last and the stored id are set before the request goes out, so even a summon the
            // server turns down becomes the hotkey's default.
            Last = def.Id;
            p.m_customData[KeyLast] = def.Id;
            Request("summon", pkg => pkg.Write(def.Id));
        }

        // ------------------------------------------------------------------
        // per-frame

        public static void Tick()
        {
            // Without a session every connection-bound value is dropped; clearing Owned and Tier
            // together with Ready means the next session starts from nothing rather than from
            // stale data.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                _helloFor = null;
                _riding = null;
                _awaiting = ZDOID.None;
                Pending.Clear();
                if (Ready) { Ready = false; Owned.Clear(); Tier = 0; Version++; }
                return;
            }
            // Clearing _helloFor after registering makes the block below send a fresh hello on
            // this connection.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_MountsReply", RPC_Reply);
                _helloFor = null;
            }

            Player p = Player.m_localPlayer;
            if (p == null) { _riding = null; return; }
            // When the Enabled setting exists and is off, everything below is skipped, hotkey
            // included.
            if (MountServer.Enabled != null && !MountServer.Enabled.Value) return;
            string name = p.GetPlayerName();
            // The 10 second retry covers a lost reply: hello keeps going out until a "mine" reply
            // sets Ready.
            if (_helloFor != name || (Time.time >= _nextHello && !Ready))
            {
                if (_helloFor != name)
                {
                    Ready = false; Owned.Clear(); Tier = 0; Version++;
                    Last = p.m_customData.TryGetValue(KeyLast, out string last) ? last : "";
                }
                _helloFor = name;
                _nextHello = Time.time + 10;
                Request("hello", null);
            }

            // ClimbOn can set _riding, which Watch checks in the same frame; Drive reads Riding
            // after both.
            ClimbOn(p);
            Watch(p);
            Drive();

            // Fires only when a key is bound, pressed this frame, the ability runner accepts input
            // and the player is alive.
            if (MountKey != null && MountKey.Value != KeyCode.None && ZInput.GetKeyDown(MountKey.Value, false) && AbilityRunner.CanTakeInput() && !p.IsDead())
            {
                // Falls back to the first owned mount in catalogue order; a null result still
                // reaches Toggle, which dismounts if riding and otherwise reports that no mount is
                // owned.
                MountDef def = MountCatalog.Get(Last) ?? MountCatalog.All.FirstOrDefault(m => Owns(m.Id));
                Toggle(def);
            }
        }

        private static void Drive()
        {
            // A negative deadline means no drive is running.
            if (_driveUntil < 0) return;
            Player p = Player.m_localPlayer;
            Sadle saddle = Riding ? p.GetDoodadController() as Sadle : null;
            bool forward = Time.time < _driveUntil;
            if (saddle != null) saddle.ApplyControlls(new Vector3(0, 0, forward ? 1 : -1), p.transform.forward, false, false, false);
            // Ends after the single backward input, or at once if the player wasn't in a saddle.
            if (!forward || saddle == null) _driveUntil = -1;
        }

        /// <summary>
        /// The trainer's gate, in one place for the UI and for Learn: you must
        /// already know the tier below, have the level, stand at the trainer
        /// and carry the gold. Null when learning is open.
        /// </summary>
        public static string CanLearn(Player p, RidingTier t)
        {
            if (!Ready) return "The riding trainer is still checking your records.";
            if (Tier >= t.Tier) return "You already know " + t.Name + ".";
            // Tiers must be learned in sequence: with Tier 0, asking for tier 2 fails here and
            // names tier 1.
            if (Tier < t.Tier - 1) return "Learn " + MountCatalog.Tier(t.Tier - 1).Name + " first.";
            if (ProgressionData.Get(p).Level < t.Level) return $"{t.Name} needs level {t.Level}.";
            if (!MountCatalog.AtTeacher(p.transform.position)) return "Riding is taught only by Arnbjorn at Fuling Front, on the Plains.";
            if (Gold.Get(p) < t.Price) return t.Name + " costs " + Economy.Format(t.Price) + ".";
            return null;
        }

        public static string CanBuy(Player p, MountDef def)
        {
            // Unlike CanLearn there is no location or level check; only ownership, tier and gold.
            if (!Ready) return "The riding trainer is still checking your records.";
            if (Owns(def.Id)) return "You already own the " + def.Name + ".";
            if (Tier < def.MinTier) return "The " + def.Name + " needs " + MountCatalog.Tier(def.MinTier).Name + ".";
            if (Gold.Get(p) < def.Price) return "The " + def.Name + " costs " + Economy.Format(def.Price) + ".";
            return null;
        }

        public static string Learn(Player p, RidingTier t)
        {
            string why = CanLearn(p, t);
            if (why != null) return why;
            return Pay(p, t.Price, "learn", t.Name, pkg => { pkg.Write(t.Tier); pkg.Write(t.Price); }, true);
        }

        /// <summary>
        /// Runs escrow Before, spends gold when pay is set and the price is positive, counts it for
        /// telemetry, then records the id in Pending and sends op, id, body fields and escrow
        /// amount in that order before escrow After. With pay false no gold moves and escrow
        /// records 0, yet the request is still sent.
        /// </summary>
        private static string Pay(Player p, long price, string op, string name, Action<ZPackage> body, bool pay = true)
        {
            if (pay) Server.EscrowClient.Before();
            if (pay && price > 0 && !Gold.TrySpend(p, price)) return name + " costs " + Economy.Format(price) + ".";
            if (pay) EconomyTelemetry.Count("mount", price);
            int id = ++_nextId;
            Pending[id] = price;
            long escrow = Server.EscrowClient.Record(pay ? price : 0);
            // The server must read fields in this order: op (written by Request), request id, the
            // body's fields, then the escrow value.
            Request(op, pkg => { pkg.Write(id); body(pkg); pkg.Write(escrow); });
            Server.EscrowClient.After();
            return null;
        }

        public static string Buy(Player p, MountDef def)
        {
            string why = CanBuy(p, def);
            if (why != null) return why;
            return Pay(p, def.Price, "buy", "The " + def.Name, pkg => { pkg.Write(def.Id); pkg.Write(def.Price); }, true);
        }

        // ------------------------------------------------------------------
        // riding

        private static void ClimbOn(Player me)
        {
            if (_awaiting == ZDOID.None) return;
            // On timeout the wait ends, the player is told, and "dismiss" asks the server to
            // remove a mount that may have spawned late.
            if (Time.time > _awaitUntil) { _awaiting = ZDOID.None; Tell("Your mount didn't come."); Request("dismiss", null); return; }

            // The creature may not exist on this client yet, or its saddle may be inactive; the
            // method then returns and tries again next frame.
            GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(_awaiting) : null;
            Character c = go ? go.GetComponent<Character>() : null;
            Tameable t = c ? c.GetComponent<Tameable>() : null;
            if (t == null || t.m_saddle == null || !t.m_saddle.isActiveAndEnabled) return;

            Sadle already = null;
            if (me.IsRiding()) already = me.GetDoodadController() as Sadle;
            // Once the player sits in this creature's saddle the wait ends; snapshotting health
            // here keeps damage taken before mounting from counting as a hit in Watch.
            if (already != null && already.GetCharacter() == c) { _awaiting = ZDOID.None; _riding = c; _lastHealth = HealthMark.Of(me); LastDismount = ""; Version++; return; }

            if (Time.time < _nextAsk) return;
            _nextAsk = Time.time + 1f;
            ZNetView nv = c.GetComponent<ZNetView>();
            // Otherwise asks the creature's owner for control on behalf of this player's user id,
            // at most once a second.
            if (nv != null && nv.IsValid()) nv.InvokeRPC("RequestControl", me.GetZDOID().UserID);
        }

        /// <summary>
        /// While riding: lets go when the saddle is no longer ours, and throws
        /// the rider off on death, a hit, water, indoors, the arena or travel.
        /// </summary>
        private static void Watch(Player me)
        {
            if (_riding == null) return;
            Sadle s = null;
            if (me.IsRiding()) s = me.GetDoodadController() as Sadle;
            // If the player left the saddle by any other route, or took another one, Gone tidies
            // up and dismisses the mount.
            if (s == null || s.GetCharacter() != _riding) { Gone(me); return; }

            string dismount = null;
            // Death and travel use an empty reason, which dismounts without a message or a
            // LastDismount entry.
            if (me.IsDead()) dismount = "";
            else if (_lastHealth.Hurt(me)) dismount = "Dismounted: you were hit.";
            else if (_riding.IsSwimming() || me.IsSwimming()) dismount = "Dismounted: mounts don't swim.";
            else if (MountServer.Indoors(me.transform.position) || Battlegrounds.BgClient.InArena) dismount = "No mounts indoors.";
            else if (Travel.Busy) dismount = "";
            // Refreshed every frame, so Hurt only compares against the previous frame's health.
            _lastHealth = HealthMark.Of(me);
            if (dismount != null) Dismount(dismount);
        }

        public static void Dismount(string why = null)
        {
            Player p = Player.m_localPlayer;
            // Gone runs even when the player isn't riding, so this also clears a stale _riding and
            // sends "dismiss".
            if (p != null && p.IsRiding()) p.StopDoodadControl();
            if (!string.IsNullOrEmpty(why)) { LastDismount = why; Tell(why); }
            if (p != null) Gone(p);
        }

        private static void Gone(Player me)
        {
            // Vanishes the local creature when it carries a MountTag, and always sends "dismiss"
            // even if nothing was ridden.
            Character gone = _riding;
            _riding = null;
            Version++;
            MountTag tag = gone ? gone.GetComponent<MountTag>() : null;
            if (tag != null) tag.Vanish();
            Request("dismiss", null);
        }

        private static void Request(string op, Action<ZPackage> body)
        {
            // Every packet starts with the op string; "hello" and "dismiss" carry no body. The
            // overload without a target peer addresses the server.
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Mounts", new object[] { pkg });
        }

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            string op = pkg.ReadString();
            switch (op)
            {
                case "mine":
                {
                    // "mine" layout: tier, comma-joined owned ids, then an optional message; Ready
                    // is set only after tier and ownership are filled.
                    Tier = pkg.ReadInt();
                    Owned.Clear();
                    foreach (string id in MountCatalog.Split(pkg.ReadString())) Owned.Add(id);
                    string text = pkg.ReadString();
                    Ready = true;
                    if (text.Length > 0) Tell(text);
                    break;
                }
                case "result":
                {
                    int id = pkg.ReadInt();
                    bool ok = pkg.ReadBool();
                    string text = pkg.ReadString();
                    // The entry is removed whether ok is true or false; ok only picks the toast
                    // colour.
                    if (Pending.TryGetValue(id, out long price)) Pending.Remove(id);
                    if (text.Length > 0) Toast.Show(text, ok ? Theme.Good : Theme.Bad);
                    // Stamped so a drill can read the outcome.
                    LastMessage = text;
                    break;
                }
                case "ride":
                    // The ZDOID of the spawned creature; starts the 8 second wait that ClimbOn
                    // polls.
                    _awaiting = pkg.ReadZDOID();
                    _awaitUntil = Time.time + 8f;
                    _nextAsk = 0;
                    break;
                case "msg":
                    Tell(pkg.ReadString());
                    break;
            }
            // Bumped for every reply, including ops this switch doesn't know.
            Version++;
        }

        private static void Tell(string text)
        {
            LastMessage = text;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>Snapshot of the riding state, the mount in use, mounts nearby, the catalogue and the tiers.</summary>
        public static object State()
        {
            // Builds an anonymous snapshot of riding state, the current mount, tagged creatures
            // nearby, the catalogue and the tiers.
            Player me = Player.m_localPlayer;
            Character mount = Mount;
            MountTag tag = mount != null ? mount.GetComponent<MountTag>() : null;
            return new
            {
                Ready,
                Tier,
                TierName = MountCatalog.Tier(Tier)?.Name ?? "",
                Speed = MountCatalog.Speed(Tier),
                Owned = Owned.ToArray(),
                Last,
                Riding,
                Summoning,
                LastMessage,
                LastDismount,
                Mount = tag == null ? null : new
                {
                    Id = tag.Def?.Id,
                    Zdo = mount.GetComponent<ZNetView>()?.GetZDO()?.m_uid.ToString(),
                    Owner = mount.GetComponent<ZNetView>()?.IsOwner() ?? false,
                    tag.Speed,
                    WalkSpeed = mount.m_speed,
                    RunSpeed = mount.m_runSpeed,
                    CurrentSpeed = Math.Round((double)tag.CurrentSpeed, 2),
                    Tamed = mount.IsTamed(),
                    tag.User,
                    tag.Rider,
                    tag.TintedNow
                },
                Player = me == null ? null : new
                {
                    Riding = me.IsRiding(),
                    Attached = me.IsAttached(),
                    UserId = me.GetZDOID().UserID
                },
                Nearby = Character.GetAllCharacters()
                    .Where(c => c != null && c.GetComponent<MountTag>() != null)
                    .Select(c => (object)new
                    {
                        // Lists every loaded character with a MountTag, other players' mounts
                        // included.
                        Id = c.GetComponent<MountTag>().Def?.Id,
                        Rider = c.GetComponent<MountTag>().RiderName,
                        Owner = c.GetComponent<ZNetView>().IsOwner(),
                        Distance = Me(me, c)
                    })
                    .ToArray(),
                Catalog = MountCatalog.All
                    .Select(d => (object)new { d.Id, d.Name, d.Prefab, d.MinTier, d.Price, Available = MountCatalog.Available(d) })
                    .ToArray(),
                Tiers = MountCatalog.Tiers
                    .Select(t => (object)new
                    {
                        // Hours divides the price by what Economy.Hour returns for the tier's
                        // level, rounded to one decimal: a price of 450000 over an Hour of 90000
                        // gives 5.0.
                        t.Tier,
                        t.Name,
                        t.Level,
                        t.Price,
                        t.SpeedBonus,
                        Speed = MountCatalog.Speed(t.Tier),
                        Hours = Math.Round((double)t.Price / (double)Economy.Hour(t.Level), 1)
                    })
                    .ToArray()
            };
        }

        /// <summary>
        /// Distance rounded to 0.1; -1 when there is no local player.
        /// </summary>
        private static double Me(Player me, Character c)
        {
            if (me == null) return -1;
            return Math.Round(Vector3.Distance(me.transform.position, c.transform.position), 1);
        }
    }
}
