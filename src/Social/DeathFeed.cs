using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Social
{
    /// <summary>
    /// Announces player deaths to everyone. The server hears about each
    /// death, works out who or what did it, and says it in chat and in a
    /// small feed under the minimap.
    /// </summary>
    [HarmonyPatch]
    public static class DeathFeed
    {
        /// <summary>
        /// Also used as the name of the feed's label object.
        /// </summary>
        const string DiedRpc = "ValheimMMO_Died";
        const string FeedRpc = "ValheimMMO_DeathFeed";
        /// <summary>
        /// Cap on Recent, and the largest count Since will return.
        /// </summary>
        const int Kept = 100;
        const float FeedSeconds = 30f;
        /// <summary>
        /// The routed layer the handlers were registered on. A new layer means a new world, and its
        /// handlers must be registered again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        static ConfigEntry<bool> _hud;

        /// <summary>The little feed is a toggle; the chat lines are always on.</summary>
        public static bool HudOn => _hud == null || _hud.Value;

        public static void ToggleHud() { if (_hud != null) _hud.Value = !_hud.Value; }

        /// <summary>Where the feed's last line ends.</summary>
        public static float Bottom => Feed.Bottom;

        public static void Bind(ConfigFile config)
        {
            _hud = config.Bind("Hud", "DeathFeed", true,
                "Show the realm's deaths under the minimap (they always appear in chat)");
        }

        /// <summary>Plugin.Update: wire the server handler once the RPC layer exists.</summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                // The handlers are registered again once a routed layer exists.
                _registeredOn = null; // the next world is a fresh routed layer
                return;
            }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                // Every peer registers this handler, but only the server acts on it.
                _registeredOn.Register<ZPackage>(DiedRpc,
                    (sender, pkg) => { if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Died(sender, pkg); });
                // Lines that arrive before a local player exists are dropped, both from chat and
                // from the feed.
                _registeredOn.Register<string>(FeedRpc,
                    (_, text) => { if (Player.m_localPlayer != null) Show(text); });
            }
            Feed.Tick();
        }

        /// <summary>The local player died: ask the server to tell the realm.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPostfix]
        static void Player_OnDeath(Player __instance)
        {
            // Each client posts only its own death, so every death is posted once, by the victim's
            // client.
            if (!ReferenceEquals(__instance, Player.m_localPlayer) ||
                ZRoutedRpc.instance == null || ZNet.instance == null) return;

            // How they died: the blow they last recorded taking.
            var lastHit = AccessTools.Field(typeof(Character), "m_lastHit")
                .GetValue(__instance) as HitData;
            // And who struck it.
            var attacker = lastHit?.GetAttacker();
            var pkg = new ZPackage();
            // With no recorded hit, 0 is sent. The server casts it through a byte.
            pkg.Write(lastHit != null ? (int)lastHit.m_hitType : 0); // HitData.HitType
            // A self-inflicted hit sends ZDOID.None, so it is reported as a cause rather than a
            // killer.
            pkg.Write(attacker != null && attacker != __instance
                ? attacker.GetZDOID() : ZDOID.None);
            // The creature's prefab, for when its ZDO is already gone.
            pkg.Write(attacker != null && !attacker.IsPlayer() ? Utils.GetPrefabName(attacker.gameObject) : "");
            // The creature's level and rank, as this client sees them.
            pkg.Write(attacker != null && !attacker.IsPlayer()
                ? MobLevels.EffectiveLevel(attacker) : 0);
            // The read order in RPC_Died must match this write order: hit type, attacker id,
            // prefab, level, rank.
            pkg.Write(attacker != null && !attacker.IsPlayer()
                ? (int)MobLevels.GetRank(attacker) : 0);
            // Sent with no target, to the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(DiedRpc, pkg);
        }

        // The realm's recent deaths, oldest first
        static readonly List<Death> Recent = new List<Death>();
        // victim peer -> time of the last death accepted from them
        static readonly Dictionary<long, float> LastFrom = new Dictionary<long, float>();
        /// <summary>
        /// Server only. Every field comes from the victim's client, so each one is checked or
        /// clamped before use.
        /// </summary>
        static void RPC_Died(long sender, ZPackage pkg)
        {
            // An honest client posts one death each time it respawns, which is
            // slower than this. A modified one could spam the realm's feed.
            if (LastFrom.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < 3f)
                return;
            // The time is stamped before the name check, so a post that is dropped still starts
            // the 3-second wait.
            LastFrom[sender] = Time.realtimeSinceStartup;

            // The character name comes first. The peer's player name is the fallback. With
            // neither, nothing is announced.
            string who = Server.CharacterServer.CharacterOf(sender)
                ?? ZNet.instance.GetPeer(sender)?.m_playerName;
            if (string.IsNullOrEmpty(who)) return;

            // Level and class are what they were, before the fall.
            var rec = Server.CharacterServer.ByName(who);
            // Read in the same order Player_OnDeath wrote them.
            var how = (HitData.HitType)(byte)pkg.ReadInt();
            ZDOID attackerId = pkg.ReadZDOID();
            string prefab = pkg.ReadString();
            // The level and rank a client claims are bounded: level 0..99, rank 0..2.
            int sentLevel = Mathf.Clamp(pkg.ReadInt(), 0, 99);
            var sentRank = (MobRank)Mathf.Clamp(pkg.ReadInt(), 0, 2);

            var d = new Death
            {
                At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Victim = who, ClassId = rec?.ClassId ?? "", Level = rec?.Level ?? 0,
            };
            string killerPrefab = null;
            // The attacker's ZDO may already be gone. In that case the sent prefab is all that is
            // left.
            var attackerZdo = attackerId != ZDOID.None ? ZDOMan.instance.GetZDO(attackerId) : null;
            // A player killer is decided by the ZDO's own prefab, not by anything the client
            // claims.
            if (attackerZdo != null && attackerZdo.GetPrefab() == "Player".GetStableHashCode())
            {
                d.Pvp = true;
                // The killer's name comes from their ZDO. It is "" if the ZDO holds none.
                d.Killer = attackerZdo.GetString(ZDOVars.s_playerName, "");
                var killerRec = Server.CharacterServer.ByName(d.Killer);
                d.KillerLevel = killerRec?.Level ?? 0;
            }
            else if (!string.IsNullOrEmpty(prefab))
            {
                var obj = ZNetScene.instance.GetPrefab(prefab);
                var ch = obj != null ? obj.GetComponent<Character>() : null;
                // A prefab peers do not hold just falls back to the cause.
                if (ch != null && (attackerZdo == null || attackerZdo.GetPrefab() == prefab.GetStableHashCode()))
                {
                    killerPrefab = prefab;
                    d.Killer = Localization.instance.Localize(ch.m_name);
                    // This is the level as the victim's client saw it, clamped above.
                    d.KillerLevel = sentLevel;
                    d.Boss = ch.IsBoss();
                    // Only Champion and Elite get a prefix. Any other rank leaves the name bare.
                    if (sentRank == MobRank.Champion) d.Killer = "Champion " + d.Killer;
                    else if (sentRank == MobRank.Elite) d.Killer = "Elite " + d.Killer;
                }
            }
            // Cause is "pvp", "creature", or the hit type's name when there is no killer.
            d.Cause = d.Killer != null ? (d.Pvp ? "pvp" : "creature") : how.ToString();
            d.Text = Write(d, how);

            // A duel's death is announced but does not count as a real one.
            bool duel = d.Pvp && Pvp.Duels.DuelPair(who, d.Killer);
            if (duel) d.Text += " in a duel";
            else if (d.Pvp) d.Text += Pvp.HonorableKills.OnPvpDeath(sender, who, attackerZdo);
            // Balance gets "pvp", the creature's prefab, or the hit type's name. Duels are left
            // out.
            if (!duel) Server.Balance.OnDeath(sender, d.Pvp ? "pvp" : (killerPrefab ?? how.ToString()), d.Pvp);

            Recent.Add(d);
            if (!duel) Server.RealmDigest.OnDeath(who);
            // Trimmed after the add, so at most Kept deaths remain and the oldest goes first.
            if (Recent.Count > Kept) Recent.RemoveAt(0);
            Plugin.Log.LogInfo("Death: " + d.Text);

            // 0L sends the line to every peer. The chat line and the feed both come from it.
            if (FeatureSwitches.DeathFeed)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, FeedRpc, d.Text);
        }

        /// <summary>
        /// Used only for common creatures. Bosses and players have fixed phrases.
        /// </summary>
        static readonly string[] Slain = { "was slain by", "fell to", "was cut down by", "was bested by" };

        /// <summary>The public, bracketless line: "Kathril (Lv 15 Fighter) was slain
        /// by a Seeker (Lv 19)".</summary>
        public static string Write(Death d, HitData.HitType how)
        {
            var cls = ClassRegistry.Get(d.ClassId);
            // With no character record, Level is 0 and the bare name is shown.
            string victim = d.Level > 0
                ? $"{d.Victim} (Lv {d.Level}{(cls != null ? " " + cls.Name : "")})" : d.Victim;
            if (d.Killer != null)
            {
                // "a" for common creatures; a name that says what it is needs none.
                string k = d.Pvp || d.Boss ? d.Killer : Article(d.Killer) + d.Killer;
                if (d.KillerLevel > 0) k += $" (Lv {d.KillerLevel})";
                // A boss and a player each get their own phrase.
                string phrase = d.Boss ? "was crushed by"
                    : d.Pvp ? "was defeated by"
                    : Slain[Mathf.Abs((d.Victim + d.At).GetHashCode()) % Slain.Length];
                return $"{victim} {phrase} {k}";
            }
            // No killer: the hit type alone sets the wording. Drowning and Water share one line.
            switch (how)
            {
                case HitData.HitType.Fall: return victim + " fell to their death";
                case HitData.HitType.Drowning: case HitData.HitType.Water: return victim + " drowned";
                case HitData.HitType.Burning: return victim + " burned to death";
                case HitData.HitType.Freezing: return victim + " froze to death";
                case HitData.HitType.Poisoned: return victim + " succumbed to poison";
                case HitData.HitType.Smoke: return victim + " choked on smoke";
                case HitData.HitType.EdgeOfWorld: return victim + " sailed off the edge of the world";
                case HitData.HitType.Tree: return victim + " was crushed by a falling tree";
                case HitData.HitType.Cart: return victim + " was run over by a cart";
                case HitData.HitType.Structural: return victim + " was buried by a collapsing building";
                case HitData.HitType.Boat: return victim + " was crushed by a ship";
                case HitData.HitType.Stalagtite: return victim + " was skewered by a falling stalactite";
                case HitData.HitType.AshlandOcean: case HitData.HitType.Lava: return victim + " was boiled alive in the Ashlands";
                case HitData.HitType.Self: return victim + " gave up";
                default: return victim + " died";
            }
        }

        // "an" before a vowel, "a" otherwise.
        static string Article(string name) => "aeiouAEIOU".IndexOf(name[0]) < 0 ? "a " : "an ";

        /// <summary>Deaths since the given moment (unix seconds), newest last.</summary>
        public static IEnumerable<Death> Since(long since, int limit)
            => Recent.Where(d => d.At > since).Skip(
                Math.Max(0, Recent.Count(d => d.At > since) - Mathf.Clamp(limit, 1, Kept)));

        // ---- The little feed's lines (client), under the minimap -----------

        /// <summary>Every death line this client has been told of.</summary>
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Feed appends a two-digit hex alpha to this, giving #RRGGBBAA.
        /// </summary>
        const string FeedColor = "#d98a7a";
        static void Show(string text)
        {
            // Chat always gets the line. The HUD toggle only gates the feed.
            ClientChat.Show(Log, FeedColor, text);
            // With no config bound, the feed counts as on.
            if (_hud != null && !_hud.Value) return;
            if (FeatureSwitches.DeathFeed) Feed.Add(text);
        }

        /// <summary>A public death: "X was slain by a Y", naming names.</summary>
        public class Death
        {
            /// <summary>
            /// Unix seconds, UTC. Since compares against this.
            /// </summary>
            public long At;
            /// <summary>
            /// Killer is null when no killer was found. It can be "" for a player whose ZDO holds
            /// no name.
            /// </summary>
            public string Victim, ClassId, Cause, Killer;
            public int Level, KillerLevel;
            public bool Pvp, Boss;
            /// <summary>The announced line.</summary>
            public string Text;
        }

        static class Feed
        {
            static readonly List<KeyValuePair<float, string>> Lines
                = new List<KeyValuePair<float, string>>(); // time added, text
            static Text _text;
            static float _nextUpdate;
            /// <summary>Bottom edge of the last drawn line, or -1.</summary>
            public static float Bottom = -1f;

            public static void Add(string line)
            {
                Lines.Add(new KeyValuePair<float, string>(Time.time, line));
                // The feed holds at most 4 lines.
                if (Lines.Count > 4) Lines.RemoveAt(0); // the oldest goes first
                // Forces a redraw on the next Tick instead of waiting up to a second.
                _nextUpdate = 0f;
            }

            public static void Tick()
            {
                // Out of sight while the inventory is open.
                if (_text != null && _text.gameObject.activeSelf && InventoryGui.IsVisible())
                { _text.gameObject.SetActive(false); Bottom = -1f; }
                // The inventory hide above runs every frame. Everything below runs at most once a
                // second, or sooner after Add.
                if (Time.time < _nextUpdate) return;
                _nextUpdate = Time.time + 1f;
                // Lines expire 30 seconds after they arrive.
                Lines.RemoveAll(l => Time.time - l.Key > FeedSeconds);

                bool show = Lines.Count > 0 && Player.m_localPlayer != null
                    && Hud.instance != null && !Hud.IsUserHidden()
                    && !InventoryGui.IsVisible();
                if (_text == null)
                {
                    // The label is made lazily, once there is something to show and a canvas to
                    // hold it.
                    if (!show || UiKit.Canvas == null) return;
                    _text = UiKit.Label(UiKit.Canvas, "", TextStyle.Hud,
                        Color.white, TextAnchor.UpperRight,
                        new Vector2(1f, 1f), new Vector2(-20f, -278f), new Vector2(380f, 120f));
                    _text.rectTransform.pivot = new Vector2(1f, 1f);
                    _text.fontSize = 16;
                    _text.horizontalOverflow = HorizontalWrapMode.Wrap;
                    _text.name = FeedRpc;
                }
                _text.gameObject.SetActive(show);
                // -1 means no feed is drawn, so whatever reads Bottom treats the feed as absent.
                Bottom = -1f;
                if (!show) return;
                // Under the minimap: find its drawn bounds and hang just below.
                // The corner clock, when drawn, sets the top first.
                var minimap = Minimap.instance;
                if (minimap != null && minimap.m_smallRoot != null && minimap.m_smallRoot.activeInHierarchy)
                {
                    const float gap = 10f;
                    var m = UiFit.Drawn(minimap.m_smallRoot.transform);
                    if (!m.Empty)
                    {
                        var rt = (RectTransform)_text.transform;
                        // Screen y grows upward, so subtracting moves the feed down. It sits 6 px
                        // below the clock, or 10 px below the minimap.
                        float top = WowHud.Clock.Bottom > 0 ? WowHud.Clock.Bottom - 6f : m.Y0 - gap;
                        // Stay on screen at the right edge.
                        var wanted = new Vector3(Mathf.Min(m.X1, Screen.width - 8f), top, 0f);
                        // Moved only when off by more than 1 px, so the position is not rewritten
                        // every update.
                        if ((rt.position - wanted).sqrMagnitude > 1f) rt.position = wanted;
                    }
                }
                _text.text = string.Join("\n", Lines.Select(l =>
                {
                    float age = Time.time - l.Key;
                    // A line fades over its last 5 seconds. At age 27, (30-27)/5 = 0.6, so alpha
                    // is 153 ("99"). Up to age 25 alpha is 255 ("FF"). The fade steps once a
                    // second.
                    int alpha = (int)(255f * Mathf.Clamp01((FeedSeconds - age) / 5f));
                    return $"<color={FeedColor}{alpha:X2}>{l.Value}</color>";
                }).ToArray());
                var fr = (RectTransform)_text.transform;
                // The height is the text's preferred height, capped at the rect's 120 units, then
                // scaled to screen units.
                Bottom = fr.position.y - Mathf.Min(_text.preferredHeight, fr.rect.height)
                       * fr.lossyScale.y;
            }
        }
    }
}
