using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.UI;
using HarmonyLib;

namespace ValheimMMO.Raids
{
    /// <summary>
    /// The client end of raids: entry requests and the server's replies, the
    /// state of every copy, the gates that state closes, effect cues, debuff
    /// messages and the console commands.
    /// </summary>
    [HarmonyPatch]
    public static class RaidClient
    {
        public const string ReplyRpc = "ValheimMMO_RaidReply";
        public const string StateRpc = "ValheimMMO_RaidState";
        public const string LootRpc  = "ValheimMMO_RaidLoot";   // server → party: run the loot rules
        public const string FxRpc    = "ValheimMMO_RaidFx";      // server → near players: play a cue's effect
        public const string DebuffRpc = "ValheimMMO_RaidDebuff"; // server → one peer: caste debuff stacks

        /// <summary>Raid the "refused" confirm is pending for, if any.</summary>
        public static string PendingConfirm;
        /// <summary>
        /// The RPC instance the handlers are on. A new instance gets them registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        public class CopyState
        {
            public bool Held;
            // The whole party, exactly as the server counted it at entry.
            public string Leader = "";
            public readonly HashSet<string> Members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The engaged room id, compared by "engaged:" gate predicates. Empty means none.
            /// </summary>
            public string Engaged = "";
            public float EngagedFor;
            /// <summary>
            /// Boss ids, checked by "alive:" gate predicates and by CountClear.
            /// </summary>
            public readonly HashSet<string> Killed = new HashSet<string>();
        }

        /// <summary>Latest state per raid, one slot per copy. Read by the terminal,
        /// the HUD and the instance UI.</summary>
        public static readonly Dictionary<string, CopyState[]> States
            = new Dictionary<string, CopyState[]>();

        /// <summary>Last reply, for the terminal and the smoke test.</summary>
        public static string LastReply = "";
        public static string LastReplyKind = "";

        /// <summary>Server notices about our raid, saved. Shown when the UI opens.</summary>
        public static readonly List<string> Notices = new List<string>();

        public static readonly List<string> FxLog = new List<string>();

        /// <summary>Positions the raid geometry is built around: the local player's.</summary>
        private static readonly List<Vector3> Near = new List<Vector3>();

        private static float _next;
        /// <summary>
        /// Starting at -100 lets the first ask go through at once.
        /// </summary>
        private static float _askedAt = -100f, _refusedAt = -100f;
        // A far reply often arrives while the walls still need building; ask again
        // once we can stand there instead of giving up on an empty pocket of sky.
        private static string _spiritReturnedFor;
        private static string _askAgain;
        private static float _askAgainAt;
        private static int _askedAgain;
        private static Vector3? _enterAt;
        private static float _enterYaw;
        private static float _enterUntil;
        /// <summary>
        /// Effect names already warned about.
        /// </summary>
        private static readonly HashSet<string> MissingFx = new HashSet<string>();

        public static void Tick()
        {
            if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
            {
                // Registering twice is a hard error, and the instance can change
                // between worlds — local single player included.
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReplyRpc, RPC_Reply);
                _registeredOn.Register<ZPackage>(StateRpc, RPC_State);
                _registeredOn.Register<ZPackage>(LootRpc, (_, pkg) => RaidLoot.Distribute(pkg));
                _registeredOn.Register<string, string, Vector3>(FxRpc, (_, fx, sfx, at) => PlayFx(fx, sfx, at));
                // Routed to the caster only.
                _registeredOn.Register<ZPackage>(DebuffRpc, (_, pkg) => ShowDebuff(pkg));
            }

            var me = Player.m_localPlayer;
            if (me == null || ZNet.instance == null)
            {
                // Between worlds the statics go with the instance. Only once ZNet
                // itself is gone, never while a player is merely missing.
                if (ZNet.instance == null)
                {
                    RaidGeometry.Clear();
                    States.Clear();
                }
                return;
            }
            // The server never builds render geometry.
            if (!ZNet.instance.IsServer())
            {
                Near.Clear();
                Near.Add(me.transform.position);
                RaidGeometry.Tick(Near);
            }

            // Cleared before the request so that another "far" reply can schedule the next ask.
            // Waiting out a teleport keeps the ask from coming from the old position.
            if (_askAgain != null && Time.time >= _askAgainAt && !me.IsTeleporting())
            {
                var again = _askAgain;
                _askAgain = null;
                Request("enter", again);
            }
            // A refused entry teleport is retried until it starts or its time runs out.
            if (_enterAt.HasValue && !me.IsTeleporting())
            {
                // Gives up after the 15 s set at entry. A TeleportTo that returns true has started
                // and needs no retry.
                if (Time.time >= _enterUntil ||
                    me.TeleportTo(_enterAt.Value, Quaternion.Euler(0f, _enterYaw, 0f), false))
                    _enterAt = null;
            }

            // Everything below runs at most twice a second.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            // Closed without either button, so it is treated as a refusal and re-asking waits the
            // 10 s.
            if (PendingConfirm != null && !ConfirmDialog.IsOpen)
            {
                PendingConfirm = null;
                _refusedAt = Time.time;
            }

            var p = me.transform.position;
            RaidDef r; int copy;
            bool insideRaid = RaidDefs.Find(p, out r, out copy);
            ForceEnvironment(insideRaid ? r : null, copy, p);

            // High above the world over a raid: build its walls, and put a player
            // falling out of it back at the entry.
            if (p.y > 1000f && RaidDefs.FindXZ(p, out var foundXz, out var foundCopy))
            {
                RaidGeometry.EnsureBuilt(foundXz, foundCopy);
                if (!insideRaid && !me.IsTeleporting() && !me.IsDead()
                    && p.y > foundXz.height - 400f && p.y < foundXz.height - 30f
                    && me.GetVelocity().y < -5f)
                {
                    // It took a hit and fell through the floor.
                    me.TeleportTo(RaidDefs.ToWorld(foundXz, foundCopy, foundXz.entry.x, foundXz.entry.z, 1.5f),
                        me.transform.rotation, false);
                }
            }

            if (insideRaid)
            {
                // A raid that can't be left isn't a dungeon, it's a death trap.
                foreach (var ex in r.exits)
                {
                    // Within 2 m of any exit counts as leaving, and only the first exit hit
                    // matters.
                    if (Vector3.Distance(p, RaidDefs.ToWorld(r, copy, ex.x, ex.z, 0f)) < 2f)
                    {
                        Leave("You leave " + r.name + ".");
                        break;
                    }
                }
                // Inside a raid there is no spirit return and no entry request.
                return;
            }

            if (me.IsDead() || me.IsTeleporting() || World.DeathSystem.Arriving(me)) return;

            // As a ghost: if our corpse is inside a raid, the Valkyrie drops us at
            // its gate rather than dragging us back across the overworld.
            if (World.DeathSystem.IsSpirit(me))
            {
                var sc = World.DeathSystem.Corpse(me);
                if (sc.HasValue)
                {
                    var body = sc.Value;
                    if (RaidDefs.Find(body, out var br, out _))
                    {
                        // The corpse position is rounded to whole metres as a key, so each corpse
                        // gets one drop. A death elsewhere makes a new key.
                        var key = body.x.ToString("0") + "," + body.z.ToString("0");
                        var door = RaidDefs.Entrance(br);
                        // Only when more than 150 m from the door. Nearer, the ghost walks there.
                        if (_spiritReturnedFor != key && Utils.DistanceXZ(p, door) > 150f)
                        {
                            _spiritReturnedFor = key;
                            me.TeleportTo(OutsidePoint(br), Quaternion.Euler(0f, RaidDefs.Yaw(br), 0f),
                                // cross-world while the zone at the gate is not loaded
                                !ZoneSystem.instance.IsZoneLoaded(door));
                            me.Message(MessageHud.MessageType.Center,
                                "The Valkyrie sets you down at the gate of " + br.name + ". Your body lies inside.");
                        }
                    }
                }
            }

            foreach (var d in RaidDefs.All)
            {
                var entrance = RaidDefs.Entrance(d);
                if (Utils.DistanceXZ(p, entrance) > d.entranceRadius) continue;
                if (Mathf.Abs(p.y - entrance.y) > 6f) continue; // walking past the mound is not standing at its door
                // Walking back past the door we were just refused at is not a second ask.
                if (Time.time - _askedAt < 4f || Time.time - _refusedAt < 10f) break;
                // Return without asking, because the open dialog will send the confirmed request.
                if (PendingConfirm == d.id) return; // the dialog still has the answer
                Request("enter", d.id);
                return;
            }
        }

        /// <summary>Does this Valheim build know the environment?</summary>
        internal static bool HasEnvironment(string name)
        {
            return EnvMan.instance != null && EnvMan.instance.m_environments != null
                && EnvMan.instance.m_environments.Any(e => e != null && e.m_name == name);
        }

        private static string _forcedEnv;

        /// <summary>
        /// Inside a raid the sky is the room's environment, else the raid's;
        /// outside one, none is forced.
        /// </summary>
        private static void ForceEnvironment(RaidDef r, int copy, Vector3 pos)
        {
            var e = EnvMan.instance;
            if (e == null) { _forcedEnv = null; return; }
            var want = "";
            if (r != null)
            {
                var room = RaidDefs.RoomAt(r, copy, pos);
                // The room's environment wins over the raid's. A name this build lacks falls back
                // to none, as outside.
                want = !string.IsNullOrEmpty(room?.environment) ? room.environment : (r.environment ?? "");
                if (want.Length > 0 && !HasEnvironment(want)) want = "";
            }
            // Only a change is applied, so the 0.5 s tick does not re-force the same sky.
            if (want == (_forcedEnv ?? "")) return;
            e.SetForceEnvironment(want);
            _forcedEnv = want.Length > 0 ? want : null;
        }

        public static void Request(string op, string raid)
        {
            var me = Player.m_localPlayer;
            if (me == null || ZRoutedRpc.instance == null) return;
            _askedAt = Time.time;
            var pkg = new ZPackage();
            pkg.Write(op);
            pkg.Write(raid ?? "");
            // The server reads the fields in this order: op, raid, raid-party flag, leader name,
            // level, class, member count, names, carries flag.
            pkg.Write(PartyManager.IsRaid);
            // The party we ask as is the one we are in: the leader's name (and
            // everybody we are with).
            pkg.Write(PartyManager.Members.FirstOrDefault(m =>
                m.PeerId == PartyManager.LeaderPeer && !m.Simulated)?.Name ?? me.GetPlayerName());
            pkg.Write(ProgressionData.Get(me).Level);
            pkg.Write(ProgressionData.Get(me).ClassId ?? "");
            // Simulated members are never sent.
            var members = PartyManager.Members.Where(m => !m.Simulated).Select(m => m.Name).ToList();
            pkg.Write(members.Count);
            foreach (var n in members) pkg.Write(n);
            // Entry kind gate: only entering as the carry declares a companion.
            pkg.Write(RaidEntryRules.CarriesLocal(RaidDefs.Get(raid)));
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_RaidReq", pkg);
        }

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            var me = Player.m_localPlayer;
            var kind = pkg.ReadString();
            var raid = pkg.ReadString();
            var def = RaidDefs.Get(raid);
            // Retried at most 3 times, and only while we still stand within entranceRadius + 10 m
            // of the door. Otherwise "far" is handled as "refused", including its text.
            if (kind == "far")
            {
                // We asked outside the walls and the instance was not yet built: it
                // has been now, so ask again from there.
                if (me != null && def != null && _askedAgain < 3 &&
                    Utils.DistanceXZ(me.transform.position, RaidDefs.Entrance(def)) <= def.entranceRadius + 10f)
                {
                    _askedAgain++;
                    _askAgain = raid;
                    _askAgainAt = Time.time + 2f;
                    return;
                }
                kind = "refused";
            }
            // Any reply that is not a retried "far" resets the retry budget.
            _askedAgain = 0;
            LastReplyKind = kind;
            if (kind == "enter_ok")
            {
                // The copy index is 0-based, and players are shown it plus one.
                var copy = pkg.ReadInt();
                var at = pkg.ReadVector3();
                var yaw = pkg.ReadSingle();
                var text = pkg.ReadString();
                LastReply = $"entered copy {copy + 1}";
                Note($"You enter copy {copy + 1}. {text}");
                if (me == null || def == null) return;
                // Built before the teleport so there is a floor to land on.
                RaidGeometry.EnsureBuilt(def, copy);
                var teleported = me.TeleportTo(at, Quaternion.Euler(0f, yaw, 0f), false);
                Plugin.Log.LogInfo($"Raids: entering {def.id} copy {copy + 1}: teleport to {at} {(teleported ? "started" : "refused, retrying")} (teleporting {me.IsTeleporting()})");
                if (!teleported)
                {
                    _enterAt = at;
                    _enterYaw = yaw;
                    _enterUntil = Time.time + 15f;
                }
                me.Message(MessageHud.MessageType.Center, def.name);
                PartyChat.Show(null, $"You enter {def.name} (copy {copy + 1}, a {def.size}-player raid). {text}", "#ffd75e", "Raid");
                var stripped = RaidEntryRules.StripWorldBuffs(me, def);
                if (stripped.Count > 0)
                    PartyChat.Show(null, "Open-world blessings fade at the threshold: " + string.Join(", ", stripped) + ".", "#ffd75e", "Raid");
                return;
            }

            // Every kind other than enter_ok carries a single text string.
            var text2 = pkg.ReadString();
            LastReply = text2;
            Note(text2);
            if (me == null) return;
            switch (kind)
            {
                case "confirm": // entering costs a character save — ask before crossing
                    // Stamping the refusal time stops Tick from asking again while the player
                    // still stands at the door.
                    _refusedAt = Time.time;
                    PendingConfirm = raid;
                    var dettached = raid;
                    ConfirmDialog.Show("Raid lockout", text2, "Enter and be saved",
                        () => { PendingConfirm = null; Request("enter_confirm", dettached); },
                        cancelLabel: "Stay out",
                        onCancel: () => { PendingConfirm = null; _refusedAt = Time.time; });
                    break;
                case "refused":
                    _refusedAt = Time.time;
                    me.Message(MessageHud.MessageType.Center, text2);
                    PartyChat.Show(null, text2, "#ffd75e", "Raid");
                    break;
                case "expel":
                    // Only someone standing in a raid is moved out.
                    if (def != null && RaidDefs.Find(me.transform.position, out _, out _))
                        Leave(text2);
                    break;
                case "notice":
                    me.Message(MessageHud.MessageType.TopLeft, text2);
                    PartyChat.Show(null, text2, "#ffd75e", "Raid");
                    break;
                case "info":
                    // one chat line per line of the server's answer
                    foreach (var line in text2.Split('\n'))
                        PartyChat.Show(null, line, "#ffd75e", "Raid");
                    break;
            }
        }

        private static void Note(string text)
        {
            Notices.Add(text);
            // Capped at the last 50 notices, with the oldest dropped first.
            if (Notices.Count > 50) Notices.RemoveAt(0);
        }

        /// <summary>Where the world stands just outside a raid's gate: across the
        /// threshold, clear of the plinth, on the ground where it is known.</summary>
        public static Vector3 OutsidePoint(VaultLayout r)
        {
            var gate = RaidDefs.Entrance(r);
            // Example: entranceRadius 6 places the point 10 m behind the gate, against the gate's
            // yaw. It is 0.5 m above known ground, else 1 m above the gate.
            var p = gate + Quaternion.Euler(0f, RaidDefs.Yaw(r), 0f) * new Vector3(0f, 0f, -(r.entranceRadius + 4f));
            p.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out var gh)
                ? gh + 0.5f : gate.y + 1f;
            return p;
        }

        /// <summary>Moves the player out of the raid vault they stand in, to just
        /// outside its gate.</summary>
        public static string Leave(string why = null)
        {
            var me = Player.m_localPlayer;
            if (me == null) return "Not in game";
            if (!RaidDefs.Find(me.transform.position, out var r, out _))
                return "You are not in a raid vault";
            var gate = RaidDefs.Entrance(r);
            // Turned 180° so the player faces away from the gate. The spirit drop faces the gate
            // instead.
            me.TeleportTo(OutsidePoint(r), Quaternion.Euler(0f, RaidDefs.Yaw(r) + 180f, 0f),
                !ZoneSystem.instance.IsZoneLoaded(gate)); // cross-world until the zone arrives
            if (!string.IsNullOrEmpty(why)) me.Message(MessageHud.MessageType.Center, why);
            return why ?? "You leave " + r.name;
        }

        private static void RPC_State(long sender, ZPackage pkg)
        {
            var raid = pkg.ReadString();
            // Per copy the server sends: held, leader, killed ids comma-joined, engaged room,
            // engaged time, member names comma-joined. Empty pieces are skipped, so "" yields an
            // empty set.
            var n = pkg.ReadInt();
            var now = new CopyState[n];
            for (int i = 0; i < n; i++)
            {
                var c = new CopyState { Held = pkg.ReadBool(), Leader = pkg.ReadString() };
                foreach (var k in pkg.ReadString().Split(',')) if (k.Length > 0) c.Killed.Add(k);
                c.Engaged = pkg.ReadString();
                c.EngagedFor = pkg.ReadSingle();
                foreach (var nm in pkg.ReadString().Split(',')) if (nm.Length > 0) c.Members.Add(nm);
                now[i] = c;
            }
            // The previous array is kept so CountClear can spot a copy that has just been emptied.
            States.TryGetValue(raid, out var before);
            States[raid] = now;

            var def = RaidDefs.Get(raid);
            CountClear(def, before, now);
            if (def == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
            // Only copies that were both sent and defined get their gates set.
            for (int i = 0; i < Mathf.Min(n, def.copies); i++)
                foreach (var g in def.gates)
                    RaidGeometry.SetGate(def.id, i, g.id,
                        GateClosed(g, now[i].Engaged, now[i].Killed));
        }

        /// <summary>
        /// Raid clear: this client's party beat every boss in a copy it
        /// watched being emptied.
        /// </summary>
        private static void CountClear(RaidDef r, CopyState[] before, CopyState[] now)
        {
            var me = Player.m_localPlayer;
            // The first state seen for a raid never counts as a clear, and neither does a raid
            // without bosses.
            if (r == null || me == null || before == null || r.bosses == null || r.bosses.Count == 0) return;
            var mine = me.GetPlayerName();
            for (int i = 0; i < now.Length && i < before.Length; i++)
            {
                // The raid kill counter tracks membership, not the party lock —
                // a slot we were never in must not count bosses we did not beat
                if (!now[i].Members.Contains(mine)) continue;
                // Only copies that were ours and have now been emptied out.
                var was = r.bosses.All(b => before[i].Killed.Contains(b.id));
                var cleared = r.bosses.All(b => now[i].Killed.Contains(b.id));
                if (cleared && !was) Progression.PlayStats.OnRaidCleared(me, r.id);
            }
        }

        /// <summary>Is this gate physically shut? Predicate grammar:
        /// "engaged:&lt;room&gt;" or "alive:&lt;boss&gt;".</summary>
        public static bool GateClosed(GateDef g, string engaged, HashSet<string> killed)
        {
            // Only exactly two parts are understood. "alive:a:b" splits into three and leaves the
            // gate open, as does any unknown verb.
            var spec = (g.closed ?? "").Split(':');
            if (spec.Length != 2) return false;
            if (spec[0] == "engaged")
                return !string.IsNullOrEmpty(engaged) && engaged == spec[1];
            return spec[0] == "alive" && !killed.Contains(spec[1]);
        }

        /// <summary>
        /// An effect's prefab: the scene's first, else Jotunn's prefab cache.
        /// </summary>
        public static GameObject FindFx(string name)
        {
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (p != null) return p;
            // A lookup that throws counts as not found.
            try { return PrefabManager.Cache.GetPrefab<GameObject>(name); } catch { return null; }
        }

        public static void PlayFx(string fx, string sfx, Vector3 at)
        {
            // Logged even when nothing can be played. Capped at 50 entries.
            FxLog.Add((fx ?? "") + "|" + (sfx ?? ""));
            if (FxLog.Count > 50) FxLog.RemoveAt(0);
            foreach (var name in new[] { fx, sfx })
            {
                if (string.IsNullOrEmpty(name) || ZNetScene.instance == null) continue;
                var prefab = FindFx(name);
                if (prefab == null)
                {
                    // Missing is possible on modded content; warn once per name.
                    if (MissingFx.Add(name))
                        Plugin.Log.LogWarning($"Raids: effect '{name}' not found");
                    continue;
                }

                // A cue is a local object only: network init stays off while it
                // is instantiated.
                var hadNv = prefab.GetComponent<ZNetView>() != null;
                // Reset in finally, so a failed Instantiate cannot leave network init off for
                // every later spawn.
                if (hadNv) ZNetView.m_forceDisableInit = true;
                GameObject go;
                try { go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity); }
                finally { if (hadNv) ZNetView.m_forceDisableInit = false; }

                // An Aoe runs at Awake and deals its damage there; a Projectile
                // flies on. A cue is the sound and the look, never the effect.
                foreach (var a in go.GetComponentsInChildren<Aoe>(true)) UnityEngine.Object.Destroy(a);
                foreach (var pr in go.GetComponentsInChildren<Projectile>(true)) UnityEngine.Object.Destroy(pr);
                // Cues are left to play and are removed after 8 s.
                UnityEngine.Object.Destroy(go, 8f);
            }
        }

        // ---- caste debuff messages --------------------------------------------

        public static string LastDebuff = "";

        /// <summary>
        /// Tell a player that a boss's stacking debuff landed on them. The local
        /// player is shown it directly.
        /// </summary>
        public static void SendDebuff(long peer, AbilityDef a, string boss, int stacks, float seconds)
        {
            if (a == null || peer == 0) return;
            var pkg = new ZPackage();
            pkg.Write(a.id ?? "");
            pkg.Write(a.name ?? "");
            pkg.Write(boss ?? "");
            pkg.Write(stacks);
            pkg.Write(seconds);
            pkg.Write(a.swapAt);
            pkg.Write(a.perStack);
            // For the local player no RPC is sent. SetPos(0) rewinds the package so ShowDebuff
            // reads it from the first field, which means the write order here must match its read
            // order.
            if (peer == ZNet.GetUID()) { pkg.SetPos(0); ShowDebuff(pkg); return; }
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, DebuffRpc, pkg);
        }

        /// <summary>
        /// A stacking status effect named after the ability, whose text is the
        /// stack count and the damage taken it stands for.
        /// </summary>
        private static void ShowDebuff(ZPackage pkg)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            var id = pkg.ReadString();
            var shown = pkg.ReadString();
            var by = pkg.ReadString();
            // Clamped so that a bad packet still gives 1 to 99 stacks lasting 1 to 120 s.
            var stacks = Mathf.Clamp(pkg.ReadInt(), 1, 99);
            var seconds = Mathf.Clamp(pkg.ReadSingle(), 1f, 120f);
            var swapAt = pkg.ReadInt();
            var perStack = pkg.ReadSingle();

            LastDebuff = $"{shown}|{stacks}|{swapAt}";
            // The hash is stable per ability id, so a new stack replaces the earlier effect for
            // that ability instead of adding a second icon.
            var hash = ("ValheimMMO_raiddebuff_" + id).GetStableHashCode();
            var sem = me.GetSEMan();
            var have = sem.GetStatusEffect(hash);
            // Removed first so that the new stack count and time start fresh.
            if (have != null) sem.RemoveStatusEffect(hash, true);

            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "ValheimMMO_raiddebuff_" + id;
            se.m_name = $"{shown} x{stacks}";
            // Example: perStack 0.05 with 4 stacks shows "+20% damage taken".
            se.m_tooltip = $"+{Mathf.RoundToInt(perStack * stacks * 100f)}% damage taken from {by}."
                + (swapAt > 0 ? $" Tanks swap at {swapAt} stacks." : "");
            se.m_ttl = seconds;
            // the icon is borrowed from the Surtling core item.
            var icon = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("SurtlingCore") : null;
            se.m_icon = icon != null ? icon.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
            sem.AddStatusEffect(se, true, 0, 0f, -1);
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal"), HarmonyPostfix]
        private static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("raidenter", "[raid] - ask to enter the raid whose entrance you stand at", args =>
            {
                var me = Player.m_localPlayer;
                if (me == null) return;
                // With no argument, the nearest raid entrance is picked however far away it is.
                // The server decides whether entry is allowed.
                var raid = args.Length >= 2 ? RaidDefs.Get(args[1])
                    : RaidDefs.All.OrderBy(x => Utils.DistanceXZ(me.transform.position, RaidDefs.Entrance(x))).FirstOrDefault();
                if (raid == null) { args.Context.AddString("No raid here"); return; }
                Request("enter", raid.id);
                args.Context.AddString("Asking to enter " + raid.name + "...");
            });
            new Terminal.ConsoleCommand("raidleave", "- leave the raid vault you are in", args =>
                args.Context.AddString(Leave(null)));
            new Terminal.ConsoleCommand("raidinfo", "- raids, who holds them, and your lockouts this week", args =>
            {
                // the server answers with an "info" reply
                Request("info", "");
                args.Context.AddString("Asking the server...");
            });
        }
    }
}
