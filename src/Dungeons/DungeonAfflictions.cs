/*
 * Tracks dungeon afflictions on the server, mirrors them to each run's clients, and shows and
 * applies them locally. On the server, Apply adds or refreshes one entry per member and debuff id
 * in All. Tick ends entries and deals their periodic damage, and Dispel removes entries by kind.
 * Each change to a run's entries calls Broadcast, which packs that run's list into one string and
 * sends it to every member. Clients parse that string into Known and bump Version. ClientTick
 * turns the local player's entries into a speed status effect and the _weaken factor that the
 * Character.Damage prefix uses, and DrawOnPlate draws them as icons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimMMO.Dungeons
{
    /// <summary>
    /// Afflictions a dungeon lays on a member: damage over time, slows and weakness. The server
    /// ticks, ends and dispels them and tells the run's clients what each member carries.
    /// </summary>
    [HarmonyPatch]
    public static class DungeonAfflictions
    {
        /// <summary>
        /// RegisterRpcs registers the list handler on every peer and the dispel handler only on the
        /// server.
        /// </summary>
        public const string ListRpc = "ValheimMMO_D5Afflictions";
        public const string DispelRpc = "ValheimMMO_D5Dispel";
        /// <summary>How close a healer has to be to cleanse someone.</summary>
        public const float DispelRange = 40f;
        /// <summary>
        /// RPC_List increments this each time a new list replaces Known, so readers can tell that
        /// the client view has changed.
        /// </summary>
        public static int Version;
        private const int MaxIcons = 4;

        /// <summary>Every healer kind a class may dispel.</summary>
        public static readonly Dictionary<string, string[]> DispelsOf = ValheimMMO.Classes.Auras.ClassDispelKinds();

        /// <summary>
        /// One debuff on one member. Apply keeps at most one entry per player and debuff id,
        /// refreshing it rather than adding a duplicate.
        /// </summary>
        public sealed class Aff
        {
            public string Player;
            public DebuffDef Def;
            public DungeonServer.Run Run;
            public float Until;     // local Time.time, checked every tick
            public float NextTick;
            /// <summary>The server's clock for <see cref="Until"/>: it is shared with clients, Time.time is not.</summary>
            public double End;
            /// <summary>
            /// Stays None when the source has no ZDO, and then Tick skips the source-gone check.
            /// </summary>
            public ZDOID Source = ZDOID.None;
            /// <summary>
            /// Counts the ticks taken so far; only Describe reads it.
            /// </summary>
            public int Ticks;
        }

        /// <summary>
        /// The server's live afflictions; only members found in their run are ever added.
        /// </summary>
        private static readonly List<Aff> All = new List<Aff>();
        /// <summary>
        /// A rolling record of apply, end and dispel events, capped at 80 lines by Note.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        public static IEnumerable<Aff> On(string player)
        {
            return All.Where(a => DungeonServer.Same(a.Player, player));
        }

        // ------------------------------------------------------------------ who is hit

        /// <summary>Lays <paramref name="def"/> on someone in this run; anyone who is not a member is ignored.</summary>
        public static void Apply(DungeonServer.Run run, Player p, DebuffDef def, Character source)
        {
            if (run == null || p == null || def == null || p.IsDead()) return;
            ValheimMMO.Classes.Auras.RegisterAffliction(def.id, def.name, def.kind);
            // Prefers the name from the online list whose body is this player, and falls back to
            // the in-game player name.
            var name = DungeonServer.OnlinePlayers().FirstOrDefault(o => o.Body == p)?.Name ?? p.GetPlayerName();
            if (run.Find(name) == null) return;   // scaled in after them: not theirs to take
            // A re-apply refreshes the duration and source but leaves NextTick alone, so
            // refreshing does not restart or speed up the tick timer. Durations below 0.5 s are
            // raised to 0.5 s.
            var at = All.FirstOrDefault(x => DungeonServer.Same(x.Player, name) && x.Def.id == def.id);
            bool fresh = at == null;
            if (fresh) All.Add(at = new Aff { Player = name, Def = def, Run = run });
            at.Source = DungeonMobs.Zdo(source)?.m_uid ?? ZDOID.None;
            at.Until = Time.time + Mathf.Max(0.5f, def.seconds);
            at.End = Clock + Mathf.Max(0.5f, def.seconds);
            // Example: with every = 2, the first tick comes 2 s after the first apply.
            if (fresh) at.NextTick = Time.time + Mathf.Max(0.5f, def.every);   // first tick lands after `every`, as its kind says
            Note("apply|" + name + "|" + def.id + "|" + def.kind);
            // Only the first application sends the note; refreshes stay silent.
            if (fresh) DungeonServer.Send(name, "ValheimMMO_D5Note",
                def.name + " (" + def.kind + ") is on you. " + (def.kind == "curse" || def.kind == "magic"
                    ? "a Völva" : "a Runeguard") + " can remove it.");
            // Broadcasts even on a refresh, because End has moved.
            Broadcast(run);
        }

        public static void Tick(List<DungeonServer.Online> online)
        {
            if (All.Count == 0) return;
            float t = Time.time;
            var touched = new HashSet<DungeonServer.Run>();
            // Iterates a copy because entries are removed inside the loop.
            foreach (var a in All.ToList())
            {
                var o = online.FirstOrDefault(x => DungeonServer.Same(x.Name, a.Player));
                var body = Instance(a.Source);
                // The first matching reason wins, in this order: expiry, the run's host moving on
                // to another run, the player missing, dead or a spirit, the source gone, and the
                // player leaving the dungeon. A source counts as gone only when there is no living
                // instance and its ZDO no longer exists.
                string gone = t >= a.Until ? "expired"
                    : a.Run.Host.Run != a.Run ? "run over"
                    : o == null || o.Body == null || o.Body.IsDead() || ValheimMMO.World.DeathSystem.IsSpirit(o.Body) ? "player gone"
                    : !a.Source.IsNone() && ((body == null || body.IsDead()) && ZDOMan.instance.GetZDO(a.Source) == null) ? "source gone"
                    : !a.Run.Host.Inside(o.Pos) ? "left"
                    : null;
                if (gone != null)
                {
                    All.Remove(a);
                    Note("end|" + a.Player + "|" + a.Def.id + "|" + gone);
                    touched.Add(a.Run);
                    continue;
                }
                // The next tick is scheduled from now rather than from the old NextTick, so a late
                // frame never causes catch-up ticks.
                if (t < a.NextTick) continue;
                a.NextTick = t + Mathf.Max(0.5f, a.Def.every);
                a.Ticks++;
                // The attacker may be null when the source is not loaded in this scene.
                if (a.Def.damage > 0f) DungeonEncounters.HitPlayer(body, o.Body, a.Def.damage, a.Def.damageType, 0f);
            }
            // Only runs that lost an entry are re-sent; ticks alone do not change what clients are
            // shown.
            foreach (var run in touched) Broadcast(run);
        }

        private static Character Instance(ZDOID id)
        {
            // Resolves the network id to a loaded object; it is null when the id is None or no
            // scene exists.
            var go = id.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        public static void Forget(DungeonServer.Run run)
        {
            // Broadcasts only when something was actually removed.
            if (All.RemoveAll(a => a.Run == run) > 0) Broadcast(run);
        }

        /// <summary>
        /// Drops every entry without telling any client.
        /// </summary>
        public static void Clear() { All.Clear(); }

        /// <summary>
        /// Uses network time when ZNet exists, so both the End values sent and the clients' Left
        /// share one clock; otherwise it falls back to Time.time.
        /// </summary>
        private static double Clock => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;   // dedicated host too

        private static void Note(string line)
        {
            // Each line is prefixed with the local time to one decimal.
            Log.Add($"{Time.time:0.0} " + line);
            if (Log.Count > 80) Log.RemoveAt(0);
        }

        // ------------------------------------------------------------------ cleansing

        /// <summary>Healers cleanse a named member: their own debuffs and anyone in their run.</summary>
        public static int Dispel(string caster, string target, string classId, string[] kinds, out string message)
        {
            message = "";
            // A null or unknown class gets a refusal and removes nothing.
            if (!DispelsOf.TryGetValue(classId ?? "", out var allowed)) { message = "You can't dispel others."; return 0; }
            // Empty kinds means every kind the class allows; otherwise the two lists are
            // intersected ignoring case. Example: allowed {curse, magic} and asked {Magic, poison}
            // gives {magic}.
            string[] take = kinds == null || kinds.Length == 0 ? allowed : allowed.Intersect(kinds, StringComparer.OrdinalIgnoreCase).ToArray();
            var online = DungeonServer.OnlinePlayers();
            var from = online.FirstOrDefault(o => DungeonServer.Same(o.Name, caster));
            var who = online.FirstOrDefault(o => DungeonServer.Same(o.Name, target));
            if (from == null || who == null) { message = "No one to cleanse."; return 0; }
            // The range is measured between the positions in the online list.
            if (Vector3.Distance(from.Pos, who.Pos) > DispelRange) { message = target + " is too far away."; return 0; }

            // The caster must be in the affliction's run or be the target.
            var gone = All.Where(a => DungeonServer.Same(a.Player, target) && take.Contains(a.Def.kind, StringComparer.OrdinalIgnoreCase)
                && (a.Run.Find(caster) != null || DungeonServer.Same(caster, target))).ToList();
            if (gone.Count == 0) { message = "Nothing on " + target + " you can cleanse."; return 0; }
            foreach (var g in gone) { All.Remove(g); Note("dispel|" + target + "|" + g.Def.id + "|" + caster); }
            message = caster + " cleanses " + string.Join(", ", gone.Select(a => a.Def.name)) + " from " + target + ".";
            // Each affected run gets the message once and a fresh list.
            foreach (var run in gone.Select(a => a.Run).Distinct()) { DungeonServer.Note(run, message); Broadcast(run); }
            return gone.Count;
        }

        /// <summary>
        /// The time of each peer's last accepted dispel request.
        /// </summary>
        private static readonly Dictionary<long, float> LastDispel = new Dictionary<long, float>();

        private static void RPC_Dispel(long sender, string target, string kinds)
        {
            string caster = DungeonServer.NameOf(sender);
            // one cleanse per second per healer, no matter what a client is firing
            if (LastDispel.TryGetValue(sender, out float t) && Time.time - t < 1f) return;
            LastDispel[sender] = Time.time;
            // The class comes from the caster's own record, else from their entry in the run they are in.
            var rec = ValheimMMO.Server.CharacterServer.ByName(caster);
            // Falls back to the caster's entry in the first hosted run that contains them, and to
            // "" when neither source knows a class.
            string role = !string.IsNullOrEmpty(rec?.ClassId)
                ? rec.ClassId
                : DungeonServer.Hosts.Select(h => h.Run).FirstOrDefault(r => r != null && r.Find(caster) != null)?.Find(caster)?.ClassId ?? "";
            // Comma-separated kinds with empties dropped, so an empty string asks for every
            // allowed kind.
            Dispel(caster, target, role, (kinds ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), out string message);
            // an echo confirming one this server already made is noise; a refusal is news
            if (message.Length > 0 && !message.Contains(" cleanses ")) ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimMMO_D5Note", message);
        }

        // ------------------------------------------------------------------ what clients know

        private static void Broadcast(DungeonServer.Run run)
        {
            // Builds one "player:id:kind:end:slow:weaken:name;" record per entry. Free-text fields
            // pass through Clean, and numbers use the invariant culture so the client parse
            // matches.
            var b = new StringBuilder();
            foreach (var a in All.Where(x => x.Run == run))
                b.Append(Clean(a.Player)).Append(':').Append(Clean(a.Def.id)).Append(':').Append(a.Def.kind).Append(':')
                 .Append(a.End.ToString("0.0", CultureInfo.InvariantCulture)).Append(':').Append(a.Def.slow.ToString("0.00", CultureInfo.InvariantCulture)).Append(':')
                 .Append(a.Def.weaken.ToString("0.00", CultureInfo.InvariantCulture)).Append(':').Append(Clean(a.Def.name)).Append(';');
            string data = b.ToString();
            // Every member gets the whole run list; an empty string clears their view.
            foreach (var m in run.Members) DungeonServer.Send(m.Name, ListRpc, data);
        }

        /// <summary>
        /// Replaces the separators with spaces so a name cannot split a record.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace(":", " ").Replace(";", " "); }

        public static void RegisterRpcs(ZRoutedRpc rpc, bool server)
        {
            rpc.Register<string>(ListRpc, RPC_List);
            if (server) rpc.Register<string, string>(DispelRpc, RPC_Dispel);
        }

        private static void RPC_List(long _, string data)
        {
            // The list is replaced, not merged.
            Known.Clear();
            foreach (var piece in (data ?? "").Split(';'))
            {
                var c = piece.Split(':');
                // Pieces with fewer than seven fields, such as the empty piece after the final
                // ';', or with an unreadable end are skipped. A bad slow or weaken parses as 0.
                if (c.Length < 7 || !double.TryParse(c[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double end)) continue;
                float.TryParse(c[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float slow);
                float.TryParse(c[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float weaken);
                Known.Add(new Shown { Player = c[0], Id = c[1], Kind = c[2], End = end, Slow = slow, Weaken = weaken, Name = c[6] });
            }
            Version++;
        }

        /// <summary>(who, id, name, kind, seconds left, ticks taken, slow, dealt mod, run).</summary>
        public static object Describe()
        {
            // Left here comes from the server's local Until, not from End.
            return All.Select(a => new
            {
                Player = a.Player, Id = a.Def.id, Name = a.Def.name, Kind = a.Def.kind,
                Left = Math.Round(a.Until - Time.time, 1), Ticks = a.Ticks, Slow = a.Def.slow, Weaken = a.Def.weaken, Run = a.Run.Id
            }).ToArray();
        }

        /// <summary>One affliction as the run's clients know it.</summary>
        public sealed class Shown
        {
            public string Player, Id, Kind, Name;
            public double End;
            public float Slow, Weaken;
            /// <summary>
            /// Measured against Clock, the same network time the server used to compute End.
            /// </summary>
            public float Left => (float)(End - Clock);
        }

        /// <summary>What the local HUD knows, replaced on every broadcast from the server.</summary>
        public static readonly List<Shown> Known = new List<Shown>();

        /// <summary>
        /// The hash of the same name given to the effect below, so GetStatusEffect finds it again.
        /// </summary>
        private static readonly int SlowHash = "MMO_D5Slow".GetStableHashCode();
        private const string SlowEffect = "MMO_D5Slow";
        /// <summary>
        /// _weaken is read by the damage prefix; _nextLocal limits ClientTick to twice a second.
        /// </summary>
        private static float _weaken, _nextLocal;

        /// <summary>A player's afflictions that have not yet run out.</summary>
        public static List<Shown> OnPlayer(string name)
        {
            // Filters on Left because the server only re-sends when its tick removes an entry.
            return Known.Where(k => DungeonServer.Same(k.Player, name) && k.Left > 0f).ToList();
        }

        /// <summary>The local player's afflictions: a slow as a normal status effect, a weakness as a
        /// damage factor on what they deal, and a readable line with what and who can cleanse it.</summary>
        public static void ClientTick()
        {
            var me = Player.m_localPlayer;
            // With no local player, weakness is zeroed so the damage prefix stops.
            if (me == null) { _weaken = 0f; return; }
            if (Time.time < _nextLocal) return;
            _nextLocal = Time.time + 0.5f;

            var mine = OnPlayer(me.GetPlayerName());
            // The strongest value wins; values are not summed. Example: slows 0.3 and 0.5 give
            // 0.5.
            float slow = mine.Count > 0 ? mine.Max(m => m.Slow) : 0f;
            _weaken = mine.Count > 0 ? mine.Max(m => m.Weaken) : 0f;

            var sem = me.GetSEMan();
            var have = sem.GetStatusEffect(SlowHash);
            if (slow <= 0.001f) { if (have != null) sem.RemoveStatusEffect(SlowHash, true); return; }
            // The modifier stored is -slow, so a sum near zero means the existing effect already
            // matches, for example -0.5 with slow 0.5.
            if ((have as SE_Stats) is SE_Stats s && Mathf.Abs(s.m_speedModifier + slow) < 0.01f) return;
            if (have != null) sem.RemoveStatusEffect(SlowHash, true);

            // The strongest slow names the effect and its tooltip.
            var worst = mine.OrderByDescending(m => m.Slow).First();
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = SlowEffect;
            effect.m_name = worst.Name;
            effect.m_tooltip = $"Slowed by {Mathf.RoundToInt(slow * 100f)}% ({worst.Kind}). A healer can cleanse it.";
            // A zero time-to-live keeps the effect until this method removes it.
            effect.m_ttl = 0f;
            // The speed penalty is capped at 80%.
            effect.m_speedModifier = -Mathf.Clamp(slow, 0f, 0.8f);
            var ooze = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Ooze") : null;
            effect.m_icon = ooze != null ? ooze.GetComponent<ItemDrop>()?.m_itemData.GetIcon() : null;
            sem.AddStatusEffect(effect, true);
        }

        /// <summary>Weakness lowers what the local player deals to anything that is not a player.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Character_Damage(Character __instance, HitData hit)
        {
            if (_weaken <= 0f || hit == null || __instance is Player) return;
            var src = hit.GetAttacker() as Player;
            // Scales every damage type. Example: weaken 0.3 gives a factor of 0.7; the clamp keeps
            // at least 20%.
            if (src != null && src == Player.m_localPlayer) hit.m_damage.Modify(1f - Mathf.Clamp(_weaken, 0f, 0.8f));
        }

        // ------------------------------------------------------------------ ASK

        /// <summary>Cleanse button: empty kinds = all this class dispels.</summary>
        public static void AskDispel(string target, string[] kinds)
        {
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(target)) return;
            string list = string.Join(",", kinds ?? new string[0]);
            // On the server, Dispel runs directly with the local player's class, skipping the RPC
            // and its one-per-second limit.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                var self = Player.m_localPlayer;
                Dispel(self?.GetPlayerName() ?? "", target, self != null ? Core.ProgressionData.Get(self).ClassId : "", kinds, out string m);
                // Only refusals are shown; a successful cleanse is already reported through the
                // run note.
                if (self != null && m.Length > 0 && !m.Contains(" cleanses ")) self.Message(MessageHud.MessageType.TopLeft, m);
                return;
            }
            var server = ZNet.instance.GetServerPeer();
            // Routed to the server peer's uid, or 0 when there is none.
            ZRoutedRpc.instance.InvokeRoutedRPC(server != null ? server.m_uid : 0L, DispelRpc, target, list);
        }

        // ------------------------------------------------------------------ HUD

        private sealed class Row
        {
            public RectTransform Root;
            public readonly List<Image> Icons = new List<Image>();
            public readonly List<Text> Letters = new List<Text>();
            public readonly List<Shown> Shown = new List<Shown>();
        }

        /// <summary>
        /// One icon row per plate, created on first draw and reused afterwards.
        /// </summary>
        private static readonly Dictionary<RectTransform, Row> Rows = new Dictionary<RectTransform, Row>();

        /// <summary>Colour per family: magic blue, curse purple, poison green, disease ochre.</summary>
        public static Color KindColor(string kind)
        {
            switch (kind)
            {
                case "magic": return new Color(0.25f, 0.55f, 1f);
                case "curse": return new Color(0.68f, 0.30f, 0.95f);
                case "poison": return new Color(0.30f, 0.80f, 0.25f);
                case "disease": return new Color(0.80f, 0.62f, 0.22f);
                default: return Color.grey;
            }
        }

        /// <summary>One letter per family, because colour alone is not accessibility.</summary>
        public static string KindLetter(string kind)
        {
            // Upper-cases the kind's first character; an empty kind shows "?".
            return string.IsNullOrEmpty(kind) ? "?" : char.ToUpperInvariant(kind[0]).ToString();
        }

        /// <summary>Four quiet icons on a plate, fed from the last broadcast - nothing for players who
        /// are not in the dungeon, and the one that runs out first shows first.</summary>
        public static void DrawOnPlate(RectTransform plate, string member)
        {
            if (plate == null) return;
            if (!Rows.TryGetValue(plate, out var row))
            {
                // Anchored 6 px outside the plate's right edge, with room for four 20 px icons 22
                // px apart.
                row = new Row { Root = UI.UiKit.Rect("ValheimMMO_Afflictions", plate, new Vector2(1f, .5f), new Vector2(6f, 0f), new Vector2(88f, 20f), new Vector2(0f, .5f)) };
                for (int i = 0; i < MaxIcons; i++)
                {
                    var c = UI.UiKit.Rect("Aff" + i, row.Root, new Vector2(0f, .5f), new Vector2(i * 22f, 0f), new Vector2(20f, 20f), new Vector2(0f, .5f));
                    var img = UI.UiKit.Img(c, UI.KitSprites.Square, Color.white);
                    // Copies the index so each tooltip reads its own slot of row.Shown at hover
                    // time.
                    int index = i;
                    UI.ItemTooltip.AttachText(img.gameObject, () => index >= row.Shown.Count ? null
                        : $"<b>{row.Shown[index].Name}</b>\n{Cap(row.Shown[index].Kind)}: {WhoCleanses(row.Shown[index].Kind)}\n{Mathf.CeilToInt(Mathf.Max(0f, row.Shown[index].Left))}s left");
                    var t = UI.UiKit.Fill(c, "", UI.TextStyle.HudSmall, Color.white, TextAnchor.MiddleCenter);
                    t.fontSize = 15; t.raycastTarget = false;
                    // Slots stay hidden until filled.
                    img.enabled = false; t.enabled = false;
                    row.Icons.Add(img); row.Letters.Add(t);
                }
                Rows[plate] = row;
            }
            row.Shown.Clear();
            // The four that run out soonest, earliest first.
            if (!string.IsNullOrEmpty(member)) row.Shown.AddRange(OnPlayer(member).OrderBy(s => s.Left).Take(MaxIcons));
            for (int i = 0; i < MaxIcons; i++)
            {
                bool on = i < row.Shown.Count;
                // Toggles only on change, so unchanged frames do not touch the components.
                if (row.Icons[i].enabled != on) { row.Icons[i].enabled = on; row.Letters[i].enabled = on; }
                if (!on) continue;
                var c = KindColor(row.Shown[i].Kind);
                // Alpha swings between 0.55 and 1 about twice a second.
                if (row.Shown[i].Left < 3f) c.a = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 6f));   // last seconds blink
                row.Icons[i].color = c;
                string l = KindLetter(row.Shown[i].Kind);
                if (row.Letters[i].text != l) row.Letters[i].text = l;
            }
        }

        private static string Cap(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        /// <summary>What cleanses each family, shown rather than discovered in the logs.</summary>
        public static string WhoCleanses(string kind)
        {
            switch (kind)
            {
                // Any other kind, including an unknown one, falls to the Runeguard text.
                case "curse": case "magic": return "a Völva's Cleansing Galdr removes it";
                default: return "a Runeguard's Rune of Cleansing removes it";
            }
        }
    }
}
