/*
 * Tracks per-run dungeon progress on the server and shows it on clients. The server tick advances
 * the pull, cast, affliction and chest subsystems, then, at most once a second per spawned run,
 * checks quests and sends each member who is inside a tracker package. Kill counts and interrupt
 * tallies live in a Progress object keyed by run id, and OnRunEnd drops it. On the client,
 * RPC_Track parses that package into Current, and Tick draws pooled cast bars over nearby dungeon
 * mobs that are casting.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Dungeons;

/// The systems layered on the authored content: trash packs, interruptible casts, the
/// minimal affliction set, boss mechanics and quest progress.
///
/// Determinism: everything keys off the instance id so a given instance behaves the same
/// for everyone in it. Server-authoritative: quests and bosses count from the SERVER's `Killed` set;
/// casts, bars and tracker rows are client presentation. Hooks cost nothing outside dungeons
/// (the only server check that must enumerate is the tracker send, capped at Hosts.Count).
public static class DungeonSystems
{
    /// Per-run tally that isn't in the run object (SESSION_BOUND run state): plain adds in
    /// one handler thread, no lock. Cleared with the run.
    public sealed class Progress
    {
        /// <summary>
        /// Kill tallies keyed by creature prefab name, matched case-insensitively; the "kill"
        /// objective reads them.
        /// </summary>
        public readonly Dictionary<string, int> Kills = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of completed quests; once an id is added it is never removed during the run.
        /// </summary>
        public readonly HashSet<string> Done = new HashSet<string>();
        public int Interrupts;
        public float NextSend;
        /// <summary>
        /// For each member name, the Base64 form of the last package sent to them, used to skip
        /// sends that would repeat it.
        /// </summary>
        public readonly Dictionary<string, string> LastSent = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Keyed by run id; OnRunEnd removes the entry, so a new run with a fresh id starts from empty
    /// tallies.
    /// </summary>
    private static readonly Dictionary<int, Progress> ByRun = new Dictionary<int, Progress>();
    public static Progress Of(DungeonServer.Run run)
    {
        if (run == null) return null;
        Progress p;
        // Created on first use, so for any non-null run this never returns null.
        if (!ByRun.TryGetValue(run.Id, out p)) ByRun[run.Id] = p = new Progress();
        return p;
    }

    /// <summary>
    /// The same name is used to register the client handler and to send from SendTrack.
    /// </summary>
    public const string TrackRpc = "ValheimMMO_D5Track";

    /// <summary>
    /// Affliction and client handlers are registered on both sides; cast and chest handlers only on
    /// the server.
    /// </summary>
    public static void RegisterRpcs(ZRoutedRpc rpc, bool server)
    {
        DungeonAfflictions.RegisterRpcs(rpc, server);
        DungeonSystemsClient.RegisterRpcs(rpc);
        if (server) DungeonCasts.RegisterServerRpcs(rpc);
        if (server) DungeonChests.RegisterServerRpcs(rpc);
    }

    /// Server tick: respawns reset, casts advance, afflictions drip, the tracker refreshes.
    public static void ServerTick(List<DungeonServer.Online> online)
    {
        // The subsystems tick before the tracker so the package built below reflects this tick's
        // kills and pack state.
        DungeonPulls.Tick(online);
        DungeonCasts.Tick();
        DungeonAfflictions.Tick(online);
        DungeonChests.ServerTick();

        float now = Time.time;
        foreach (DungeonServer.Host h in DungeonServer.Hosts)   // capped registry, not online players
        {
            DungeonServer.Run run = h.Run;
            if (run == null || !run.Spawned) continue;
            Progress p = Of(run);
            // Throttles each run to one quest check and send per second; OnMobDeath zeroes
            // NextSend to force the next tick through.
            if (now < p.NextSend) continue;
            p.NextSend = now + 1f;
            CheckQuests(run, p);
            SendTrack(run, p, false);
        }
    }

    public static void OnRunEnd(DungeonServer.Run run)
    {
        DungeonPulls.Forget(run);
        DungeonCasts.Forget(run);
        DungeonAfflictions.Forget(run);
        DungeonChests.Forget(run);
        ByRun.Remove(run.Id);
    }

    public static void OnInterrupt(DungeonServer.Run run) { Progress p = Of(run); if (p != null) p.Interrupts++; }

    // ---- counting (server) ----

    public static void OnMobDeath(Character c, ZDO z)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || z == null) return;
        // The run id is read from the mob's ZDO with a default of 0; when RunById yields no run,
        // Of returns null and the death is not counted.
        Progress p = Of(DungeonServer.RunById(z.GetInt("ValheimMMO.D5.Run", 0)));
        if (p == null) return;
        string pf = Utils.GetPrefabName(c.gameObject);
        int n; p.Kills.TryGetValue(pf, out n);
        p.Kills[pf] = n + 1;
        p.NextSend = 0;    // kills re-derive quests — refresh without waiting for the tick
    }

    /// Trash = the pack creatures (bosses are the Bosses quest). Killed is each pack's initial
    /// count minus those of it still alive.
    public static void Trash(DungeonServer.Run run, out int killed, out int total)
    {
        killed = total = 0;
        foreach (DungeonPulls.Pack pk in DungeonPulls.Of(run))
        {
            total += pk.Initial.Count;
            // Example: a pack that started with 6 creatures and has 2 of them alive adds 6 to
            // total and 4 to killed.
            killed += pk.Initial.Count - DungeonPulls.InitialAlive(pk);
        }
    }

    public static int TrashPct(DungeonServer.Run run)
    {
        int k, t; Trash(run, out k, out t);
        // With no pack creatures, trash reads as 100%. Example: 7 of 9 killed gives floor(77.7) =
        // 77.
        return t <= 0 ? 100 : Mathf.FloorToInt(100f * k / t);
    }

    /// An objective's current count, capped at what it needs.
    public static void Count(DungeonServer.Run run, Progress p, QuestObjectiveDef o, out int have, out int need)
    {
        // Need is at least 1, so an objective with count 0 still needs progress; boss, pack and
        // single-chest cases override it to 1.
        need = Mathf.Max(1, o.count);
        switch (o.type)
        {
            case "boss": have = run.Killed.Contains(o.target ?? "") ? 1 : 0; need = 1; break;
            case "pack":
            {
                DungeonPulls.Pack pk = DungeonPulls.Of(run).FirstOrDefault(x => x.Def.id == o.target);
                // A pack counts as cleared only when it exists and none of its initial creatures
                // are alive; a target with no matching pack stays at 0.
                have = pk != null && DungeonPulls.InitialAlive(pk) == 0 ? 1 : 0; need = 1; break;
            }
            case "kill":
            {
                int n; p.Kills.TryGetValue(o.target ?? "", out n); have = n; break;
            }
            // Example: count 75 with 80% cleared gives have 80, capped below to 75, which meets
            // the threshold.
            case "trash": have = TrashPct(run); break;                                   // % — count is the threshold
            case "interrupt": have = p.Interrupts; break;
            case "chest":
            {
                DungeonChests.RunState cs = DungeonChests.Of(run);
                // With a target, the objective is that one chest; without one, it counts opened
                // chests from the dungeon's list against count.
                if (!string.IsNullOrEmpty(o.target)) { have = cs.Opened.Contains(o.target) ? 1 : 0; need = 1; }
                else have = (run.Host.Def.chests ?? new List<DungeonChestDef>()).Count(c => cs.Opened.Contains(c.id));
                break;
            }
            // An unknown type stays at 0 against a need of at least 1, so it can never complete.
            default: have = 0; break;
        }
        // Capping keeps the displayed fraction at or below its target, for example 12/10 kills
        // shows as 10/10.
        have = Mathf.Min(have, need);
    }

    public static string ObjectiveText(DungeonDef d, QuestObjectiveDef o)
    {
        if (!string.IsNullOrEmpty(o.text)) return o.text;
        switch (o.type)
        {
            case "boss":
            {
                int i = d.bosses.FindIndex(x => x.id == o.target);
                string[] ord = { "first", "second", "third", "fourth" };
                // With three bosses, index 2 reads as the master and index 0 as the first
                // guardian; an index past the four ordinals, or a target that is not found, gives
                // the generic text.
                return i == d.bosses.Count - 1 ? "Defeat the dungeon's master" : (i >= 0 && i < ord.Length ? "Defeat the " + ord[i] + " guardian" : "Defeat a guardian");
            }
            // Underscores become spaces, so a target of east_wing reads "Clear the east wing".
            case "pack": return "Clear the " + (o.target ?? "").Replace('_', ' ');
            case "kill": return "Slay " + o.target;
            case "trash": return "Clear " + o.count + "% of the dungeon's creatures";
            case "interrupt": return "Interrupt spellcasters";
            case "chest":
            {
                if (string.IsNullOrEmpty(o.target)) return "Open the dungeon's chests";
                string nm = (d.chests == null ? null : d.chests.FirstOrDefault(c => c.id == o.target))?.name ?? "the chest";
                return "Open " + nm;
            }
            default: return o.type;
        }
    }

    /// Quest completion is monotone — a later kill can't un-complete it. The note fires once.
    private static void CheckQuests(DungeonServer.Run run, Progress p)
    {
        // A dungeon with no quests list is treated as having none.
        foreach (DungeonQuestDef q in run.Host.Def.quests ?? new List<DungeonQuestDef>())
        {
            if (p.Done.Contains(q.id)) continue;
            // All stops at the first unmet objective, so later objectives are not counted for that
            // quest on this pass.
            bool done = q.objectives.All(o => { int h, n; Count(run, p, o, out h, out n); return h >= n; });
            if (!done) continue;
            p.Done.Add(q.id);
            // Because the id was just added to Done, this note is sent at most once per quest per
            // run.
            DungeonServer.Note(run, "Quest complete: " + q.name);
        }
    }

    // ---- HUD track ----

    private static void SendTrack(DungeonServer.Run run, Progress p, bool force)
    {
        DungeonDef def = run.Host.Def;
        int tk, tt; Trash(run, out tk, out tt);
        foreach (DungeonServer.Member m in run.Members)
        {
            if (Time.time - m.LastInside > 10f) continue;   // out (not back yet): nothing to show, nothing sent
            // Each member gets their own package because the saved-boss count and chest rows
            // depend on the member's name.
            ZPackage pkg = new ZPackage();
            pkg.Write(def.id);
            pkg.Write(def.name);
            pkg.Write(run.Mythic);
            pkg.Write(def.bosses.Count);
            // Each boss writes its id, its name (or the id when there is no name) and whether it
            // is down, in the order RPC_Track reads them.
            foreach (BossDef b in def.bosses) { pkg.Write(b.id ?? ""); pkg.Write(b.name ?? b.id); pkg.Write(run.Killed.Contains(b.id)); }
            pkg.Write(tk); pkg.Write(tt);
            List<DungeonQuestDef> quests = def.quests ?? new List<DungeonQuestDef>();
            pkg.Write(quests.Count);
            foreach (DungeonQuestDef q in quests)
            {
                pkg.Write(q.name ?? q.id);
                pkg.Write(p.Done.Contains(q.id));
                pkg.Write(q.objectives.Count);
                foreach (QuestObjectiveDef o in q.objectives)
                {
                    int h, n; Count(run, p, o, out h, out n);
                    pkg.Write(ObjectiveText(def, o)); pkg.Write(h); pkg.Write(n);
                }
            }
            // Only the count of saved bosses goes on the wire, not their ids.
            List<string> savedBosses = DungeonServer.Lockouts.SavedBosses(m.Name, def.id);
            pkg.Write(savedBosses.Count);
            pkg.Write(DungeonServer.Lockouts.HoursToReset());
            DungeonChests.WriteTrack(pkg, run, m.Name);
            // The package bytes as Base64 serve as a comparison key for what was last sent.
            string key = System.Convert.ToBase64String(pkg.GetArray());
            string old;
            // An unchanged package is skipped unless Time.time falls in the first 1.1 s of a 5 s
            // window; with one-second ticks, unchanged state is still resent about every 5 s.
            if (!force && p.LastSent.TryGetValue(m.Name, out old) && old == key && Time.time % 5f > 1.1f) continue;
            p.LastSent[m.Name] = key;
            DungeonServer.Send(m.Name, TrackRpc, pkg);
        }
    }

    /// <summary>
    /// Builds an anonymous snapshot of the run, including pack, cast and chest descriptions; the
    /// kills dictionary is passed as is, not copied.
    /// </summary>
    public static object Describe(DungeonServer.Run run)
    {
        Progress p = Of(run);
        DungeonDef d = run.Host.Def;
        int tk, tt; Trash(run, out tk, out tt);
        return new
        {
            bosses = d.bosses.Select(b => new { id = b.id, name = b.name, down = run.Killed.Contains(b.id) }).ToArray(),
            trash = new { killed = tk, total = tt, pct = TrashPct(run) },
            interrupts = p.Interrupts,
            kills = p.Kills,
            quests = (d.quests ?? new List<DungeonQuestDef>()).Select(q => new
            {
                id = q.id, name = q.name, done = p.Done.Contains(q.id),
                obj = q.objectives.Select(o => { int h, n; Count(run, p, o, out h, out n);
                    return new { type = o.type, target = o.target, text = ObjectiveText(d, o), have = h, need = n }; }).ToArray()
            }).ToArray(),
            packs = DungeonPulls.Of(run).Select(DungeonPulls.Describe).ToArray(),
            casts = DungeonCasts.OfRun(run).Select(DungeonCasts.Describe).ToArray(),
            chests = DungeonChests.Describe(run)
        };
    }
}

/// Client side of these systems: the tracker store and the cast bars floating over in-dungeon
/// mobs. Bounded work — a per-frame pass over the handful of dungeon mobs in range.
[HarmonyPatch]
public static class DungeonSystemsClient
{
    /// <summary>
    /// Range in metres used both for collecting mobs in Scan and for re-checking them in DrawBars.
    /// </summary>
    private const float BarRange = 40f;

    public sealed class Track
    {
        public string Id, Name;
        public int Mythic, TrashKilled, TrashTotal, Saved;
        public float ResetHours, At;
        public readonly List<KeyValuePair<string, bool>> Bosses = new List<KeyValuePair<string, bool>>();
        /// Wire ids parallel to Bosses, so the tracker row can carry the objective title.
        public readonly List<string> BossIds = new List<string>();
        public readonly List<Quest> Quests = new List<Quest>();
        public readonly List<string> ChestIds = new List<string>();

        /// <summary>
        /// Same rule as the server's TrashPct: no trash reads as 100%.
        /// </summary>
        public int TrashPct => TrashTotal <= 0 ? 100 : Mathf.FloorToInt(100f * TrashKilled / TrashTotal);
        public int BossesDown => Bosses.Count(b => b.Value);
        public readonly HashSet<string> ChestsOpened = new HashSet<string>();
        public readonly HashSet<string> ChestsSaved = new HashSet<string>();
        public readonly HashSet<string> DoorsOpen = new HashSet<string>();
        public readonly List<string> Keys = new List<string>();
    }
    public sealed class Quest { public string Name; public bool Done; public readonly List<Objective> Objectives = new List<Objective>(); }
    public sealed class Objective { public string Text; public int Have, Need; }

    /// Null → none.
    public static Track Current;
    /// <summary>
    /// Bumped on every received package, so readers can tell a new tracker from the one they last
    /// saw.
    /// </summary>
    public static int TrackVersion;
    /// <summary>
    /// The tracker counts as active for 8 s after the last package; unchanged state is resent about
    /// every 5 s, which stays inside that window.
    /// </summary>
    public static bool InRun => Current != null && Time.time - Current.At < 8f;

    public static void RegisterRpcs(ZRoutedRpc rpc) => rpc.Register<ZPackage>(DungeonSystems.TrackRpc, RPC_Track);

    /// <summary>
    /// Reads fields in exactly the order SendTrack writes them; any change to one side must be made
    /// to the other.
    /// </summary>
    private static void RPC_Track(long sender, ZPackage pkg)
    {
        Track t = new Track
        {
            Id = pkg.ReadString(), Name = pkg.ReadString(), Mythic = pkg.ReadInt(), At = Time.time
        };
        int nb = pkg.ReadInt();
        for (int i = 0; i < nb; i++)
        {
            t.BossIds.Add(pkg.ReadString());
            // The name is read before the downed flag, matching the write order.
            t.Bosses.Add(new KeyValuePair<string, bool>(pkg.ReadString(), pkg.ReadBool()));
        }
        t.TrashKilled = pkg.ReadInt(); t.TrashTotal = pkg.ReadInt();
        int nq = pkg.ReadInt();
        for (int i = 0; i < nq; i++)
        {
            Quest q = new Quest { Name = pkg.ReadString(), Done = pkg.ReadBool() };
            int no = pkg.ReadInt();
            for (int j = 0; j < no; j++) q.Objectives.Add(new Objective { Text = pkg.ReadString(), Have = pkg.ReadInt(), Need = pkg.ReadInt() });
            t.Quests.Add(q);
        }
        t.Saved = pkg.ReadInt(); t.ResetHours = pkg.ReadSingle();
        // Chest rows, open doors and keys follow the reset hours and are laid out by
        // DungeonChests.WriteTrack.
        int nc = pkg.ReadInt();
        for (int i = 0; i < nc; i++)
        {
            string id = pkg.ReadString(); t.ChestIds.Add(id);
            if (pkg.ReadBool()) t.ChestsOpened.Add(id);
            if (pkg.ReadBool()) t.ChestsSaved.Add(id);
        }
        int nd = pkg.ReadInt();
        for (int i = 0; i < nd; i++) t.DoorsOpen.Add(pkg.ReadString());
        int nk = pkg.ReadInt();
        for (int i = 0; i < nk; i++) t.Keys.Add(pkg.ReadString());
        // The new Track replaces Current entirely, so nothing carries over from earlier packages.
        Current = t; TrackVersion++;
    }

    /// Per frame: afflictions, the tracker and chests tick; cast bars are drawn only in a run or
    /// above the dungeon height.
    public static void Tick()
    {
        Player me = Player.m_localPlayer;
        // A dedicated server or a missing local player has nothing to draw.
        if (me == null || ZNet.instance == null || ZNet.instance.IsDedicated()) { HideAll(); return; }
        DungeonAfflictions.ClientTick();
        UI.DungeonTracker.Tick();
        DungeonChests.ClientTick(me);
        // Bars are hidden when the player is neither in a run nor above height 950, or when there
        // is no HUD or the HUD is hidden by the user.
        if (!InRun && me.transform.position.y <= 950f || Hud.instance == null || Hud.IsUserHidden()) { HideAll(); return; }
        Scan(me);
        DrawBars(me);
    }

    private static readonly List<Character> Near = new List<Character>();
    private static readonly List<Bar> Bars = new List<Bar>();
    public static readonly List<string> BarsShown = new List<string>();
    private static float _nextScan;
    private static void Scan(Player me)
    {
        // Rescans at most every 0.25 s; DrawBars uses the cached list between scans.
        if (Time.time < _nextScan) return;
        _nextScan = Time.time + 0.25f;
        Near.Clear();
        List<Character> all = new List<Character>();
        Character.GetCharactersInRange(me.transform.position, BarRange, all);
        foreach (Character c in all)
        {
            // Keeps only living, non-player characters that DungeonMobs recognises as dungeon
            // mobs.
            if (c == null || c is Player || c.IsDead() || !DungeonMobs.IsDungeonMob(c)) continue;
            Near.Add(c);
        }
    }

    private sealed class Bar
    {
        public RectTransform Root;
        public ValheimMMO.UI.ProgressBar Fill;     // bar + text (Value = 0..1, Text = "Name  1.4")
    }
    /// <summary>
    /// Only active bars are toggled, to avoid redundant SetActive calls.
    /// </summary>
    private static void HideAll() { foreach (Bar b in Bars) if (b.Root != null && b.Root.gameObject.activeSelf) b.Root.gameObject.SetActive(false); }

    /// World → local point in the kit root → anchored position. One bar per casting mob, pooled,
    /// deactivated when not shown.
    private static void DrawBars(Player me)
    {
        BarsShown.Clear();
        Transform kit = UI.UiKit.Canvas;
        Camera cam = Utils.GetMainCamera();
        int shown = 0;
        if (kit != null && cam != null)
        {
            RectTransform parent = (RectTransform)kit;
            Canvas c = parent.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the screen-to-local conversion; other modes
            // use the root canvas's world camera.
            Camera uiCam = c != null && c.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? c.rootCanvas.worldCamera : null;
            foreach (Character mob in Near)
            {
                // Near can be up to 0.25 s old, so death and distance are checked again before
                // drawing.
                if (mob == null || mob.IsDead() || Vector3.Distance(mob.transform.position, me.transform.position) > BarRange) continue;
                string caster; float cast, castMax; bool myth;
                if (!DungeonCasts.ShownCast(mob, out caster, out cast, out castMax, out myth)) continue;
                Vector3 head = mob.GetTopPoint() + Vector3.up * 0.6f;
                Vector3 sp = cam.WorldToScreenPoint(head);
                if (sp.z <= 0) continue;                                    // behind the camera
                Vector2 lp;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, sp, uiCam, out lp)) continue;
                // The pool only grows; bars past the count drawn this frame are deactivated below.
                if (shown >= Bars.Count) Bars.Add(MakeBar(kit));
                Bar b = Bars[shown++];
                if (!b.Root.gameObject.activeSelf) b.Root.gameObject.SetActive(true);
                // Local (0,0) is the parent's corner, not its centre — shift so a point at local 0
                // ends up at the screen point instead of halfway off it.
                b.Root.anchoredPosition = lp + new Vector2((parent.pivot.x - 0.5f) * parent.rect.width, (parent.pivot.y - 0.5f) * parent.rect.height);
                // Example: cast 1.0 of castMax 4.0 gives a fill of 0.75; a castMax of zero shows a
                // full bar.
                float f = castMax > 0 ? Mathf.Clamp01(1f - cast / castMax) : 1f;
                b.Fill.SetColor(myth ? new Color(0.62f, 0.38f, 1f) : UI.Theme.IronLight);
                b.Fill.Set(f, caster + "  " + cast.ToString("0.0"));
                // Each drawn bar is recorded as prefab name and caster name joined by "|".
                BarsShown.Add(Utils.GetPrefabName(mob.gameObject) + "|" + caster);
            }
        }
        // Deactivates the pooled bars that were not used this frame.
        for (int i = shown; i < Bars.Count; i++) if (Bars[i].Root.gameObject.activeSelf) Bars[i].Root.gameObject.SetActive(false);
    }

    private static Bar MakeBar(Transform kit)
    {
        // The bottom-centre pivot places the bar's bottom edge at the point above the mob's head.
        RectTransform r = UI.UiKit.Rect("ValheimMMO_MobCast", kit, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(170f, 18f), new Vector2(0.5f, 0f));
        UI.ProgressBar fill = new UI.ProgressBar(r, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(170f, 18f),
            new Color(0.62f, 0.38f, 1f), 15);
        // Turning off raycast targets keeps the bars from catching mouse clicks.
        foreach (UnityEngine.UI.Graphic g in r.GetComponentsInChildren<UnityEngine.UI.Graphic>(true)) g.raycastTarget = false;
        return new Bar { Root = r, Fill = fill };
    }
}
