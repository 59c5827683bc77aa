/*
 * Runs the player's side of the guild hall: the server sends hall state and travel orders, and
 * this client shows them, counts down cooldowns and sends requests back. Tick must be called
 * repeatedly. Each call registers the two RPC handlers on any new ZRoutedRpc instance, asks for
 * hall state when the guild changes, checks every half second which hall the player stands in, and
 * advances a running recall cast or a pending teleport. State arrives with a timestamp, so
 * RecallLeft and ShardLeft can count down between updates, and Version goes up on every change.
 * Hover, pick, contribution and console commands all send their requests through
 * GuildClient.Request.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Guilds
{
    /// <summary>
    /// The player's half of the guild hall: announcing the entry, the timed recall to
    /// it, registering a hearthstone, contributing, and HearthShard. Decisions are made
    /// by the server; this side remembers which hall the player last stepped into.
    /// </summary>
    public static class GuildHallClient
    {
        /// <summary>
        /// Messages shown to the player, oldest first; Note keeps the newest 60.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        public const string ShardPrefab = "MMO_HearthShard";

        public static GuildHallView State { get; private set; }
        /// <summary>
        /// Goes up whenever State is replaced or cleared, so readers can tell a new view from the
        /// one they already drew.
        /// </summary>
        public static int Version { get; private set; }
        public static string LastHallEntered { get; private set; }
        public static bool Casting { get; private set; }

        /// <summary>
        /// The ZRoutedRpc instance the handlers are registered on; a new instance gets them
        /// registered again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The Time.time at which State arrived; the countdown properties subtract the time elapsed
        /// since then.
        /// </summary>
        static float _stateAt;
        static float _nextArea;
        /// <summary>
        /// The guild name hall state was last requested for; null means the player had no guild.
        /// </summary>
        static string _askedFor;
        /// <summary>
        /// The guild whose hall the player stands in, or null; a change in this value triggers the
        /// entry message.
        /// </summary>
        static string _inside;

        // Recall: a stand-still cast; a HearthShard covers the cooldown.
        static float _castEnd;
        /// <summary>
        /// Snapshot taken when the cast starts; CastTick uses it to spot damage taken while
        /// casting.
        /// </summary>
        static HealthMark _castHealth;
        static Vector3 _castPos;
        static bool _castShard;

        public static void Tick()
        {
            // With no routed RPC there is no connection, so everything resets: handlers are
            // registered again, state is dropped and any cast or teleport is cancelled.
            if (ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                State = null;
                Version++;
                _askedFor = null;
                Casting = false;
                _travel = false;
                return;
            }
            // Registration happens before the player check, so the server's replies are handled
            // even before a local player exists.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>("ValheimMMO_GuildHallState", RPC_State);
                _registeredOn.Register<ZPackage>("ValheimMMO_GuildHallTravel", RPC_Travel);
            }
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // Ask once per membership change: join, leave, switch, login.
            string name = GuildClient.State?.Name;
            // A null name clears the hall view at once; any other name asks the server for the
            // hall.
            if (name != _askedFor)
            {
                _askedFor = name;
                if (name == null)
                {
                    State = null;
                    Version++;
                }
                else
                {
                    Request("hall");
                }
            }
            if (Time.time >= _nextArea)
            {
                // Throttles the hall check to twice a second.
                _nextArea = Time.time + 0.5f;
                AreaMessage(p);
            }
            if (Casting)
            {
                CastTick(p);
            }
            // A recall is still walking the player in after the cast.
            if (_travel)
            {
                TravelTick(p);
            }
        }

        public static void Request(string op, string arg = "")
        {
            GuildClient.Request(op, arg);
        }

        static void Note(string line)
        {
            Log.Add(line);
            if (Log.Count > 60)
            {
                Log.RemoveAt(0);
            }
        }

        static void RPC_State(long sender, string json)
        {
            // An empty payload means there is no hall view; GuildHalls rescans after every update.
            State = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<GuildHallView>(json);
            _stateAt = Time.time;
            Version++;
            GuildHalls.Rescan();
        }

        /// <summary>Seconds until the next recall, counted off the last state this client was handed.</summary>
        public static float RecallLeft
        {
            // Example: RecallReadyIn 600 with the state received 120 s ago gives 480; the result
            // never drops below 0.
            get { return State == null ? 0f : Mathf.Max(0f, State.RecallReadyIn - (Time.time - _stateAt)); }
        }

        /// <summary>Seconds until the next HearthShard burn.</summary>
        public static float ShardLeft
        {
            get { return State == null ? 0f : Mathf.Max(0f, State.ShardReadyIn - (Time.time - _stateAt)); }
        }

        // ---- hall changes: a walk message ------------------------------------

        static void AreaMessage(Player p)
        {
            HallInfo now = GuildHalls.HallAt(p.transform.position, true);
            string guild = now != null ? now.Guild : null;
            // Only a change of hall shows a message; walking out clears _inside, so coming back
            // shows it again, while LastHallEntered keeps the last hall.
            if (guild == _inside)
            {
                return;
            }
            _inside = guild;
            if (guild == null)
            {
                return;
            }
            LastHallEntered = guild;
            bool own = GuildClient.State != null && GuildClient.State.Name == guild;
            string msg = own ? "Welcome home: the hall of <" + guild + ">" : "Entering the hall of <" + guild + ">";
            // now is non-null here, because guild was taken from it.
            if (!now.Active)
            {
                msg += " (its ward is off)";
            }
            p.Message(MessageHud.MessageType.Center, msg);
            Note(msg);
        }

        // ---- the guild hearthstone: hover and pick ----------------------------

        /// <summary>The hover text for a look at a hearthstone.</summary>
        public static string StoneHover(HallStoneMarker stone)
        {
            ZDO z = stone != null ? stone.Zdo : null;
            string guild = z?.GetString("mmo_hall_guild", "") ?? "";
            GuildView g = GuildClient.State;
            string text;
            // A stone with a guild name is a registered hall; otherwise it is a bare hearthstone
            // that can be registered.
            if (guild.Length > 0)
            {
                bool mine = g != null && g.Name == guild;
                text = "<b>Hall of <" + guild + "></b>";
                if (!z.GetBool("mmo_hall_on"))
                {
                    text += "\n<color=#ff9e40>The ward is off: the hall's perks are paused</color>";
                }
                if (mine)
                {
                    text += "\n[<color=yellow><b>$KEY_Use</b></color>] Guild hall";
                    text += "\n[<color=yellow><b>Shift+E</b></color>] Check the requirements";
                }
            }
            else
            {
                text = "<b>Guild Hearthstone</b>\n<color=#a89a82>Not a guild hall yet</color>";
                if (g != null)
                {
                    // If the guild already has a hall, the use action moves it here instead of
                    // registering a new one.
                    bool moving = State != null && State.Has;
                    text += g.Can(GuildPerm.ManageGuild)
                        ? (moving ? "\n[<color=yellow><b>$KEY_Use</b></color>] Move your guild hall here"
                                 : "\n[<color=yellow><b>$KEY_Use</b></color>] Register as your guild hall")
                        : "\n<color=#a89a82>An officer of your guild can register it</color>";
                    text += "\n[<color=yellow><b>Shift+E</b></color>] Check the requirements";
                }
            }
            // Localize turns the $KEY_Use tokens into key names; without Localization the raw text
            // is returned.
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>The pick on a hearthstone: jump to the hall, register this stone, or check the hall.</summary>
        public static bool StoneInteract(HallStoneMarker stone, bool alt)
        {
            Player p = Player.m_localPlayer;
            ZDO z = stone != null ? stone.Zdo : null;
            if (p == null || z == null)
            {
                return false;
            }
            GuildView g = GuildClient.State;
            // The player must be in a guild even for the Shift+E check.
            if (g == null)
            {
                p.Message(MessageHud.MessageType.Center, "Only a guild can make this its hall.");
                return false;
            }
            string guild = z.GetString("mmo_hall_guild", "");
            // The alt pick asks for a requirements check on any stone, whether it belongs to a
            // guild or not.
            if (alt)
            {
                Request("hall_check");
                return true;
            }
            if (guild.Length > 0)
            {
                if (guild != g.Name)
                {
                    p.Message(MessageHud.MessageType.Center, "This is the hall of <" + guild + ">.");
                    return false;
                }
                GuildPanel.OpenHall();
                return true;
            }
            if (!g.Can(GuildPerm.ManageGuild))
            {
                p.Message(MessageHud.MessageType.Center, "Only officers can register the guild hall.");
                return false;
            }
            // As in the hover text, a guild that already has a hall sends a move.
            Register(State != null && State.Has);
            return true;
        }

        public static void Register(bool move)
        {
            Request("hall_register", move ? "move" : "");
        }

        // ---- contribute --------------------------------------------------------
        public static bool ContributeGold(long amount)
        {
            Player p = Player.m_localPlayer;
            // A zero or negative amount is refused here, before any feature or gold check.
            if (p == null || amount <= 0)
            {
                return false;
            }
            if (!FeatureSwitches.Guilds || !FeatureSwitches.GuildHalls)
            {
                return false;
            }
            // The balance is checked first for a clear message; TrySpend can still fail below, and
            // it gets the same message.
            if (Gold.Get(p) < amount)
            {
                p.Message(MessageHud.MessageType.Center, "You don't have that much gold.");
                return false;
            }
            // Gold is taken before the request goes out. The id returned by EscrowClient.Record
            // travels with the amount as "amount|offer", for example "500|7".
            EscrowClient.Before();
            if (!Gold.TrySpend(p, amount))
            {
                p.Message(MessageHud.MessageType.Center, "You don't have that much gold.");
                return false;
            }
            long offer = EscrowClient.Record(amount, null);
            Request("hall_gold", amount + "|" + offer);
            EscrowClient.After();
            return true;
        }

        // ---- the recall to the hall, and the HearthShard ----------------------
        static int Shards(Player p)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ShardPrefab) : null;
            if (prefab == null)
            {
                return 0;
            }
            // Counts by the shard's shared item name; 0 when ObjectDB or the prefab is missing.
            return p.GetInventory().CountItems(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// Returns null when a cast starts, or the refusal text otherwise. Checks run in order and
        /// the first failure wins; instant skips the cast time.
        /// </summary>
        public static string StartRecall(bool instant = false)
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return "not in game";
            }
            string refused = null;
            if (State == null || !State.Has)
            {
                refused = "Your guild has no hall.";
            }
            else if (!State.Active)
            {
                refused = "The guild hall's ward is off: the recall doesn't work.";
            }
            else if (Casting)
            {
                refused = "You are already recalling.";
            }
            else if (!p.IsTeleportable())
            {
                refused = Localization.instance.Localize("$msg_noteleport");
            }
            else if (LogoutGuard.InCombat(p, out string combat))
            {
                refused = "You can't recall in combat (" + combat + ").";
            }
            bool shard = false;
            // Waits of up to 1 s count as ready. Otherwise a shard covers the wait if the player
            // owns one and the shard cooldown is ready. Example: 150 s left with no shard gives
            // CeilToInt(2.5) = 3 min.
            if (refused == null && RecallLeft > 1f)
            {
                if (Shards(p) > 0 && ShardLeft <= 1f)
                {
                    shard = true; // a HearthShard covers the cooldown
                }
                else
                {
                    refused = string.Format("The recall is ready in {0} min.", Mathf.CeilToInt(RecallLeft / 60f));
                }
            }
            if (refused != null)
            {
                p.Message(MessageHud.MessageType.Center, refused);
                Note(refused);
                return refused;
            }
            _castShard = shard;
            // The start position and health are the reference points for CastTick's interruption
            // checks.
            _castPos = p.transform.position;
            _castHealth = HealthMark.Of(p);
            float cast = instant ? 0f : Mathf.Max(0f, GuildHalls.Defs.Hall.RecallCastSeconds);
            _castEnd = Time.time + cast;
            Casting = true;
            string msg = string.Format("Recalling to the guild hall{0}... {1:0} s, stand still",
                shard ? " (Hearthstone Shard)" : "", cast);
            p.Message(MessageHud.MessageType.Center, msg);
            Note(msg);
            return null;
        }

        static void CastTick(Player p)
        {
            // Dying, moving more than 1 m from the start, or taking damage past the 0.5 threshold
            // of HealthMark.Hurt cancels the cast.
            if (p.IsDead()
                || Vector3.Distance(p.transform.position, _castPos) > 1f
                || _castHealth.Hurt(p, 0.5f))
            {
                Casting = false;
                p.Message(MessageHud.MessageType.Center, "Recall interrupted");
                Note("Recall interrupted");
                return;
            }
            if (Time.time < _castEnd)
            {
                return;
            }
            // Casting is cleared before the request, so the request is sent once.
            Casting = false;
            Request("hall_recall", _castShard ? "shard" : "");
        }

        // ---- travel handoff: the server says where, this client goes there ----
        static bool _travel;
        static Vector3 _travelPos;
        static Quaternion _travelRot;
        static float _travelUntil;

        /// <summary>
        /// Reads the position, rotation, shard flag and guild in this order, which must match how
        /// the server writes the package.
        /// </summary>
        static void RPC_Travel(long sender, ZPackage pkg)
        {
            Vector3 pos = pkg.ReadVector3();
            Quaternion rot = pkg.ReadQuaternion();
            bool shard = pkg.ReadBool();
            string guild = pkg.ReadString();
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                return;
            }
            // The shard is removed here, once the server has accepted the recall, not when the
            // cast starts.
            if (shard)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(ShardPrefab);
                if (prefab != null)
                {
                    p.GetInventory().RemoveItem(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1);
                }
            }
            _travel = true;
            _travelPos = pos;
            _travelRot = rot;
            // Leaves 10 seconds for the teleport to be accepted; the first try is made right away.
            _travelUntil = Time.time + 10f;
            Note("Recalled to the hall of <" + guild + ">");
            TravelTick(p);
        }

        static void TravelTick(Player p)
        {
            if (Time.time > _travelUntil)
            {
                _travel = false;
                return;
            }
            // TeleportTo is tried again on each Tick until it returns true or the deadline passes.
            if (p.TeleportTo(_travelPos, _travelRot, true))
            {
                _travel = false;
            }
        }

        // ---- console commands --------------------------------------------------
        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("ghall", "- your guild hall: where it is, upgrades, treasury",
                delegate
                {
                    // The reply comes later, so the text below shows the state already held, not
                    // the one just requested.
                    Request("hall");
                    if (State == null || !State.Has)
                    {
                        string lapsed = State?.Lapsed;
                        GuildClient.Show(lapsed != null && lapsed.Length > 0
                            ? "No guild hall (the last one lapsed: " + lapsed + ")."
                            : "Your guild has no hall.");
                        return;
                    }
                    GuildClient.Show("Guild hall at "
                        + string.Format("{0:0}, {1:0}{2}; treasury {3}; ",
                            State.X, State.Z, State.Active ? "" : " (ward off)", Economy.Format(State.Gold, false))
                        + string.Join(", ", State.Upgrades.Select(u => string.Format("{0} {1}/{2}", u.Name, u.Level, u.Max)).ToArray()));
                });
            new Terminal.ConsoleCommand("ghallcheck", "- check the hall requirements at the hearthstone next to you",
                delegate
                {
                    Request("hall_check");
                });
            new Terminal.ConsoleCommand("ghallregister", "- register the hearthstone next to you as the guild hall (officers)",
                delegate
                {
                    Register(State != null && State.Has);
                });
            new Terminal.ConsoleCommand("grecall", "- recall to your guild hall (10 s cast)",
                delegate
                {
                    // The console shows StartRecall's refusal text, or nothing when the cast
                    // starts.
                    return GuildHallClient.StartRecall();
                });
            new Terminal.ConsoleCommand("ggive", "<amount> - give money to the guild treasury (e.g. 5g 20s)",
                delegate(Terminal.ConsoleEventArgs args)
                {
                    // Everything after the command word is joined, so "ggive 5g 20s" parses "5g
                    // 20s"; an amount that is missing or not positive prints the usage.
                    long amount = args.Length < 2
                        ? -1L
                        : Economy.Parse(string.Join(" ", args.Args, 1, args.Args.Length - 1));
                    if (amount <= 0)
                    {
                        GuildClient.Show("Usage: ggive <amount>, e.g. ggive 5g 20s");
                        return;
                    }
                    GuildHallClient.ContributeGold(amount);
                });
            new Terminal.ConsoleCommand("gupgrade", "<id> - buy the next level of a guild upgrade (officers)",
                delegate(Terminal.ConsoleEventArgs args)
                {
                    if (args.Length < 2)
                    {
                        // With no id given, lists the upgrade ids from the loaded definitions.
                        GuildClient.Show("Usage: gupgrade <" + string.Join("|", GuildHalls.Defs.Upgrades.Select(u => u.Id).ToArray()) + ">");
                        return;
                    }
                    Request("hall_upgrade", args[1]);
                });
        }
    }
}
