using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Mounts;
using ValheimMMO.Npcs;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.QuickWins
{
    // Every character carries a Hearthstone: a cast on the action bar that takes them home, to the camp they bound it at or,
    // where beds are allowed, to their own bed. Moving, a hit or combat breaks the cast. The server keeps each character's home
    // and cooldown in a JsonStore and decides every bind and every use. It is refused in combat, in dungeons, raids and
    // battlegrounds, on a ship or a mount, and while carrying something a portal wouldn't take.
    public static class Hearthstone
    {
        public const string BarId = "hearthstone";
        public const string RequestRpc = "ValheimMMO_HearthRequest";  // client -> server: "hello" (ask for my state), "bind" id, "bindbed" id, "use"
        public const string ReplyRpc = "ValheimMMO_HearthReply";      // server -> requester only: "state" / "go" / "refused"
        public const string CastName = "Hearthstone";
        public const string IconItem = "Stone";
        public const string IconKey = "misc/hearthstone";
        public const string DefaultHome = "starter";
        // the Hearthstone is placed on the action bar once per character; from then on the player owns the slot
        private const string KeyPlaced = "ValheimMMO.HearthPlaced";

        // ---- config -------------------------------------------------------------------------------------------------------

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> CooldownMinutes;
        public static ConfigEntry<float> CastSeconds;
        public static ConfigEntry<bool> BedHome;

        // ---- client state -------------------------------------------------------------------------------------------------

        public static string Home = DefaultHome;
        public static bool Ready;
        public static string LastMessage = "";
        public static float TestCombatUntil;  // until this time InCombat reports a fight

        private static ZRoutedRpc _registeredOn;
        private static string _helloFor;
        private static float _nextHello;
        private static float _nextPlace;
        private static long _readyAt;
        private static AbilityDefHolder _cast;
        private static HealthMark _castHealth;
        private static Vector3 _travelPos;
        private static Quaternion _travelRot;
        private static bool _travel;
        private static float _travelUntil;

        // ---- server constants and state -----------------------------------------------------------------------------------

        private const float HuntRadius = 40f;
        private const float BindRadius = 70f;
        private const float BedBindReach = 8f;
        private const float BedSameSpot = 0.5f;

        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        public static readonly List<string> Log = new List<string>();

        public static void Bind(ConfigFile config)
        {
            const string s = "Hearthstone";
            Enabled = ServerConfig.Bind(config, s, "Enabled", true, "Every character has a Hearthstone that takes them home to the camp they bound it at");
            CooldownMinutes = ServerConfig.Bind(config, s, "CooldownMinutes", 30f, "Minutes between two uses of the Hearthstone (the server keeps it across relogs)");
            CastSeconds = ServerConfig.Bind(config, s, "CastSeconds", 10f, "Cast time of the Hearthstone (moving, a hit or combat breaks it)");
            BedHome = ServerConfig.Bind(config, s, "BedHome", true, "The Hearthstone can also be bound to your own bed, in a ward where you may build (Alt+Use on the bed); if the bed is gone it takes you to your last bound camp");
        }

        // the icon used on the action bar button
        public static Sprite Icon()
        {
            return Classes.Icons.Get(IconKey) ?? ValheimMMO.UI.UiKit.ItemIcon(IconItem);
        }

        /// <summary>
        /// Before config is bound, the feature counts as on.
        /// </summary>
        private static bool On => Enabled == null || Enabled.Value;
        public static bool BedOn => On && (BedHome == null || BedHome.Value);

        /// <summary>
        /// Minutes become seconds and negatives become 0. The default 30 gives 1800, and -5 gives
        /// 0, meaning no cooldown.
        /// </summary>
        private static long CooldownSeconds => (long)Mathf.Max(0f, (CooldownMinutes != null ? CooldownMinutes.Value : 30f) * 60f);

        // ---- the command (same code path as the bar button) ---------------------------------------------------------------

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("hearth", "- use your Hearthstone: a 10 s cast that takes you to your home camp", args => Use());
        }

        public static string HomeName
        {
            get
            {
                if (Home == BedMark) return "your bed";
                // An unknown camp id still shows a name.
                return Camps.Get(Home)?.Name ?? "the Meadows Camp";
            }
        }

        // true while the Hearthstone is pointed at your own bed
        public static bool BedBound => Home == BedMark;

        public static long CooldownLeft => Math.Max(0, _readyAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        // is your character fighting right now? the test override first, then the logout guard's combat check
        public static bool InCombat(Player p, out string why)
        {
            why = null;
            // The test override wins over the real combat check until its time passes.
            if (Time.time < TestCombatUntil) { why = "you fought just now"; return true; }
            return LogoutGuard.InCombat(p, out why);
        }

        // null when the Hearthstone will work for `p` at `at` (default: where p stands); else why not
        public static string CanUse(Player p, Vector3? at = null)
        {
            if (!On) return "The Hearthstone is switched off on this realm.";
            if (p == null) return "Not in the world.";
            if (!Ready) return "Your Hearthstone is still warming up.";
            if (p.IsDead() || DeathSystem.IsSpirit(p)) return "Not while you are dead.";
            var pos = at ?? p.transform.position;
            if (InCombat(p, out var why)) return "You can't use the Hearthstone in combat (" + why + ").";
            // indoors or up in the sky means a dungeon or a raid, unless it is a basement; an arena is a battleground
            if ((MountServer.Indoors(pos) || HeightLayers.Sky(pos.y)) && !Building.Basements.IsBasement(pos) || Battlegrounds.BgClient.InArena)
                return "The Hearthstone doesn't work in dungeons, raids or battlegrounds.";
            if (!p.GetInventory().IsTeleportable(false)) return "You carry something a portal wouldn't take (ore and the like).";
            if (p.IsAttachedToShip() || Ship.GetLocalShip() != null || p.IsRiding() || MountClient.Riding)
                return "Not while on a ship or a mount.";
            if (Travel.Busy) return "You are already travelling.";
            long left = CooldownLeft;
            if (left > 0) return "Your Hearthstone is ready again in " + Left(left) + ".";
            return null;
        }

        public static string Use()
        {
            var p = Player.m_localPlayer;
            var why = CanUse(p);
            if (why != null) return Tell(why);

            // a utility cast through the ability runner; when it completes it asks the server for the trip
            var holder = new AbilityDefHolder();
            holder.Def = new AbilityDef
            {
                Name = CastName, Utility = true,
                CastTime = CastSeconds != null ? Mathf.Max(0.5f, CastSeconds.Value) : 10f,
                IconItem = IconItem, Description = "Home: " + HomeName,
                CanCast = me => CanUse(me) == null,
                Execute = (me, rank) =>
                {
                    // Conditions can change over the cast, so they are checked again when it
                    // finishes. The server checks once more.
                    var reason = CanUse(me);
                    if (reason != null) { Tell(reason); return false; }
                    Request("use");
                    return true;
                }
            };
            // When the runner won't start the cast, the last message shown is returned.
            if (!AbilityRunner.BeginUtility(p, holder.Def)) return LastMessage;
            _cast = holder;
            _castHealth = HealthMark.Of(p);
            return null;
        }

        // asks the server for the trip straight away, without the cast
        public static void RawUse() { Request("use"); }

        public static void Rehello()
        {
            // Clearing Ready and the timer makes the next Tick send a hello.
            Ready = false;
            _nextHello = 0f;
        }

        public static void BindHere(string campId) { Request("bind", pkg => pkg.Write(campId ?? "")); }

        // bind the Hearthstone to your own bed (the server checks owner + that it stands somewhere you may build)
        public static void BindBed(ZDOID bed) { Request("bindbed", pkg => pkg.Write(bed)); }

        // ---- client -------------------------------------------------------------------------------------------------------

        public static void Tick()
        {
            if (ZRoutedRpc.instance == null)
            {
                // With no session, all session state is cleared so the next one starts from
                // scratch.
                _registeredOn = null;
                _helloFor = null;
                Ready = false;
                _travel = false;
                _cast = null;
                return;
            }

            // A new ZRoutedRpc means a new session, whose handlers must be registered again. A
            // host registers both, a dedicated server only the request and a client only the
            // reply.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                if (ZNet.instance != null && ZNet.instance.IsServer())
                    _registeredOn.Register<ZPackage>(RequestRpc, RPC_Request);
                if (ZNet.instance == null || !ZNet.instance.IsDedicated())
                    _registeredOn.Register<ZPackage>(ReplyRpc, RPC_Reply);
                _helloFor = null;  // a new session: hear us out again
            }

            // A dedicated server has no local player, so the client work below never runs there.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            var p = Player.m_localPlayer;
            if (p == null) { _cast = null; return; }

            // hello (and again every 10 s until the server has our state: the first one can land before the world is)
            var name = p.GetPlayerName();
            // A hello goes out on a character change, and then every 10 s while the server hasn't
            // answered.
            if (_helloFor != name || (!Ready && Time.time >= _nextHello))
            {
                if (_helloFor != name)
                {
                    Ready = false;                        // a new character: until the server answers, say so in the windows
                    Home = DefaultHome; _readyAt = 0;     // and no leftover timer from the last one
                }
                _helloFor = name;
                _nextHello = Time.time + 10f;
                Request("hello");
            }

            // place the Hearthstone on the action bar once per character; after that the player owns the layout
            if (Ready && On && Time.time >= _nextPlace && !p.m_customData.ContainsKey(KeyPlaced))
            {
                // Placing is retried at most every 5 s until PlaceMount succeeds. The marker lives
                // in the character's custom data, so each character gets it once.
                _nextPlace = Time.time + 5f;
                if (WowHud.ActionBar.PlaceMount(p, BarId)) p.m_customData[KeyPlaced] = "1";
            }

            // after a "go" reply, keep trying the teleport until it takes or ten seconds pass
            if (_travel) { TravelTick(p); return; }

            WatchCast(p);
        }

        // the cast this client started, so WatchCast can tell it apart from other casts
        private class AbilityDefHolder { public AbilityDef Def; }

        private static void WatchCast(Player p)
        {
            if (_cast == null) return;
            var s = AbilityRunner.Casting;
            if (s == null || s.Ability != _cast.Def)
            {
                var last = AbilityRunner.LastCast;
                // Only our own cast that ended some way other than None or Failed gets a message.
                // Failed stays silent here.
                if (last != null && last.Ability == _cast.Def && AbilityRunner.LastEnd != AbilityRunner.CastEnd.None && AbilityRunner.LastEnd != AbilityRunner.CastEnd.Failed)
                    Tell(AbilityRunner.LastEnd == AbilityRunner.CastEnd.Cancelled ? "Hearthstone cancelled." : "Your Hearthstone was interrupted.");
                _cast = null;
                return;
            }
            // Taking damage (as HealthMark judges it against 0.05) or entering combat stops our
            // own cast straight away.
            if (_castHealth.Hurt(p, 0.05f) || InCombat(p, out _))
            {
                AbilityRunner.Interrupt();
                _cast = null;
                Tell("Your Hearthstone was interrupted.");
                return;
            }
            // The health mark is taken again every tick, so each tick only compares with the tick
            // before, not with the cast's start.
            _castHealth = HealthMark.Of(p);
        }

        /// <summary>Is the Hearthstone cast this client started in progress?</summary>
        public static bool CastingNow
        {
            get { var s = AbilityRunner.Casting; return _cast != null && s != null && s.Ability == _cast.Def; }
        }

        private static void Request(string op, Action<ZPackage> body = null)
        {
            // With no session the request is dropped.
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, pkg);
        }

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            var peer = ZNet.instance?.GetServerPeer();
            // Replies are taken only from the server peer. A host that is itself the server has no
            // server peer and accepts only its own reply.
            if (peer != null && sender != peer.m_uid && !ZNet.instance.IsServer()) return;
            if (ZNet.instance != null && ZNet.instance.IsServer() && sender != ZNet.GetUID()) return;
            var kind = pkg.ReadString();
            var p = Player.m_localPlayer;
            // The read order must match the writes in Reply and in the "use" branch: kind, home,
            // seconds left, text, and for "go" also position and rotation.
            if (kind == "state" || kind == "go")
            {
                Home = pkg.ReadString();
                // The server sends the seconds left, not a timestamp, so its clock and this
                // machine's clock never have to agree. For example, 1800 left at local time
                // 1,000,000 gives _readyAt 1,001,800.
                _readyAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + pkg.ReadLong();
                var text = pkg.ReadString();
                Ready = true;
                if (kind == "go" && p != null)
                {
                    _travelPos = pkg.ReadVector3();
                    _travelRot = pkg.ReadQuaternion();
                    _travel = true;
                    _travelUntil = Time.time + 10f;
                    TravelTick(p);
                }
                if (text.Length > 0) Tell(text);
            }
            else if (kind == "refused")
            {
                Tell(pkg.ReadString());
            }
        }

        private static void TravelTick(Player p)
        {
            // After 10 s the trip is dropped without a message. The server has already charged the
            // cooldown.
            if (Time.time > _travelUntil) { _travel = false; return; }
            // the game's own teleport; once it accepts, we are on our way
            if (p.TeleportTo(_travelPos, _travelRot, true)) _travel = false;
        }

        private static string Tell(string text)
        {
            LastMessage = text;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
            return text;
        }

        public static string Left(long s)
        {
            if (s < 60) return s + " s";
            // Rounds up: 60 s gives "1 min", 61 s gives "2 min" and 3599 s gives "60 min".
            long m = (s + 59) / 60;
            return m + " min";   // ceiling, so "40s left on cooldown" never shows up as "0 min left"
        }

        // ---- the NPC window's "Set as home" button (client) ---------------------------------------------------------------

        // bind the Hearthstone to the NPC's camp from their window; `rebuild` re-lays the window out. Quest Givers only.
        public static void AddHomeButton(UiWindow win, QuestNpc npc, Action rebuild)
        {
            if (!On || win == null || npc == null || npc.Def == null) return;
            // An empty role counts as a Quest Giver.
            if ((string.IsNullOrEmpty(npc.Def.role) ? "quest" : npc.Def.role) != "quest") return;
            var camp = string.IsNullOrEmpty(npc.Def.camp) ? DefaultHome : npc.Def.camp;
            if (Camps.Get(camp) == null) return;
            // The button hides only once the server has confirmed this camp as home. Before that
            // it still shows.
            if (Ready && Home == camp) return;
            win.FooterButtonLeft("Make this your home", ButtonKind.Secondary,
                () => { BindHere(camp); rebuild?.Invoke(); });
        }

        // ---- the integrity-check view (client side, read only) ------------------------------------------------------------

        public static object ClientState()
        {
            return new
            {
                Ready,
                Home,
                HomeName,
                CooldownLeft,
                Casting = CastingNow,
                Cast = AbilityRunner.Casting?.Ability.Name,
                Travelling = _travel || (Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting()),
                Message = LastMessage,
                Outcome = AbilityRunner.LastCast != null && AbilityRunner.LastCast.Ability.Name == CastName ? AbilityRunner.LastEnd.ToString() : null,
                Icon = Classes.Icons.Get(IconKey) != null,
                Placed = Player.m_localPlayer != null && Player.m_localPlayer.m_customData.ContainsKey(KeyPlaced),
            };
        }

        // ==== SERVER =========================================================================================================

        // per character, keyed by the lower-cased character name: home and last use

        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private class Store
        {
            public Dictionary<string, Entry> Characters = new Dictionary<string, Entry>();
        }

        // "bed" stands for the home being your own bed (Home then names the camp to fall back to if the bed goes)
        public const string BedMark = "bed";

        private class Entry
        {
            public string Home = DefaultHome;
            public long Last;
            // bound to a bed instead of a camp: the bed's object id plus its last-known spot and prefab
            public bool UseBed;
            /// <summary>
            /// The bed id is kept as its two parts, from which FindBed builds the ZDOID again.
            /// </summary>
            public long BedUser;
            public uint BedId;
            public bool BedPlaced;
            public float BedX, BedY, BedZ;
            public int BedPrefab;
        }

        private static string HomeOf(Entry e)
        {
            // A bed-bound entry reports BedMark, while Home still holds the fallback camp.
            return e.UseBed ? BedMark : e.Home;
        }

        private static string _path;
        private static Store _store;
        private static string _world;

        private static Store Data()
        {
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            // The store is loaded once per world, from a path built from the world name, and
            // loaded again when the world changes.
            if (world != _world || _store == null)
            {
                _world = world;
                _path = JsonStore.PathFor(BarId, world);
                // A missing or unreadable file leaves an empty store: every character starts
                // fresh.
                _store = JsonStore.Load<Store>(_path, CastName) ?? new Store();
            }
            return _store;
        }

        private static void Save()
        {
            // A failed save is only logged. The change still stands in memory and the request
            // still succeeds.
            try { JsonStore.Save(_path, _store); }
            catch (Exception e) { Plugin.Log.LogWarning("Hearthstone: could not save: " + e.Message); }
        }

        private static Entry EntryOf(string name)
        {
            var d = Data();
            // Names are lower-cased, so "Astrid" and "astrid" share one entry.
            var key = name.ToLowerInvariant();
            if (!d.Characters.TryGetValue(key, out var e))
            {
                e = new Entry();                       // new character: home the starter camp, off cooldown
                d.Characters[key] = e;
            }
            // A home naming a camp that no longer exists becomes the starter camp. The change is
            // kept in memory and written at the next save.
            if (Camps.Get(e.Home) == null) e.Home = DefaultHome;
            return e;
        }

        // ---- the server's handler ------------------------------------------------------------------------------------------

        private static void RPC_Request(long sender, ZPackage pkg)
        {
            string op;
            // A packet that can't be read is dropped.
            try { op = pkg.ReadString(); }
            catch (Exception) { return; }
            // Senders without a known character name are ignored.
            var name = DungeonServer.NameOf(sender);
            if (string.IsNullOrEmpty(name)) return;

            // "hello" is answered before the spam check and leaves no stamp. The client's 10 s
            // hello retries are never dropped, and a hello never delays a following bind or use.
            if (op == "hello")
            {
                Reply(sender, "state", EntryOf(name), "");
                return;
            }

            // anti-spam: one request per sender per 2 s
            if (LastAsk.TryGetValue(sender, out var prev) && Time.time - prev < 2f) return;
            LastAsk[sender] = Time.time;

            if (op == "bind")
            {
                string id;
                try { id = pkg.ReadString(); }
                catch (Exception) { return; }
                var refuse = DecideBind(sender, name, id);
                if (refuse != null) { Refuse(sender, name, refuse); return; }
                Reply(sender, "state", EntryOf(name), Camps.Get(id).Name + " is now your home.");
                return;
            }

            if (op == "bindbed")
            {
                ZDOID bid;
                try { bid = pkg.ReadZDOID(); }
                catch (Exception) { return; }
                var refuse = DecideBindBed(sender, name, bid);
                if (refuse != null) { Refuse(sender, name, refuse); return; }
                Reply(sender, "state", EntryOf(name), "Your bed is now your Hearthstone home.");
                return;
            }

            if (op == "use")
            {
                // On success DecideUse has already stamped Last and saved, so the cooldown starts
                // when the server says yes.
                var refuse = DecideUse(sender, name, out var to, out var rot, out var lost);
                if (refuse != null) { Refuse(sender, name, refuse); return; }
                var pkgA = new ZPackage();
                var entryA = EntryOf(name);
                pkgA.Write("go");
                pkgA.Write(HomeOf(entryA));
                // The full cooldown is sent because Last was just set to now.
                pkgA.Write(CooldownSeconds);
                pkgA.Write(lost ?? (entryA.UseBed ? "You return to your bed." : "You return to " + Camps.Get(entryA.Home)?.Name + "."));
                pkgA.Write(to);
                pkgA.Write(rot);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, pkgA);
            }
        }

        private static void Reply(long peer, string kind, Entry e, string text)
        {
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(HomeOf(e));
            // The seconds left are floored at 0. For example, Last 1000, cooldown 1800 and now
            // 2000 give 800.
            pkg.Write(Math.Max(0L, e.Last + CooldownSeconds - Now));
            pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        private static void Refuse(long peer, string name, string why)
        {
            Note("refused " + name + ": " + why);
            var pkg = new ZPackage();
            pkg.Write("refused");
            pkg.Write(why);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        private static void Note(string line)
        {
            Plugin.Log.LogInfo("Hearthstone: " + line);
            Log.Add(line);
            // Only the newest 50 lines are kept.
            if (Log.Count > 50) Log.RemoveAt(0);
        }

        // ==== decisions ======================================================================================================

        // the sender's body: the peer's character, else the local player when the sender is this host
        public static ZDO BodyOf(long sender)
        {
            var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            // The peer's character when it has one. Otherwise the host's own player, when the
            // sender is this machine.
            if (peer != null && !peer.m_characterID.IsNone())
                return ZDOMan.instance.GetZDO(peer.m_characterID);
            var local = Player.m_localPlayer;
            if (local != null && ZNet.instance != null && sender == ZNet.GetUID())
                return local.GetComponent<ZNetView>()?.GetZDO();
            return null;
        }

        public static string DecideBind(long sender, string name, string campId)
        {
            if (!On) return "The Hearthstone is switched off on this realm.";
            var camp = Camps.Get(campId);
            if (camp == null) return "There is no such camp.";
            var body = BodyOf(sender);
            if (body == null) return "You are not in the world.";
            // Only horizontal distance counts (70 m). Standing in the sky layer above the camp is
            // refused even when that distance fits.
            if (Utils.DistanceXZ(body.GetPosition(), camp.Position) > BindRadius
                || HeightLayers.Sky(body.GetPosition().y))
                return "You have to be at " + camp.Name + " to make it your home.";
            var e = EntryOf(name);
            // Binding a camp turns off the bed home. The saved bed fields stay but are ignored
            // while UseBed is false.
            e.Home = camp.Id;
            e.UseBed = false;
            Save();
            Note(name + " bound to " + camp.Name);
            return null;
        }

        // may this character use this placed bed as their Hearthstone home? it must exist, be a bed, be theirs and, with
        // territories on, stand in a ward where they may build. `gone` is true when the bed itself is missing.
        public static string BedRefusal(string name, ZDOID id, out ZDO bed, out bool gone)
        {
            bed = null; gone = true;
            var rec = Server.CharacterServer.ByName(name);
            if (rec == null || ZDOMan.instance == null || ZNetScene.instance == null)
                return "You are not in the world.";
            // A None id is treated the same as a missing bed.
            bed = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            if (bed == null || !bed.IsValid()) return "That bed is gone.";
            var prefab = ZNetScene.instance.GetPrefab(bed.GetPrefab());
            if (prefab == null || prefab.GetComponent<Bed>() == null) return "That is not a bed.";
            // From here on `gone` is false: the bed exists, and any refusal below means it can't
            // be used any more.
            gone = false;
            // A character without a player id never owns a bed.
            if (rec.PlayerId == 0 || bed.GetLong(ZDOVars.s_owner, 0) != rec.PlayerId) return "That is not your bed.";
            // The ward test applies only while territories are switched on.
            if (Territory.TerritoryServer.Enabled.Value)
            {
                var by = Territory.TerritoryServer.WardRightsAt(name, bed.GetPosition(), Territory.WardPerm.Build, out var warded);
                if (!warded) return "Your bed has to stand inside a ward where you may build.";
                if (!by) return "You may not build where that bed stands.";
            }
            return null;
        }

        private static void Remember(Entry e, ZDO bed)
        {
            e.BedUser = bed.m_uid.UserID; e.BedId = bed.m_uid.ID;
            var p = bed.GetPosition();
            e.BedPlaced = true; e.BedX = p.x; e.BedY = p.y; e.BedZ = p.z;
            e.BedPrefab = bed.GetPrefab();
        }

        // the saved bed's id, checked against its saved spot and prefab; if the id no longer matches, look for a bed of the
        // same owner and prefab within half a metre of that spot, nearest first, and remember it. ZDOID.None when none is found.
        private static ZDOID FindBed(string name, Entry e)
        {
            var id = new ZDOID(e.BedUser, e.BedId);
            // Without ZDOMan the saved id is returned unchecked.
            if (ZDOMan.instance == null) return id;
            var exact = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
            // An entry holding only an id is trusted as is. If that id is a bed, its spot is saved
            // so later checks can compare positions.
            if (!e.BedPlaced)
            {
                // an old entry with only the id: remember where it stands now, next time the position check can do real work
                if (exact != null && exact.IsValid() && (ZNetScene.instance?.GetPrefab(exact.GetPrefab())?.GetComponent<Bed>() != null))
                { Remember(e, exact); Save(); }
                return id;
            }
            var at = new Vector3(e.BedX, e.BedY, e.BedZ);
            // The saved id counts only while it still names an object of the saved prefab within
            // 0.5 m of the saved spot. This catches an id that now names some other object.
            if (exact != null && exact.IsValid() && exact.GetPrefab() == e.BedPrefab && Vector3.Distance(exact.GetPosition(), at) <= 0.5f) return id;
            // the id now points at nothing, or at another object: search the spot the bed was last at
            var owner = Server.CharacterServer.ByName(name)?.PlayerId ?? 0;
            if (owner == 0) return id;
            var found = new List<ZDO>();
            // Only objects around the saved spot's zone are searched. A bed moved far away is not
            // found and counts as gone.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(1, 0, false), found, null);
            var probe = found
                .Where(z => z.IsValid() && z.GetPrefab() == e.BedPrefab && z.GetLong(ZDOVars.s_owner, 0) == owner
                    && Vector3.Distance(z.GetPosition(), at) <= 0.5f)
                .OrderBy(z => Vector3.Distance(z.GetPosition(), at)).FirstOrDefault();
            // ZDOID.None makes BedRefusal report the bed as gone, which sends the trip to the
            // fallback camp.
            if (probe == null) return ZDOID.None;
            Remember(e, probe);
            Save();
            return probe.m_uid;
        }

        // where you wake up next to the bed: its prefab's spawn point when it has one, else half a metre above it
        private static Vector3 BedArrival(ZDO bed)
        {
            // The spawn point is turned by the bed's rotation, so arrival follows how the bed
            // faces.
            var arrival = bed.GetPosition() + Vector3.up * 0.5f;
            var found = ZNetScene.instance.GetPrefab(bed.GetPrefab())?.GetComponent<Bed>();
            if (found != null && found.m_spawnPoint != null)
                arrival = bed.GetPosition() + bed.GetRotation() * found.m_spawnPoint.localPosition;
            return arrival;
        }

        public static string DecideBindBed(long sender, string name, ZDOID id)
        {
            if (!BedOn) return "Binding the Hearthstone to a bed is switched off on this realm.";
            var body = BodyOf(sender);
            if (body == null) return "You are not in the world.";
            var refusal = BedRefusal(name, id, out var bed, out _);
            if (refusal != null) return refusal;
            // Reach is a straight 3D distance of 8 m between the character and the bed.
            if (Vector3.Distance(body.GetPosition(), bed.GetPosition()) > BedBindReach)
                return "You have to be at the bed to make it your home.";
            var e = EntryOf(name);
            // Home keeps the camp last bound, which becomes the fallback if the bed is lost.
            e.UseBed = true;
            Remember(e, bed);
            Save();
            Note(name + " bound to a bed at " + string.Format("{0:0}, {1:0}", bed.GetPosition().x, bed.GetPosition().z));
            return null;
        }

        public static string DecideUse(long sender, string name, out Vector3 to, out Quaternion rot)
        {
            return DecideUse(sender, name, out to, out rot, out _);
        }

        // `lost` is set when the bed home could not be used and the trip fell back to the camp (the explanation you must see)
        public static string DecideUse(long sender, string name, out Vector3 to, out Quaternion rot, out string lost)
        {
            to = Vector3.zero; rot = Quaternion.identity; lost = null;
            if (!On) return "The Hearthstone is switched off on this realm.";
            var body = BodyOf(sender);
            if (body == null) return "You are not in the world.";
            if (DeathSystem.GhostOn(body)) return "Not while you are dead.";
            var at = body.GetPosition();
            rot = body.GetRotation();

            // the place check: `at` is where the player stands now
            var refusal = PlaceRefusal(name, at);
            if (refusal != null) return refusal;
            // a creature that has this player as its target refuses the trip
            var online = DungeonServer.OnlinePlayers().FirstOrDefault(o => o.Peer == sender);
            var hunter = HuntedBy(at, online != null ? online.Body : null);
            if (hunter != null) return "You can't use the Hearthstone in combat (" + hunter + " is hunting you).";
            // a mount that is out refuses too: climb off first
            if (MountServer.HasMountOut(name)) return "Not while on a mount.";

            // For example, a 1800 s cooldown used 600 s ago leaves 1200, shown as "20 min".
            var left = CooldownSeconds - (Now - EntryOf(name).Last);
            if (left > 0) return "Your Hearthstone is ready again in " + Left(left) + ".";

            Camps.Camp camp = null;
            var e = EntryOf(name);
            if (e.UseBed)
            {
                ZDO bed = null; var gone = true;
                // "off" marks the bed option being switched off in config. With it, `gone` stays
                // true and `bed` stays null.
                var why = BedOn ? BedRefusal(name, FindBed(name, e), out bed, out gone) : "off";
                if (why == null)
                {
                    to = BedArrival(bed);
                    e.Last = Now; Save();
                    Server.AntiCheat.ExpectJump(sender);
                    Note(string.Format("{0} returned to their bed from {1:0}, {2:0}, {3:0}", name, at.x, at.y, at.z));
                    return null;
                }
                var target = Camps.Get(e.Home) ?? Camps.Get(DefaultHome);
                var targetName = target?.Name ?? "your last camp";
                lost = why == "off"
                    ? "Beds are not your home here any more: you return to " + targetName + "."
                    : ((gone ? "Your bed is gone" : "You can't build at your bed any more") + ", so the Hearthstone takes you to " + targetName + ".");
                // Home still names the bound camp, so clearing UseBed is enough. The flag is saved
                // together with the cooldown below.
                e.UseBed = false;  // forget the lost bed: next time it takes you to your camp (the home string is still right)
                Note(name + "'s bed home lost (" + why + "), back to " + targetName);
            }
            camp = Camps.Get(e.Home) ?? Camps.Get(DefaultHome);
            if (camp == null) return "Your home camp can't be found.";
            to = ArrivalPoint(camp);
            e.Last = Now;
            Save();
            // the arrival is a teleport, which the server's speed check must not misread as a speed hack
            Server.AntiCheat.ExpectJump(sender);
            Note(string.Format("{0} returned to {1} from {2:0}, {3:0}, {4:0}", name, camp.Name, at.x, at.y, at.z));
            return null;
        }

        // may the Hearthstone leave from this spot? refused in a battleground match, and in the sky, indoors, in a dungeon or
        // in a raid area; a basement always counts as fine.
        public static string PlaceRefusal(string name, Vector3 at)
        {
            // A battleground match refuses even inside a basement.
            if (!string.IsNullOrEmpty(name) && Battlegrounds.BgServer.MatchOf(name) != null)
                return "The Hearthstone doesn't work in battlegrounds.";
            // A basement excuses every test below it.
            if (Building.Basements.IsBasement(at)) return null;
            if (HeightLayers.Sky(at.y) || MountServer.Indoors(at)
                || DungeonServer.HostAt(at) != null || Raids.RaidDefs.Find(at, out _, out _))
                return "The Hearthstone doesn't work in dungeons, raids or battlegrounds.";
            return null;
        }

        // where you arrive at a camp: a few metres off its centre, half a metre above the ground or the water surface
        public static Vector3 ArrivalPoint(Camps.Camp camp)
        {
            // The offset is 4 m west and 4 m north of the centre, about 5.7 m diagonally.
            return Ground(camp.Position + new Vector3(-4f, 0f, 4f));
        }

        private static Vector3 Ground(Vector3 p)
        {
            float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
            // Taking the higher of terrain and water level keeps the arrival out of water, then
            // 0.5 m is added on top.
            if (ZoneSystem.instance != null) h = Mathf.Max(h, ZoneSystem.instance.m_waterLevel);
            return new Vector3(p.x, h + 0.5f, p.z);
        }

        // a creature within HuntRadius of `at` that has `body` as its target: its name, else null
        public static string HuntedBy(Vector3 at, Player body)
        {
            if (body == null) return null;
            foreach (var ai in BaseAI.BaseAIInstances)
            {
                if (ai == null) continue;
                // The first creature within 40 m that targets the player is named. Creatures
                // farther away are ignored.
                if (Vector3.Distance(ai.transform.position, at) > HuntRadius) continue;
                if (ai.GetTargetCreature() == body)
                    return ai.GetComponent<Character>()?.GetHoverName() ?? "a creature";
            }
            return null;
        }

        // ==== admin ==========================================================================================================

        // without a time, forget the character's entry; with one, set their last use that many seconds ago
        public static object AdminReset(string name, long? usedSecondsAgo)
        {
            var d = Data();
            var key = name.ToLowerInvariant();
            // Removing the entry means the next EntryOf makes a fresh one: starter camp, off
            // cooldown.
            if (usedSecondsAgo == null) d.Characters.Remove(key);
            else
            {
                var e = EntryOf(name);
                // For example, 0 gives a full cooldown, and the cooldown length or more gives
                // none.
                e.Last = Now - usedSecondsAgo.Value;
            }
            Save();
            return ServerState(name);
        }

        public static object ServerState(string name)
        {
            var d = Data();
            // Reading does not create an entry, unlike EntryOf.
            Entry e = name != null && d.Characters.TryGetValue(name.ToLowerInvariant(), out var found) ? found : null;
            return new
            {
                PlayerName = name,
                Home = e?.Home ?? DefaultHome,
                UseBed = e != null && e.UseBed,
                BedId = e != null && e.UseBed ? new ZDOID(e.BedUser, e.BedId).ToString() : null,
                BedPosition = e != null && e.UseBed && e.BedPlaced ? string.Format("{0:0.0}, {1:0.0}, {2:0.0}", e.BedX, e.BedY, e.BedZ) : null,
                LastUsed = e?.Last ?? 0,
                CooldownLeft = e == null ? 0 : Math.Max(0L, e.Last + CooldownSeconds - Now),
                RecentLog = Log.ToArray(),
            };
        }
    }
}
