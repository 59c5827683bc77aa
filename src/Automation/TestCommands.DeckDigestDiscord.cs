/*
 * Gives automation commands that change and read the local player's state: vitals, buffs, time
 * scale, stat sheets and spec mastery bonuses. It also routes string commands for the name
 * generator, Steam Deck keyboard probes, UI button clicks, the character creator, the realm
 * digest, Discord presence and highlights, guilds, festivals and voice channels. Each TryHandle
 * method returns false for a command it does not know, so a caller can try the next handler, and
 * returns true with an anonymous result object when it handles one. The stat readbacks call
 * StatCalculator.Invalidate before reading, so they don't reuse a cached sheet. The voice commands
 * share the static DiscordOpen.TestInstalled override.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Events;
using ValheimMMO.Guilds;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.UI;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // ----------------------------------------------- vitals and speed

        private static object Set(JObject args)
        {
            // Every argument is optional and only keys present in args are applied, in the order
            // below. When both health and healthPct are given, healthPct wins because it is
            // applied second.
            var p = Me;

            if (args["health"] is not null) p.SetHealth((float)args["health"]);
            // The fraction is clamped to 0..1 before scaling, so with a max of 200, 0.5 gives 100
            // and 1.7 gives a full 200.
            if (args["healthPct"] is not null) p.SetHealth(p.GetMaxHealth() * Mathf.Clamp01((float)args["healthPct"]));
            // Stamina is written straight into the private m_stamina field through Harmony's
            // Traverse. The fraction is clamped to 0..1 and scaled by max stamina, the same way
            // healthPct is.
            if (args["staminaPct"] is not null) Traverse.Create(p).Field("m_stamina").SetValue(p.GetMaxStamina() * Mathf.Clamp01((float)args["staminaPct"]));
            // The class resource is clamped to 0..ClassResource.Max, so with a Max of 100 a
            // request of 150 stores 100 and -5 stores 0.
            if (args["resource"] is not null) ClassResource.Current = Mathf.Clamp((float)args["resource"], 0f, ClassResource.Max);
            // Cooldowns are reset only when the flag is true; cooldowns:false does nothing.
            if (args["cooldowns"] is not null && (bool)args["cooldowns"]) AbilityRunner.ResetCooldowns();
            if (args["god"] is not null) p.SetGodMode((bool)args["god"]);
            if (args["pvp"] is not null) p.SetPVP((bool)args["pvp"]);
            // The numbers for immune and guardian are cast to float and passed to Buffs.Add
            // unchanged, under the buff keys bifrost and guardianspirit.
            if (args["immune"] is not null) Buffs.Add("bifrost", (float)args["immune"]);
            if (args["guardian"] is not null) Buffs.Add("guardianspirit", (float)args["guardian"]);
            // The nullable cast turns a missing key into null, so an absent or false clearBuffs
            // leaves buffs alone.
            if ((bool?)args["clearBuffs"] == true)
            {
                Buffs.Clear();
                // The stat cache is invalidated after clearing, so the next stat read is computed
                // again rather than served from the cached sheet.
                StatCalculator.Invalidate();
            }
            if (args["timeScale"] is not null)
            {
                // The scale is clamped to 0.1..8, so 20 becomes 8 and 0 becomes 0.1.
                // SimTimeScale.Scale is set first and Unity's Time.timeScale is copied from it, so
                // both hold the same value.
                SimTimeScale.Scale = Mathf.Clamp((float)args["timeScale"], 0.1f, 8f);
                Time.timeScale = SimTimeScale.Scale;
            }

            // The readback is taken after every change above, so the caller sees their effect. All
            // values except timeScale are rounded to one decimal place.
            return new
            {
                timeScale = Time.timeScale,
                health = Math.Round(p.GetHealth(), 1),
                healthMax = Math.Round(p.GetMaxHealth(), 1),
                resource = Math.Round(ClassResource.Current, 1),
                stamina = Math.Round(p.GetStamina(), 1),
                staminaMax = Math.Round(p.GetMaxStamina(), 1)
            };
        }

        // ------------------------------------------------ stat readbacks

        private static object StatSheetOf()
        {
            // Invalidate first, so the sheet reflects the player as they are now and not a cached
            // computation.
            StatCalculator.Invalidate();
            var sheet = StatCalculator.Get(Me);
            var result = new Dictionary<string, object>();
            // Each StatType is read by casting the indices 0..StatSheet.Count-1, and its enum name
            // is used as the key. This relies on the stat enum values running contiguously from 0.
            for (var i = 0; i < StatSheet.Count; i++)
            {
                result[((StatType)i).ToString()] = sheet[(StatType)i];
            }
            // Derived ratings are computed from the same sheet and added after the raw stats.
            result["CritChance"] = StatCalculator.CritChance(sheet);
            result["Haste"] = StatCalculator.Haste(sheet);
            result["SpellCritChance"] = StatCalculator.SpellCritChance(sheet);
            // Spirit feeds two figures: a Spirit of 20 reports 30 for out-of-combat mana regen and
            // 0.4 for health regen per second.
            result["SpiritManaRegenOutOfCombatPct"] = sheet[StatType.Spirit] * 1.5f;
            result["SpiritHealthRegenPctPerSec"] = sheet[StatType.Spirit] * 0.02f;
            // The weight key is computed once and used for both the key field and its text.
            var specKey = StatWeights.KeyFor(Me);
            result["Spec"] = SpecMastery.Spec(Me);
            result["SpecWeightsKey"] = specKey;
            result["SpecWeights"] = StatWeights.TextFor(specKey);
            result["SpecMastery"] = SpecMastery.Current(Me);
            return result;
        }

        private static object SpecMasteryInfo()
        {
            // Recompute the sheet, so the bonuses below follow the current mastery points.
            StatCalculator.Invalidate();
            var player = Me;
            var spec = SpecMastery.Spec(player);
            // The effect figures call SpecMastery with fixed ability or DoT names, and with the
            // fixed 1.1f argument for markTaken, so a test can compare each one before and after
            // spending a point.
            return new
            {
                spec,
                points = SpecMastery.Points(player),
                perPoint = SpecMastery.PerPoint(spec),
                // Live bonuses, so the automation can see a point move the numbers.
                current = SpecMastery.Current(player),
                statWeightsKey = StatWeights.KeyFor(player),
                statWeights = StatWeights.TextFor(StatWeights.KeyFor(player)),
                effects = new
                {
                    rageGain = SpecMastery.RageGain(player),
                    blockPower = SpecMastery.BlockPower(player),
                    battleCryDuration = SpecMastery.BattleCryDuration(player),
                    battleCryStrength = SpecMastery.BattleCryStrength(player),
                    trapDamage = SpecMastery.TrapDamage(player),
                    markTaken = SpecMastery.MarkTaken(player, 1.1f),
                    markDuration = SpecMastery.MarkDuration(player),
                    moveSpeed = SpecMastery.MoveSpeed(player),
                    aegisTakenMultiplier = SpecMastery.AbsorbMultiplier(player, "Aegis Rune"),
                    healBonus = SpecMastery.HealBonus(player),
                    runeStrikeDamage = SpecMastery.AbilityDamage(player, "Rune Strike"),
                    cleanseShock = SpecMastery.DotMultiplier(player, null),
                    spiritWardTaken = SpecMastery.AbsorbMultiplier(player, "Spirit Ward"),
                    igniteDamage = SpecMastery.DotMultiplier(player, "Ignite"),
                    fireboltDamage = SpecMastery.AbilityDamage(player, "Firebolt"),
                    slowDuration = SpecMastery.SlowDuration(player),
                    shellTaken = SpecMastery.AbsorbMultiplier(player, "Rime Shell"),
                    lightningSpells = SpecMastery.LightningSpells(player),
                    chainCooldown = SpecMastery.CooldownMultiplier(player, "Chain Lightning")
                }
            };
        }

        private static object GuardTest()
        {
            // Recompute the sheet after the test sets Guard(-Rating): without this the
            // cached pre-set sheet is reused.
            StatCalculator.Invalidate();
            var sheet = StatCalculator.Get(Me);
            // Guard is reported as a float next to the three values derived from it. The live
            // blocking flag lets a test compare a blocking and a non-blocking player.
            return new
            {
                guard = (float)sheet[StatType.Guard],
                blockPower = StatCalculator.GuardBlockPower(sheet),
                staggerTaken = StatCalculator.GuardStaggerTaken(sheet),
                blockingTaken = StatCalculator.GuardBlockingTaken(sheet),
                blocking = Me.IsBlocking()
            };
        }

        /// <summary>Name generator, Steam Deck keyboard, button and character creator automation commands.</summary>
        private static bool TryHandleDeck(string cmd, JObject args, out object result)
        {
            // Result stays null whenever the method returns false for a command it does not
            // handle.
            result = null;
            switch (cmd)
            {
                case "namegen":
                {
                    // The count defaults to 200 and is clamped to 1..5000, so 0 becomes 1 and
                    // 10000 becomes 5000. Because at least one name is always made, Min and Max
                    // below never run on an empty sequence.
                    var count = Mathf.Clamp((int?)args["count"] ?? 200, 1, 5000);
                    // A valid name is 3 to 16 ASCII letters, with no spaces, digits or accents.
                    var rule = new Regex("^[A-Za-z]{3,16}$");
                    var names = Enumerable.Range(0, count).Select(_ => NameGen.Random(null)).ToArray();
                    // The distinct count ignores case, while the invalid list is deduplicated with
                    // the default case-sensitive comparer. The sample is the first 12 generated
                    // names.
                    result = new
                    {
                        count,
                        distinct = names.Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                        // There should be no rejects.
                        invalid = names.Where(n => !rule.IsMatch(n)).Distinct().ToArray(),
                        shortest = names.Min(n => n.Length),
                        longest = names.Max(n => n.Length),
                        sample = names.Take(12).ToArray()
                    };
                    return true;
                }

                case "steam_keyboard":
                {
                    // The mod's own Deck detection is reported next to what Steamworks says, so
                    // the two can be compared.
                    var deck = Settings.IsSteamRunningOnSteamDeck();
                    var initialized = SteamManager.Initialized;
                    var bigPicture = false;
                    var steamSaysDeck = false;
                    // Both Steam flags stay false unless Steam is initialized, and any exception
                    // from the Steamworks calls leaves them false.
                    try
                    {
                        if (initialized)
                        {
                            bigPicture = Steamworks.SteamUtils.IsSteamInBigPictureMode();
                            steamSaysDeck = Steamworks.SteamUtils.IsSteamRunningOnSteamDeck();
                        }
                    }
                    catch (Exception)
                    {
                        // The automation build may have no Steam at all.
                    }
                    // Counts every SteamKeyboard component in the scene, including those on
                    // inactive objects.
                    var active = UnityEngine.Object.FindObjectsByType<ValheimMMO.UI.SteamKeyboard>(FindObjectsInactive.Include, FindObjectsSortMode.None).Length;
                    result = new
                    {
                        usable = ValheimMMO.UI.SteamKeyboard.Usable,
                        steamReady = initialized,
                        bigPicture,
                        steamSaysDeck,
                        detectedDeck = deck,
                        active
                    };
                    return true;
                }

                case "ui_click":
                {
                    var label = (string)args["label"];
                    // Only active, enabled, interactable buttons are considered. The first non-empty
                    // legacy Text (a class card's empty slot labels come before its name) is
                    // preferred over TMP text, the match ignores case, and with
                    // FindObjectsSortMode.None the first match among duplicates is in no
                    // guaranteed order.
                    var target = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                        .Where(b => b.isActiveAndEnabled && b.interactable)
                        .FirstOrDefault(b => string.Equals(b.GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text).FirstOrDefault(t => !string.IsNullOrEmpty(t))
                                                           ?? b.GetComponentInChildren<TMPro.TMP_Text>()?.text, label, StringComparison.OrdinalIgnoreCase));
                    // When no button matches, the command fails with the requested label in the
                    // message.
                    if (target == null)
                    {
                        throw new ArgumentException("no visible button '" + label + "'");
                    }
                    // The click runs before the id is built, so the id is the path the clicked
                    // button had when it was found.
                    target.onClick.Invoke();

                    // The id tells real screens apart: the label alone can match stray buttons.
                    var id = target.name;
                    // Builds the path by prepending each parent up to the root: a button Go under
                    // Panel under Canvas gives Canvas/Panel/Go.
                    for (var t = target.transform.parent; t != null; t = t.parent) id = t.name + "/" + id;
                    result = new { clicked = label, id };
                    return true;
                }

                case "creator_open":
                {
                    // Opening the creator needs the main menu's FejdStartup instance; otherwise it
                    // throws.
                    if (FejdStartup.instance == null)
                    {
                        throw new InvalidOperationException("not in the main menu");
                    }
                    // The character select screen is activated before OnCharacterNew is called.
                    // The state that follows shows whether the new character panel actually
                    // appeared.
                    FejdStartup.instance.m_characterSelectScreen.SetActive(true);
                    FejdStartup.instance.OnCharacterNew();
                    result = CreatorState();
                    return true;
                }

                case "creator_state":
                    result = CreatorState();
                    return true;

                case "creator_cancel":
                {
                    // Cancel does not throw outside the main menu; it just reports the state,
                    // which then shows as not shown.
                    if (FejdStartup.instance != null)
                    {
                        FejdStartup.instance.m_newCharacterPanel.SetActive(false);
                        FejdStartup.instance.m_characterSelectScreen.SetActive(false);
                    }
                    result = CreatorState();
                    return true;
                }

                default:
                    return false;
            }
        }

        /// <summary>Whether the character creator is showing, and its name box.</summary>
        private static object CreatorState()
        {
            // Each part is null-guarded, so outside the main menu shown and keyboard are false and
            // name is null.
            var fejd = FejdStartup.instance;
            // shown needs the panel to be active in the hierarchy, not only active itself. The
            // random-name check looks only at the first legacy Text under each active button and
            // compares it to Random name, ignoring case.
            return new
            {
                shown = fejd != null && fejd.m_newCharacterPanel != null && fejd.m_newCharacterPanel.activeInHierarchy,
                name = fejd?.m_csNewCharacterName?.text,
                keyboard = fejd?.m_csNewCharacterName != null
                           && fejd.m_csNewCharacterName.GetComponent<ValheimMMO.UI.SteamKeyboard>() != null,
                hasRandomNameButton = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                    .Any(b => b.isActiveAndEnabled
                              && string.Equals(b.GetComponentInChildren<UnityEngine.UI.Text>()?.text, "Random name",
                                  StringComparison.OrdinalIgnoreCase))
            };
        }

        private static bool TryHandleDigest(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "digest_set":
                {
                    // on defaults to true and clear to false. The summary is read right after, so
                    // the caller sees the digest's line after the change.
                    RealmDigest.SetForTest((bool?)args["on"] ?? true, (bool?)args["clear"] ?? false);
                    // Report back what the digest will say.
                    result = new
                    {
                        enabled = RealmDigest.Enabled,
                        summary = RealmDigest.Summary()
                    };
                    return true;
                }

                case "digest_name":
                {
                    // Override the name the digest reports.
                    RealmDigest.NameForTest((string)args["name"], (bool?)args["on"] ?? true);
                    result = new { ok = true };
                    return true;
                }

                case "digest_record":
                {
                    // Feed synthetic events straight into the recorder, so a test
                    // can check the summary line.
                    var count = (int?)args["count"] ?? 1;
                    // names is optional; a missing list becomes an empty array.
                    var names = args["names"] == null ? Array.Empty<string>() : args["names"].ToObject<string[]>();
                    // The same event is recorded count times (default 1). A count of 0 or less
                    // records nothing. An unknown or missing what also records nothing, but the
                    // summary is still returned.
                    for (var i = 0; i < count; i++)
                    {
                        switch ((string)args["what"])
                        {
                            case "boss":
                                // Boss kills are recorded with ZDOID.None as the id.
                                RealmDigest.OnBossKilled(ZDOID.None, (string)args["name"], names);
                                break;
                            case "dungeon":
                                // tier defaults to 0 and seconds to 300.
                                RealmDigest.OnDungeonCleared((string)args["name"], (int?)args["tier"] ?? 0,
                                    (float?)args["seconds"] ?? 300f, names);
                                break;
                            case "event":
                                RealmDigest.OnEventWon();
                                break;
                            case "death":
                                // A death with no name is recorded under Tester.
                                RealmDigest.OnDeath((string)args["name"] ?? "Tester");
                                break;
                        }
                    }
                    result = new { feel = RealmDigest.Summary() };
                    return true;
                }

                case "digest_report":
                {
                    result = RealmDigest.Report(args);
                    return true;
                }

                case "digest_week":
                {
                    // unix is optional; without it the current UTC time in Unix seconds is used,
                    // so a test can ask for the week start of any fixed moment.
                    var now = args["unix"]?.Value<long?>() ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    result = new { start = RealmDigest.WeekStart(now) };
                    return true;
                }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Discord presence, highlight, guild, festival and voice channel automation commands.
        /// </summary>
        private static bool TryHandleDiscord(string cmd, JObject args, out object result)
        {
            // Result stays null whenever the method returns false for a command it does not
            // handle.
            result = null;
            switch (cmd)
            {
                case "presence_state":
                {
                    result = DiscordPresence.Status();
                    return true;
                }

                case "presence_realm":
                {
                    // A missing name sets the joined realm name to an empty string, not null.
                    LobbyClient.JoinedRealmName = (string)args["name"] ?? "";
                    result = new { realm = LobbyClient.JoinedRealmName };
                    return true;
                }

                // Defaults are kind item, an empty name, text Test item and number 3.
                case "highlight_add":
                {
                    // Put a synthetic entry in the highlight list.
                    result = new
                    {
                        added = Highlights.TestAdd((string) args["kind"] ?? "item", (string) args["name"] ?? "",
                            (string) args["text"] ?? "Test item", (int?) args["number"] ?? 3)
                    };
                    return true;
                }

                case "highlight_list":
                {
                    // Highlights are listed from the after value, which defaults to 0, with 50 as
                    // the fixed second argument, and copied to an array.
                    result = new { items = Highlights.After((long?) args["after"] ?? 0, 50).ToArray() };
                    return true;
                }

                case "guild_recruiting_list":
                    result = GuildDiscord.Recruiting();
                    return true;

                // op defaults to info, and character and arg default to empty strings. The source
                // passed to GuildDiscord.Act is test.
                case "guild_act":
                {
                    // Run a guild command on the server the way the bot bridge would,
                    // acting as the named character.
                    result = GuildDiscord.Act((string) args["character"] ?? "", (string) args["op"] ?? "info",
                        (string) args["arg"] ?? "", "test");
                    return true;
                }

                case "guild_apply":
                {
                    // Missing character, guild or message become empty strings. The two trailing
                    // arguments are fixed at test and an empty string.
                    result = GuildDiscord.Apply((string) args["character"] ?? "", (string) args["guild"] ?? "",
                        (string) args["message"] ?? "", "test", "");
                    return true;
                }

                case "festival_list":
                {
                    // Lists festivals for the next days value, 60 by default.
                    result = new { items = GameCalendar.Festivals((int?) args["days"] ?? 60) };
                    return true;
                }

                case "presence_preview":
                {
                    // connectable is true when ApplicationId returns non-null. appId is whatever
                    // that call writes to its out parameter.
                    result = new
                    {
                        payload = DiscordPresence.Build(),
                        connectable = DiscordPresence.ApplicationId(out var appId) != null,
                        appId
                    };
                    return true;
                }

                case "voice_state":
                {
                    // What the overlay is drawing, and what it last heard back.
                    result = new
                    {
                        view = DiscordLinkClient.View,
                        version = DiscordLinkClient.Version,
                        found = DiscordLinkClient.Found,
                        log = DiscordLinkClient.Log.ToArray(),
                        lastOpened = DiscordLinkClient.LastOpened,
                        // The server's own record, when this build hosts one.
                        server = DiscordLinkServer.Active ? DiscordLinkServer.State() : null
                    };
                    return true;
                }

                case "voice_request":
                {
                    // Ask for the view, or ask where to open or join.
                    DiscordLinkClient.Request((string) args["op"] ?? "state", (string) args["arg"] ?? "");
                    result = new { op = (string) args["op"] ?? "state" };
                    return true;
                }

                case "voice_open":
                {
                    // Open the party's or the guild's voice channel, optionally
                    // overriding whether the app counts as installed.
                    var view = DiscordLinkClient.View;
                    // kind guild picks the guild channel; any other kind, or none, picks the party
                    // channel. With no view yet, the target is null.
                    var target = (string) args["kind"] == "guild" ? view?.Guild : view?.Party;
                    // An explicit installed flag sets the override. system:true clears it back to
                    // null. With neither, the earlier override stays. Unlike voice_link, this
                    // override is not reset afterwards.
                    if (args["installed"] != null) DiscordOpen.TestInstalled = (bool) args["installed"];
                    else if ((bool?) args["system"] == true) DiscordOpen.TestInstalled = null;

                    // OpenVoice is called with true as its second argument. LastOpened is read
                    // after that call, so it reflects this attempt.
                    result = new
                    {
                        handled = DiscordLinkClient.OpenVoice(target, true),
                        lastOpened = DiscordLinkClient.LastOpened,
                        deepLink = DiscordOpen.AppLink(target?.Url),
                        url = target?.Url
                    };
                    return true;
                }

                case "voice_link":
                {
                    // The launcher's probes on their own: the deep link, the link it
                    // would choose, and whether the app counts as installed.
                    var url = (string) args["url"];

                    // The override is set only for the probes below. The finally block clears it
                    // to null even if a probe throws.
                    DiscordOpen.TestInstalled = args["installed"] == null ? (bool?) null : (bool) args["installed"];

                    try
                    {
                        result = new
                        {
                            deepLink = DiscordOpen.AppLink(url),
                            url = DiscordOpen.Choose(url),
                            isUrl = DiscordLinkClient.IsChannelUrl(url),
                            installed = DiscordOpen.Installed()
                        };
                    }
                    finally { DiscordOpen.TestInstalled = null; }
                    return true;
                }

                case "voice_check":
                {
                    // The server's own channel rules, acting as the named character.
                    if (!DiscordLinkServer.Active) throw new InvalidOperationException("the Discord link server is not running here");
                    // as is required; the throw expression fails the command when it is missing.
                    var character = (string) args["as"] ?? throw new ArgumentException("as: the character to act as");
                    // Handle runs before View is read, so the view reflects any change the request
                    // made.
                    result = new
                    {
                        refusal = DiscordLinkServer.Handle(character, (string) args["op"] ?? "",
                            (string) args["arg"] ?? ""),
                        view = DiscordLinkServer.View(character)
                    };
                    return true;
                }

                case "voice_sync":
                {
                    // The whole argument object is passed to AdminSync as it is.
                    result = DiscordLinkServer.AdminSync(args);
                    return true;
                }

                case "voice_find":
                {
                    // As with voice_check, this only works where the link server runs, and it
                    // needs the character to act as.
                    if (!DiscordLinkServer.Active) throw new InvalidOperationException("the Discord link server is not running here");
                    result = new { found = DiscordLinkServer.Find((string) args["as"] ?? throw new ArgumentException("as: the character to act as")) };
                    return true;
                }

                default:
                    return false;
            }
        }
    }
}
