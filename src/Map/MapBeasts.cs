using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.Professions;
using ValheimMMO.Progression;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Map
{
    // Skinning is what lets you see the wild. Skinning 20 shows what could be skinned (creatures with a hide),
    // Skinning 40 shows every wild creature: red monsters, orange hostile animals, pale cream peaceful ones,
    // green tamed, and one circled when it is hunting you. Skinning 70 adds the bosses, which also carry a gold star.
    // A creature the player has not studied yet is shown as an unknown creature, and is marked studied once
    // the player comes close enough to it. Updated from Prefs (TrackBeasts).
    public static class MapBeasts
    {
        public const float ScanEvery = 0.5f;
        public const float BossBonus = 10f;                 // bosses: a bit further horizon
        /// <summary>
        /// Skill values run at three times the Skinning level shown to the player: 60 is Skinning
        /// 20, 120 is 40, and 210 is 70.
        /// </summary>
        public const float AllSkill = 120f;                 // Skinning 40: every wild creature
        public const float BossSkill = 210f;                // Skinning 70: the bosses
        public const string UnknownName = "Unknown creature";   // an unstudied wild thing

        static readonly Dictionary<int, Species> Kinds = new Dictionary<int, Species>();   // prefab hash is stable, build once
        sealed class Species { public string Prefab, Name, Trophy; public bool Hide, Boss, Known; public int KnownVersion = -1; }
        struct Beast { public ZDOID Id; public Character C; public Vector3 Pos; public Species S; public string PetLabel; }

        static readonly List<Beast> Beasts = new List<Beast>();   // what this scan found; the hover card reads it
        public static int Strong, Bosses, Hunting, Unknown, Leaks, LastStage;   // Unknown: wild but not studied. Leaks: of those, the ones labelled with a name anyway
        public static readonly int[] PerKind = new int[6];   // MapIcons.BeastKind index

        // Skinning tier on the map: 0 nothing, 1 skinnable animals, 2 every creature, 3 bosses too
        public static bool Enabled { get { return MapPrefs.TrackBeasts == null || MapPrefs.TrackBeasts.Value; } }   // the client's own preference

        /// <summary>
        /// Returns 0 to 3. A null player, or one without the skinning profession, gets 0. For
        /// example, skill 150 with the preference on gives 2.
        /// </summary>
        public static int Stage(Player p)
        {
            if (p == null || !Gathering.Knows(p, GatherProfession.Skinning)) return 0;   // it is a skinning thing, plainly
            float skin = Gathering.Skill(p, GatherProfession.Skinning);
            if (skin < 60f) return 0;
            // The preference only caps the tier. Skinnable animals stay visible with it off,
            // however high the skill.
            if (!Enabled) return 1;   // off: skinnable animals only
            return skin >= BossSkill ? 3 : skin >= AllSkill ? 2 : 1;
        }
        public static int Tracked { get { return Beasts.Count; } }

        public static void Reset()
        {
            // Kinds is kept across resets, so species names and trophies are not looked up again.
            if (Beasts.Count > 0) Beasts.Clear();   // the prefab cache stays, it is stable for the session
            LastStage = 0;
            HideCard();
        }

        static Species SpeciesOf(Character c)
        {
            var nview = c.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;   // the clone's prefab, not the spawner's config name
            // The hash comes from the ZDO's prefab, so every clone of a kind shares one Species
            // entry.
            int key = zdo != null ? zdo.GetPrefab() : c.m_name.GetHashCode();   // without a ZDO, keyed by the name
            Species s;
            if (Kinds.TryGetValue(key, out s)) return s;
            string prefab = Utils.GetPrefabName(c.gameObject);
            // The first creature seen of a kind fixes Boss, Hide and Name for every later one.
            // Trophy starts empty, not null, so Fill can test its Length.
            s = new Species { Prefab = prefab, Boss = c.IsBoss(), Hide = MapGather.HasHide(c), Trophy = "",
                              Name = c.m_name != null && Localization.instance != null ? Localization.instance.Localize(c.m_name) : "Creature" };
            var drop = c.GetComponent<CharacterDrop>();   // the trophy, if it has one
            if (drop != null)
                foreach (CharacterDrop.Drop d in drop.m_drops)
                    if (d.m_prefab != null && d.m_prefab.name.StartsWith("Trophy")) { s.Trophy = d.m_prefab.name; break; }
            Kinds[key] = s;
            return s;
        }

        // Whether the player has studied this kind: bosses by their name, everything else by prefab.
        // Cached per species until the seen-list's version changes.
        static bool IsKnown(Player p, Species s, Character c)
        {
            if (Seen.ShowAll) return true;                             // the wild is readable, true names and all
            // A cached answer is reused only while Seen.Version still equals the version it was
            // decided under.
            if (s.KnownVersion == Seen.Version) return s.Known;        // decided under this version
            // Bosses are checked by m_name and others by prefab, matching the "b:" and "m:" keys
            // Scan marks.
            s.Known = s.Boss ? Seen.Boss(p, c.m_name) : Seen.Creature(p, s.Prefab);
            s.KnownVersion = Seen.Version;
            return s.Known;
        }

        static MapIcons.BeastKind KindOf(Character c, int stage)
        {
            // Below tier 2 every creature is the same kind, and Scan gives it no dot icon.
            if (stage <= 1) return MapIcons.BeastKind.Skin;
            if (c.IsTamed()) return MapIcons.BeastKind.Tamed;
            // Bosses are tested before AnimalAI, so a boss is never drawn as peaceful.
            if (c.IsBoss()) return MapIcons.BeastKind.Monster;   // red: the Boss mark is what sets it apart
            if (c.GetBaseAI() is AnimalAI) return MapIcons.BeastKind.Peaceful;   // AnimalAI flees; MonsterAI does not
            // A creature without AnimalAI counts as a hostile animal only in the AnimalsVeg
            // faction. Any other faction makes it a monster.
            return c.m_faction != Character.Faction.AnimalsVeg ? MapIcons.BeastKind.Monster : MapIcons.BeastKind.Hostile;
        }

        static bool IsStrong(Character c, Player p)
        {
            if (c.IsBoss()) return true;
            // A non-Normal rank, or a game level of 3 or more, is enough on its own.
            if (MobLevels.GetRank(c) != MobRank.Normal || c.GetLevel() >= 3) return true;
            // Example: for a level 10 player, effective level 14 is strong and 13 is not.
            return MobLevels.EffectiveLevel(c) >= ProgressionData.Get(p).Level + 4;
        }

        // Adds every visible creature within range to `found` and to the beast bucket, then, from Skinning 40,
        // the pets other players are showing.
        internal static void Scan(Player p, Vector3 me, float r2, List<MapGather.Cand> found)
        {
            int stage = Stage(p);
            LastStage = stage;
            // Beasts and all counters are rebuilt each scan, so the card only reads what this scan
            // found.
            Beasts.Clear();
            Leaks = Unknown = Hunting = Bosses = Strong = 0;
            for (int i = 0; i < PerKind.Length; i++) PerKind[i] = 0;
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                bool boss = c.IsBoss();
                // Stages 0 and 1 take the same path here: only untamed creatures with a hide pass.
                if (stage <= 1)
                {
                    if (c.IsTamed()) continue;                                // Skinning 20: skinnable things only, no pets
                    if (!MapGather.HasHide(c)) continue;
                }
                else if (boss && stage < 3) continue;
                Vector3 pos = c.transform.position;
                // This is the squared distance on the ground plane, with height ignored, compared
                // against the squared radius r2.
                float d2 = (pos.x - me.x) * (pos.x - me.x) + (pos.z - me.z) * (pos.z - me.z);
                if (d2 > r2) continue;
                Species s = SpeciesOf(c);
                if (!IsKnown(p, s, c))   // an unknown beast close enough becomes studied
                {
                    // The radius is compared squared: 30 m is 900, 35 m is 1225.
                    float studied = boss ? 35f : 30f;   // bosses 35, wild creatures 30
                    if (d2 <= studied * studied) Seen.Mark(p, boss ? "b:" + c.m_name : "m:" + s.Prefab);
                }
                // This second call sees the mark only if Seen.Mark moves Seen.Version. Otherwise
                // the cached answer stands.
                bool known = IsKnown(p, s, c);   // and whatever was just marked counts on this very pin
                MapIcons.BeastKind kind = KindOf(c, stage);
                bool strong = stage >= 2 && IsStrong(c, p);
                BaseAI ai = c.GetBaseAI();
                // A ring needs the AI's target to be this very player. Tamed and peaceful
                // creatures never ring.
                bool hunting = stage >= 2 && kind != MapIcons.BeastKind.Tamed && kind != MapIcons.BeastKind.Peaceful && ai != null && ai.GetTargetCreature() == p;
                string label = known ? s.Name : UnknownName;
                found.Add(new MapGather.Cand { Id = c.GetZDOID(), Pos = pos, Label = label, D2 = d2, Ring = hunting,
                                               Icon = stage >= 2 ? MapIcons.BeastDot(kind, strong, boss) : null });
                Beasts.Add(new Beast { Id = c.GetZDOID(), C = c, Pos = pos, S = s });
                // PerKind has 6 slots, so every BeastKind value must fit below 6.
                PerKind[(int)kind]++;
                if (strong) Strong++;
                if (boss) Bosses++;
                if (hunting) Hunting++;
                // The label is UnknownName whenever known is false, so Leaks stays zero here.
                // State reports it so a test can check it.
                if (!known) { Unknown++; if (label != UnknownName) Leaks++; }
            }
            if (stage >= 2)   // other players' pets, while they are shown
            {
                var pets = Player.GetAllPlayers();
                for (int pi = 0; pi < pets.Count; pi++)
                {
                    Player q = pets[pi];
                    if (q == null || q == p) continue;
                    var rig = q.GetComponent<Pets.PetRig>();
                    if (rig == null || string.IsNullOrEmpty(rig.Showing)) continue;
                    // The marker sits at a fixed offset from the owner, not at the pet itself.
                    Vector3 spot = q.transform.position + new Vector3(1.2f, 0f, 1.2f);
                    float d2 = (spot.x - me.x) * (spot.x - me.x) + (spot.z - me.z) * (spot.z - me.z);
                    if (d2 <= r2)
                    {
                        string petLabel = q.GetPlayerName() + "'s pet";
                        found.Add(new MapGather.Cand { Id = q.GetZDOID(), Pos = spot, Label = petLabel, D2 = d2,
                                                       Icon = MapIcons.BeastDot(MapIcons.BeastKind.PetOther, false, false) });
                        // C is left null, which is how UpdateCard and Fill tell a pet from a
                        // creature.
                        Beasts.Add(new Beast { Id = q.GetZDOID(), Pos = spot, PetLabel = petLabel });
                        PerKind[(int)MapIcons.BeastKind.PetOther]++;
                    }
                }
            }
        }

        // ---------------------------------------------------------------- the hover card

        static RectTransform _card;
        static Image _cardIcon;
        static Text _cardText;
        static string _cardShown;
        static float _nextCard;
        public static string CardNow;   // the test reads this: it mirrors the card's own text, several lines and all

        static void MakeCard()
        {
            // 120×52 is only the starting size. Fill resizes the card to its text.
            _card = UiKit.Rect("ValheimMMO_BeastCard", UiKit.Canvas, Vector2.zero, Vector2.zero, new Vector2(120, 52), new Vector2(0, 0));
            UiKit.Plate(_card, 0.96f, true);
            _cardIcon = UiKit.Img(UiKit.Rect("Icon", _card, new Vector2(0, 0.5f), new Vector2(8, 0), new Vector2(36, 36), new Vector2(0, 0.5f)), null, new Color(1, 1, 1, 1), false);
            _cardIcon.preserveAspect = true;
            _cardText = UiKit.MakeText(_card, "", TextStyle.Small, Theme.Text, TextAnchor.UpperLeft);
            // With overflow, preferredWidth is the width of the longest line without wrapping,
            // which Fill uses to size the card.
            _cardText.horizontalOverflow = HorizontalWrapMode.Overflow;   // sized from the text's preferred width
            _cardText.fontSize = 16;
            var r = _cardText.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            _card.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;   // the card never steals the cursor from the map
            _card.gameObject.SetActive(false);
            // Cleared so the first Fill always writes the text.
            _cardShown = null;
        }

        public static void HideCard()
        {
            CardNow = null;
            if (_card != null && _card.gameObject.activeSelf) _card.gameObject.SetActive(false);
        }

        // Run every map refresh: the nearest tracked beast within reach of the pointer becomes the card's subject.
        // Pinned beasts only, so the card and the pin agree.
        public static bool UpdateCard(bool onMap, Vector3 world, float reach, Vector3 pointer)
        {
            Player p = Player.m_localPlayer;
            if (!onMap || p == null || Beasts.Count == 0 || UiKit.Canvas == null) { HideCard(); return false; }
            // A beast must be strictly closer than reach to win.
            int best = -1; float bestD = reach;
            for (int i = 0; i < Beasts.Count; i++)
            {
                Beast b = Beasts[i];
                // Pinned beasts only, so the card and the pin agree.
                if (!MapGather.HasPin(b.Id)) continue;
                Vector3 at = b.C != null ? b.C.transform.position : b.Pos;
                float d = Utils.DistanceXZ(at, world);
                if (d < bestD) { best = i; bestD = d; }
            }
            if (best < 0) { HideCard(); return false; }
            if (_card == null) MakeCard();   // built on the first hover
            // Reopening zeroes the timer so the card is filled at once, not with the last beast's
            // text.
            if (!_card.gameObject.activeSelf) { _card.gameObject.SetActive(true); _nextCard = 0f; }
            // The card refreshes at most every 0.1 s of unscaled time, so it keeps updating with
            // time scale at zero.
            if (Time.unscaledTime >= _nextCard)
            {
                _nextCard = Time.unscaledTime + 0.1f;
                Fill(p, Beasts[best]);
            }
            // a little below and right of the cursor, clamped to the screen
            Vector2 size = new Vector2(_card.sizeDelta.x * _card.lossyScale.x, _card.sizeDelta.y * _card.lossyScale.y);
            float x = pointer.x + 22f, y = pointer.y - 22f - size.y;
            // The card flips to the left of the cursor if it would cross the right edge. Example:
            // screen 1920, card 200 wide, pointer at 1800: 1822 + 200 > 1916, so x becomes 1578.
            if (x + size.x > Screen.width - 4f) x = pointer.x - 22f - size.x;
            if (y < 4f) y = pointer.y + 22f;
            // The Max keeps the clamp range valid when the card is wider or taller than the
            // screen.
            x = Mathf.Clamp(x, 4f, Mathf.Max(4f, Screen.width - size.x - 4f));
            y = Mathf.Clamp(y, 4f, Mathf.Max(4f, Screen.height - size.y - 4f));
            _card.position = new Vector3(x, y, 0f);
            return true;
        }

        static void Fill(Player p, Beast b)
        {
            Vector3 at = b.C != null ? b.C.transform.position : b.Pos;
            string dist = MapWaypoint.DistanceText(Utils.DistanceXZ(p.transform.position, at));
            string text; Sprite icon = null;
            if (b.C == null) text = Theme.Tint(b.PetLabel, "#ffd47a") + "\n" + dist;   // a player's pet: no stats
            else
            {
                Character c = b.C;
                bool known = IsKnown(p, b.S, c);
                int hp = Mathf.RoundToInt(Mathf.Clamp01(c.GetHealthPercentage()) * 100f);
                // An unstudied creature shows only health and distance: no level, rank or trophy.
                if (!known) text = Theme.Tint(UnknownName, "#ada18c") + "\nHealth " + hp + "%   " + dist;
                else
                {
                    if (b.S.Trophy.Length > 0) icon = MapIcons.GameIcon(b.S.Trophy);   // the trophy, when the thing has one
                    MobRank rank = MobLevels.GetRank(c); int eff = MobLevels.EffectiveLevel(c);
                    string level = "Level " + eff;
                    // Game level 1 has no stars. Level 3 shows 2 stars.
                    int stars = Mathf.Max(0, c.GetLevel() - 1);   // (level - 1) stars
                    if (stars > 0) level += ", " + stars + (stars == 1 ? " star" : " stars");
                    // Boss outranks the Champion and Elite badges. Tamed can be added to any of
                    // them.
                    if (c.IsBoss()) level += "   " + Theme.Tint("Boss", "#c07aff");
                    else if (rank == MobRank.Champion) level += "   " + Theme.Tint("Champion", "#ff7340");
                    else if (rank == MobRank.Elite) level += "   " + Theme.Tint("Elite", "#ffd47a");
                    if (c.IsTamed()) level += "   " + Theme.Tint("Tamed", "#73d95e");
                    text = Theme.Tint(b.S.Name, "#ffd47a") + "\n" + level + "\nHealth " + hp + "%   " + dist;
                }
            }
            CardNow = text;
            // CardNow is updated every fill, but the layout is rebuilt only when the text changes.
            if (text == _cardShown) return;
            _cardShown = text;
            _cardText.text = text;
            bool withIcon = icon != null;
            _cardIcon.sprite = icon; _cardIcon.enabled = withIcon;
            // The icon is 36 wide at x 8, so text starting at 52 clears it.
            float left = withIcon ? 52f : 10f;   // the text steps right past the icon, the card widens to hold it
            _cardText.rectTransform.offsetMin = new Vector2(left, 6f);
            _cardText.rectTransform.offsetMax = new Vector2(-10, -6);
            // Width is at least 110 and height at least 52 with an icon. Example: preferred width
            // 150 with an icon gives 150 + 52 + 12 = 214.
            _card.sizeDelta = new Vector2(Mathf.Max(110f, _cardText.preferredWidth + left + 12f), Mathf.Max(withIcon ? 52f : 0f, _cardText.preferredHeight + 12f));
        }

        public static string StageText(Player p)
        {
            int st = Stage(p);
            string t = "Track Beasts (Skinning)\n";
            t += Theme.Tint("Skinning 20: skinnable animals", st >= 1 ? "#ffd47a" : "#ada18c") + "\n";
            // With the preference off, the tier 2 and 3 lines are replaced by a single notice.
            if (Enabled)
            {
                t += Theme.Tint("Skinning 40: every wild creature (red monsters, orange hostile animals, pale peaceful ones, green tamed; a ring on what hunts you)", st >= 2 ? "#ffd47a" : "#ada18c") + "\n";
                t += Theme.Tint("Skinning 70: bosses (gold star) and +" + ((int)BossBonus) + " m range", st >= 3 ? "#ffd47a" : "#ada18c");
            }
            else
                t += Theme.Tint("Seeing every creature and the bosses is off on this realm", "#ada18c");
            return t;
        }

        // ---------------------------------------------------------------- test hook

        public static object State()
        {
            Player p = Player.m_localPlayer;
            return new { on = Enabled, stage = Stage(p), lastStage = LastStage, tracked = Tracked, strong = Strong, bosses = Bosses, hunting = Hunting,
                         unknown = Unknown, leaks = Leaks, rings = MapGather.RingCount,
                         monster = PerKind[(int)MapIcons.BeastKind.Monster], hostile = PerKind[(int)MapIcons.BeastKind.Hostile],
                         peaceful = PerKind[(int)MapIcons.BeastKind.Peaceful], tamed = PerKind[(int)MapIcons.BeastKind.Tamed],
                         petOther = PerKind[(int)MapIcons.BeastKind.PetOther], card = CardNow, bossBonus = BossBonus };
        }
    }
}
