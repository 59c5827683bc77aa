/*
 * Dispatches named test-harness commands for two areas, ghost building and GM tooling. Each
 * handler returns false, with result left null, when the name is not one of its own. For a
 * recognised command it reads optional arguments from a JObject, falling back to defaults when a
 * key is absent, calls into client, server or world systems, and sets result to an anonymous
 * object or to whatever those systems return. Some commands write ZDOs directly or send frames
 * through the raw transport instead of using the client's request methods. Ground, GmDescribe and
 * GmTry are helpers used only by the GM handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Building;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.Professions;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Returns true with result set for each ghost_ command it knows, and false otherwise;
        /// ghost_spot throws instead when its search finds nothing.
        /// </summary>
        private static bool TryHandleGhostBuild(string cmd, JObject args, out object result)
        {
            // An out parameter must be assigned on every path, and null is what an unrecognised
            // command leaves behind.
            result = null;

            if (cmd == "ghost_state")
            {
                // Only the last eight client messages are kept: with 11 messages Skip drops 3, and
                // with 5 it drops none. Pieces are listed only when the component and its Zdo are
                // both non-null, and Unity's null check also filters destroyed components. plans
                // is false without a local player, so Plans is never called with null. solid
                // counts every collider except triggers on GhostPiece.GhostLayer.
                result = new
                {
                    on = GhostBuildClient.On,
                    auto = GhostBuild.AutoGhost.Value,
                    knowsAccount = GhostBuildClient.KnowsAccount,
                    plans = Player.m_localPlayer != null && GhostBuildClient.Plans(Player.m_localPlayer),
                    messages = GhostBuildClient.Messages.Skip(Math.Max(0, GhostBuildClient.Messages.Count - 8)).ToArray(),
                    pieces = GhostPiece.Mine.Where(g => g != null && g.Zdo != null).Select(g => new
                    {
                        id = IdText(g.Zdo.m_uid),
                        prefab = g.PiecePrefab != null ? g.PiecePrefab.name : null,
                        support = g.Support.ToString(),
                        x = Math.Round(g.transform.position.x, 2),
                        y = Math.Round(g.transform.position.y, 2),
                        z = Math.Round(g.transform.position.z, 2),
                        colliders = g.GetComponentsInChildren<Collider>(true).Length,
                        solid = g.GetComponentsInChildren<Collider>(true)
                            .Count(c => !c.isTrigger || c.gameObject.layer != GhostPiece.GhostLayer),
                        components = g.GetComponentsInChildren<Component>(true)
                            .Select(c => c.GetType().Name).Distinct().ToArray(),
                    }).ToArray(),
                };
                return true;
            }

            if (cmd == "ghost_toggle")
            {
                // The reply reads On after Toggle, so it shows the new state.
                GhostBuildClient.Toggle();
                result = new { on = GhostBuildClient.On };
                return true;
            }

            if (cmd == "ghost_place")
            {
                // InFront returns the position and fills rot, and both feed the request.
                Vector3 at = InFront(args, out Quaternion rot);
                // A missing prefab falls back to wood_floor. The reply only echoes the requested
                // spot and does not show that a piece was made.
                GhostBuildClient.RequestPlace((string)args["prefab"] ?? "wood_floor", at, rot);
                result = new { x = at.x, y = at.y, z = at.z };
                return true;
            }

            if (cmd == "ghost_confirm")
            {
                // GhostArg picks the piece from args. pulled is false when absent, and Confirm's
                // reply is passed back unchanged.
                GhostPiece piece = GhostArg(args);
                result = new { reply = GhostBuildClient.Confirm(piece, (bool?)args["pulled"] ?? false) };
                return true;
            }

            if (cmd == "ghost_remove")
            {
                GhostBuildClient.Remove(GhostArg(args));
                result = new { done = true };
                return true;
            }

            if (cmd == "ghost_clear")
            {
                GhostBuildClient.ClearAll();
                result = new { done = true };
                return true;
            }

            // The raw transport, so a test can send a frame the client would
            // never build.
            if (cmd == "ghost_raw")
            {
                // op defaults to confirm. "place" builds its frame inline, and every other op goes
                // through WriteGhostRaw with a ZDO id and an escrow amount.
                string op = (string)args["op"] ?? "confirm";
                if (op == "place")
                {
                    Vector3 at = InFront(args, out Quaternion rot);
                    string prefab = (string)args["prefab"] ?? "wood_floor";
                    // The writes go out in this order, prefab, then position, then rotation, and
                    // that order is the layout of the frame.
                    GhostBuildClient.Send("place", p =>
                    {
                        p.Write(prefab);
                        p.Write(at);
                        p.Write(rot);
                    });
                }
                else
                {
                    // escrow is read as a long and is 0 when absent.
                    var id = ParseZdo((string)args["zdo"]);
                    long escrow = (long?)args["escrow"] ?? 0L;
                    GhostBuildClient.Send(op, p => WriteGhostRaw(p, op, id, escrow));
                }
                // The reply only echoes op; it says nothing about how the frame was received.
                result = new { ok = op };
                return true;
            }

            if (cmd == "ghost_forge")
            {
                // Builds a ghost ZDO straight in the local ZDOMan without calling
                // GhostBuildClient, using the same prefab hash that ghost_server filters on.
                Vector3 at = InFront(args, out Quaternion rot);
                int hash = GhostBuild.PrefabHash;
                ZDO zdo = ZDOMan.instance.CreateNewZDO(at, hash);
                // Persistent is set before the fields below, so the ZDO is kept as a lasting world
                // object and not as a temporary one.
                zdo.Persistent = true;
                zdo.SetPrefab(hash);
                zdo.SetRotation(rot);
                // The piece is stored as the stable hash of its name, the form ghost_server turns
                // back into a prefab through ZNetScene.GetPrefab.
                zdo.Set("mmo_ghost_piece", ((string)args["prefab"] ?? "wood_floor").GetStableHashCode());
                zdo.Set("mmo_ghost_by", Me.GetPlayerID());
                // sig is stored exactly as given, or as a fixed 32-character default, and
                // ghost_server's genuine field shows how GhostBuildServer.Genuine judges it.
                zdo.Set("mmo_ghost_sig", (string)args["sig"] ?? "0123456789abcdef0123456789abcdef");
                result = new { id = IdText(zdo.m_uid) };
                return true;
            }

            if (cmd == "ghost_tamper")
            {
                // Ownership passes to this session before the edits below, so they are made as the
                // ZDO's owner.
                ZDO zdo = GhostArg(args).Zdo;
                zdo.SetOwner(ZDOMan.GetSessionID());
                // dx shifts only the x coordinate, and y and z keep their stored values.
                if (args["dx"] != null)
                    zdo.SetPosition(zdo.GetPosition() + new Vector3((float)args["dx"], 0f, 0f));
                if (args["piece"] != null)
                    zdo.Set("mmo_ghost_piece", ((string)args["piece"]).GetStableHashCode());
                result = new { id = IdText(zdo.m_uid) };
                return true;
            }

            if (cmd == "ghost_plannable")
            {
                // Uses the prefabs array when given, or else six fixed names.
                string[] names = (args["prefabs"] as JArray)?.Select(t => (string)t).ToArray()
                    ?? new[] { "wood_floor", "guard_stone", "portal_wood", "piece_workbench", "Hoe", "sapling_birch" };
                // Each name maps to WhyNotPlannable's reason, or to "ok" when it returns null.
                // ToDictionary throws on a repeated key, so the names must be distinct.
                result = names.ToDictionary(n => n,
                    n => GhostBuild.WhyNotPlannable(ZNetScene.instance.GetPrefab(n)) ?? "ok");
                return true;
            }

            // The harness cannot point the camera and read back what it looked at,
            // so the spot is computed here: dry land the build would allow, searched
            // in rings outward from the given centre. "clear" asks that three rings
            // of samples within that radius are allowed too; "flat" asks that the
            // height range over three rings within flatRadius stays below it.
            if (cmd == "ghost_spot")
            {
                // Without x and z the search centres on the origin. A clear or flat of 0 turns
                // that check off.
                float cx = (float?)args["x"] ?? 0f;
                float cz = (float?)args["z"] ?? 0f;
                float clear = (float?)args["clear"] ?? 0f;
                float flat = (float?)args["flat"] ?? 0f;
                float flatRadius = (float?)args["flatRadius"] ?? 20f;
                float range = 0f;
                // Same land rule as for each candidate: the height must be at least 2 above water
                // level and at most 150, and WhyNotHere must return null.
                Func<float, float, bool> free = (px, pz) =>
                {
                    float h = WorldGenerator.instance.GetHeight(px, pz);
                    return h >= ZoneSystem.instance.m_waterLevel + 2f && h <= 150f
                        && GhostBuild.WhyNotHere(new Vector3(px, h, pz), false) == null;
                };

                // Radii step by 15 from 0 to 1995, which gives 134 rings, and the first candidate
                // that passes every check wins.
                for (float radius = 0f; radius <= 2000f; radius += 15f)
                {
                    // Radius 0 is the centre itself, sampled once. Every other ring takes 24
                    // samples 15 degrees apart, so at most 1 + 133 × 24 = 3193 candidates are
                    // tried.
                    for (int k = 0; k < (radius == 0f ? 1 : 24); k++)
                    {
                        float angle = k * Mathf.PI * 2f / 24f;
                        float sx = cx + Mathf.Cos(angle) * radius;
                        float sz = cz + Mathf.Sin(angle) * radius;
                        float sy = WorldGenerator.instance.GetHeight(sx, sz);
                        // The same test as free, done inline because sy is also needed for the
                        // reply.
                        if (sy < ZoneSystem.instance.m_waterLevel + 2f || sy > 150f
                            || GhostBuild.WhyNotHere(new Vector3(sx, sy, sz), false) != null)
                            continue;

                        if (clear > 0f)
                        {
                            bool ok = true;
                            // Rings sit at clear/3, 2·clear/3 and clear, and the 0.1 margin keeps
                            // the last ring when float sums land just above clear. For clear 9
                            // that is rings 3, 6 and 9 with 8 samples each at 45 degrees, and the
                            // loop stops at the first failure.
                            for (float ring = clear / 3f; ring <= clear + 0.1f && ok; ring += clear / 3f)
                                for (int s = 0; s < 8 && ok; s++)
                                    ok = free(sx + Mathf.Cos(s * Mathf.PI / 4f) * ring, sz + Mathf.Sin(s * Mathf.PI / 4f) * ring);
                            if (!ok) continue;
                        }

                        // Reset for each candidate, so the reply shows range 0 whenever flat was
                        // not asked for.
                        range = 0f;
                        if (flat > 0f)
                        {
                            // Starting low and high at the candidate's own height counts the
                            // centre in the range.
                            float low = sy, high = sy;
                            // With the default flatRadius of 20, rings fall near 6.67, 13.33 and
                            // 20, with 12 samples each at 30 degrees, which is 36 heights plus the
                            // centre.
                            for (float ring = flatRadius / 3f; ring <= flatRadius + 0.1f; ring += flatRadius / 3f)
                            {
                                for (int s = 0; s < 12; s++)
                                {
                                    float h = WorldGenerator.instance.GetHeight(
                                        sx + Mathf.Cos(s * Mathf.PI / 6f) * ring, sz + Mathf.Sin(s * Mathf.PI / 6f) * ring);
                                    low = Mathf.Min(low, h);
                                    high = Mathf.Max(high, h);
                                }
                            }
                            range = high - low;
                            // The comparison is >=, so with flat 3 a range of 2.5 passes and a
                            // range of exactly 3.0 is rejected.
                            if (range >= flat) continue;
                        }

                        // x and z are rounded to whole units, y to 0.1 and range to 0.01.
                        result = new { x = Math.Round(sx), y = Math.Round(sy, 1), z = Math.Round(sz), range = Math.Round(range, 2) };
                        return true;
                    }
                }
                // Reached only after every candidate in every ring has failed.
                throw new InvalidOperationException("no free spot within 2 km");
            }

            if (cmd == "ghost_server")
            {
                int hash = GhostBuild.PrefabHash;
                // Reads ZDOMan's m_objectsByID by reflection through Traverse. It therefore counts
                // every ZDO this instance holds with the ghost prefab hash, not only loaded
                // GameObjects.
                List<ZDO> ghosts = Traverse.Create(ZDOMan.instance).Field("m_objectsByID")
                    .GetValue<Dictionary<ZDOID, ZDO>>().Values
                    .Where(zdo => zdo.GetPrefab() == hash).ToList();
                // count is GhostBuildServer's own figure and ghosts is the number found by the
                // scan, so the two can be compared. Piece details stop at 50, and log keeps the
                // last 20 entries.
                result = new
                {
                    count = GhostBuildServer.Count,
                    ghosts = ghosts.Count,
                    genuine = ghosts.Count(GhostBuildServer.Genuine),
                    pieces = ghosts.Take(50).Select(zdo => new
                    {
                        id = IdText(zdo.m_uid),
                        genuine = GhostBuildServer.Genuine(zdo),
                        by = zdo.GetLong("mmo_ghost_by", 0L),
                        prefab = ZNetScene.instance.GetPrefab(zdo.GetInt("mmo_ghost_piece", 0))?.name,
                        x = Math.Round(zdo.GetPosition().x, 1),
                        z = Math.Round(zdo.GetPosition().z, 1),
                    }).ToArray(),
                    log = GhostBuildServer.Log.Skip(Math.Max(0, GhostBuildServer.Log.Count - 20)).ToArray(),
                };
                return true;
            }

            // Tells the caller that cmd is not a ghost command.
            return false;
        }

        /// <summary>
        /// Same contract as TryHandleGhostBuild: true with result set for a known gm_ command,
        /// false otherwise.
        /// </summary>
        private static bool TryHandleGm(string cmd, JObject args, out object result)
        {
            result = null;

            if (cmd == "gm_test_admin")
            {
                // account is required, and its absence throws an ArgumentException.
                string account = (string)args["account"] ?? throw new ArgumentException("account");
                // Only an explicit on:false removes the account; a missing on or on:true adds it.
                if ((bool?)args["on"] == false) RealmRules.TestAdmins.Remove(account);
                else RealmRules.TestAdmins.Add(account);
                result = new { admins = RealmRules.TestAdmins.ToArray() };
                return true;
            }

            if (cmd == "gm_create")
            {
                // A minimal character with fixed appearance values. The class defaults to warrior,
                // and the name is taken as given, including null.
                var ch = new CharacterData
                {
                    Name = (string)args["name"], ClassId = (string)args["class"] ?? "warrior",
                    Hair = "Hair1", Beard = "Beard1",
                    SkinColor = Vector3.one, HairColor = Vector3.one,
                };
                // Both the created id and the error text are returned, so a test can inspect
                // either outcome.
                string error = CharacterServer.TryCreate((string)args["account"], ch, out var made, true);
                result = new { id = made, error };
                return true;
            }

            if (cmd == "gm_limits")
            {
                // Both limits are 0 when absent, and GmServer's reply is returned unchanged.
                result = GmServer.SetLimitsForTest(
                    (int?)args["destructive"] ?? 0, (int?)args["perMinute"] ?? 0);
                return true;
            }

            if (cmd == "gm_server")
            {
                result = GmServer.DescribeForTest();
                return true;
            }

            if (cmd == "gm_audit")
            {
                // limit is 100 when absent. The gm, action and target filters pass through as null
                // when missing.
                result = GmServer.AuditTail((int?)args["limit"] ?? 100,
                    (string)args["gm"], (string)args["action"], (string)args["target"]);
                return true;
            }

            if (cmd == "gm_find")
            {
                // x and z are cast to non-nullable float, so unlike radius, which defaults to 30,
                // they have no fallback. y is passed as 0.
                result = GmServer.FindForTest((string)args["kind"], (string)args["prefab"],
                    new Vector3((float)args["x"], 0f, (float)args["z"]),
                    (float?)args["radius"] ?? 30f);
                return true;
            }

            if (cmd == "gm_spawn_drop")
            {
                result = new
                {
                    id = GmServer.SpawnDropForTest((string)args["prefab"],
                        Ground((float)args["x"], (float)args["z"])),
                };
                return true;
            }

            if (cmd == "gm_spawn_piece")
            {
                result = new
                {
                    id = GmServer.SpawnPieceForTest((string)args["prefab"],
                        Ground((float)args["x"], (float)args["z"]), (string)args["creator"]),
                };
                return true;
            }

            if (cmd == "gm_exists")
            {
                result = new { exists = GmServer.ExistsForTest((string)args["zdo"]) };
                return true;
            }

            if (cmd == "gm_lobby_list")
            {
                result = LobbyServer.ListForTest((string)args["account"]);
                return true;
            }

            if (cmd == "gm_characters")
            {
                // The request row fixes limit at 500, and includeGm is false unless given.
                var entry = new JObject
                {
                    ["limit"] = 500,
                    ["includeGm"] = (bool?)args["includeGm"] ?? false,
                };
                result = AdminApi.CharactersForTest(entry);
                return true;
            }

            if (cmd == "gm_timeline")
            {
                // Only the name comes from args, and the remaining arguments are fixed.
                result = AntiCheatTimeline.AdminTimeline((string)args["name"],
                    null, 100, 7, 7);
                return true;
            }

            if (cmd == "gm_state")
            {
                result = GmDescribe();
                return true;
            }

            if (cmd == "gm_do")
            {
                // A missing args value, or one that is not a JSON object, becomes an empty JObject
                // because of the as cast.
                GmClient.Request((string)args["op"], args["args"] as JObject ?? new JObject());
                // The reply is the Version read right after the request, not its outcome. gm_last
                // reports LastOp, LastOk and LastMessage.
                result = new { version = GmClient.Version };
                return true;
            }

            if (cmd == "gm_last")
            {
                // data looks up the given op, or LastOp when none is given, and is null without an
                // entry. log keeps the last 10 lines.
                result = new
                {
                    version = GmClient.Version, op = GmClient.LastOp, ok = GmClient.LastOk,
                    message = GmClient.LastMessage,
                    data = GmClient.Data.TryGetValue((string)args["op"] ?? GmClient.LastOp, out var d) ? d : null,
                    log = GmClient.Log.Skip(Math.Max(0, GmClient.Log.Count - 10)).ToArray(),
                };
                return true;
            }

            if (cmd == "gm_cmd")
            {
                // Text splits on spaces with empty entries dropped, so "  a  b " becomes
                // ["a","b"]. Missing text gives an empty array.
                result = new
                {
                    swallowed = GmClient.Command(((string)args["text"] ?? "").Split(
                        new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)),
                };
                return true;
            }

            if (cmd == "gm_try")
            {
                result = GmTry((string)args["what"], args);
                return true;
            }

            // The raw transport, so a test can send a frame the client would
            // never build.
            if (cmd == "gm_raw_rpc")
            {
                // The object array is passed as the params array itself, so the RPC receives two
                // string arguments, op and arg, with arg empty when absent.
                ZRoutedRpc.instance.InvokeRoutedRPC((string)args["rpc"],
                    new object[] { (string)args["op"], (string)args["arg"] ?? "" });
                result = new { ok = true };
                return true;
            }

            if (cmd == "gm_panel")
            {
                // The harness has no mouse, so the panel is driven through its
                // own hooks: "tab" selects an inspector tab, "open" opens or
                // closes.
                if (args["tab"] != null) GmPanel.TestTab((int)args["tab"]);
                // open:true opens, open:false closes, and a missing open leaves the panel as it
                // is.
                if (args["open"] != null && (bool)args["open"]) GmPanel.Open();
                else if (args["open"] != null) GmPanel.Close();
                // Tick runs once after the changes and before the state below is read.
                GmPanel.Tick();
                result = new
                {
                    open = GmPanel.IsOpen,
                    tab = GmPanel.TestTabIndex,
                    text = GmPanel.TestText(),
                    overlaps = GmPanel.TestOverlaps(),
                };
                return true;
            }

            if (cmd == "gm_nameplate")
            {
                result = new
                {
                    text = GmClient.NameplateOf((string)args["name"]),
                    visibleToLocal = GmClient.VisibleToMe((string)args["name"]),
                    gm = GmClient.IsGmName((string)args["name"]),
                };
                return true;
            }

            return false;
        }

        /// <summary>
        /// Without a ZoneSystem the ground height is taken as 0. For x 10, z -4 and a ground height
        /// of 31.2, the result is (10, 31.7, -4).
        /// </summary>
        private static Vector3 Ground(float x, float z)
        {
            Vector3 v = new Vector3(x, 0f, z);
            v.y = (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(v) : 0f) + 0.5f;
            return v;
        }

        private static object GmDescribe()
        {
            // Every player-based field falls back to 0, null or false when there is no local
            // player, so the call never needs a player.
            Player p = Player.m_localPlayer;
            ClassDef cls = p != null ? ClassRegistry.Of(p) : null;
            // An empty list stands in when there is no player, so bag comes out as an empty array.
            var equipped = p == null ? new List<ItemDrop.ItemData>()
                : p.GetInventory().GetAllItems().Where(i => i.m_equipped).ToList();
            var net = p == null ? null : p.GetComponent<ZNetView>();

            // vanish is the client's flag, while vanishNow is read from the player's ZDO and only
            // when its view is valid. learned counts abilities with rank above 0 out of ranks in
            // total. skill is the lowest level over all skills except None and All, and 0 when
            // none remain. Slots keep GearSlot values below 14, with Distinct removing enum
            // aliases that share a value.
            return new
            {
                mine = GmClient.Mine, god = GmClient.God, vanish = GmClient.Vanish,
                fly = GmClient.Fly, speed = GmClient.Speed, version = GmClient.Version,
                names = GmClient.Names.ToArray(), kit = GmClient.KitResult,

                level = p != null ? ProgressionData.Get(p).Level : 0,
                classId = cls != null ? cls.Id : null,
                learned = cls != null ? cls.Abilities.Count(a => Spellbook.Rank(p, a) > 0) : 0,
                ranks = cls != null ? cls.Abilities.Count : 0,
                spent = p != null ? MasteryTrees.Spent(p) : 0,
                available = p != null ? MasteryTrees.Available(p) : 0,

                // prefab, rarity, stuck.
                bag = equipped.Select(i => new
                {
                    prefab = i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name,
                    rarity = LootRoller.HasRarity(i) ? (int)LootRoller.GetRarity(i) : 0,
                    stuck = Reforge.BudgetProblem(i, false),
                }).ToArray(),
                slots = p == null ? null : Enum.GetValues(typeof(GearSlot)).Cast<GearSlot>().Distinct()
                    .Where(sl => (int)sl < 14)
                    .Select(sl =>
                    {
                        ItemDrop.ItemData item = CharacterMenu.ItemIn(p, sl);
                        // An empty slot gives rarity -1, which sets it apart from an item without
                        // rarity; in bag, such an item shows rarity 0. The name falls back to
                        // m_shared.m_name when there is no drop prefab.
                        return new
                        {
                            slot = sl.ToString(),
                            prefab = item == null ? null
                                : item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name,
                            rarity = item != null && LootRoller.HasRarity(item) ? (int)LootRoller.GetRarity(item) : -1,
                            legendary = item != null ? Legendaries.DefOf(item)?.Id : null,
                        };
                    }).ToArray(),
                legendary = cls == null ? 0 : Legendaries.OfClass(cls.Id).Count(),
                skill = p == null ? 0f
                    : p.GetSkills().GetSkillList()
                       .Where(sk => sk.m_info.m_skill != Skills.SkillType.None
                                    && sk.m_info.m_skill != Skills.SkillType.All)
                       .Select(sk => sk.m_level).DefaultIfEmpty(0f).Min(),
                skillCount = p == null ? 0 : p.GetSkills().GetSkillList().Count,
                crafting = p == null ? null : new[] { "Sailing", "Fishing", "Blacksmithing", "Leatherworking", "Tailoring", "Cooking", "Alchemy" }
                    .Concat(Enum.GetNames(typeof(GatherProfession)))
                    .ToDictionary(n => n, n => Crafting.Skill(p, n)),
                kitMarker = (p != null && p.m_customData.TryGetValue("ValheimMMO.GmKit", out var km)) ? km : null,
                bagRows = p == null ? 0 : InventoryLayout.ShapeOf(p.GetInventory()).BagRows,
                bagSlots = p == null ? 0 : InventoryLayout.BagSlots(p.GetInventory()),
                kitted = p != null && p.m_customData.ContainsKey("ValheimMMO.GmKit"),
                godNow = p != null && p.InGodMode(),
                ghost = p != null && p.InGhostMode(),
                flyNow = p != null && p.InDebugFlyMode(),
                vanishNow = net != null && net.IsValid() && net.GetZDO().GetBool("ValheimMMO_Vanish".GetStableHashCode(), false),
                gold = p != null ? Gold.Get(p) : 0L,
                xp = p != null ? ProgressionData.Get(p).Xp : 0L,
                pos = p != null ? new[] { p.transform.position.x, p.transform.position.y, p.transform.position.z } : null,
                health = p != null ? p.GetHealth() : 0f,
                maxHealth = p != null ? p.GetMaxHealth() : 0f,
            };
        }

        private static object GmTry(string what, JObject args)
        {
            Player p = Me;

            if (what == "xp")
            {
                // Captures XP and level before the 5000 XP Kill grant, so the reply shows whether
                // the grant crossed a level.
                long before = ProgressionData.Get(p).Xp;
                int lvl = ProgressionData.Get(p).Level;
                XpSystem.AddXp(p, 5000L, XpSource.Kill);
                return new { before, after = ProgressionData.Get(p).Xp,
                    level = ProgressionData.Get(p).Level, levelBefore = lvl };
            }

            if (what == "achievement")
            {
                // Adds 5 to gm_test_counter and reports the counter as it stands afterwards.
                Progression.Achievements.Count(p, "gm_test_counter", 5L);
                return new { counter = Progression.Achievements.Counter(p, "gm_test_counter") };
            }

            if (what == "party")
            {
                // Invites the named player, or "Nobody", then accepts at once, and returns both
                // results.
                var party = PartyManager.Invite((string)args["name"] ?? "Nobody");
                var joined = PartyManager.Accept();
                return new { party, joined };
            }

            if (what == "pvp")
            {
                // Reads PvP back right after setting it.
                p.SetPVP(true);
                return new { on = p.IsPVPEnabled() };
            }

            if (what == "drop")
            {
                // Prefers the first unequipped item, then an item made by ItemCodec.NewItem from
                // Wood, and throws when both give null.
                var item = p.GetInventory().GetAllItems()
                    .FirstOrDefault(i => !i.m_equipped)
                    ?? ItemCodec.NewItem("Wood", 5, 1) ?? throw new InvalidOperationException("no item");
                // Only a newly made item is added; an item already in the inventory is not added
                // again.
                if (!p.GetInventory().GetAllItems().Contains(item))
                    p.GetInventory().AddItem(item);
                // Drops the whole stack and returns DropItem's result unchanged.
                return new { refusedAction = p.DropItem(p.GetInventory(), item, item.m_stack) };
            }

            // Any other what value is rejected and named in the message.
            throw new ArgumentException("unknown gm_try " + what);
        }
    }
}
