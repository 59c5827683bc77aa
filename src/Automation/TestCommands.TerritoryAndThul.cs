/*
 * Routes test-automation commands, each a command name plus a JSON argument object, to the portal,
 * camp-travel, ward, account, guild and Thul code, and hands back an anonymous object that records
 * the result. TryHandleTerritory and TryHandleThul each return false for a name they do not know,
 * so a dispatcher can try another handler. They return true once result is set. Bad or missing
 * arguments surface as exceptions and not as a false return. Many cases change client or server
 * state and then read it straight back in the same call. ParseZdo turns "a:b" text into the ZDOID
 * that the portal and ward cases need. ThulState builds the snapshot that most Thul commands
 * return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Guilds;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Automation;

/// <summary>
/// Test-only backdoors for the automation harness: let a tool fire the same
/// RPCs the local player fires, without moving the local player's body or
/// staring at a screen point.
/// </summary>
public static partial class TestCommands
{
    /// <summary>
    /// Leaves result null and returns false for an unmatched command. Casts such as
    /// (float)args["x"] on a missing key throw, so required arguments fail loudly instead of
    /// defaulting.
    /// </summary>
    static bool TryHandleTerritory(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            case "territory_state":
                // The requests go out only when refresh is exactly true. A missing key casts to
                // null and fails the comparison, so the snapshot then shows cached client state
                // only.
                if ((bool?)args["refresh"] == true)
                {
                    TerritoryClient.Request("counts");
                    ValheimMMO.Server.CharacterClient.Request("list", null);
                }
                // listFrom is null while ListFrom is None. Each destination is cut down to five
                // fields so the result stays plain data.
                result = new
                {
                    active = TerritoryClient.Active,
                    wards = TerritoryClient.Wards,
                    maxWards = TerritoryClient.MaxWards,
                    portals = TerritoryClient.Portals,
                    maxPortals = TerritoryClient.MaxPortals,
                    message = TerritoryClient.LastMessage,
                    listFrom = TerritoryClient.ListFrom.IsNone()
                        ? null : TerritoryClient.ListFrom.ToString(),
                    list = TerritoryClient.Destinations.Select(d =>
                        new { d.Server, d.Note, d.Zdo, d.Visibility, d.Manageable }).ToArray(),
                    panel = PortalPanel.IsOpen
                };
                return true;
            case "portal_net":
                // The zdo argument is parsed before the op is checked, so every op, including an
                // unknown one, throws when zdo is absent.
                var op = (string)args["op"];
                var from = ParseZdo((string)args["zdo"]);
                if (op == "list")
                {
                    // Message, destinations and ListFrom are emptied before asking. A later
                    // territory_state poll can then tell a new answer apart from an older one,
                    // because ListFrom reads as None until it is set again.
                    TerritoryClient.LastMessage = "";
                    TerritoryClient.Destinations.Clear();
                    TerritoryClient.ListFrom = ZDOID.None;
                    TerritoryClient.AskDestinations(from);
                }
                else if (op == "travel")
                {
                    TerritoryClient.Travel(from, ParseZdo((string)args["to"]));
                }
                else if (op == "set")
                {
                    // The visibility name is matched case-insensitively and defaults to "Private".
                    // An unknown name throws from Enum.Parse. A missing name is saved as an empty
                    // string.
                    TerritoryClient.SavePortal(from, (string)args["name"] ?? "",
                        (PortalVisibility)Enum.Parse(typeof(PortalVisibility), (string)args["visibility"] ?? "Private", true));
                }
                else
                    throw new ArgumentException("op: list | travel | set");
                // The portal panel is closed after each accepted op, so a panel opened by an
                // earlier step cannot linger. An unknown op throws first and leaves the panel
                // alone.
                PortalPanel.Close();
                result = new { op = op };
                return true;
            case "camp_trip":
                var ctop = (string)args["op"];
                if (ctop == "list")
                {
                    TerritoryClient.LastMessage = "";
                    // Unlike portal_net list, only the message is reset here. Destinations and
                    // ListFrom keep their old values.
                    TerritoryClient.AskDestinations(ParseZdo((string)args["zdo"]));
                    PortalPanel.Close();
                }
                else if (ctop == "travel")
                {
                    TerritoryClient.TravelToCamp(ParseZdo((string)args["zdo"]), (string)args["camp"]);
                }
                else if (ctop == "discover")
                {
                    // Overwrites the stored flight list with every known camp name, comma-joined,
                    // so all camps count as discovered. Any earlier list is replaced.
                    Me.m_customData["ValheimMMO.Flights"] = string.Join(",", Camps.All.Select(c => c.Name).ToArray());
                }
                else if (ctop == "wallet")
                {
                    // Spends the whole current balance and then adds copper, so wallet sets the
                    // balance instead of adding to it. For example, with a balance of 250 and
                    // copper 40, the spend leaves 0 and the add leaves 40. A missing copper value
                    // leaves 0.
                    Currency.Gold.TrySpend(Me, Currency.Gold.Get(Me));
                    Currency.Gold.Add(Me, (long?)args["copper"] ?? 0L);
                }
                else throw new ArgumentException("op: list | travel | discover | wallet");
                // The same summary is returned after every op. It shows the cooldown, the balance,
                // the last message and each camp's name, train, price, readiness and position.
                result = new {
                    op = ctop,
                    cooldown = TerritoryClient.CampCooldownLeft,
                    money = Currency.Gold.Get(Me), message = TerritoryClient.LastMessage,
                    camps = TerritoryClient.Camps.Select(c => new {
                        c.Name, c.Train, c.Price, c.Ready, c.Where }).ToArray()
                };
                return true;
            case "camp_trip_server":
                // A price query short-circuits everything else. Without a camp, the price comes
                // from level and distance. With one, it comes from level, an x/z point at height 0
                // and the named camp, and an unknown camp name throws.
                var priceQuery = args["price"];
                if (priceQuery != null)
                {
                    result = new {
                        price = priceQuery["camp"] == null
                            ? CampTrips.Price((int)priceQuery["level"], (float)priceQuery["distance"])
                            : CampTrips.Price((int)priceQuery["level"], new Vector3((float)priceQuery["x"], 0, (float)priceQuery["z"]),
                                Camps.Get((string)priceQuery["camp"]) ?? throw new ArgumentException("camp"))
                    };
                    return true;
                }
                // A true reset flag or any usedAgo value sends the call to the admin reset.
                // Otherwise the server's stored trip state for the name is only read.
                if ((bool?)args["reset"] == true || args["usedAgo"] != null)
                    result = CampTrips.AdminReset((string)args["name"], (long?)args["usedAgo"]);
                else
                    result = CampTrips.ServerState((string)args["name"]);
                return true;
            case "ward_panel":
                // Takes the closest PrivateArea of all those loaded, by squared distance, which
                // orders the same as true distance without a square root. The origin is used when
                // there is no local position. It throws only when no ward is loaded at all.
                var ward = UnityEngine.Object.FindObjectsOfType<PrivateArea>()
                    .OrderBy(a => (a.transform.position - (Me == null ? Vector3.zero : Me.transform.position)).sqrMagnitude)
                    .FirstOrDefault() ?? throw new ArgumentException("no ward nearby");
                WardPanel.Open(ward);
                // Open() may leave the panel at a scroll position set by earlier
                // panel-local actions; the caller can pin it so a join/snap/decline
                // smoke doesn't become order-dependent.
                if (args["scroll"] != null)
                    foreach (var scroll in UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.ScrollRect>())
                        if (scroll.GetComponentInParent<UnityEngine.Canvas>() != null && scroll.transform.root.GetComponentsInChildren<UnityEngine.UI.Text>().Any(t => t.text.StartsWith("Ward rules")))
                        {
                            UnityEngine.Canvas.ForceUpdateCanvases();
                            scroll.verticalNormalizedPosition = (float)args["scroll"];
                        }
                result = new { open = WardPanel.IsOpen };
                return true;
            case "ward_rules":
                // Throws unless this peer has the ward's ZDO loaded.
                var panelWard = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such ward here");
                var rules = WardRules.Of(panelWard);
                if ((string)args["op"] == "set")
                {
                    // Each role's lowercase name is its argument key. A missing key leaves that
                    // role's permissions as they were. A present key replaces them with the OR of
                    // the listed flags, trimmed and matched case-insensitively; for example,
                    // "build" gives Build, and "" gives None.
                    foreach (AccessRole role in Enum.GetValues(typeof(AccessRole)))
                    {
                        var token = role.ToString().ToLowerInvariant();
                        if (args[token] == null) continue;
                        var perm = WardPerm.None;
                        foreach (var name in ((string)args[token]).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            perm |= (WardPerm)Enum.Parse(typeof(WardPerm), name.Trim(), true);
                        rules.Set(role, perm);
                    }
                    if (args["noPvp"] != null) rules.NoPvp = (bool)args["noPvp"];
                    // A players array replaces the whole player list. Any non-array value, or no
                    // value, leaves the list unchanged.
                    if (args["players"] is JArray ward_players)
                    {
                        rules.Players.Clear();
                        foreach (var player in ward_players) rules.AddPlayer((string)player);
                    }
                    // Saving happens only for op "set", so any other op is read-only. The result
                    // below describes the locally held rules, not a copy confirmed by the server.
                    TerritoryClient.SaveWard(panelWard.m_uid, rules);
                }
                result = new
                {
                    enabled = panelWard.GetBool(ZDOVars.s_enabled, false),
                    owner = TerritoryClient.OwnerOf(panelWard),
                    permitted = Access.Describe(rules.Permitted),
                    party = Access.Describe(rules.Party),
                    guild = Access.Describe(rules.Guild),
                    everyone = Access.Describe(rules.Everyone),
                    noPvp = rules.NoPvp,
                    players = rules.Players
                };
                return true;
            case "ward_zone":
                var zop = (string)args["op"];
                // Uses x/z when x is given and otherwise the local player's position. Height is
                // then replaced by ground height so every zone check uses the terrain surface. If
                // x is given without z, the cast throws.
                var p = args["x"] == null ? Me.transform.position
                    : new Vector3((float)args["x"], 0, (float)args["z"]);
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                if (zop == "inside") { result = new { inside = Access.WardAt(p) }; return true; }
                if (zop == "snap")
                {
                    var s = WardZoneClient.Snap(p);
                    result = new { s.Snapped, s.Blocked, x = s.At.x, z = s.At.z, neighbour = s.Neighbour?.m_uid.ToString() };
                    return true;
                }
                // The first ward prefab is spawned at the snapped point even when Blocked is set;
                // Blocked is only reported. The piece is tagged mmo_test_piece, and a join is
                // offered only when snapping found a neighbour. The dialog text is read after
                // OfferJoin so the harness can see any prompt it raised.
                if (zop == "place")
                {
                    var s = WardZoneClient.Snap(p);
                    var gobj = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(Access.WardPrefabs[0]),
                        s.At, Quaternion.identity);
                    var piece = gobj.GetComponent<Piece>();
                    if (piece != null) piece.SetCreator(Me.GetPlayerID(), Splatform.PlatformUserID.None);
                    var w = gobj.GetComponent<PrivateArea>();
                    if (w != null) w.Setup(Me.GetPlayerName());
                    var zz = gobj.GetComponent<ZNetView>().GetZDO();
                    zz.Set("mmo_test_piece", true);
                    if (s.Snapped) WardZoneClient.OfferJoin(zz, s.Neighbour);
                    result = new
                    {
                        zone = zz.m_uid.ToString(),
                        s.Snapped, s.Blocked, x = s.At.x, z = s.At.z,
                        neighbour = s.Neighbour?.m_uid.ToString(),
                        question = ConfirmDialog.TestText
                    };
                    return true;
                }
                if (zop == "answer")
                {
                    // Throws when no confirm dialog text is present. The question text read before
                    // answering is what gets returned.
                    var q = ConfirmDialog.TestText
                        ?? throw new InvalidOperationException("no question open");
                    if ((bool)args["yes"]) ConfirmDialog.TestConfirm();
                    else ConfirmDialog.TestCancel();
                    result = new { q };
                    return true;
                }
                if (zop == "join_raw")
                {
                    // Calls Join directly with both ZDO ids, skipping the snap and the confirm
                    // dialog.
                    WardZoneClient.Join(ParseZdo((string)args["zdo"]), ParseZdo((string)args["to"]));
                    result = new { ok = true };
                    return true;
                }
                if (zop == "state")
                {
                    var zo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such ward here");
                    var cr = WardRules.Of(zo);
                    result = new { zone = Access.ZoneOf(zo),
                        enabled = zo.GetBool(ZDOVars.s_enabled, false),
                        everyone = Access.Describe(cr.Everyone),
                        noPvp = cr.NoPvp };
                    return true;
                }
                throw new ArgumentException("op: inside | snap | place | answer | join_raw | state");
            case "ward_zone_server":
                // Server half of the territory backdoor: asserted server-side,
                // where the zone state actually lives.
                if (args["covered"] is JObject cov)
                {
                    // Asks the server whether the named player holds Build rights at x/z. covWho
                    // is returned along with the yes/no answer.
                    var ok = TerritoryServer.WardRightsAt((string)cov["name"],
                        new Vector3((float)cov["x"], 0, (float)cov["z"]), WardPerm.Build, out var covWho);
                    result = new { covWho, ok };
                    return true;
                }
                if (args["legacy"] is JObject leg)
                {
                    // Places a ward through the server's test placement and tags it as a test
                    // piece.
                    var lz = TerritoryServer.TestPlaceOn((string)leg["name"], new Vector3((float)leg["x"], 0, (float)leg["z"]));
                    lz.Set("mmo_test_piece", true);
                    result = new { zone = lz.m_uid.ToString() };
                    return true;
                }
                // With neither covered nor legacy given, returns the server's zone state for the
                // zdo, which must be loaded there.
                var swz = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"])) ?? throw new ArgumentException("no such ward");
                result = TerritoryServer.ZoneState(swz);
                return true;
            case "account_alias":
                // Aliasing points the target's Account at another character's account and records
                // original to new in TestListAs. Restore sets the account back and removes the
                // entry keyed by the restored value. For example, target on A aliased as B gives
                // Account B and TestListAs[A]=B; restore "A" gives Account A and removes key A.
                // original is always the account before this call.
                var target = CharacterServer.ByName((string)args["name"]) ?? throw new ArgumentException("no such character");
                var alias = target.Account;
                if (args["restore"] != null)
                {
                    target.Account = (string)args["restore"];
                    CharacterServer.TestListAs.Remove(target.Account);
                }
                else
                {
                    // One-shot assertion instead of a second machine.
                    target.Account = (CharacterServer.ByName((string)args["as"])
                        ?? throw new ArgumentException("{as}: no such character")).Account;
                    CharacterServer.TestListAs[alias] = target.Account;
                }
                result = new
                {
                    target.Name, original = alias,
                    sameAccount = TerritoryServer.SameAccountNames(
                        (string)args["name"], (string)args["as"] ?? (string)args["name"])
                };
                return true;
            case "territory_clear":
                // Erase every ward the named player's account owns.
                result = new { cleared = TerritoryServer.ClearOwned((string)args["name"]) };
                return true;
            case "alt_character":
                // Put an alt on the owner's account, or delete a character by name.
                if (args["delete"] != null)
                {
                    // Deletion uses the victim's own account and name. A refusal comes back as
                    // removed=false with the server's message instead of an exception.
                    var victim = CharacterServer.ByName((string)args["delete"]) ?? throw new ArgumentException("no such character");
                    var removed = CharacterServer.TryDelete(victim.Account, victim.Name, out var deleteMessage);
                    result = new { removed, message = deleteMessage };
                    return true;
                }
                var owner = CharacterServer.ByName((string)args["of"]) ?? throw new ArgumentException("{of}: no such character");
                var somAccount = owner.Account;
                // The class defaults to warrior, and hair, beard and colours are fixed values. The
                // alt is created on the owner's account found above.
                var alt = new CharacterData { Name = (string)args["name"], ClassId = (string)args["class"] ?? "warrior",
                    Hair = "Hair1", Beard = "Beard1", SkinColor = Vector3.one, HairColor = Vector3.one };
                var created = CharacterServer.TryCreate(somAccount, alt, out var altMsg, false);
                result = new { created, message = altMsg };
                return true;
            case "guild_as":
                // Speak to the guild service as a named character.
                var arg = (string)args["arg"] ?? "";
                result = new
                {
                    message = GuildServer.Handle((string)args["name"], (string)args["op"], arg)
                };
                return true;
            case "raw_open":
                // The open side of a tampered client: the container's own open
                // RPC sent from the local player, without any UI.
                var view = FindObject(args).GetComponentInChildren<Container>().GetComponent<ZNetView>();
                view.InvokeRPC("RequestOpen", Me.GetPlayerID());
                result = new { ok = true };
                return true;
            case "raw_door":
                // Same raw path for a door.
                FindObject(args).GetComponentInChildren<Door>().GetComponent<ZNetView>().InvokeRPC("UseDoor", true);
                result = new { ok = true };
                return true;
        }
        return false;
    }

    /// <summary>
    /// Splits "a:b" on colons, parsing the first part as a long and the second as a uint, so
    /// "123:45" becomes ZDOID(123, 45). Null throws ArgumentException, a string without a colon
    /// throws IndexOutOfRangeException, and parts after the second are ignored.
    /// </summary>
    static ZDOID ParseZdo(string s)
    {
        var parts = (s ?? throw new ArgumentException("zdo required")).Split(':');
        return new ZDOID(long.Parse(parts[0]), uint.Parse(parts[1]));
    }

    /// <summary>
    /// Same contract as TryHandleTerritory. Unmatched commands return false with a null result.
    /// </summary>
    static bool TryHandleThul(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            case "thul_state":
                result = ThulState();
                return true;
            case "thul_line":
                // Tests type staves as a flat comma list, e.g. "iron,blood".
                StaveLine.TestSet((string)args["staves"] ?? "");
                result = ThulState();
                return true;
            case "thul_deed":
                // An unknown or missing kind falls back to Blood, and renown defaults to 5. "why"
                // may be null.
                var kind = Enum.TryParse<Stave>((string)args["kind"] ?? "", true, out var stave) ? stave : Stave.Blood;
                StaveLine.Deed(kind, (float?)args["renown"] ?? 5f, (string)args["why"]);
                result = ThulState();
                return true;
            case "thul_renown":
                // Clamped to the range 0 to Max, so 150 against a Max of 100 stores 100. A missing
                // value stores 0.
                ClassResource.Current = Mathf.Clamp((float?)args["value"] ?? 0f, 0f, ClassResource.Max);
                result = ThulState();
                return true;
            case "thul_verses":
                result = ThulVerses.Status();
                return true;
            case "thul_caster":
                // Simulate a party member's channel locally.
                var caster = (string)args["name"];
                var casterClass = (string)args["class"];
                // Level defaults to 1 when not given.
                ThulVerses.TestSetCaster(caster, casterClass, (int?)args["level"] ?? 1);
                result = new { ok = true };
                return true;
            case "thul_reset":
                ThulVerses.TestReset();
                StaveLine.Clear();
                // These are the same six ids that ThulState reports, so after a reset its buffs
                // map should come back empty.
                foreach (var id in new[] { "thul_iron", "thul_blood", "thul_mead",
                    "thul_whaleroad", "thul_whetting", "thul_whetted" })
                    Buffs.Add(id, 0f); // 0 = clear
                result = new { ok = true };
                return true;
        }
        return false;
    }

    /// <summary>Everything the matrix asserts, in one snapshot.</summary>
    static object ThulState()
    {
        // With no local player, player and classId are null; the other fields still read global
        // state.
        var p = Player.m_localPlayer;
        // Only ids that Buffs.IsActive accepts become keys in the buffs map, so inactive buffs are
        // absent rather than listed with zero time.
        var buffs = new[] { "thul_iron", "thul_blood", "thul_mead", "thul_whaleroad", "thul_whetting", "thul_whetted" };
        return new
        {
            player = p != null ? p.GetPlayerName() : null,
            classId = p != null ? ProgressionData.Get(p).ClassId : null,
            resource = ClassResource.Name(ClassResource.Type),
            renown = ClassResource.Current,
            countsOn = StaveLine.Current.Select(s => s.ToString()).ToArray(),
            full = StaveLine.Full,
            lastDeed = StaveLine.LastDeed,
            partyDeedsSeen = StaveLine.PartyDeedsSeen,
            // buff-id -> seconds left, strength and rank of each active buff
            buffs = buffs.Where(Buffs.IsActive).ToDictionary(id => id,
                id => new { remaining = Buffs.Remaining(id), strength = Buffs.StrengthOf(id), rank = Buffs.RankOf(id) }),
            pipsShown = WowHud.UnitFrames.StavePipsShown,
            tooltip = StaveLine.Tooltip(),
            verses = ThulVerses.Status()
        };
    }
}
