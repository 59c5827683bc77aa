using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// Resting in a bed at night. Vanilla sleeping is switched off: lying in a bed at night for a
    /// while gives the Rested effect, a comfort bonus and rested XP. With a character server the
    /// client reports that it is lying in bed and the server keeps the rested bank; without one the
    /// client accrues the bank itself.
    /// </summary>
    [HarmonyPatch]
    public static class BedRest
    {
        /// <summary>Client to server, on the player: he is lying in a bed / has got up.</summary>
        public const string BeatRpc = "ValheimMMO_BedRest";
        /// <summary>Server to client: the rested bank.</summary>
        public const string BankRpc = "ValheimMMO_BedRestBank";

        private static bool _lying;
        private static bool _active;
        private static bool _toldDay;
        private static bool _beating;
        private static float _since;
        private static float _nextBeat;
        private static float _nextRefresh;
        private static float _lastTick;
        private static double _carry;

        private static ZRoutedRpc _rpcOn;
        private static Localization _worded;
        private static string _wordedLanguage;

        public static bool Active { get { return _active; } }
        public static bool Lying { get { return _lying; } }
        /// <summary>How long he has lain in it, on his own clock.</summary>
        public static float LyingSeconds { get { return _lying ? Time.time - _since : 0f; } }
        public static string LastWhy { get { return _lastWhy; } }

        /// <summary>How long he has to lie before he is resting.</summary>
        public static float MinSeconds { get { return Mathf.Max(0f, RestedXp.BedMinSeconds == null ? 20f : RestedXp.BedMinSeconds.Value); } }
        /// <summary>The bonus to comfort while resting.</summary>
        public static int ComfortBonus { get { return Mathf.Max(0, RestedXp.BedComfortBonus == null ? 2 : RestedXp.BedComfortBonus.Value); } }
        /// <summary>The percent of the level's XP that accrues for every minute of rest.</summary>
        public static float PercentPerMinute { get { return Mathf.Max(0f, RestedXp.BedPercentPerMinute == null ? 0.5f : RestedXp.BedPercentPerMinute.Value); } }

        /// <summary>Whether it is night.</summary>
        public static bool NightNow()
        {
            return EnvMan.instance != null && EnvMan.IsNight();
        }

        /// <summary>
        /// Rested XP per second of rest at a level: a share of the XP to the next level. Zero at
        /// level 60 and when rested XP is off.
        /// </summary>
        public static double XpPerSecond(int level)
        {
            // PercentPerMinute / 100 makes a share and / 60 makes it per second, so the divisor is
            // 6000. For example, 0.5 % a minute with 10,000 XP to the next level gives 0.8333 XP a
            // second, or 50 XP a minute.
            return RestedXp.On && level < 60 ? PercentPerMinute / 6000.0 * XpSystem.XpToNextRaw(level) : 0.0;
        }

        // ---------------------------------------------------------------- the night

        [HarmonyPatch(typeof(Game), "UpdateSleeping")]
        [HarmonyPrefix]
        private static bool Game_UpdateSleeping()
        {
            // Returning false skips the vanilla method entirely, so the game never runs its own
            // sleep check.
            return false;
        }

        [HarmonyPatch(typeof(Game), "EverybodyIsTryingToSleep")]
        [HarmonyPostfix]
        private static void Game_Everybody(ref bool __result)
        {
            // Nobody counts as trying to sleep, so the night is never skipped.
            __result = false;
        }

        [HarmonyPatch(typeof(Game), "SleepStart")]
        [HarmonyPrefix]
        private static bool Game_SleepStart()
        {
            return false;
        }

        // Putting a player to sleep is refused; waking him is not.
        [HarmonyPatch(typeof(Player), "SetSleeping")]
        [HarmonyPrefix]
        private static bool Player_SetSleeping(Player __instance, bool sleep)
        {
            // The vanilla method runs only for sleep == false, so a player can still be woken.
            return !sleep;
        }

        private static readonly MethodInfo AddWord = AccessTools.Method(typeof(Localization), "AddWord");

        /// <summary>
        /// The message when you reach for a bed in the daytime, added once per Localization instance
        /// and language.
        /// </summary>
        private static void Word()
        {
            Localization loc = Localization.instance;
            if (loc == null || AddWord == null)
            {
                return;
            }
            string language = loc.GetSelectedLanguage();
            // The word is added again whenever the Localization instance or its selected language
            // differs from the last time.
            if (ReferenceEquals(_worded, loc) && _wordedLanguage == language)
            {
                return;
            }
            _worded = loc;
            _wordedLanguage = language;
            AddWord.Invoke(loc, new object[] { "msg_cantsleep", "You can only rest in a bed at night" });
        }

        // Resting adds to the local player's comfort level.
        [HarmonyPatch(typeof(Player), "GetComfortLevel")]
        [HarmonyPostfix]
        private static void Player_GetComfortLevel(Player __instance, ref int __result)
        {
            if (_active && __instance == Player.m_localPlayer)
            {
                // Only the local player's comfort is raised, since _active describes this client
                // alone.
                __result = __result + ComfortBonus;
            }
        }

        /// <summary>Whether the character server keeps the rested bank.</summary>
        private static bool ServerDecides { get { return CharacterClient.Active; } }

        // ---------------------------------------------------------------- the client

        public static void Tick()
        {
            Word();

            // The bank RPC is registered once for every routed RPC instance.
            if (ZRoutedRpc.instance != null && !ReferenceEquals(_rpcOn, ZRoutedRpc.instance))
            {
                _rpcOn = ZRoutedRpc.instance;
                // A new routed RPC instance has no handlers, so without this the bank from the
                // server would be dropped.
                _rpcOn.Register<long>(BankRpc, RPC_Bank);
            }

            Player p = Player.m_localPlayer;
            // The first tick, or a long stall, would otherwise give a huge dt. Clamping to at most
            // 1 s caps the XP one frame can accrue.
            float dt = Mathf.Clamp(Time.time - _lastTick, 0f, 1f);
            _lastTick = Time.time;

            if (p == null || p.IsDead() || !p.InBed())
            {
                if (_lying)
                {
                    // With no player or a dead one the message is null, so End shows nothing.
                    End(p, p != null && !p.IsDead() ? "You get up" : null);
                }
                return;
            }

            if (!_lying)
            {
                _lying = true;
                // _nextBeat = 0 makes the first report go out on this same tick when a server
                // decides.
                _since = Time.time;
                _toldDay = false;
                _carry = 0d;
                _nextBeat = 0f;
            }

            bool night = NightNow();
            // Combat is checked every tick but only acts at night. In daytime the day message
            // takes precedence.
            bool broken = LogoutGuard.InCombat(p, out string why);
            if (!night)
            {
                // The night ended under him: resting ends, but he stays in his bed.
                if (_active)
                {
                    End(p, "The night is over", true);
                }
                if (!_toldDay)
                {
                    _toldDay = true;
                    p.Message(MessageHud.MessageType.TopLeft, "You can only rest in a bed at night");
                }
                return;
            }

            if (broken)
            {
                if (_active)
                {
                    End(p, "Your rest is broken (" + why + ")", true);
                }
                // Beat(false) sends only if "lying" was last reported, so lingering combat sends
                // one "got up", not one per tick.
                Beat(false);
                return;
            }

            // With a server, he reports that he is lying in bed.
            if (ServerDecides)
            {
                // A report goes at once after a break or at first, then every BeatEvery seconds.
                if (!_beating || Time.time >= _nextBeat)
                {
                    Beat(true);
                }
            }

            if (!_active)
            {
                // The wait counts from when he lay down, and End with keepLying leaves _since
                // alone. Time lain in daytime or in combat therefore counts, and a broken rest can
                // resume at once.
                if (Time.time - _since < MinSeconds)
                {
                    return;
                }
                _active = true;
                _lastWhy = "";
                p.Message(MessageHud.MessageType.TopLeft, "<color=#9fc6ff>You rest: Well rested, rested XP building up</color>");
                // Zero makes the Rested effect apply on this first resting tick.
                _nextRefresh = 0f;
            }

            if (Time.time >= _nextRefresh)
            {
                // Valheim's own Rested effect, refreshed while resting.
                _nextRefresh = Time.time + RefreshEvery;
                p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true, 0, 0f, -1);
            }

            // Without a server, the client accrues the bank itself.
            if (!ServerDecides)
            {
                Accrue(p, dt);
            }
        }

        private static string _lastWhy = "";

        /// <summary>Adds the rested XP for dt seconds of rest, up to the cap.</summary>
        private static void Accrue(Player p, float dt)
        {
            // Remainders carry over, so the integer bank fills smoothly.
            _carry += XpPerSecond(ProgressionData.Get(p).Level) * dt;
            // Example: at 0.8333 XP/s and about 60 fps, _carry passes 1 after roughly 1.2 s and
            // one XP is banked.
            if (_carry < 1.0)
            {
                return;
            }
            long step = (long)_carry;
            // The whole part leaves _carry even when the bank is already full, so nothing piles up
            // at the cap.
            _carry -= step;

            long bank = RestedXp.Bank(p);
            long cap = RestedXp.Cap(ProgressionData.Get(p).Level, Saga.RestedCapFactor(p));
            if (bank >= cap)
            {
                return;
            }
            // Clamped so the last step never pushes the bank past the cap.
            RestedXp.SetBank(p, Math.Min(cap, bank + step));
        }

        // keepLying: resting ends, but he is still lying in his bed.
        private static void End(Player p, string message, bool keepLying = false)
        {
            // Captured before clearing, so the message shows only when resting had actually been
            // active. "You get up" stays silent if he lay less than MinSeconds.
            bool was = _active;
            _active = false;
            if (!keepLying)
            {
                _lying = false;
            }
            _lastWhy = message ?? "";
            Beat(false);
            if (was && p != null && message != null)
            {
                p.Message(MessageHud.MessageType.TopLeft, message);
            }
        }

        private static void Beat(bool lying)
        {
            if (!ServerDecides || ZRoutedRpc.instance == null)
            {
                return;
            }
            // Getting up is reported once, not every few seconds while standing.
            if (!lying && !_beating)
            {
                return;
            }
            // The next beat is always BeatEvery after any report, including a "got up" one.
            _beating = lying;
            _nextBeat = Time.time + BeatEvery;
            ZPackage pkg = new ZPackage();
            pkg.Write(lying);
            // This overload routes the call to the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(BeatRpc, pkg);
        }

        private static void RPC_Bank(long sender, long bank)
        {
            ZNetPeer server = ZNet.instance?.GetServerPeer();
            // Only the server's peer may set the bank. Values from anyone else are ignored.
            if (server == null || sender != server.m_uid)
            {
                return;
            }
            if (Player.m_localPlayer != null)
            {
                RestedXp.SetBank(Player.m_localPlayer, bank);
            }
        }

        private const float BeatEvery = 5f;
        private const float RefreshEvery = 30f;
    }

    /// <summary>Achievements that can only be earned while the realm is in its beta.</summary>
    public static class BetaAchievements
    {
        public const string Category = "Beta";

        private static ConfigEntry<bool> _on;

        public static void Bind(ConfigFile config)
        {
            _on = ServerConfig.Bind(config, "Achievements", "BetaPhase", true,
                "The realm is in its beta: beta achievements can be earned (played in the beta, max level in the beta...). Turn off at launch; earned ones are kept");
        }

        /// <summary>
        /// Unbound means off.
        /// </summary>
        public static bool On { get { return _on == null ? false : _on.Value; } }

        /// <summary>Out of beta, beta achievements that were not earned are hidden.</summary>
        public static bool HiddenFor(Player p, Achievements.Def a)
        {
            // Hidden only when all three hold. An earned beta achievement stays visible after
            // launch.
            return a.category == Category && !On && !Achievements.IsEarned(p, a.id);
        }

        // Ordinary counters mirrored under names the beta owns.
        private static readonly string[] Mirrored = { "level", "quests", "dungeons", "kill:Eikthyr",
                                                      "kill:gd_king", "party", "guild" };

        /// <summary>Updates the beta counters of a player.</summary>
        public static void Scan(Player p)
        {
            if (!On || p == null)
            {
                return;
            }
            Achievements.Reach(p, "beta", 1);

            foreach (string name in Mirrored)
            {
                // The mirrored values stop moving once the beta is off, because Scan returns
                // early.
                Achievements.Reach(p, "beta:" + name, Achievements.Counter(p, name));
            }

            int cap = OpenZones.LevelCap;
            if (ProgressionData.Get(p).Level >= cap)
            {
                Achievements.Reach(p, "beta:capped", 1);
            }

            // Max level in the classes: distinct classes capped over his other characters and this one.
            HashSet<string> classes = new HashSet<string>();
            string me = p.GetPlayerName();
            foreach (CharacterSummary c in CharacterClient.List)
            {
                // GM characters and the one named like this player are skipped. This character is
                // judged below from its live level.
                if (!c.Gm && c.Name != me && c.Level >= cap && !string.IsNullOrEmpty(c.ClassId))
                {
                    classes.Add(c.ClassId);
                }
            }
            string mine = ClassRegistry.Of(p)?.Id ?? null;
            if (ProgressionData.Get(p).Level >= cap && !string.IsNullOrEmpty(mine))
            {
                classes.Add(mine);
            }
            // Distinct class ids: two capped characters of one class count once.
            Achievements.Reach(p, "beta:cappedclasses", classes.Count);

            // Played in the beta, counted in days: once per UTC day, however often the scan runs.
            long today = DateTime.UtcNow.Date.Ticks / TimeSpan.TicksPerDay;
            if (Achievements.Counter(p, "beta:lastday") != today)
            {
                Achievements.Reach(p, "beta:lastday", today);
                // Days rise by one per new UTC day, however many scans run that day.
                Achievements.Count(p, "beta:days", 1);
            }
        }

        /// <summary>A bug report was sent: counted in the beta only.</summary>
        public static void BugSent(Player p)
        {
            if (!On)
            {
                return;
            }
            Achievements.Count(p, "beta:bugs", 1);
        }
    }
}
