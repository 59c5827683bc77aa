using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UiTheme = ValheimMMO.UI.Theme;
using UiTextStyle = ValheimMMO.UI.TextStyle;
using UiKit = ValheimMMO.UI.UiKit;
using UiItemTooltip = ValheimMMO.UI.ItemTooltip;
using ChatLayout = ValheimMMO.UI.ChatLayout;
using PingProbe = ValheimMMO.Server.PingProbe;
using BepInEx.Configuration;

namespace ValheimMMO.WowHud
{
    // A small FPS and connection readout in the bottom-left corner.
    //
    // Frame rate is counted locally. Everything about the connection comes from state the client
    // already holds: ping from PingProbe or the Steam leg of ZNet.GetNetStats, packet quality and
    // bandwidth as reported by GetNetStats, object traffic from ZDOMan, and the server's own frame
    // time from PingProbe. Nothing here sends a message or registers a packet handler.
    //
    // Single player and a game you are hosting have no connection at all. The plate says so
    // rather than showing one zero per field.
    public static class PerfOverlay
    {
        static ConfigEntry<bool> _on;
        public static ConfigEntry<KeyCode> Key;
        static RectTransform _root;
        static Text _text;
        static string _shown;
        static string _tip = "Performance";

        // The frame rate averages over half second windows rather than being a per frame 1/dt,
        // which dances around too much to read, and the worst frame of the window is kept beside
        // it. A spike you cannot see in the average is the one that made the game feel stuck.
        static int _frames;
        static float _span;
        static float _worst;
        static float _fps;
        static float _frameMs;
        static float _worstMs;
        static float _nextUpdate;

        // Connection. Only read on the half second refresh, never per frame: there is no point
        // doing it faster than the numbers can change.
        static float _localQ, _remoteQ;
        static float _outBps, _inBps;
        static float _recvZdos, _sentZdos;
        /// <summary>
        /// -1 means no ping is known; Compose shows "--" rather than a number.
        /// </summary>
        static int _ping = -1;
        static int _steamPing = -1;
        static int _queue;
        static float _serverMs = -1f;
        static bool _local;

        // 0 = good, 1 = fair, 2 = poor; -1 = nothing to judge it against. Shared between the
        // headline next to the fps and the word in the tooltip, so the two cannot disagree
        // about how the connection is behaving.
        static int _health = -1;
        static readonly string[] HealthWord = { "Good", "Fair", "Poor" };
        static readonly StringBuilder Sb = new StringBuilder(256);

        const float PlateW = 300f;
        const float PlateH = 26f;

        /// <summary>
        /// False until Bind has run, so Tick does nothing before then.
        /// </summary>
        public static bool On => _on != null && _on.Value;
        public static void Toggle() { if (_on != null) _on.Value = !_on.Value; }
        public static void Set(bool on) { if (_on != null) _on.Value = on; }
        public static bool Showing => _root != null && _root.gameObject.activeSelf;

        public static void Bind(ConfigFile config)
        {
            _on = config.Bind("Hud", "PerfOverlay", false,
                "A small plate in the bottom-left corner with your frame rate, ping and network health (hover it for the numbers). Off by default");
            Key = config.Bind("Keys", "PerfOverlay", KeyCode.None,
                "Show or hide the performance overlay (frame rate, ping, network health); none by default (Settings > Performance overlay): Page Down moves a locked building piece");
        }

        static bool KeyPressed()
        {
            // The key is ignored while chat, the console, a text box or a menu has it, and when
            // Alt is held, so the same key can still be used in other combinations.
            if (Key == null || Key.Value == KeyCode.None || !ZInput.GetKeyDown(Key.Value)) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            return !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()
                && !ZInput.GetKey(KeyCode.LeftAlt) && !ZInput.GetKey(KeyCode.RightAlt);
        }

        static string FpsHex(float fps)
        {
            // Green from 55 fps, yellow from 30, red below that.
            if (fps >= 55f) return "7ED161";
            if (fps >= 30f) return "FFD84D";
            return "E65243";
        }

        static string HealthHex(int h)
        {
            switch (h) { case 0: return "7ED161"; case 1: return "FFD84D"; case 2: return "E65243"; default: return "ADA18C"; }
        }

        // Called once a frame from the plugin's Update. Cheap unless the overlay is shown.
        public static void Tick()
        {
            if (_on == null) return;
            // The key is read only while a local player exists, so pressing it on the title screen
            // or while loading changes nothing.
            if (Player.m_localPlayer != null && KeyPressed()) Toggle();

            bool should = On && Player.m_localPlayer != null && Hud.instance != null
                && !Hud.IsUserHidden() && UiKit.Canvas != null;
            // The plate is built only the first time it should show, so a player who never turns
            // it on pays nothing for it.
            if (_root == null)
            {
                if (!should) return;
                Build();
            }
            if (_root.gameObject.activeSelf != should) _root.gameObject.SetActive(should);
            if (!should)
            {
                // Off means starting the next sample from scratch: a window left mid count would
                // blend with the whole of the time it was hidden for when someone switches it on
                // a minute later.
                _frames = 0; _span = 0f; return;
            }

            // One frame's duration, unscaled, so a paused game still counts real frames.
            float dt = Time.unscaledDeltaTime;
            _frames++;
            _span += dt;
            if (dt > _worst) _worst = dt;

            // Refreshes on real time every half second, even while the game is paused.
            if (Time.unscaledTime < _nextUpdate) return;
            _nextUpdate = Time.unscaledTime + 0.5f;

            if (_span > 0f)
            {
                // For example, 31 frames in 0.52 s gives about 59.6 fps.
                float raw = _frames / _span;
                // Each window is blended half and half with the previous reading so one slow half
                // second cannot wipe out the reading on its own. The first sample after showing it
                // has nothing to blend with, and adopting the raw value avoids starting at zero.
                _fps = _fps <= 0f ? raw : _fps + (raw - _fps) * 0.5f;
                // The floor of 0.1 fps avoids dividing by zero; 60 fps gives 16.7 ms.
                _frameMs = 1000f / Mathf.Max(_fps, 0.1f);
                _worstMs = _worst * 1000f;
            }
            // Every window starts empty, and that includes the worst frame.
            _frames = 0; _span = 0f; _worst = 0f;

            ReadNetwork();
            Compose();
            Place();
        }

        // Without ZNet, or when this game is the server, there is no connection to measure:
        // the plate says so instead of leaving the numbers blank.
        static void ReadNetwork()
        {
            var net = ZNet.instance;
            _local = net == null || net.IsServer();
            // Every field is reset on each refresh, so a local game or a failed read never shows
            // numbers from an earlier connection.
            _ping = -1; _health = -1; _serverMs = -1f; _queue = 0;
            _recvZdos = _sentZdos = 0f; _steamPing = -1; _localQ = _remoteQ = 0f; _outBps = _inBps = 0f;
            if (_local) return;

            // If either call throws, the refresh goes on with whatever was written before the
            // throw.
            try
            {
                net.GetNetStats(out _localQ, out _remoteQ, out _steamPing, out _outBps, out _inBps);
                if (ZDOMan.instance != null)
                {
                    ZDOMan.instance.GetAverageStats(out _sentZdos, out _recvZdos);
                    _queue = ZDOMan.instance.GetClientChangeQueue();
                }
            }
            catch (System.Exception) { }

            int ping = PingProbe.ServerRtt;
            // The Steam ping is used when it is positive; otherwise the reading falls back to
            // PingProbe.
            _ping = _steamPing > 0 ? _steamPing : ping;
            _serverMs = PingProbe.ServerFrameMs;

            // Ping alone: under 70 ms is good, 70 to 149 is fair, 150 and above is poor.
            int health = 0;
            if (_ping < 0) health = -1;
            else if (_ping >= 150) health = 2;
            else if (_ping >= 70) health = 1;

            // The worse of the two quality readings; a zero means not reported yet and counts
            // as clean.
            float q = Mathf.Min(_localQ > 0f ? _localQ : 1f, _remoteQ > 0f ? _remoteQ : 1f);
            // Each check below can only raise the level. With no ping the level stays unknown,
            // whatever the other readings say.
            if (health >= 0)
            {
                if (q < 0.9f) health = 2;
                else if (q < 0.97f) health = Mathf.Max(health, 1);

                if (_queue > 1500) health = 2;
                else if (_queue > 400) health = Mathf.Max(health, 1);

                if (_serverMs > 80f) health = 2;
                else if (_serverMs > 40f) health = Mathf.Max(health, 1);

                // The game's own bad connection flag always counts as poor.
                if (net.HasBadConnection()) health = 2;
            }
            _health = health;
        }

        static void Compose()
        {
            Sb.Length = 0;
            Sb.Append("<color=#").Append(FpsHex(_fps)).Append('>').Append(Mathf.RoundToInt(_fps)).Append("</color> fps  ")
                .Append(_frameMs.ToString("0.0")).Append(" ms");
            Sb.Append("   |   ");
            if (_local)
            {
                Sb.Append("<color=#ADA18C>local game</color>");
            }
            else
            {
                if (_ping >= 0) Sb.Append(_ping).Append(" ms  "); else Sb.Append("-- ms  ");
                Sb.Append("<color=#").Append(HealthHex(_health)).Append('>')
                    .Append(_health >= 0 ? HealthWord[_health] : "...").Append("</color>");
            }

            string s = Sb.ToString();
            // The text is assigned only when it changes, so an unchanged reading does not rebuild
            // the Text mesh.
            if (s != _shown) { _shown = s; _text.text = s; }

            Sb.Length = 0;
            Sb.Append("Performance\n");
            Sb.Append("Frame rate: ").Append(Mathf.RoundToInt(_fps)).Append(" fps (")
                .Append(_frameMs.ToString("0.0")).Append(" ms a frame, worst ").Append(_worstMs.ToString("0")).Append(" ms)");
            if (_local)
            {
                Sb.Append("\nNo server connection: this game runs the world itself");
            }
            else
            {
                Sb.Append("\nPing: ").Append(_ping >= 0 ? _ping.ToString() + " ms" : "not measured yet");
                Sb.Append("\nConnection: ").Append(_health >= 0 ? HealthWord[_health] : "unknown");
                // Shown only once either side has reported a quality.
                if (_localQ > 0f || _remoteQ > 0f)
                    Sb.Append("\nQuality: ").Append(Mathf.RoundToInt(_localQ * 100f)).Append("% in, ")
                        .Append(Mathf.RoundToInt(_remoteQ * 100f)).Append("% out (lost packets lower it)");
                // Bytes are divided by 1024, so 20480 B/s shows as 20.0 KB/s.
                Sb.Append("\nData: ").Append((_inBps / 1024f).ToString("0.0")).Append(" KB/s in, ")
                    .Append((_outBps / 1024f).ToString("0.0")).Append(" KB/s out");
                Sb.Append("\nObjects: ").Append(_recvZdos.ToString("0")).Append(" received a second, ")
                    .Append(_queue).Append(" waiting to send");
                if (_serverMs > 0f)
                    Sb.Append("\nServer: ").Append(_serverMs.ToString("0.0")).Append(" ms a frame");
            }
            _tip = Sb.ToString();
        }

        static void Build()
        {
            // The anchor is bottom-left. Place moves the plate on every refresh.
            _root = UiKit.Rect("ValheimMMO_PerfOverlay", UiKit.Canvas, Vector2.zero,
                new Vector2(20f, 8f), new Vector2(PlateW, PlateH), Vector2.zero);
            UiKit.Plate(_root, 0.85f, true);

            _text = UiKit.Fill(_root, "", UiTextStyle.HudSmall, UiTheme.Text, TextAnchor.MiddleCenter, 0f, 0f, 0f, 0f);
            // Needed for the color tags Compose writes.
            _text.supportRichText = true;
            // The text takes no pointer hits, so hovering works on the plate under it.
            _text.raycastTarget = false;
            UiKit.OneLine(_text);

            // The lambda reads _tip each time it is called, so the tooltip always shows the latest
            // refresh.
            UiItemTooltip.AttachText(_root.gameObject, () => _tip);
            // Stays hidden until Tick decides it should show.
            _root.gameObject.SetActive(false);
        }

        // The bottom-left corner by default. When the chat window is known, the plate lines up
        // with its left edge: parked just under the window when there is room below it, and
        // otherwise just above it.
        static void Place()
        {
            // Offsets are in screen units scaled by the canvas. A zero scale falls back to 1.
            float s = _root.lossyScale.x > 0f ? _root.lossyScale.x : 1f;
            float x = 20f * s;
            float y = 6f * s;
            if (ChatLayout.TryWindow(out var w))
            {
                x = w.xMin;
                float under = w.yMin - PlateH * s - 4f * s;
                // At scale 1 with the chat bottom at 100, under = 100 - 26 - 4 = 70, so the plate
                // goes below the chat. With the bottom at 20, under = -10, so it goes 34 above the
                // top instead.
                y = under >= 2f * s ? under : w.yMax + 34f * s;
            }
            Vector3 want = new Vector3(x, y, 0f);
            // The plate moves only when it is more than 1 unit off, so it is not rewritten each
            // refresh.
            if ((_root.position - want).sqrMagnitude > 1f) _root.position = want;
        }

        // What the plate shows and where it sits, for the driver.
        public static object State()
        {
            return new
            {
                on = On,
                showing = Showing,
                fps = Mathf.RoundToInt(_fps),
                frameMs = System.Math.Round(_frameMs, 1),
                ping = _ping,
                steamPing = _steamPing,
                health = _health >= 0 ? HealthWord[_health] : null,
                local = _local,
                queue = _queue,
                serverMs = _serverMs,
                text = _shown,
                tooltip = _tip,
                key = Key == null ? null : Key.Value.ToString(),
                rect = _root != null ? new { x = _root.position.x, y = _root.position.y,
                                              w = _root.rect.width * _root.lossyScale.x,
                                              h = _root.rect.height * _root.lossyScale.y } : null
            };
        }
    }
}
