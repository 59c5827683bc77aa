using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Progression;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Handles only the ocean-find commands. An unknown command returns false with result left
        /// null, so the caller can offer it to another handler.
        /// </summary>
        static bool TryHandleOceanFinds(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "ocean_state":
                    // <see cref="OceanFindServer.Report"/> reports the live finds; one uses this
                    // player's position, one takes an explicit spot.
                    result = Sailing.OceanFindServer.Report(
                        args["x"] == null ? (Player.m_localPlayer != null ? (Vector3?)Player.m_localPlayer.transform.position : null)
                            : new Vector3((float)args["x"], 0f, (float)args["z"]));
                    return true;

                case "ocean_anchor_look":
                    // Read-only look at the anchor prefab - read from the ZNetScene prefab,
                    // never an instance, and it is never instantiated.
                    {
                        // GetPrefab yields null when the name is not registered. The throw makes
                        // that an error, not a NullReferenceException on the counts below.
                        GameObject anchor = ZNetScene.instance.GetPrefab(
                                                "MMO_OceanFind")
                                            ?? throw new InvalidOperationException(
                                                "no anchor prefab");
                        result = new
                        {
                            renderers = anchor.GetComponentsInChildren<Renderer>(true).Length,
                            colliders = anchor.GetComponentsInChildren<Collider>(true).Length,
                            meshFilters =
                                anchor.GetComponentsInChildren<MeshFilter>(true).Length,
                        };
                        return true;
                    }

                case "ocean_spawn":
                    // Server test hook: places a find at the given spot and heading. <c>force</c>
                    // places it regardless of any player being nearby; <c>kind</c> picks the kind.
                    // A test find IS placed for real.
                    OceanServerOnly();
                    // Missing values fall back to the origin, a heading of (0, 0, 1) rather than a
                    // zero vector, no forcing and serpent -1. A missing kind is passed on as null.
                    result = Sailing.OceanFindServer.TestSpawn(
                        new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f),
                        new Vector3((float?)args["dx"] ?? 0f, 0f, (float?)args["dz"] ?? 1f),
                        (string)args["kind"], (bool?)args["force"] ?? false,
                        (int?)args["serpent"] ?? -1);
                    return true;

                case "ocean_check":
                    // One spot's full accept-or-why-not, so an empty world can still be traced.
                    OceanServerOnly();
                    result = Sailing.OceanFindServer.TestCheck(new Vector3(
                                 (float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f));
                    return true;

                case "ocean_sea_spot":
                    // One spot's own seabed / water-table numbers (see
                    // <see cref="OceanFindServer.TestSeaSpot"/>), so a tuning change can be checked
                    // by reading.
                    OceanServerOnly();
                    result = Sailing.OceanFindServer.TestSeaSpot(new Vector3(
                                 (float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f));
                    return true;

                case "ocean_remove":
                    // Removes one find by id, or every find with id "all". Server only.
                    OceanServerOnly();
                    // Leaving out id means "all": a bare call removes every find, not none.
                    result = new
                    {
                        removed = Sailing.OceanFindServer.TestRemove((string)args["id"] ?? "all"),
                    };
                    return true;

                case "ocean_age":
                    // Ages the finds by game days, so an automation run can exercise
                    // re-roll-on-expiry without waiting. <c>id</c> scopes it; <c>days</c> defaults 10.
                    OceanServerOnly();
                    result = new
                    {
                        ok = Sailing.OceanFindServer.TestAge(
                            (string)args["id"], (float?)args["days"] ?? 10f),
                    };
                    return true;

                case "ocean_kill_guards":
                    // Kills every live guard of one find. The find is NOT removed:
                    // that is "ocean_remove".
                    OceanServerOnly();
                    result = new
                    {
                        killed = Sailing.OceanFindServer.TestKillGuards((string)args["id"]),
                    };
                    return true;

                case "ocean_tick":
                    // Forces one despawn-timer pass. <c>idle</c> and <c>seconds</c> are passed on
                    // to the server's test tick.
                    OceanServerOnly();
                    Sailing.OceanFindServer.TestTick(
                        (string)args["idle"], (float?)args["seconds"] ?? 0f);
                    result = new { ok = true };
                    return true;

                case "ocean_roll_now":
                    // Rolls a find NOW, so it can be exercised without a boat. A real find is
                    // placed - "ocean_remove" it afterwards.
                    OceanServerOnly();
                    result = new { tag = Sailing.OceanFindServer.TestRollNow() };
                    return true;

                case "ocean_open_as":
                    // Opens a find FOR ANOTHER PLAYER, as their own client would have sent it
                    // (<see cref="Sailing.OceanFindServer.TestOpenAs"/>). Returns the find's kind.
                    {
                        OceanServerOnly();
                        // The name is checked before the peer lookup, so a missing name never
                        // reaches PeerOfName.
                        string name = (string)args["name"]
                                      ?? throw new ArgumentException("name");
                        long peer = Sailing.OceanFindServer.PeerOfName(name);
                        // A peer of 0 is taken to mean the name is not online. Rejecting it here
                        // keeps TestOpenAs from acting for no one.
                        if (peer == 0)
                            throw new ArgumentException(name + " is not online");
                        result = new
                        {
                            kind = Sailing.OceanFindServer.TestOpenAs(
                                peer, (string)args["id"], (int?)args["crate"] ?? 0),
                        };
                        return true;
                    }

                case "ocean_tier_cap":
                    // A player's allocation cap, looked up by name.
                    {
                        OceanServerOnly();
                        string name = (string)args["name"] ?? throw new ArgumentException("name");
                        result = new
                        {
                            tier = Sailing.OceanFindServer.TierCap(
                                Sailing.OceanFindServer.PeerOfName(name), name),
                        };
                        return true;
                    }

                case "ocean_client":
                    // The client's own view: the live views, the queued rewards and notes, and
                    // the last seen Coppers / items group.
                    result = new
                    {
                        views = Sailing.OceanFindView.Live
                            .Where(v => v != null).Select(v => new
                            {
                                id = v.Id, kind = v.Kind, pos = (object)v.Pos, x = v.X, z = v.Z,
                                // Spawned prefabs held by this client versus server-side prefabs.
                                spawned = v.DebugSpawnedPrefabs, server = v.DebugServerPrefabs,
                            }).ToArray(),
                        rewards = Sailing.OceanFindClient.Rewards.ToArray(),
                        notes = Sailing.OceanFindClient.Notes.ToArray(),
                        lastCopper = Sailing.OceanFindClient.LastCopper,
                        lastItems = Sailing.OceanFindClient.LastItems,
                    };
                    return true;

                case "ocean_open":
                {
                    // Opens the nearest find on this client, as play would. Returns whether a
                    // crate was asked for and why not if not.
                    bool opened = Sailing.OceanFindClient.OpenNearest(
                        (int?)args["crate"] ?? 0, out string status);
                    result = new { opened, status };
                    return true;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Every case except onboarding_guide answers with OnboardingState, so each step can be
        /// checked against the full course state.
        /// </summary>
        static bool TryHandleOnboarding(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "onboarding_state":
                    // Card bodies are built only when texts is true. Otherwise lines is null to
                    // keep the report small.
                    result = OnboardingState((bool?)args["texts"] ?? false);
                    return true;

                case "onboarding_reset":
                    // Clean slate: back to the start, and optionally replaces the whole
                    // profile level with the given one.
                    Onboarding.FirstSteps.Reset();
                    // Reset runs before the level is set, so a given level applies to the fresh
                    // course. With no level the current profile level stays.
                    if (args["level"] != null)
                    {
                        XpSystem.SetLevel(Me, (int)args["level"]);
                    }

                    result = OnboardingState(false);
                    return true;

                case "onboarding_tick":
                    // One evaluator pass. "calm" restarts the spawn cooldowns first.
                    if ((bool?)args["calm"] ?? false)
                    {
                        Onboarding.FirstSteps.TestCalm();
                    }

                    Onboarding.FirstSteps.TestTick();
                    result = OnboardingState(false);
                    return true;

                case "onboarding_reload":
                    // Rebuild the course from the shipped file, as after a Reload Data.
                    Onboarding.FirstSteps.TestReload();
                    result = OnboardingState(false);
                    return true;

                case "onboarding_event":
                    // Raises a named event straight away: a flag or fire:<card>.
                    Onboarding.FirstSteps.TestEvent((string)args["name"]
                        ?? throw new ArgumentException("name: a flag or fire:<card>"));
                    result = OnboardingState(false);
                    return true;

                case "onboarding_card":
                    // "close" closes the card right away - the player's own close, redone.
                    if ((bool?)args["close"] ?? false)
                    {
                        UI.GuidanceHud.CloseCard();
                    }
                    else
                    {
                        Onboarding.FirstSteps.ShowCard(new Onboarding.CardRequest
                        {
                            Topic = (string)args["topic"] ?? throw new ArgumentException("topic"),
                            Replay = true,
                        });
                    }

                    result = OnboardingState(false);
                    return true;

                case "onboarding_skip":
                    // With no id the current card is skipped. With no current card either, null is
                    // passed on.
                    Onboarding.FirstSteps.Skip((string)args["id"]
                                               ?? Onboarding.FirstSteps.Current?.Id);
                    result = OnboardingState(false);
                    return true;

                case "onboarding_dismiss":
                    Onboarding.FirstSteps.Dismiss();
                    result = OnboardingState(false);
                    return true;

                case "onboarding_resume":
                    Onboarding.FirstSteps.Resume();
                    result = OnboardingState(false);
                    return true;

                case "onboarding_option":
                    // Flips the setting (or just reads it with no "on").
                    if (Onboarding.FirstSteps.Cfg == null)
                    {
                        throw new InvalidOperationException("the setting is not bound");
                    }

                    if (args["on"] != null)
                    {
                        // on must be a JSON boolean. Any other value fails the cast and leaves the
                        // setting as it was.
                        Onboarding.FirstSteps.Cfg.Value = (bool)args["on"];
                    }

                    result = OnboardingState(false);
                    return true;

                case "onboarding_guide":
                    // Opens the guide synchronously and refreshes once (the panel's own
                    // Tick) so the numbers read at once.
                    UI.AdventureGuidePanel.Open(7);
                    // Tick runs after Open so that the row and selection fields below are filled
                    // for this call.
                    UI.AdventureGuidePanel.Tick();
                    result = new
                    {
                        open = UI.AdventureGuidePanel.IsOpen,
                        tab = UI.AdventureGuidePanel.Tab,
                        rows = UI.AdventureGuidePanel.ShownRows,
                        topics = Onboarding.FirstSteps.Topics.Count,
                        selected = UI.AdventureGuidePanel.ShownSelected,
                    };
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Level is read after any change the command made, so the report shows the result of that
        /// command.
        /// </summary>
        static object OnboardingState(bool texts) => new
        {
            state = Onboarding.FirstSteps.State(),
            level = ProgressionData.Get(Me).Level,
            // The whole course, in order.
            topics = Onboarding.FirstSteps.Topics.Select(t => new
            {
                id = t.Id,
                title = t.Title,
                group = t.Group,
                // The body as the card would show it now.
                lines = texts ? t.Lines().ToArray() : null,
            }).ToArray(),
            // Which cards are built into the scene.
            cards = Onboarding.FirstSteps.CardIds,
            // Card-offering quests: accepted, or not.
            quests = new[] { "q_tour_post", "q_tour_trade", "q_tour_trade2" }
                .Select(id => Quests.QuestManager.Get(id) != null).ToArray(),
        };
    }
}
