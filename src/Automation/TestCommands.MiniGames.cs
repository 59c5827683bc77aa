/*
 * Routes the mini-game test commands to the client, panel and server code. `TryHandleMiniGames`
 * matches the command name, reads its arguments from the JSON object, calls `MiniGameClient`,
 * `MiniGamesPanel` or `MiniGameServer`, and hands back an anonymous object for the driver. It
 * returns false for a name it does not know, so another handler can try it. Optional arguments
 * fall back to fixed defaults. A required one, such as `id` or `cell`, throws on its cast when
 * missing. Only `mg_server` and the no-client branch of `mg_state` act on server state.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimMMO.MiniGames;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.UI;

namespace ValheimMMO.Automation;

// Mini-games: the client's tables and moves, the escrowed raw ops, and the server's test hooks.
public static partial class TestCommands
{
    /// <summary>
    /// Returns true when the command is a mini-game one, with `result` set to its answer; otherwise
    /// returns false and leaves `result` null.
    /// </summary>
    private static bool TryHandleMiniGames(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            // The client branch is taken whenever a local player exists, and also on any process
            // that is not the server. Only a server with no local player falls through to the
            // server's tables.
            case "mg_state":
                // On a dedicated / test server with no local player, return the server's own tables,
                // which is what an admin asks for once no client ever joins.
                if (Player.m_localPlayer != null || !TestBridge.IsServer)
                {
                    Player p = Me;
                    // `counters` maps each of the seven listed achievement ids to its counter for
                    // this player. `achieved` keeps only earned ids beginning with "mg_".
                    // `attempts` lists each known axe target with its camp, its centre, and only
                    // the horizontal x and z of its normal.
                    result = new
                    {
                        view = MiniGameClient.View,
                        version = MiniGameClient.Version,
                        seat = MiniGameClient.MySeat,
                        myTurn = MiniGameClient.MyTurn,
                        gold = Currency.Gold.Get(p),
                        panelOpen = MiniGamesPanel.IsOpen,
                        hud = MiniGamesPanel.HudShown,
                        hudText = MiniGamesPanel.HudText,
                        log = Tail(MiniGameClient.Log, args),
                        results = MiniGameClient.Results.ToArray(),
                        counters = (new[] { "mg_play", "mg_win", "mg_wager_win", "mg_pot", "mg_bull", "mg_win_raven", "mg_win_axe" })
                            .ToDictionary(k => k, k => Achievements.Counter(p, k)),
                        achieved = Achievements.All.Where(a => a.id.StartsWith("mg_") && Achievements.IsEarned(p, a.id)).Select(a => a.id).ToArray(),
                        attempts = AxeTarget.Targets.Select(t => new { campId = t.CampId, x = t.Center.x, y = t.Center.y, z = t.Center.z, nx = t.Normal.x, nz = t.Normal.z }).ToArray(),
                    };
                }
                else
                {
                    // The server's own view, the same object `mg_server` returns under `state`.
                    result = MiniGameServer.TestState();
                }
                return true;

            case "mg_create":
                // Defaults are game "raven", stake 0, no invite, 2 seats and best of 1. Gold is
                // read after the call, so a driver can compare it with the gold from before to see
                // what the stake took.
                result = new { id = MiniGameClient.Create((string)args["game"] ?? "raven", args["stake"]?.Value<long>() ?? 0,
                                                          (string)args["invite"], args["seats"]?.Value<int>() ?? 2,
                                                          args["best"]?.Value<int>() ?? 1),
                            gold = Currency.Gold.Get(Me) };
                return true;

            case "mg_join":
            {
                // An open challenge or a pending invite, whichever the driver names.
                long id = (long)args["id"];
                // Open challenges are searched before invites, so an id present in both resolves
                // to the open one. With no view both lists are empty and `m` is null.
                var m = (MiniGameClient.View?.Open ?? new Match[0]).Concat(MiniGameClient.View?.Invites ?? new Match[0])
                                      .FirstOrDefault(x => x.Id == id);
                result = new { id = MiniGameClient.Join(m), gold = Currency.Gold.Get(Me) };
                return true;
            }

            case "mg_decline":
                // Only invites are searched here; an id matching no invite throws instead of
                // reaching `Decline`.
                MiniGameClient.Decline((MiniGameClient.View?.Invites ?? new Match[0]).FirstOrDefault(x => x.Id == (long)args["id"])
                    ?? throw new System.ArgumentException("no such challenge"));
                result = new { ok = true };
                return true;

            case "mg_cancel":
                MiniGameClient.Cancel();
                result = new { ok = true };
                return true;

            case "mg_start":
                MiniGameClient.StartTable();
                result = new { ok = true };
                return true;

            case "mg_ttt_move":
                // `cell` is required; a missing value throws on the int cast before any move is
                // sent.
                MiniGameClient.Move((int)args["cell"]);
                result = new { ok = true };
                return true;

            case "mg_roll":
                MiniGameClient.Roll();
                result = new { ok = true };
                return true;

            case "mg_bank":
                MiniGameClient.Bank();
                result = new { ok = true };
                return true;

            case "mg_forfeit":
                MiniGameClient.Forfeit();
                result = new { ok = true };
                return true;

            case "mg_leave":
                MiniGameClient.Leave();
                result = new { ok = true };
                return true;

            case "mg_list":
                MiniGameClient.Refresh();
                result = new { ok = true };
                return true;

            case "mg_throw":
                // The presence of `x` alone picks the raw path; a missing `y` becomes 0.
                if (args["x"] != null)
                {
                    // A verbatim throw for the validation probes.
                    MiniGameClient.RawThrow((float)args["x"], (float)(args["y"] ?? 0f));
                    result = new { ok = true };
                }
                else
                {
                    // The target is the one at the camp of the player's own match, else the first known.
                    AxeTarget target = AxeTarget.At(MiniGameClient.Mine?.Camp)
                                    ?? AxeTarget.Targets.FirstOrDefault()
                                    ?? throw new System.InvalidOperationException("no target stand near");
                    // The id `Throw` returns is passed back so a driver can match that throw in
                    // the later state.
                    result = new { throwId = MiniGameClient.Throw(target) };
                }
                return true;

            case "mg_raw":
            {
                // Send an arbitrary op for the negative probes, after the same escrow the panel takes.
                long claim = args["claim"]?.Value<long>() ?? 0;
                // A missing or non-object `args` gives an empty dictionary, so the op is sent with
                // no fields of its own.
                var raw = (args["args"] as JObject)?.ToObject<Dictionary<string, object>>()
                          ?? new Dictionary<string, object>();
                // Escrow is taken only for a positive claim. For example, claim 100 with pay left
                // true spends 100 gold, stamps `EscrowGold` 100, and records 100. With pay false,
                // no gold is spent and the record gets 0, while `EscrowGold` still says 100.
                if (claim > 0)
                {
                    Server.EscrowClient.Before();
                    if (args["pay"]?.Value<bool>() ?? true) Currency.Gold.TrySpend(Me, claim);
                    raw["EscrowGold"] = claim;
                    raw["EscrowId"] = Server.EscrowClient.Record((args["pay"]?.Value<bool>() ?? true) ? claim : 0, null);
                }
                MiniGameClient.Request((string)args["op"], raw);
                // `After` runs only when `Before` ran, so the two calls always come as a pair
                // around the request.
                if (claim > 0) Server.EscrowClient.After();
                result = new { ok = true, gold = Currency.Gold.Get(Me) };
                return true;
            }

            case "mg_panel":
                // Only an explicit close of true closes the panel; any other value, or none, opens
                // it.
                if (args["close"]?.Value<bool>() == true) MiniGamesPanel.Close();
                else MiniGamesPanel.Open(null);
                result = new { open = MiniGamesPanel.IsOpen };
                return true;

            // Defs are the quest NPCs with role "games", and a def with no camp is reported as
            // "starter". Camps without a build are skipped. Spots match either the "games" role or
            // the id "games_" plus the camp id. Tables count both the square and the round table
            // prefabs.
            case "mg_npcs":
                // The board spots each camp was built with, so a driver can find a table and walk
                // onto one, and the host camps that carry a table at all.
                result = new
                {
                    defs = QuestManager.Db.npcs.Where(n => n.role == "games")
                               .Select(n => new { id = n.id, name = n.name, camp = n.camp ?? "starter" }).ToArray(),
                    camps = ValheimMMO.World.Builds.CampBuilder.All.Where(st => st.Build != null).Select(st => new
                    {
                        id = st.Camp.Id,
                        spots = st.Build.Spots.Where(s => s.Role == "games" || s.Id == "games_" + st.Camp.Id)
                                     .Select(s => new { x = s.Pos.x, z = s.Pos.z }).ToArray(),
                        targets = st.Build.Spots.Where(s => s.Role == "gametarget")
                                    .Select(s => new { x = s.Pos.x, z = s.Pos.z, facing = s.Facing }).ToArray(),
                        tables = st.Build.Pieces.Count(pc => pc.Prefab == "piece_table" || pc.Prefab == "piece_table_round"),
                    }).ToArray(),
                };
                return true;

            case "mg_server":
            {
                // The steps below run in a fixed order: reset, then dice, wobble and the config
                // overrides, then expiry. One call can therefore do several of them at once.
                if (!MiniGameServer.Active)
                    throw new System.InvalidOperationException("mini-games: run this on the server (or the host)");
                if (args["reset"]?.Value<bool>() == true) MiniGameServer.TestReset();
                // force: dice for the next rolls, in order, so a driver can make a game deterministic.
                if (args["dice"] is JArray dice)
                {
                    // The queue is emptied first, so dice left over from an earlier call are not
                    // used before the new ones. Dice [6, 1] make the next two rolls 6 and then 1.
                    MgRandom.Forced.Clear();
                    foreach (var d in dice) MgRandom.Forced.Enqueue((int)d);
                }
                // wobble: pin the value the next throw reads; < 0 clears the pin.
                if (args["wobble"] != null)
                    MgRandom.ForcedWobble = (float)args["wobble"] < 0 ? null : (float)args["wobble"];
                // cut / stake limits for the validation probes.
                if (args["cut"] != null)          MiniGameConfig.Override.Cut        = (int)args["cut"];
                // Each limit is written only when its key is present; an absent key leaves that
                // override as it was.
                if (args["minStake"] != null)     MiniGameConfig.Override.MinStake   = (long)args["minStake"];
                if (args["maxStake"] != null)     MiniGameConfig.Override.MaxStake   = (long)args["maxStake"];
                if (args["turn"] != null)         MiniGameConfig.Override.TurnSeconds = (float)args["turn"];
                if (args["throwSeconds"] != null) MiniGameConfig.Override.ThrowSeconds = (float)args["throwSeconds"];
                if (args["anywhere"] != null)     MiniGameConfig.Override.Anywhere   = (bool)args["anywhere"];
                // `expired` holds the count from `TestExpire`, or 0 when expiry was not asked for.
                // The state is read last, after every change in this call.
                int expired = args["expire"]?.Value<bool>() == true ? MiniGameServer.TestExpire() : 0;
                if (args["expireTurn"]?.Value<bool>() == true) MiniGameServer.TestExpireTurn();
                result = new { expired, state = MiniGameServer.TestState() };
                return true;
            }

            default:
                // Unknown names fall through so the caller can try the next handler.
                return false;
        }
    }
}
