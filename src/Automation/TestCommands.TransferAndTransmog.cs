/*
 * Routes runtime test commands for character transfer and transmog to the server or client calls
 * they exercise, and returns the verdict as an anonymous object or a JSON string. Each TryHandle
 * method switches on the command name, reads optional arguments from the JObject with defaults,
 * and returns false for any name it does not know, leaving result null. The lobby pair shares the
 * TransferReplies map: transfer_lobby registers a ticket that a callback later fills, and
 * transfer_lobby_result reads it back by that ticket. Transmog commands act on the local player Me
 * through ParseSlot, and transmog_state reads the worn gear back from the avatar ZDO through
 * ZdoLooks and the cached hash table in ItemName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Component = UnityEngine.Component;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Cosmetics;
using ValheimMMO.Currency;
using ValheimMMO.Guilds;
using ValheimMMO.InventoryExt;
using ValheimMMO.Loot;
using ValheimMMO.QuickUi;
using ValheimMMO.Server;
using ValheimMMO.Server.Hub;
using ValheimMMO.Server.Transfer;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    /// <summary>
    /// Runtime tests run over the control pipe (tools/test.js --run NAME key=value ...). Each runs
    /// inside a real client against a live server and reports its verdict through the returned
    /// JSON - nothing to eyeball - so CI checks the server-holds-server-data / client-has-the-character
    /// pair for every MMO system instead of only the pipe's survival.
    /// </summary>
    public static partial class TestCommands
    {
        #region Transfer

        /// <summary>
        /// Returns true with result set when cmd is one of the transfer commands below, and false
        /// for any other name; a required argument that is missing raises ArgumentException rather
        /// than producing a reply.
        /// </summary>
        static bool TryHandleTransfer(string cmd, JObject args, out object result)
        {
            // Cleared first so the default branch hands back null alongside false.
            result = null;
            switch (cmd)
            {
                case "transfer_state":
                    // The nullable cast turns a missing limit into null, so the state is capped at
                    // 50 entries unless the test asks otherwise.
                    result = TransferServer.State((int?)args["limit"] ?? 50);
                    return true;

                case "transfer_plan_ids":
                    // Only a move that is currently going out can be inspected; a null from
                    // ActiveOut is reported as an error instead of an empty list.
                    var move = TransferServer.ActiveOut((string)args["name"])
                        ?? throw new ArgumentException("no such move");
                    // Numbers the scrambled ids in order, so each build gets its own: the first
                    // becomes 1:3000000000, the second 1:3000000001, and so on.
                    var n = 0;
                    foreach (var build in move.Plan.Builds)
                        if (args["scramble"] != null)
                        {
                            // A new id: the same save to another destination still builds afresh.
                            build.Id = "1:" + (3000000000L + n++);
                            // With scramble=old, Mark and Prefab are emptied as well, so the
                            // listed builds carry neither field; any other scramble value only
                            // replaces the id.
                            if ((string)args["scramble"] == "old") { build.Mark = ""; build.Prefab = ""; }
                        }
                    // Lists every build of the plan after any rewriting above, so the reply shows
                    // exactly what the move will use.
                    result = move.Plan.Builds
                        .Select(b => new { b.Id, b.Mark, b.Prefab, b.Ward, b.X, b.Z, b.To }).ToArray();
                    return true;

                case "transfer_hub":
                    // The key's presence is what matters: an empty string resets TestVersion to
                    // null, any other text sets it, and an absent key leaves it unchanged.
                    if (args["version"] != null)
                        HubClient.TestVersion = string.IsNullOrEmpty((string)args["version"])
                            ? null : (string)args["version"];
                    // Only an explicit true triggers StatsNow; false or a missing key skips it.
                    if ((bool?)args["statsNow"] == true) HubClient.StatsNow();
                    result = new
                    {
                        status = HubClient.Status(), stats = HubClient.Stats(),
                        accepting = TransferServer.Accepting,
                    };
                    return true;

                case "transfer_char":
                    // Three modes, chosen by which key is present: exists is checked first, then
                    // delete, and otherwise a character is created.
                    if (args["exists"] != null)
                    {
                        // The null-conditionals keep the reply well formed when no character has
                        // that name: level 0, legacy false and playerId 0 are reported with
                        // exists=false.
                        var c = CharacterServer.ByName((string)args["exists"]);
                        result = new
                        {
                            exists = c != null, account = c?.Account, level = c?.Level ?? 0,
                            legacy = c?.Legacy ?? false,
                            moving = TransferServer.MovingInfo((string)args["exists"])?.ToString(),
                            playerId = c?.PlayerId ?? 0,
                        };
                    }
                    else if (args["delete"] != null)
                    {
                        var c = CharacterServer.ByName((string)args["delete"]);
                        // The error is either the lookup message or whatever TryDelete returns;
                        // its out value is not needed.
                        result = new
                        {
                            error = c == null ? "no such character"
                                : CharacterServer.TryDelete(c.Account, c.Name, out _),
                        };
                    }
                    else
                    {
                        // Creation requires an account, so a missing one fails before anything is
                        // built.
                        var account = (string)args["account"]
                            ?? throw new ArgumentException("{account}");
                        // Class falls back to warrior, and hair, beard and both colour vectors are
                        // fixed, so only name and class vary between created characters.
                        var c = new CharacterData
                        {
                            Name = (string)args["name"], ClassId = (string)args["class"] ?? "warrior",
                            Hair = "Hair1", Beard = "Beard1",
                            SkinColor = Vector3.one, HairColor = Vector3.one,
                        };
                        // TryCreate reports failure as a non-null error string and hands back the
                        // new id.
                        var error = CharacterServer.TryCreate(account, c, out var id);
                        // Legacy and level are applied only after a successful create, so a
                        // refused name never touches an existing record.
                        if (error == null && args["legacy"] != null)
                            CharacterServer.SetLegacy(id, (bool)args["legacy"]);
                        // The fresh record is looked up again with the new id and its Level is
                        // written directly, with no other creation step involved.
                        if (error == null && args["level"] != null)
                            CharacterServer.ByName(id).Level = (int)args["level"];
                        result = new { error, id };
                    }
                    return true;

                case "transfer_lobby":
                {
                    // Ask the way the lobby UI does - same handler, the reply lands in out.
                    var ticket = Guid.NewGuid().ToString("N");
                    // The account is checked before the ticket is registered, so a bad call leaves
                    // no entry behind.
                    var account = (string)args["account"] ?? throw new ArgumentException("{account}");
                    // Only these four fields are forwarded to the lobby handler; any other
                    // arguments the test passes are ignored.
                    var msg = new JObject
                    {
                        ["name"] = args["name"], ["target"] = args["target"],
                        ["newName"] = args["newName"], ["confirm"] = args["confirm"],
                    };
                    // The entry exists before Handle runs, so a reply that arrives during the call
                    // or later overwrites it. Both sides take the lock because the callback may
                    // fire after this command has returned.
                    lock (TransferReplies) TransferReplies[ticket] = null;
                    var started = TransferLobby.Handle((string)args["op"], account, msg, o =>
                    {
                        lock (TransferReplies) TransferReplies[ticket] = o;
                    });
                    // started is what Handle returned; the reply itself has to be fetched with
                    // transfer_lobby_result and this ticket.
                    result = new { ticket, started };
                    return true;
                }

                case "transfer_lobby_result":
                {
                    string ticket = (string)args["ticket"];
                    JObject reply;
                    // A missing ticket is looked up as the empty string so the lookup never
                    // receives a null key; an unknown ticket and an unanswered one both come back
                    // as done=false.
                    lock (TransferReplies) TransferReplies.TryGetValue(ticket ?? "", out reply);
                    // The reply is serialized compactly on one line so the test reads it as a
                    // single string.
                    result = new { done = reply != null, reply = reply?.ToString(Newtonsoft.Json.Formatting.None) };
                    return true;
                }

                case "transfer_list":
                    // The same JSON the lobby pane gets: proof there is no second source of truth.
                    result = LobbyServer.ListForTest((string)args["account"]).ToString(Newtonsoft.Json.Formatting.None);
                    return true;

                case "transfer_fault":
                    // A missing at argument stores the empty string, which turns off the
                    // configured fault point.
                    TransferServer.FaultAt = (string)args["at"] ?? "";
                    result = new { fault = TransferServer.FaultAt };
                    return true;

                case "transfer_restart":
                    // The state returned is read after the restart, so the test sees what survived
                    // it.
                    TransferServer.TestRestart();
                    result = TransferServer.State();
                    return true;

                case "transfer_retry":
                    // RetryNow's return is passed through unchanged as the error text.
                    result = new { error = TransferServer.RetryNow((string)args["id"]) };
                    return true;

                case "transfer_mail":
                {
                    // Clear and seed one letter, so a test does not need a second machine: on one
                    // host the outbox drains at once and a letter never sits undelivered.
                    if (args["clear"] != null)
                    {
                        // Removes every letter that has this name as its sender or recipient,
                        // ignoring case; with no mail store the count is 0 rather than an
                        // exception.
                        var who = (string)args["clear"];
                        result = new
                        {
                            removed = MailServer.Store?.Mails.RemoveAll(m =>
                                string.Equals(m.To, who, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(m.From, who, StringComparison.OrdinalIgnoreCase)) ?? 0,
                        };
                        return true;
                    }
                    var to = (string)args["to"];
                    var from = (string)args["from"] ?? "Tester";
                    const string subject = "Transfer test";
                    const string note = "";
                    // Gold defaults to 100, and the letter carries an empty item list, so only the
                    // gold amount varies between seeded letters.
                    var gold = (long?)args["gold"] ?? 100;
                    var letter = MailServer.Deliver(to, from, subject, note, gold, new List<StoredItem>(), 0, false);
                    // A null letter from Deliver is reported as id 0.
                    result = new { id = letter?.Id ?? 0 };
                    return true;
                }

                case "transfer_auction":
                {
                    // Both modes need the store, so a missing auction house fails before either
                    // one runs.
                    var house = AuctionServer.Store
                        ?? throw new InvalidOperationException("no auction house");
                    if (args["clear"] != null)
                    {
                        // Matches the name as seller or as bidder, ignoring case, so one call
                        // clears both the listings and the bids of a test character.
                        var who = (string)args["clear"];
                        result = new
                        {
                            // Counted, so a leftover from an earlier run is visible rather than assumed.
                            removed = house.Auctions.RemoveAll(a =>
                                    string.Equals(a.Seller, who, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(a.Bidder, who, StringComparison.OrdinalIgnoreCase)),
                        };
                        return true;
                    }
                    // A negative id: one the originating machine's own listings can never collide
                    // with, so the dedupe never reads a seeded row as a real one.
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var test = new Auction
                    {
                        Id = -now, Seller = (string)args["seller"],
                        Item = new StoredItem { Prefab = "Wood", Name = "Wood", Stack = 1 },
                        StartBid = 1, Hours = 12, Created = now, Expires = now + 12 * 3600,
                    };
                    // The listing is added only to the in-memory list.
                    house.Auctions.Add(test);
                    // No Save(): the next origin sweep would close it.
                    result = new { id = test.Id };
                    return true;
                }

                case "transfer_guild":
                {
                    if (args["of"] != null)
                    {
                        // A player with no guild yields null for both guild and members.
                        var g = GuildServer.GuildOf((string)args["of"]);
                        result = new
                        {
                            guild = g?.Name,
                            members = g?.Members.Select(m => new { m.Name, m.Rank, m.Joined, m.LastSeen }).ToArray(),
                        };
                        return true;
                    }
                    // Uses the create operation with the guild argument as its name; the reply
                    // carries whatever the handler returned.
                    if (args["leader"] != null)
                    {
                        // Create through the normal handler, as a leader would - that is what
                        // makes the resulting guild a real one a follower's resolver finds.
                        result = new
                        {
                            result = GuildServer.Handle((string)args["leader"], "create",
                                (string)args["guild"]),
                        };
                        return true;
                    }
                    // Seed a member the way the origin recorded a walk-off: on disk, where only
                    // the origin writes - the test cannot make a player walk off.
                    var seed = GuildServer.All.FirstOrDefault(x =>
                                   string.Equals(x.Name, (string)args["guild"], StringComparison.OrdinalIgnoreCase))
                               ?? throw new ArgumentException("no such guild");
                    // joined defaults to now, and lastSeen defaults to joined: with joined=500 and
                    // no lastSeen, both fields are 500. The rank defaults to 4.
                    long joined = (long?)args["joined"] ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    seed.Members.Add(new GuildMember
                    {
                        Name = (string)args["add"], Rank = (int?)args["rank"] ?? 4,
                        Joined = joined, LastSeen = (long?)args["lastSeen"] ?? joined,
                    });
                    // Saved at once, so the added member is on disk for whatever reads it next.
                    GuildServer.Save();
                    // The new member count lets the test confirm that the add took effect.
                    result = new { members = seed.Members.Count };
                    return true;
                }

                case "transfer_ward_allow":
                {
                    // An id that resolves to no object is an error instead of a null reference
                    // further down.
                    var zdo = ZDOMan.instance.GetZDO(ParseZdo((string)args["zdo"]));
                    if (zdo == null) throw new ArgumentException("no such object");
                    var rules = WardRules.Of(zdo);
                    // The Contains check keeps a repeated call from listing the same player twice.
                    if (!rules.Players.Contains((string)args["name"]))
                        rules.Players.Add((string)args["name"]);
                    // The rules are re-encoded and written back under mmo_ward; changing the
                    // decoded list alone would not alter the object.
                    zdo.Set("mmo_ward", rules.Encode());
                    result = new { players = rules.Players };
                    return true;
                }

                // Runs entirely with fixed inputs, so it needs no second machine, no account on
                // disk and no live move.
                case "transfer_selftest":
                {
                    // The package is made and opened on the same machine - exactly what the hub
                    // will do between two of them - and an altered name must fail, so tampering in
                    // storage can never move a character. The receipt is checked for its account
                    // and pairing the same way.
                    var content = new TransferPackage.Content
                    {
                        Record = new CharacterServer.TransferRecord { Level = 7, ClassId = "warrior" },
                        Character = Convert.ToBase64String(new CharacterData { Name = "Selftest" }.ToBytes()),
                    };
                    // Made for a fixed transfer id, from here to there; every check below opens or
                    // checks against that same pairing or a deliberately different one.
                    var package = TransferPackage.Make("t-000000000000000000000000", "here", "there",
                        "acct", "Selftest", "", content);
                    // mine needs both a non-null result and no error from Open for the exact
                    // pairing the package was made for.
                    bool mine = package != null
                        && TransferPackage.Open(package, "t-000000000000000000000000", "here", "there",
                            out _, out var openError) != null
                        && openError == null;
                    // notTheirs passes only when opening with a different destination returns
                    // null.
                    bool notTheirs = package != null
                        && TransferPackage.Open(package, "t-000000000000000000000000", "here", "elsewhere",
                            out _, out _) == null;
                    // Edits the serialized text directly, as a change in storage would.
                    var tampered = package?.Replace("\"Name\":\"Selftest\"", "\"Name\":\"Thief\"");
                    // Requiring the edited text to differ from the original keeps a package
                    // without that exact substring from counting as a rejected forgery.
                    bool tamperedRejected = tampered != null && tampered != package
                        && TransferPackage.Open(tampered, "t-000000000000000000000000", "here", "there",
                            out _, out _) == null;

                    // The receipt uses the same transfer id, endpoints and account as the package.
                    var receipt = TransferReceipt.Make("t-000000000000000000000000", "here", "there",
                        "acct", "Selftest");
                    // Check signals success with a null error, so receiptOk requires null for the
                    // matching destination.
                    bool receiptOk = receipt != null
                        && TransferReceipt.Check(receipt, "t-000000000000000000000000",
                            "here", "there", "acct", out _) == null;
                    // receiptOther requires a non-null error when the destination does not match.
                    bool receiptOther = receipt != null
                        && TransferReceipt.Check(receipt, "t-000000000000000000000000",
                            "here", "elsewhere", "acct", out _) != null;

                    // The key id and any key problem are reported beside the five verdicts, so a
                    // failed check can be read against the key state.
                    result = new
                    {
                        key = HubKey.KeyId, keyProblem = HubKey.Problem,
                        mine, notTheirs, tamperedRejected, receiptOk, receiptOther
                    };
                    return true;
                }

                default:
                    return false;
            }
        }
        #endregion

        #region Transmog

        /// <summary>
        /// Reads a non-public int field of VisEquipment by name through Harmony's AccessTools
        /// reflection; it returns 0 when the field is absent or does not hold an int.
        /// </summary>
        static int Built(VisEquipment vis, string field)
        {
            return HarmonyLib.AccessTools.Field(typeof(VisEquipment), field)?.GetValue(vis) is int value
                ? value : 0;
        }

        /// <summary>
        /// Returns true with result set for the transmog commands below, and false for any other
        /// name.
        /// </summary>
        private static bool TryHandleTransmog(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                // list defaults to false, so only the count is sent unless the full collection is
                // asked for.
                case "transmog_state": result = TransmogState((bool?)args["list"] ?? false); return true;

                case "transmog_set":
                {
                    var p = Me;
                    // Words such as main, off and cape go through ParseSlot, so the test can name
                    // a slot without knowing the active weapon set.
                    var slot = ParseSlot(p, (string)args["slot"]);
                    var item = CharacterMenu.ItemIn(p, slot)
                        ?? throw new ArgumentException(string.Format("nothing in {0}", slot));
                    var look = (string)args["look"] ?? "";
                    // The test's word hidden is sent as "-", the same mapping transmog_preview
                    // uses.
                    if (look == "hidden") look = "-";
                    // The immediate verdict, delivered through the handler Transmog.Request takes -
                    // so the test waits for the result directly instead of polling for a character
                    // write, and a refusal is its own answer rather than silence.
                    string immediate = "pending";
                    // Gold is read before the request and again afterward, so any charge shows up
                    // as the difference between gold and after.
                    var gold = Gold.Get(p);
                    // free is honoured only when explicitly true.
                    Transmog.Request(p, item, look, r => immediate = r, (bool?)args["free"] == true);
                    result = new { slot = slot.ToString(), prefab = item.m_dropPrefab.name,
                        look, immediate, gold, after = Gold.Get(p), server = Transmog.ServerMode };
                    return true;
                }

                case "transmog_raw":
                {
                    // Bypass the client's middleman checks and its feedback - what a patched client
                    // would send - so the server's own validation is what gets tested.
                    Transmog.LastResult = "pending";
                    // A missing look is sent as the empty string.
                    Transmog.SendRaw(0, (string)args["item"], (string)args["look"] ?? "");
                    result = new { sent = true };
                    return true;
                }

                case "transmog_learn":
                {
                    // In server mode this path is refused, since the wardrobe does not come from
                    // this call there.
                    if (Transmog.ServerMode)
                        throw new InvalidOperationException("server characters learn from saves (give the item, then save)");
                    // A missing prefabs array becomes an empty list; added is whatever Learn
                    // reports.
                    var prefabs = ((JArray)args["prefabs"] ?? new JArray()).Select(t => (string)t).ToList();
                    result = new { added = Transmog.Learn(Me, prefabs) };
                    return true;
                }

                case "transmog_confirm":
                    // Confirmation depends on the server having the pieces saved - which is exactly
                    // the step that must not be trusted to happen some other way.
                    CharacterClient.SaveNow();
                    result = new { unconfirmed = Transmog.Unconfirmed.ToArray() };
                    return true;

                // Only sends the request; the wardrobe that comes back has to be read later, for
                // example through transmog_state.
                case "transmog_wardrobe": Transmog.RequestWardrobe(); result = new { sent = true }; return true;

                case "transmog_preview":
                {
                    var p = Me;
                    // The slot must hold an item; an empty one is an error.
                    var item = CharacterMenu.ItemIn(p, ParseSlot(p, (string)args["slot"]))
                        ?? throw new ArgumentException("nothing there");
                    string look = (string)args["look"];
                    // hidden becomes "-"; a missing look is passed on as null.
                    TransmogVisuals.SetPreview(p, item, look == "hidden" ? "-" : look);
                    // The preview is read back from the item, so the reply shows what SetPreview
                    // stored.
                    result = new { preview = TransmogVisuals.PreviewOf(item) };
                    return true;
                }

                case "transmog_leave":
                {
                    var p = Me;
                    string prefab = (string)args["prefab"];
                    // how defaults to destroyed. The first unequipped stack with that prefab name
                    // is chosen, so gear being worn is never the target.
                    var how = (string)args["how"] ?? "destroyed";
                    var item = p.GetInventory().GetAllItems()
                                   .FirstOrDefault(i => i.m_dropPrefab?.name == prefab && !i.m_equipped)
                               ?? throw new ArgumentException("no unequipped " + prefab + " in the bags");
                    // Act on it exactly as the prompt would, through the same entry points.
                    string excuse = null;
                    bool removed;
                    switch (how)
                    {
                        case "sold":
                            // A sale that removes nothing is explained as the vendor paying
                            // nothing.
                            removed = BuybackClient.Sell(p, item);
                            if (removed == false) excuse = "the vendor pays nothing for it";
                            break;
                        // The whole stack is destroyed, not a single piece.
                        case "destroyed": removed = ItemDestroy.Destroy(p, item, item.m_stack); break;
                        case "salvaged":
                            // DoSalvage returns its refusal text, with null meaning success, so
                            // removed follows from that.
                            excuse = Reforge.DoSalvage(p, item, out _, false);
                            removed = excuse == null;
                            break;
                        case "dropped":
                            // The whole stack is dropped, and success is judged only by whether
                            // the inventory still holds the item afterward.
                            p.DropItem(p.GetInventory(), item, item.m_stack);
                            removed = !p.GetInventory().ContainsItem(item);
                            break;
                        default: throw new ArgumentException("how must be sold, destroyed, salvaged or dropped");
                    }
                    // stillHeld is checked apart from removed, so a path that reports removal
                    // while the item stays in the bags shows up in the reply.
                    result = new { removed, excuse, how, stillHeld = p.GetInventory().ContainsItem(item) };
                    return true;
                }

                case "transmog_left_raw":
                {
                    // The pack exactly as a client writes it, with what it says - so the refusal
                    // paths (a prefab the key does not match, an empty key) are reachable.
                    var prefab = (string)args["prefab"];
                    var pkg = new ZPackage();
                    // Fields go in the order left, how, prefab, key, count; they are written
                    // positionally, so this order is what the receiver reads.
                    pkg.Write("left");
                    pkg.Write((string)args["how"] ?? "destroyed");
                    pkg.Write(prefab);
                    // The key defaults to the prefab followed by |1|: prefab SwordIron gives
                    // SwordIron|1|. Passing key explicitly reaches the mismatched or empty cases.
                    pkg.Write((string)args["key"] ?? prefab + "|1|");
                    // The count defaults to 1.
                    pkg.Write((int?)args["count"] ?? 1);
                    ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Transmog", pkg);
                    result = new { sent = true };
                    return true;
                }

                // Both panel commands report IsOpen after acting, so the test sees the resulting
                // state, not the request.
                case "transmog_open": TransmogPanel.Open(null); result = new { open = TransmogPanel.IsOpen }; return true;
                case "transmog_close": TransmogPanel.Close(); result = new { open = TransmogPanel.IsOpen }; return true;

                case "transmog_view":
                    result = TransmogView((string)args["name"]);
                    return true;

                case "transmog_server":
                {
                    // A character name is required; the account comes from the argument or from a
                    // lookup by that name, and neither source yielding one is an error.
                    string name = (string)args["name"]
                        ?? throw new ArgumentException("name (a character) missing");
                    string account = (string)args["account"]
                        ?? TransmogServer.AccountOfCharacter(name);
                    if (account == null) throw new ArgumentException("no such character");
                    // touched adds up what each AdminChange call returns; add runs before remove
                    // when both are given.
                    int touched = 0;
                    if (args["add"] != null)
                        touched += TransmogServer.AdminChange(account, name,
                            ((JArray)args["add"]).Select(t => (string)t), false);
                    if (args["remove"] != null)
                        touched += TransmogServer.AdminChange(account, name,
                            ((JArray)args["remove"]).Select(t => (string)t), true);
                    result = new
                    {
                        account = account.Length > 6 ? account.Substring(0, 6) + "..." : account,
                        name, touched,
                        wardrobe = TransmogServer.WardrobeOf(account, name).OrderBy(x => x).ToArray(),
                        log = TransmogServer.Log.Skip(Math.Max(0, TransmogServer.Log.Count - 12)).ToArray(),
                    };
                    return true;
                }

                case "transmog_migrate_check":
                {
                    // Migrate is a pure function: exercised without disk, a client, or a world - on
                    // documented inputs, so a failure names the duplication or the loss it found.
                    var wardrobes = new Dictionary<string, HashSet<string>>
                    {
                        ["acc1"] = new HashSet<string> { "HelmetBronze", "ArmorBronzeChest" },
                        ["acc2"] = new HashSet<string> { "HelmetIron" },
                    };
                    var into = new Dictionary<string, HashSet<string>>
                    {
                        // An existing row is unioned with, not overwritten - an earlier migration or a
                        // login must never lose what is already there.
                        [TransmogServer.KeyOf("acc1", "Own")] = new HashSet<string> { "KeepMe" },
                    };
                    // The pairs give acc1 three characters, including Own, which already has a
                    // row, so one call covers fresh rows, an existing row and a missing account.
                    int added = TransmogServer.Migrate(wardrobes, new[]
                    {
                        new KeyValuePair<string, string>("acc1", "Alpha"),
                        new KeyValuePair<string, string>("acc1", "Beta"),
                        new KeyValuePair<string, string>("acc1", "Own"),
                        new KeyValuePair<string, string>("acc2", "Gamma"),
                        new KeyValuePair<string, string>("acc3", "Delta"),
                    }, into);
                    // Returns the row sorted, or an empty array when there is no row, so a missing
                    // row and an empty row look the same in the reply.
                    Func<string, string, string[]> rowOf = (acc, character) =>
                        into.TryGetValue(TransmogServer.KeyOf(acc, character), out var row)
                            ? row.OrderBy(s => s).ToArray() : new string[0];
                    result = new
                    {
                        added,
                        alpha = rowOf("acc1", "Alpha"),
                        beta = rowOf("acc1", "Beta"),
                        own = rowOf("acc1", "Own"),
                        gamma = rowOf("acc2", "Gamma"),
                        delta = rowOf("acc3", "Delta"),
                        // And that two characters of an account do not share one set object.
                        separate = into[TransmogServer.KeyOf("acc1", "Alpha")]
                              != into[TransmogServer.KeyOf("acc1", "Beta")],
                        late = rowOf("acc1", "Late"),
                    };
                    return true;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps a test's slot name to a GearSlot: main and off pick set 2 when it is active and set
        /// 1 for any other value, cape maps to Back, and every other name is parsed as an enum
        /// member ignoring case. A null name is parsed as the empty string, which Enum.Parse
        /// rejects.
        /// </summary>
        static GearSlot ParseSlot(Player p, string name)
        {
            // "main"/"off" name whichever set is showing, so a test need not know the answer.
            if (string.Equals(name, "main", StringComparison.OrdinalIgnoreCase))
                return WeaponSets.Active(p) == 2 ? GearSlot.Set2Main : GearSlot.Set1Main;
            if (string.Equals(name, "off", StringComparison.OrdinalIgnoreCase))
                return WeaponSets.Active(p) == 2 ? GearSlot.Set2Off : GearSlot.Set1Off;
            if (string.Equals(name, "cape", StringComparison.OrdinalIgnoreCase))
                return GearSlot.Back;
            return (GearSlot)Enum.Parse(typeof(GearSlot), name ?? "", ignoreCase: true);
        }

        static object TransmogState(bool list)
        {
            var p = Me;
            // Sorted so the list and count are stable from one call to the next.
            var collection = Transmog.Collected(p).OrderBy(x => x).ToList();
            // What the character would WEAR now, read off the avatar's wrapper ZDO, so a test can
            // tell a character that holds the wardrobe but is shown the old gear. Null when there
            // is no ZDO.
            var zdo = p.GetComponent<ZNetView>()?.GetZDO();
            return new
            {
                server = Transmog.ServerMode,
                ready = Transmog.WardrobeReady,
                count = collection.Count,
                list = list ? collection.ToArray() : null,
                unconfirmed = Transmog.Unconfirmed.ToArray(),
                lastResult = Transmog.LastResult,
                gold = Gold.Get(p),
                panelOpen = TransmogPanel.IsOpen,
                slots = Transmog.Slots.Select(s =>
                {
                    // Each slot is read on its own; an empty slot gives null prefab, equipped
                    // false, soulbound false and cost 0.
                    var it = CharacterMenu.ItemIn(p, s);
                    return new
                    {
                        slot = s.ToString(),
                        prefab = it == null ? null : it.m_dropPrefab?.name,
                        equipped = it != null && it.m_equipped,
                        appearance = Transmog.AppearanceOf(it),
                        preview = TransmogVisuals.PreviewOf(it),
                        soulbound = it != null && Binding.IsSoulbound(it),
                        cost = it == null ? 0 : Transmog.Cost(it, "x"),
                    };
                }).ToArray(),
                looks = zdo == null ? null : (object)ZdoLooks(zdo),
            };
        }

        // The vanilla CHARACTER slots, read back from the wrapper.
        static string ItemName(int hash)
        {
            // 0 means the slot is empty, so it maps to the empty string rather than to a number.
            if (hash == 0) return "";
            // The table is built once, on the first call after ObjectDB exists; until then it
            // stays null and the check is repeated. Items with the same stable hash keep the last
            // name seen.
            if (_itemByHash == null && ObjectDB.instance != null)
            {
                _itemByHash = new Dictionary<int, string>();
                foreach (var o in ObjectDB.instance.m_items)
                    if (o != null) _itemByHash[o.name.GetStableHashCode()] = o.name;
            }
            // A hash missing from the table, or a call made before the table exists, comes back as
            // the number in text form, for example -12345.
            return _itemByHash != null && _itemByHash.TryGetValue(hash, out var n) ? n : hash.ToString();
        }

        /// <summary>
        /// Reads the nine vanilla item hashes from the ZDO, each defaulting to 0, so a slot with
        /// nothing in it shows as the empty string.
        /// </summary>
        static object ZdoLooks(ZDO zdo) => new
        {
            rightHand = ItemName(zdo.GetInt(ZDOVars.s_rightItem, 0)),
            leftHand = ItemName(zdo.GetInt(ZDOVars.s_leftItem, 0)),
            rightBack = ItemName(zdo.GetInt(ZDOVars.s_rightBackItem, 0)),
            leftBack = ItemName(zdo.GetInt(ZDOVars.s_leftBackItem, 0)),
            chest = ItemName(zdo.GetInt(ZDOVars.s_chestItem, 0)),
            legs = ItemName(zdo.GetInt(ZDOVars.s_legItem, 0)),
            helmet = ItemName(zdo.GetInt(ZDOVars.s_helmetItem, 0)),
            shoulder = ItemName(zdo.GetInt(ZDOVars.s_shoulderItem, 0)),
            utility = ItemName(zdo.GetInt(ZDOVars.s_utilityItem, 0)),
        };
        #endregion
    }
}
