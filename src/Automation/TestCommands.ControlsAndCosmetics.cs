/*
 * These members answer named test-automation commands about controls, targeting, casting, healing,
 * cosmetics, hero-window pages, menus, UI mode and client options, and they build snapshots of the
 * XP bar and rested XP. TryHandleControls and TryHandleCosmetics each take a command name and its
 * JSON arguments, act on static game services, and put an anonymous reply object in result. For
 * any name they don't handle, they return false and leave result null. Most branches reach the
 * local player through Me, which throws when there is none. A Harmony postfix on
 * MessageHud.ShowMessage fills the shared Messages list and bumps MessagesTotal, and MessagesSince
 * reads that list back from an earlier counter mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Cosmetics;
using ValheimMMO.Core;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Reports the XP bar state. The track details come from XpTrack.Current only when
        /// XpTrack.AtMax says the level is capped. Below the cap, mode reads "xp" and text, fill,
        /// color and tip are null. Fill is rounded to three decimals, and color is written as
        /// "#RRGGBB" through ColorUtility.
        /// </summary>
        private static object XpBarState()
        {
            var data = ProgressionData.Get(Me);
            bool atMax = XpTrack.AtMax(data);
            var track = atMax ? XpTrack.Current(Me) : null;
            // GameObject.Find matches only active objects by name, so an inactive bar reads as
            // absent rather than hidden.
            var xpBar = GameObject.Find("ValheimMMO_XpBar");
            return new
            {
                atMax,
                testMax = XpTrack.TestMax,
                level = data.Level,
                levelCap = OpenZones.LevelCap,
                mode = track != null ? track.Mode : "xp",
                text = track != null ? track.Text : null,
                fill = track == null ? (double?)null : Math.Round((double)track.Fill, 3),
                color = track != null ? "#" + ColorUtility.ToHtmlStringRGB(track.Color) : null,
                tip = track != null ? track.Tip : null,
                chosen = XpTrack.Chosen(Me),
                zone = XpTrack.ZoneHere(Me)?.Name,
                options = XpTrack.Options(Me).Select(o => new { id = o.Id, label = o.Label, group = o.Group, current = o.Current }).ToArray(),
                barExists = xpBar != null,
                barVisible = xpBar != null && xpBar.activeSelf,
                menuOpen = XpTrackMenu.IsOpen
            };
        }

        /// <summary>
        /// Copies a RestedXp.Spot field for field into an anonymous object with lowercase keys, so
        /// it serializes in the same style as the other replies.
        /// </summary>
        private static object Spot(RestedXp.Spot s)
        {
            return new
            {
                rested = s.Rested,
                shelter = s.Shelter,
                ownBed = s.OwnBed,
                camp = s.Camp,
                comfort = s.Comfort,
                counted = s.Counted,
                where = s.Where
            };
        }

        /// <summary>
        /// Reports the rested XP bank against the XP needed for the next level. It also reports
        /// where the rested band sits on the XP bar and whether the rested status effect is
        /// applied. For example, a bank of 1500 with toNext 6000 gives ofLevel 0.25. A toNext of
        /// zero or less gives 0 instead of dividing.
        /// </summary>
        private static object RestedState()
        {
            var data = ProgressionData.Get(Me);
            long toNext = XpSystem.XpToNext(data.Level);
            long bank = RestedXp.Bank(Me);
            var xpBar = GameObject.Find("ValheimMMO_XpBar");
            // Searches the whole bar hierarchy for a child named "Rested". The cast to
            // RectTransform below yields null for a plain Transform, and from and to then fall
            // back to 0.
            var restedPart = xpBar != null ? FindDeep(xpBar.transform, "Rested") : null;
            var restedRect = restedPart as RectTransform;
            // from and to are the rested band's horizontal anchors, which are fractions of the
            // parent width. hasBuff matches the status effect by its exact object name.
            return new
            {
                bank,
                level = data.Level,
                xp = data.Xp,
                toNext,
                ofLevel = toNext > 0L ? Math.Round((double)bank / (double)toNext, 3) : 0d,
                cap = RestedXp.Cap(data.Level, 1f),
                serverActive = CharacterClient.Active,
                enabled = RestedXp.On,
                here = Spot(RestedXp.Here(Me)),
                lastReport = RestedXp.LastReport,
                lastLoginNote = RestedXp.LastLoginNote,
                per8Hours = RestedXp.FractionPer8Hours(RestedXp.Here(Me).Counted),
                bar = new
                {
                    exists = xpBar != null,
                    restedVisible = restedPart != null && restedPart.gameObject.activeSelf,
                    from = restedRect != null ? Math.Round((double)restedRect.anchorMin.x, 3) : 0d,
                    to = restedRect != null ? Math.Round((double)restedRect.anchorMax.x, 3) : 0d
                },
                description = RestedXp.Describe(Me),
                hasBuff = Me.GetSEMan().GetStatusEffects().Any(se => se.name == "ValheimMMO_restedxp")
            };
        }

        /// <summary>
        /// Depth-first, pre-order search that tests the node itself before its children, in sibling
        /// order. It returns the first Transform whose name matches exactly, or null if none does.
        /// Recursion goes as deep as the hierarchy.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            foreach (Transform child in t)
            {
                var found = FindDeep(child, name);
                if (found != null) return found;
            }
            return null;
        }

        private static bool TryHandleControls(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "controls_state":
                    result = MmoControls.State();
                    return true;
                case "move_probe":
                    // A probe starts only when "dir" is given, with "seconds" defaulting to 1.5.
                    // The current probe result is returned either way, so a call without "dir"
                    // just polls.
                    if (args["dir"] != null)
                        WalkProbe.Start((string)args["dir"], ((float?)args["seconds"]).GetValueOrDefault(1.5f));
                    result = WalkProbe.Result();
                    return true;
                case "controls_set":
                    // Each flag is changed only when its key is present. Keys left out keep their
                    // current values.
                    if (args["mmo"] != null) MmoControls.Enabled = (bool)args["mmo"];
                    if (args["clickRuns"] != null) MmoControls.ClickRuns = (bool)args["clickRuns"];
                    result = MmoControls.State();
                    return true;
                case "controls_mouse":
                    // OptBool passes null for a button that is missing or JSON null, so Simulate
                    // receives "unspecified" rather than false.
                    MmoControls.Simulate(OptBool(args, "left"), OptBool(args, "right"));
                    result = MmoControls.State();
                    return true;
                case "controls_click":
                    {
                        // Missing coordinates default to the screen centre in pixels. On a 1920 by
                        // 1080 screen, that is (960, 540).
                        float x = ((float?)args["x"]) ?? Screen.width / 2f;
                        var at = new Vector2(x, ((float?)args["y"]) ?? Screen.height / 2f);
                        // Only the exact string "right" picks the right click. Any other value,
                        // including a missing button, clicks left.
                        if ((string)args["button"] == "right")
                            MmoControls.RightClick(Me, at);
                        else
                            MmoControls.LeftClick(Me, at);
                        result = TargetState();
                        return true;
                    }
                case "target_friendly":
                    {
                        // The selector is taken from "who", then from "name", then defaults to
                        // "next". "self" targets the player. A "party:" prefix is stripped by its
                        // six characters and the rest is parsed as an index, so "party:2" gives 2,
                        // and int.Parse throws on a non-number. Anything else is taken as a name.
                        string who = (string)args["who"] ?? (string)args["name"] ?? "next";
                        string picked = who == "self" ? TargetTracker.TargetSelf()
                            : who.StartsWith("party:") ? TargetTracker.TargetParty(int.Parse(who.Substring(6)))
                            : who == "next" ? TargetTracker.CycleFriendly()
                            : TargetTracker.TargetName(who);
                        result = new { picked, target = TargetState() };
                        return true;
                    }
                case "target_now":
                    result = TargetState();
                    return true;
                case "target_aimed":
                    {
                        string picked = TargetTracker.TargetAimed();
                        result = new { picked, target = TargetState() };
                        return true;
                    }
                case "target_esc":
                    {
                        // The selection is read before Clear, so the reply says whether a target
                        // existed before the command ran.
                        bool hadTarget = TargetTracker.Selected != null;
                        TargetTracker.Clear();
                        result = new { hadTarget, target = TargetState() };
                        return true;
                    }
                case "target_enemy":
                    {
                        string picked = TargetTracker.CycleEnemy();
                        result = new { picked, target = TargetState() };
                        return true;
                    }
                case "target_scan":
                    {
                        // Collects characters within 40 m of the player and keeps those that
                        // ScanIncludes accepts. Each one is rendered with ScanRow against the
                        // in-front list. Each acquisition helper's pick is listed beside the scan,
                        // so their choices can be compared.
                        Player me = Me;
                        var near = new List<Character>();
                        // GetCharactersInRange fills the passed list rather than returning one.
                        Character.GetCharactersInRange(me.transform.position, 40f, near);
                        var inFront = TargetTracker.EnemiesInFront(me, 40f);
                        Character frontTarget = Classes.Combat.FrontTarget(me, 30f, 60f);
                        result = new
                        {
                            near = near.Where(c => ScanIncludes(me, c)).Select(c => ScanRow(me, inFront, c)).ToArray(),
                            front = inFront.Select(c => c.m_name).ToArray(),
                            frontTarget = frontTarget != null ? frontTarget.m_name : null,
                            acquire = TargetTracker.Acquire(me)?.m_name,
                            selected = TargetTracker.Selected?.m_name,
                            enemy = TargetTracker.Enemy(me) != null ? TargetTracker.Enemy(me).m_name : null
                        };
                        return true;
                    }
                case "target_clear":
                    TargetTracker.Clear();
                    result = TargetState();
                    return true;
                case "target_state":
                    result = TargetState();
                    return true;
                case "heal_cast":
                    {
                        // The heal timestamp is captured before the cast. If Use moves it, the
                        // heal resolved during the call and is reported. Otherwise heal is null,
                        // and last_heal must be asked later.
                        float before = Classes.Combat.LastHealAt;
                        object cast = Use((string)args["ability"]);
                        result = new
                        {
                            cast,
                            heal = Classes.Combat.LastHealAt != before ? LastHeal() : null,
                            note = "a cast lands when it completes: ask last_heal after the cast time"
                        };
                        return true;
                    }
                case "last_heal":
                    result = LastHeal();
                    return true;
                case "sight":
                    {
                        // Needs both a local player and a selected target, and otherwise replies
                        // with an error. It casts one ray from the eye to the target's centre
                        // against five named layers, ignoring triggers. Every collider hit is
                        // listed with its layer name, distance and root object. The same check is
                        // compared with AbilityRunner.OutOfSight, using a throwaway ability of
                        // range 30.
                        Player me = Me;
                        Character target = TargetTracker.Selected;
                        if (me == null || target == null)
                        {
                            result = new { error = "no target" };
                            return true;
                        }
                        Vector3 eye = me.GetEyePoint();
                        Vector3 center = target.GetCenterPoint();
                        // The ray length is exactly the eye-to-centre distance, so nothing beyond
                        // the target is reported. RaycastAll does not sort its hits, so the list
                        // order is not by distance.
                        RaycastHit[] hits = Physics.RaycastAll(eye, (center - eye).normalized, Vector3.Distance(eye, center),
                            LayerMask.GetMask("Default", "Default_small", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore);
                        bool outOfSight = AbilityRunner.OutOfSight(me, new AbilityDef { Range = 30f });
                        result = new
                        {
                            outOfSight,
                            eye = new[] { eye.x, eye.y, eye.z },
                            target = new[] { center.x, center.y, center.z },
                            hits = Array.ConvertAll(hits, h => string.Format("{0} ({1}) {2:0.0} m, parent {3}",
                                h.collider.name, LayerMask.LayerToName(h.collider.gameObject.layer), h.distance, h.collider.transform.root.name))
                        };
                        return true;
                    }
                case "cast_state":
                    // Elapsed times are Time.time minus stored timestamps, rounded to 0.1 s.
                    // sinceHit is -1 when nothing has been cast. position holds only x and z, the
                    // horizontal plane, to two decimals.
                    result = new
                    {
                        casting = AbilityRunner.Casting?.Ability.Name,
                        lastCast = AbilityRunner.LastCast?.Ability.Name,
                        lastEnd = AbilityRunner.LastEnd.ToString(),
                        interruptReason = AbilityRunner.LastInterruptReason,
                        sinceEnd = Math.Round((double)(Time.time - AbilityRunner.LastEndAt), 1),
                        endProgress = Math.Round((double)AbilityRunner.LastEndProgress, 2),
                        pushed = Math.Round((double)(AbilityRunner.LastCast?.Pushed ?? 0f), 2),
                        sinceHit = AbilityRunner.LastCast != null ? Math.Round((double)(Time.time - AbilityRunner.LastCast.HitAt), 1) : -1d,
                        uiOpen = AbilityRunner.UiOpen(),
                        onGround = Me != null && Me.IsOnGround(),
                        staggering = Me != null && Me.IsStaggering(),
                        resource = Math.Round((double)ClassResource.Current, 1),
                        position = Me != null
                            ? new[] { Math.Round((double)Me.transform.position.x, 2), Math.Round((double)Me.transform.position.z, 2) }
                            : null
                    };
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns null when the key is absent or holds an explicit JSON null. Otherwise it
        /// converts the token to bool.
        /// </summary>
        private static bool? OptBool(JObject args, string key)
        {
            if (args[key] != null && args[key].Type != JTokenType.Null)
                return (bool)args[key];
            return null;
        }

        private static object LastHeal()
        {
            // A negative LastHealAt marks that no heal has been recorded. ago is Time.time minus
            // that mark, so 130.4 and 125.0 give 5.4.
            if (Classes.Combat.LastHealAt < 0f) return null;
            return new
            {
                target = Classes.Combat.LastHealTarget,
                amount = Math.Round((double)Classes.Combat.LastHealAmount, 1),
                ago = Math.Round((double)(Time.time - Classes.Combat.LastHealAt), 1)
            };
        }

        /// <summary>
        /// Snapshots the targeting state. nameOf uses GetPlayerName for players and m_name for
        /// other characters, and keeps null as null. distance is measured from the current target
        /// and is -1 when there is none.
        /// </summary>
        private static object TargetState()
        {
            Player me = Me;
            Character selected = TargetTracker.Selected;
            Character current = TargetTracker.Current(me);
            Character enemy = TargetTracker.Enemy(me);
            Player friend = TargetTracker.Friend(me);
            Func<Character, string> nameOf = c =>
            {
                if (c == null) return null;
                var player = c as Player;
                // A reference comparison on the cast result, so it only tests whether the
                // character is a Player.
                if ((object)player == null) return c.m_name;
                return player.GetPlayerName();
            };
            return new
            {
                selected = nameOf(selected),
                current = nameOf(current),
                isPlayer = current is Player,
                friendly = current != null && TargetTracker.IsFriendly(me, current),
                hostile = current != null && Classes.Combat.Hostile(me, current),
                distance = current != null ? Math.Round((double)Vector3.Distance(current.transform.position, me.transform.position), 1) : -1d,
                enemy = nameOf(enemy),
                friend = nameOf(friend),
                healTarget = nameOf(Classes.Combat.HealTarget(me, 30f)),
                frontTarget = nameOf(Classes.Combat.FrontTarget(me, 30f, 60f))
            };
        }

        private static bool TryHandleCosmetics(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "cosmetics_state":
                    // The client view is reported when a local player exists or this process is
                    // not the server. Only a server with no local player gets
                    // CosmeticsServer.State.
                    result = Player.m_localPlayer != null || !TestBridge.IsServer ? CosmeticsClient.State() : CosmeticsServer.State();
                    return true;
                case "cosmetics_server":
                    result = CosmeticsServer.State();
                    return true;
                case "cosmetics_wear":
                    // "on" defaults to true, so omitting it wears the item. The reply only echoes
                    // the id.
                    CosmeticsClient.Wear((string)args["id"], ((bool?)args["on"]).GetValueOrDefault(true));
                    result = new { id = (string)args["id"] };
                    return true;
                case "cosmetics_raw_wear":
                    CosmeticsClient.RawWear((string)args["id"], ((bool?)args["on"]).GetValueOrDefault(true));
                    result = new { id = (string)args["id"] };
                    return true;
                case "cosmetics_try":
                    CosmeticsClient.TryOn((string)args["id"]);
                    result = CosmeticsClient.State();
                    return true;
                case "cosmetics_panel":
                    // The panel closes only when "open" is explicitly false. A missing or true
                    // value opens it. "yaw" is applied only when given.
                    if ((bool?)args["open"] == false)
                        CosmeticsPanel.Close();
                    else
                        CosmeticsPanel.Open();
                    if (args["yaw"] != null) CharacterPreview.Yaw = (float)args["yaw"];
                    result = new { open = CosmeticsPanel.IsOpen, yaw = CharacterPreview.Yaw };
                    return true;
                case "hero_tab":
                    {
                        // The page "cosmetics", matched case-insensitively, maps to the Collection
                        // page. Any other name is parsed case-insensitively into HeroWindow.Page,
                        // and Enum.Parse throws on unknown or missing names. For example,
                        // "spellbook" gives Spellbook.
                        bool cosmetics = string.Equals((string)args["page"], "cosmetics", StringComparison.OrdinalIgnoreCase);
                        HeroWindow.Page tab = cosmetics
                            ? HeroWindow.Page.Collection
                            : (HeroWindow.Page)Enum.Parse(typeof(HeroWindow.Page), (string)args["page"], true);
                        // A "view" argument goes to SagaPanel on the Saga page and to
                        // DiscoveryPanel on every other page. The cosmetics line below runs
                        // afterwards, so it overrides any view passed with that page.
                        if (args["view"] != null && tab == HeroWindow.Page.Saga)
                            SagaPanel.SetView((SagaPanel.View)Enum.Parse(typeof(SagaPanel.View), (string)args["view"], true));
                        else if (args["view"] != null)
                            DiscoveryPanel.SetView((DiscoveryPanel.View)Enum.Parse(typeof(DiscoveryPanel.View), (string)args["view"], true));
                        if (cosmetics) DiscoveryPanel.SetView(DiscoveryPanel.View.Cosmetics);
                        if (args["category"] != null) HeroWindow.SetCategory(tab, (string)args["category"]);
                        // On the Achievements page, the search is always set, and it is reset to
                        // empty when "search" is missing.
                        if (tab == HeroWindow.Page.Achievements) AchievementsPanel.SetSearch((string)args["search"] ?? "");
                        // Opens the panel that matches the page. A page without a case here opens
                        // nothing.
                        switch (tab)
                        {
                            case HeroWindow.Page.Character: CharacterMenu.Open(); break;
                            case HeroWindow.Page.Spellbook: SpellbookPanel.Open(); break;
                            case HeroWindow.Page.Mastery: MasteryPanel.Open(); break;
                            case HeroWindow.Page.Saga: SagaPanel.Open(); break;
                            case HeroWindow.Page.Skills: SkillsPanel.Open(); break;
                            case HeroWindow.Page.Collection: DiscoveryPanel.Open(); break;
                            case HeroWindow.Page.Achievements: AchievementsPanel.Open(); break;
                            case HeroWindow.Page.Reputation: ReputationPanel.Open(); break;
                            case HeroWindow.Page.Journal: JournalPanel.Open(); break;
                        }
                        result = new
                        {
                            open = HeroWindow.IsOpen,
                            page = HeroWindow.Current.ToString(),
                            category = HeroWindow.Category(tab),
                            view = tab == HeroWindow.Page.Saga ? SagaPanel.Current.ToString() : null
                        };
                        return true;
                    }
                case "cosmetics_hide_others":
                    CosmeticsClient.HideOthers.Value = ((bool?)args["on"]).GetValueOrDefault(true);
                    result = new { hideOthers = CosmeticsClient.HideOthers.Value };
                    return true;
                case "cosmetics_grant":
                    {
                        // The account comes from "account", or else from the character found by
                        // "name". If neither resolves, the command throws. "revoke" defaults to
                        // false, which grants.
                        string account = (string)args["account"]
                            ?? CharacterServer.ByName((string)args["name"])?.Account
                            ?? throw new ArgumentException("no such character");
                        result = CosmeticsServer.AdminGrant(account, (string)args["id"], ((bool?)args["revoke"]).GetValueOrDefault());
                        return true;
                    }
                case "cosmetics_tune":
                    {
                        // Tunes the catalog definition in place, changing only the keys that are
                        // given. "offset" and "spine" are read as three-number arrays. Every
                        // loaded player's CosmeticRig is then rebuilt so the change shows at once,
                        // and players without a rig are skipped.
                        CosmeticDef def = CosmeticCatalog.Get((string)args["id"]) ?? throw new ArgumentException("no such cosmetic");
                        var offset = args["offset"] as JArray;
                        if (offset != null) def.Offset = new Vector3((float)offset[0], (float)offset[1], (float)offset[2]);
                        var spine = args["spine"] as JArray;
                        if (spine != null) def.SpineEuler = new Vector3((float)spine[0], (float)spine[1], (float)spine[2]);
                        if (args["arm"] != null) def.ArmLength = (float)args["arm"];
                        if (args["elevation"] != null) def.Elevation = (float)args["elevation"];
                        if (args["sweep"] != null) def.Sweep = (float)args["sweep"];
                        if (args["twist"] != null) def.Twist = (float)args["twist"];
                        if (args["flap"] != null) def.FlapDegrees = (float)args["flap"];
                        if (args["period"] != null) def.FlapPeriod = (float)args["period"];
                        foreach (Player player in Player.GetAllPlayers())
                            player.GetComponent<CosmeticRig>()?.Rebuild();
                        result = new
                        {
                            id = def.Id,
                            offset = new[] { def.Offset.x, def.Offset.y, def.Offset.z },
                            spine = new[] { def.SpineEuler.x, def.SpineEuler.y, def.SpineEuler.z },
                            arm = def.ArmLength,
                            elevation = def.Elevation,
                            sweep = def.Sweep,
                            twist = def.Twist,
                            flap = def.FlapDegrees,
                            period = def.FlapPeriod
                        };
                        return true;
                    }
                case "colliders":
                    {
                        string name = (string)args["name"];
                        // With no name, the local player is used. Otherwise the first loaded
                        // player whose name matches exactly is used. The counts include components
                        // on inactive children.
                        Player player = name == null ? Me : Player.GetAllPlayers().FirstOrDefault(pl => pl.GetPlayerName() == name);
                        if (player == null) throw new ArgumentException("no such player in view");
                        result = new
                        {
                            colliders = player.GetComponentsInChildren<Collider>(true).Length,
                            lights = player.GetComponentsInChildren<Light>(true).Length
                        };
                        return true;
                    }
                case "look_at_back":
                    {
                        string name = (string)args["name"];
                        Component target = Player.GetAllPlayers().FirstOrDefault(pl => pl.GetPlayerName() == name);
                        if ((object)target == null) throw new ArgumentException("no such player in view");
                        Player me = Me;
                        // Places the local player behind the named player, facing the same way.
                        // The target's facing is flattened to the horizontal. If it is nearly
                        // vertical (squared length at most 0.01), world forward is used instead.
                        // For example, a target at (10, y, 0) facing +x with the default 3.5 puts
                        // us at x 6.5, z 0.
                        Vector3 facingDir = target.transform.forward;
                        facingDir.y = 0f;
                        facingDir = facingDir.sqrMagnitude > 0.01f ? facingDir.normalized : Vector3.forward;
                        Vector3 stand = target.transform.position - facingDir * ((float?)args["distance"]).GetValueOrDefault(3.5f);
                        // The height snaps to the ground plus 0.3 only when a ZoneSystem exists.
                        // Otherwise the target's height is kept.
                        if (ZoneSystem.instance != null) stand.y = ZoneSystem.instance.GetGroundHeight(stand) + 0.3f;
                        var body = me.GetComponent<Rigidbody>();
                        // The rigidbody position is set alongside the transform. Velocity is
                        // zeroed only on a non-kinematic body.
                        if (body != null)
                        {
                            body.position = stand;
                            if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                        }
                        me.transform.position = stand;
                        Quaternion facing = Quaternion.LookRotation(facingDir);
                        me.transform.rotation = facing;
                        // The private look field of Player is written by reflection with the same
                        // rotation as the transform.
                        AccessTools.Field(typeof(Player), "m_lookYaw").SetValue(me, facing);
                        result = new { position = new[] { stand.x, stand.y, stand.z } };
                        return true;
                    }
                case "glow_state":
                    result = WeaponGlow.State();
                    return true;
                case "glow_set":
                    {
                        WeaponGlow.Level level;
                        // Parsing ignores case. A missing level becomes an empty string, which
                        // fails to parse and throws with the accepted names.
                        if (!Enum.TryParse<WeaponGlow.Level>((string)args["level"] ?? "", true, out level))
                            throw new ArgumentException("level: Full, Reduced or Off");
                        WeaponGlow.Set(level);
                        result = WeaponGlow.State();
                        return true;
                    }
                case "game_menu":
                    // Every key is applied independently in this order, so passing both "open" and
                    // "close" opens and then closes. "select" and "activate" take integer indices.
                    if (args["open"] != null) GameMenu.Open();
                    if (args["close"] != null) GameMenu.Close();
                    if (args["select"] != null) GameMenu.Select((int)args["select"]);
                    if (args["activate"] != null) GameMenu.Activate((int)args["activate"]);
                    result = new { open = GameMenu.IsOpen, enabled = GameMenu.Enabled, selected = GameMenu.Selected };
                    return true;
                case "game_menu_entries":
                    result = GameMenu.Entries.Select(e => new { id = e.Id, label = e.Label }).ToList();
                    return true;
                case "ui_mode":
                    if (args["set"] != null)
                    {
                        UiMode.Kind kind;
                        // A "set" value is parsed case-insensitively and throws when unknown.
                        // Without "set", the command only reports the state.
                        if (!Enum.TryParse<UiMode.Kind>((string)args["set"], true, out kind))
                            throw new ArgumentException("set: MMO or SeneaL");
                        UiMode.SetChosen(kind);
                    }
                    result = UiMode.State();
                    return true;
                case "client_option":
                    {
                        string id = (string)args["id"];
                        // A missing or empty id returns the state of all client options. An
                        // unknown id throws. "value" is optional and, when given, is set before
                        // the reply reads it back.
                        if (string.IsNullOrEmpty(id))
                        {
                            result = ClientOptions.State();
                            return true;
                        }
                        ClientOptions.Option option = ClientOptions.Find(id);
                        if (option == null) throw new ArgumentException("unknown option " + id);
                        if (args["value"] != null) option.Set((bool)args["value"]);
                        result = new { id = option.Id, group = option.Group, label = option.Label, value = option.Get() };
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// The mark is an earlier MessagesTotal, so MessagesTotal minus mark is the number of newer
        /// messages, and those are the last entries of the buffer. For example, with Count 200,
        /// total 350 and mark 340, it skips 190 and returns 10. A mark older than the buffer
        /// returns everything, and a mark at or past the total returns nothing.
        /// </summary>
        private static string[] MessagesSince(int mark)
        {
            return Messages.Skip(Math.Max(0, Messages.Count - Math.Max(0, MessagesTotal - mark))).ToArray();
        }

        /// <summary>
        /// Runs after every ShowMessage, and Harmony binds text to the original's parameter of the
        /// same name. Empty text and calls with no local player are ignored. Text is localized when
        /// Localization is available. The buffer keeps the newest 200 and drops the oldest, while
        /// MessagesTotal keeps counting, so earlier marks stay valid for MessagesSince.
        /// </summary>
        [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
        [HarmonyPostfix]
        private static void MessageHud_ShowMessage(string text)
        {
            if (string.IsNullOrEmpty(text) || Player.m_localPlayer == null) return;
            Messages.Add(Localization.instance != null ? Localization.instance.Localize(text) : text);
            MessagesTotal++;
            if (Messages.Count > 200) Messages.RemoveAt(0);
        }

        /// <summary>
        /// Reads m_localPlayer on every use and throws InvalidOperationException("not in game")
        /// when there is none. Callers never see a null player from it.
        /// </summary>
        private static Player Me => Player.m_localPlayer ?? throw new InvalidOperationException("not in game");
    }
}
