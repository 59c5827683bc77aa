using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Quests;
using ValheimMMO.Professions;
using ValheimMMO.Progression;
using ValheimMMO.UI;

namespace ValheimMMO.World
{
    /// <summary>
    /// Leaving, in a world that does not freeze: every way out of the game waits a while, and
    /// says so, unless the player is already safe.
    ///
    /// The server is told each step of the wait and answers with what happened to the character
    /// meanwhile; that answer is applied once the player is back in the world.
    /// </summary>
    [HarmonyPatch]
    public static class LogoutTimer
    {
        /// <summary>
        /// The length of every countdown. Each call to Show restarts it in full.
        /// </summary>
        public const float Seconds = 30f;

        /// <summary>
        /// Routed messages are matched by these names, so the other end must use the same strings.
        /// </summary>
        public const string StateRpc = "ValheimMMO_LogoutState";
        public const string ResultRpc = "ValheimMMO_LogoutResult";

        // The states exchanged with the server.
        public const int Cancelled = 0, Started = 1, Done = 2, LeavingNow = 3, Armor = 5, Applied = 6;

        static UiWindow _win;
        static Text _text;
        static bool _quit;
        static float _endsAt;
        static bool _leaving;
        static bool _early;   // the server was already told how the player left
        /// <summary>
        /// Lets WantsToQuit pass the application quit without opening a new countdown.
        /// </summary>
        static bool _allowQuit;
        static bool _hooked;
        static float _nextArmor;
        static ZRoutedRpc _rpcOn;
        /// <summary>
        /// Cancelled (0) means no answer is waiting.
        /// </summary>
        static int _pendingResult;
        static float _pendingHealth;

        // True for the whole countdown, while the window is up.
        static bool _counting;
        public static bool IsOpen { get { return _counting; } }
        public static bool Quitting { get { return _quit; } }

        public static float Left
        {
            // Zero whenever the window is closed, and never negative.
            get { return IsOpen ? Mathf.Max(0f, _endsAt - Time.time) : 0f; }
        }

        static bool OnRealm
        {
            get
            {
                return ZNet.instance != null && !ZNet.instance.IsServer() // alone there is nothing to wait for
                    && ZRoutedRpc.instance != null;
            }
        }

        /// <summary>null is a wait, and otherwise why there is no wait.</summary>
        public static string InstantReason(Player p)
        {
            // Off a realm or as a spirit, the exit is instant. Otherwise combat or being off the
            // ground forces the wait, and only a camp or resting at home skips it.
            if (p == null || !OnRealm) return "not on a realm";
            if (DeathSystem.IsSpirit(p) || p.IsDead()) return "a spirit";

            // Combat comes first: a fight always means a wait, wherever you are.
            if (LogoutGuard.InCombat(p, out string why)) return null;

            // Falling or jumping is not safe, so it waits even in a camp.
            bool safe = p.IsOnGround() || p.IsAttached() || p.IsSwimming();
            if (!safe) return null;

            if (Camps.IsInCamp(p.transform.position)) return "in a camp";

            if (RestedXp.Here(p).Where == "home") return "rested at home";

            return null;
        }

        #region the exits

        // LogoutYes and QuitYes are the two menu exits.
        [HarmonyPatch(typeof(Menu), nameof(Menu.OnLogoutYes))]
        [HarmonyPrefix]
        static bool Menu_OnLogoutYes(Menu __instance)
        {
            // Returning false skips the game's own handler, which runs only when Intercept let the
            // exit through.
            return !Intercept(__instance, false);
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.OnQuitYes))]
        [HarmonyPrefix]
        static bool Menu_OnQuitYes(Menu __instance)
        {
            return !Intercept(__instance, true);
        }

        static bool Intercept(Menu menu, bool quit)
        {
            Player p = Player.m_localPlayer;
            if (_leaving) // the timer is up and the game is saving: the click goes through at once
            {
                // Lets the application quit that follows pass WantsToQuit.
                if (quit) _allowQuit = true;
                return false;
            }

            string instant = InstantReason(p);
            if (instant != null)
            {
                // Done is sent at once, since there is no countdown to report.
                Send(LogoutTimer.Done);
                if (quit) _allowQuit = true;
                return false;
            }

            // Close the questions and the menu behind them before the countdown opens.
            if (menu != null)
            {
                menu.m_logoutDialog.gameObject.SetActive(false);
                menu.m_quitDialog.gameObject.SetActive(false);
                if (Menu.IsVisible()) menu.Hide();
            }

            Show(quit);
            return true;
        }

        /// <summary>
        /// Unity asks this on every application quit, including closing the window. Returning false
        /// keeps the game open, and the exit countdown starts instead.
        /// </summary>
        static bool WantsToQuit()
        {
            if (_allowQuit || _leaving) return true;
            try
            {
                if (Player.m_localPlayer == null) return true;

                if (InstantReason(Player.m_localPlayer) != null)
                {
                    Send(LogoutTimer.Done);
                    return true;
                }

                Show(true);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Logout timer: " + e.Message);
                return true; // a failing timer never traps the player in the game
            }
        }

        // However the logout comes, tell the server at the same moment.
        [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
        [HarmonyPrefix]
        static void Game_Logout()
        {
            // After Leave now, LeavingNow was already sent, so no Done follows.
            if (!_early) Send(LogoutTimer.Done);
            // From here on, every exit click and quit passes at once, and the armor reports stop.
            _leaving = true;
            Close();
        }

        #endregion

        #region the window

        /// <summary>Builds the window once and reuses it while it is alive.</summary>
        static void Show(bool quit)
        {
            _quit = quit;
            _endsAt = Time.time + Seconds;
            _counting = true;
            // The window is rebuilt only when missing or no longer alive; otherwise only its title
            // and text change.
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("LogoutTimer", 520f, 270f, Cancel, false, false, null, new Vector2(0.5f, 0.5f), new Vector2(0f, 120f));
                _text = UiKit.Fill(_win.NewContent(), "", TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 8f, 0f, 8f, 0f);
                _text.horizontalOverflow = HorizontalWrapMode.Wrap;
                _win.NewFooter();
                _win.FooterButton("Cancel", ButtonKind.Secondary, Cancel);
                _win.FooterButton("Leave now", ButtonKind.Danger, LeaveNow);
            }
            _win.SetTitle((quit ? "Exiting the game" : "Logging out"), null);
            Refresh();
            if (!_win.IsOpen) _win.Open();
            // Sent on every Show, so a repeated quit reports Started again, with a fresh wait.
            Send(LogoutTimer.Started);
        }

        static void Refresh()
        {
            if (_text == null) return;
            // Rounded up: 29.2 seconds left shows 30, and the last second shows 1, never 0.
            int left = Mathf.CeilToInt(Left);
            string why;
            // Combat only adds a warning here. It neither stops nor restarts the countdown.
            bool warned = Player.m_localPlayer != null && LogoutGuard.InCombat(Player.m_localPlayer, out why);
            string txt = (_quit ? "Exiting" : "Logging out") + " in " + Theme.Tint(left.ToString(), "#ffd47a") + " seconds.\n"
                + Theme.Tint("Your character stays in the world until then. Leave now, and it stays for the time that is left: creatures can still attack it.", "#ada18c")
                + (warned ? "\n" + Theme.Tint("You are in combat.", "#e65242") : "");
            if (_text.text != txt) _text.text = txt;
        }

        #endregion

        #region ending

        static void Cancel()
        {
            // Only a running countdown reports Cancelled, and not once the exit is under way.
            bool was = _counting;
            Close();
            if (was && !_leaving)
            {
                Send(LogoutTimer.Cancelled);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, (_quit ? "Exit cancelled" : "Logout cancelled"));
            }
        }

        static void LeaveNow()
        {
            // Reported before leaving. _early then keeps the logout prefix from also sending Done.
            Send(LogoutTimer.LeavingNow);
            _early = true;
            Leave();
        }

        static void Leave()
        {
            // Set before Application.Quit, so WantsToQuit lets the quit through instead of opening
            // a new countdown.
            _leaving = true;
            Close();
            if (_quit)
            {
                _allowQuit = true;
                Application.Quit();
            }
            else
            {
                Game.instance?.Logout(true, true); // the game's own, and its Logout prefix ends the timer there
            }
        }

        static void Close()
        {
            _counting = false;
            if (_win != null && _win.IsOpen) _win.Close();
        }

        #endregion

        #region the message to the server

        /// <summary>
        /// Called from the mod's root behaviour. Hooks the application quit once, registers the
        /// result message, applies a pending result and runs the countdown.
        /// </summary>
        public static void Tick()
        {
            // Hooked once for the whole process; the handler stays across sessions.
            if (!_hooked)
            {
                _hooked = true;
                Application.wantsToQuit += WantsToQuit;
            }

            // Called every frame, but Register does nothing until the RPC instance changes, so
            // each new connection registers again.
            if (ZNet.instance != null) Register();

            if (ZNet.instance == null || Player.m_localPlayer == null)
            {
                // Out of the session, the leaving flags and any pending answer are dropped. When
                // only the character is missing, a pending answer is kept for the next spawn.
                if (ZNet.instance == null)
                {
                    _leaving = false;
                    _early = false;
                    _pendingResult = Cancelled;
                }
                if (IsOpen && Player.m_localPlayer == null) Close(); // the player left by another road
                // The three-second wait counts from each arrival.
                _inWorldSince = -1f;
                return;
            }

            // A result is applied only once the character has been in the world for a few seconds.
            if (_inWorldSince < 0f) _inWorldSince = Time.time;
            if (Time.time - _inWorldSince > 3f) ApplyResult();

            // Armor is reported every ten seconds while on a realm and not leaving. The first
            // report goes out at once.
            if (!_leaving && Time.time >= _nextArmor && OnRealm)
            {
                _nextArmor = Time.time + 10f;
                Send(LogoutTimer.Armor);
            }

            if (!IsOpen) return;
            Refresh();
            if (Time.time >= _endsAt)
            {
                Send(LogoutTimer.Done);
                _early = true;
                Leave();
            }
        }

        static void Send(int state)
        {
            if (!OnRealm) return;
            Player p = Player.m_localPlayer;
            // The armor value rides with every state, and is 0 without a character.
            float armor = p != null ? p.GetBodyArmor() : 0f;
            ZRoutedRpc.instance.InvokeRoutedRPC(LogoutTimer.StateRpc, new object[] { state, armor });
        }

        static void Register()
        {
            // One registration per ZRoutedRpc instance.
            if (ZRoutedRpc.instance == null || _rpcOn == ZRoutedRpc.instance) return;
            _rpcOn = ZRoutedRpc.instance;
            _rpcOn.Register<int, float>(ResultRpc, (long sender, int result, float health) =>
            {
                // Answers from any peer other than the server are ignored.
                if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
                _pendingResult = result;
                _pendingHealth = health;
                _pendingReadyAt = -1f; // a new answer: its wait starts over
            });
        }

        // When a pending result first started waiting for the health to catch up.
        static float _pendingReadyAt = -1f;
        static float _inWorldSince = -1f;
        static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        static void ApplyResult()
        {
            Player p = Player.m_localPlayer;
            // Not while teleporting or still arriving.
            if (_pendingResult == Cancelled || p == null || p.IsTeleporting() || DeathSystem.Arriving(p)) return;
            // A Started answer carries the health left. While current health is not above it, this
            // waits up to ten seconds: with 40 saved and 35 current it waits, and if health
            // reaches 80 it drops to 40. After ten seconds the answer is used as it stands, which
            // changes nothing.
            if (_pendingResult == LogoutTimer.Started && _pendingHealth > 0f && p.GetHealth() <= _pendingHealth)
            {
                if (_pendingReadyAt < 0f) _pendingReadyAt = Time.time;
                if (Time.time - _pendingReadyAt < 10f) return; // keep the result and read it again
            }
            // The answer is cleared and acknowledged before it acts, so each one applies at most
            // once. Other states are consumed with no effect, and health is only ever lowered.
            int result = _pendingResult;
            _pendingResult = Cancelled;
            Send(LogoutTimer.Applied);

            if (result == LogoutTimer.Done)
            {
                // Killed while logging out: the death is applied now.
                if (!p.IsDead() && !DeathSystem.IsSpirit(p))
                {
                    p.Message(MessageHud.MessageType.Center, "You were killed while leaving the world");
                    // Set before the health drops, so the death has a hit at the player's own
                    // position with no attacker.
                    LastHit.Invoke(p) = new HitData { m_point = p.transform.position, m_hitType = HitData.HitType.Undefined };
                    p.SetHealth(0f);
                }
            }
            else if (result == LogoutTimer.Started && _pendingHealth > 0f && _pendingHealth < p.GetHealth())
            {
                // Hurt while logging out: the lost health is applied now.
                p.SetHealth(_pendingHealth);
                p.Message(MessageHud.MessageType.TopLeft, "You were attacked while leaving the world");
            }
        }

        #endregion

        #region drive test helpers
        /// <summary>Ends the wait now, exactly as running out of it does.</summary>
        public static void TestFinish() { _endsAt = Time.time; }
        public static void TestCancel() { Cancel(); }
        /// <summary>
        /// Does nothing unless the countdown is open.
        /// </summary>
        public static void TestLeaveNow() { if (IsOpen) LeaveNow(); }
        public static object TestState()
        {
            // left is rounded to a tenth, so 12.34 shows 12.3.
            return new { open = IsOpen, quit = _quit, left = Mathf.Round(Left * 10f) / 10f, leaving = _leaving, early = _early,
                reason = InstantReason(Player.m_localPlayer),
                grounded = Player.m_localPlayer != null && Player.m_localPlayer.IsOnGround(),
                camp = Player.m_localPlayer != null && Camps.IsInCamp(Player.m_localPlayer.transform.position),
                text = _text != null ? _text.text : null };
        }
        #endregion
    }
}
