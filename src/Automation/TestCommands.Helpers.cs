using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // The helpers some commands call by a short name, with their arguments passed in: each hands
        // them to the TestCommands.FieldsAndScopedHelpers method that does the work, through that method's scope.

        /// <summary>One hand's damage report for dw_damage (HandReport with the caller's sheet).</summary>
        private static object Factor(string hand, ItemDrop.ItemData w, float factor, ValheimMMO.Stats.StatSheet s)
        {
            var a = new DualWieldScope { s = s };
            return HandReport(hand, w, factor, ref a);
        }

        /// <summary>Notes a mismatch when the model does not show the wanted item in the slot.</summary>
        private static void CheckSlot(string slot, string field, string wanted, VisEquipment vis, List<string> mismatches)
        {
            var a = new LookScope { vis = vis, mismatches = mismatches };
            ExpectLook(slot, field, wanted, ref a);
        }

        private static bool HasParameter(Animator anim, string name)
        {
            var a = new LookScope { anim = anim };
            return HasAnimParam(name, ref a);
        }

        /// <summary>Adds one named check to results, counting it in failed when it does not hold.</summary>
        private static void Ck(string name, bool ok, string detail, List<object> results, ref int failed)
        {
            var a = new ResultScope { failed = failed, results = results };
            Check(name, ok, detail, ref a);
            failed = a.failed;
        }

        /// <summary>What the realm proof must match in the lobby (Expect with the caller's nonce).</summary>
        private static ValheimMMO.Server.Identity.ProofExpectation Lobby(string nonce, bool devMode = false)
        {
            var a = new LicenseScope { nonce = nonce };
            return Expect(nonce, devMode, "lobby", "", ref a);
        }

        /// <summary>What a realm proof must match in a game session for one account (Expect with
        /// the caller's context, nonce and account). Named GameProof: a method called Game would
        /// hide the game's Game class from every piece.</summary>
        private static ValheimMMO.Server.Identity.ProofExpectation GameProof(string context, string nonce, string account)
        {
            var a = new LicenseScope { nonce = nonce };
            return Expect(nonce, false, context, account, ref a);
        }

        /// <summary>A licence signed by signer for machine me on day today (SignedLicense).</summary>
        private static string Seal(string machine, System.DateTime? expires, int grace, string id, Newtonsoft.Json.Linq.JArray ports,
            System.Func<byte[], byte[]> mangle, ValheimMMO.Server.Identity.RealmSigner signer,
            ValheimMMO.Server.Identity.MachineFingerprint me, System.DateTime today)
        {
            var a = new SignerScope { other = signer };
            var b = new LicenseScope { me = me, today = today };
            return SignedLicense(machine, expires, grace, id, ports, mangle, ref a, ref b);
        }

        /// <summary>The verdict on a licence text against one trusted key (EvaluateLicense).</summary>
        private static ValheimMMO.Server.Identity.LicenseVerdict Judge(string text, int port, string[] revoked,
            ValheimMMO.Server.Identity.TrustedKey key, ValheimMMO.Server.Identity.MachineFingerprint me, System.DateTime today)
        {
            var a = new LicenseScope { licKey = key, me = me, today = today };
            return EvaluateLicense(text, port, revoked, ref a);
        }

        /// <summary>One named check as the crafting-service run lists it (a bool "ok" its count reads).</summary>
        private static object Check(string name, bool ok, string detail = null)
        {
            return new { name, ok, detail };
        }

        /// <summary>Within tol of want, either side (the piece-size checks).</summary>
        private static bool Approx(this float v, float want, float tol)
        {
            return Mathf.Abs(v - want) <= tol;
        }

        /// <summary>Distance on the ground plane (height ignored).</summary>
        private static float FlatDistanceTo(this Vector3 a, Vector3 b)
        {
            return Utils.DistanceXZ(a, b);
        }

        // ---- map verbs (TestCommands.Map) ----

        /// <summary>The client's map snapshot: minimap_state and map_click return it.</summary>
        private static object MapStateInfo()
        {
            var mm = Minimap.instance;
            return new
            {
                mode = mm != null ? mm.m_mode.ToString() : null,
                round = Map.RoundMinimap.State(),
                big = Map.MapBig.State(),
                interior = Map.InteriorMap.State(),
                pinUi = Map.MapPinUi.State(),
                zoneNav = Map.MapZoneNav.State(),
                beasts = Map.MapBeasts.State(),
                road = Map.RoadMap.State(),
                pvpNoMap = PvpNoMapInfo(),
                stored = Map.MapPins.StoredCount
            };
        }

        /// <summary>args "force": true or false pins a map rule, null (or "auto") hands it back
        /// to the game; an absent "force" leaves it as it is.</summary>
        private static void ForceArg(JObject args, Action<bool?> set)
        {
            if (!args.TryGetValue("force", out JToken t)) return;
            if (t.Type == JTokenType.Boolean) set((bool)t);
            else if (t.Type == JTokenType.Null || (string)t == "auto") set(null);
            else throw new ArgumentException("force: true, false, null or \"auto\"");
        }

        /// <summary>The NoMap debuff as the player meets it.</summary>
        private static object PvpNoMapInfo()
        {
            var mm = Minimap.instance;
            return new
            {
                blocked = Map.PvpNoMap.Blocked,
                force = Map.PvpNoMap.Force,
                rule = Map.PvpNoMap.Rule?.Value,
                refused = Map.PvpNoMap.Refused,
                mode = mm != null ? mm.m_mode.ToString() : null
            };
        }

        /// <summary>A pin kind by name (any case) or number.</summary>
        private static Map.PinKind KindArg(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return Map.PinKind.Generic;
            if (t.Type == JTokenType.Integer) return (Map.PinKind)(int)t;
            if (Enum.TryParse((string)t, true, out Map.PinKind k)) return k;
            throw new ArgumentException("unknown pin kind " + t);
        }

        /// <summary>A map filter category by name (any case).</summary>
        private static Map.MapCat CatOf(string name)
        {
            if (Enum.TryParse(name, true, out Map.MapCat c)) return c;
            throw new ArgumentException("unknown map category " + name);
        }

        /// <summary>The user pin the verb names: by "name", else the nearest to "x"/"z" within
        /// "reach" metres (default 10).</summary>
        private static Minimap.PinData FindPin(JObject args)
        {
            var mm = Minimap.instance ?? throw new InvalidOperationException("no minimap");
            var name = (string)args["name"];
            Minimap.PinData pin = name != null
                ? Map.MapFilter.Pins(mm)?.FirstOrDefault(p => Map.MapPins.IsUser(p) && p.m_name == name)
                : Map.MapPins.Near(new Vector3((float)args["x"], 0f, (float)args["z"]), (float?)args["reach"] ?? 10f, false);
            return pin ?? throw new ArgumentException("no pin there");
        }

        /// <summary>The player's own pins (user pins nobody shared), optionally those whose name
        /// holds search (any case), each as MapPins describes it.</summary>
        private static object[] OwnPins(string search)
        {
            var pins = Map.MapFilter.Pins(Minimap.instance);
            if (pins == null) return new object[0];
            Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            return pins.Where(p => Map.MapPins.IsUser(p) && !Map.MapPins.IsShared(p)
                    && (string.IsNullOrEmpty(search) || (p.m_name ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(p => Map.MapPins.Describe(p, from)).ToArray();
        }

        // ---- movement and pickup probes (TestCommands.FreightFriendsGameplayFixes) ----

        /// <summary>The player's level in one skill.</summary>
        private static float SkillLevel(Player p, Skills.SkillType skill)
        {
            return p.GetSkills().GetSkillLevel(skill);
        }

        /// <summary>Seconds left of the hex-slow lockout stored on the creature's ZDO (0 when a
        /// new slow may land).</summary>
        private static double Tier(ZNetView nv)
        {
            if (nv == null || !nv.IsValid() || ZNet.instance == null) return 0;
            long left = nv.GetZDO().GetLong(Classes.Combat.HexFreeKey, 0) - ZNet.instance.GetTime().Ticks;
            return left <= 0 ? 0 : Math.Round(left / 10000000.0, 2);
        }

        /// <summary>Why a pickup of this drop counts toward a collect quest or not.</summary>
        private static string Why(GameObject go)
        {
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return "not an item drop";
            if (Quests.QuestDropGuard.IsPlayerDropped(drop)) return "thrown by the player: the pickup is discounted";
            return "a loose drop: the pickup counts";
        }

        // ---- quest geography (TestCommands.QuestTypes) ----

        /// <summary>A world point rounded to a decimetre.</summary>
        private static double[] Pt(Vector3 v)
        {
            return new[] { Math.Round(v.x, 1), Math.Round(v.y, 1), Math.Round(v.z, 1) };
        }

        // ---- targeting scan (TestCommands.ControlsAndCosmetics) ----

        /// <summary>A character the scan lists: alive and not the scanning player.</summary>
        private static bool ScanIncludes(Player me, Character c)
        {
            return c != null && c != me && !c.IsDead();
        }

        /// <summary>One scanned character: distance, whether it is hostile to the player and
        /// whether it counts as in front.</summary>
        private static object ScanRow(Player me, List<Character> inFront, Character c)
        {
            return new
            {
                name = c.m_name,
                prefab = Utils.GetPrefabName(c.gameObject),
                dist = Math.Round(Vector3.Distance(me.transform.position, c.transform.position), 1),
                player = c is Player,
                hostile = Classes.Combat.Hostile(me, c),
                front = inFront.Contains(c),
                hp = Math.Round(c.GetHealth())
            };
        }

        // ---- ghost transport and identity probe (TestCommands.GhostBuildAndGm, .IconCheckAndIdentity) ----

        /// <summary>The body of a raw ghost request after its op: the ghost's zdo id, then the
        /// escrow the client opened for it (read by confirm; the other ops read the id only).</summary>
        private static void WriteGhostRaw(ZPackage p, string op, ZDOID id, long escrow)
        {
            p.Write(id);
            p.Write(escrow);
        }

        /// <summary>Lobby-checks a realm off the main thread and logs the verdict: null from
        /// VerifyLobby means the realm proved itself.</summary>
        private static void RunIdentityProbe(string host, string expectedHost, string realm, int port, int lobby)
        {
            string why;
            try { why = Server.Identity.RealmIdentityClient.VerifyLobby(host, lobby, expectedHost, port, realm); }
            catch (Exception e) { why = "probe failed: " + e.Message; }
            Plugin.Log.LogInfo("[identity_probe] " + host + ":" + lobby + " as " + expectedHost + ":" + port
                + " -> " + (why ?? "proved"));
        }

        // ---- model rig and retired staves (TestCommands.PlayerEventsTradeAndPlaytest, .SpellTrinkets) ----

        /// <summary>One rigid part of a worn model: where it hangs and whether it shows.</summary>
        private static object RigidRow(GameObject g)
        {
            var r = g.GetComponent<Renderer>();
            return new
            {
                name = g.name,
                parent = g.transform.parent != null ? g.transform.parent.name : null,
                active = g.activeInHierarchy,
                rendering = r != null && r.enabled
            };
        }

        /// <summary>One retired staff: whether its prefab still exists, whether any loot tier still
        /// holds it, the trinket it turns into and whether that trinket is made, and each class's
        /// proficiency check on it.</summary>
        private static object StaffRow(KeyValuePair<string, string> kv, string[] classes)
        {
            ItemDrop.ItemData src = ObjectDB.instance?.GetItemPrefab(kv.Key)?.GetComponent<ItemDrop>()?.m_itemData;
            var trinket = Loot.StaffMigration.TrinketFor(kv.Key);
            return new
            {
                staff = kv.Key,
                becomes = kv.Value,
                present = src != null,
                tiers = Enumerable.Range(0, 8).Where(t => Loot.LootRoller.TierPrefabs(t).Contains(kv.Key)).ToArray(),
                trinket = trinket?.Id,
                trinketPresent = trinket != null && ObjectDB.instance?.GetItemPrefab(Loot.QuestRewards.PrefabName(trinket)) != null,
                classCells = src == null ? null : classes.ToDictionary(c => c,
                    c => Classes.Proficiency.Check(Classes.ClassRegistry.Get(c), src, true).ToString())
            };
        }
    }
}
