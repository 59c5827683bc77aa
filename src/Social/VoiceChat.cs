/*
 * Runs proximity and party voice between players. Each frame Tick registers the server RPCs and
 * tells the server whether voice is on. While a current list of permitted peers from RPC_List is
 * held, it also refreshes who is in range, checks that Steam sessions are relayed, and then
 * captures, receives and plays voice. Captured Steam voice chunks get a four-byte header (magic
 * byte, 16-bit sequence, party flag) and are sent unreliably to each permitted link. Received
 * packets pass checks for list, range, mute, rate and sequence, then are decompressed into a
 * per-speaker ring buffer that Unity's audio thread drains through a streamed clip. The shared
 * static state (_links, _speakers, _verified, _refused) is cleared by Shutdown when voice becomes
 * unavailable, is switched off or the list goes stale.
 */
using BepInEx.Configuration;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;

namespace ValheimMMO.Social
{
    // Proximity voice chat: each player chats with the other players near them, and hears them from where
    // they stand. Voice travels peer to peer over Steam's relay (ISteamNetworkingMessages with ICE switched
    // off, so a session never goes direct), encoded and decoded by Steam's voice API, and played as a 3D
    // voice at the speaker's head. Talk is push to talk by default, open mic when switched.
    //
    // Who may hear whom, and the farthest range, come from the server's list: without a current list no one
    // is heard.
    //
    // Party and raid chat is a second call over the same Steam sessions, with its own key. While you hold
    // that key the people in your party (in a raid, the whole raid) hear you at any distance, over the radio,
    // and you hear them back.
    public static class VoiceChat
    {
        /// <summary>
        /// Index 0 is push to talk and index 1 is open mic. OpenMic, ToggleMode and the migration
        /// in Bind compare against these exact strings, so their order carries meaning.
        /// </summary>
        public static readonly string[] Modes = { "Push to talk", "Open mic" };

        /// <summary>
        /// These entries stay null until Bind runs. Every property below checks for null and falls
        /// back to a default, so the menu and Tick can read them before Bind.
        /// </summary>
        private static ConfigEntry<bool> _enabled, _hinted, _migrated, _group, _srvGroup, _srvEnabled;
        private static ConfigEntry<string> _mode, _muted;
        private static ConfigEntry<KeyCode> _key, _groupKey;
        private static ConfigEntry<float> _gate, _output, _range, _groupOut, _srvMax;
        /// <summary>
        /// _maxRange is the farthest range from the server's last list; 0 means no list has
        /// arrived, which makes ServerAllows false. _listAt is when that list arrived, in realtime
        /// seconds. _nextLinks is when RefreshLinks runs again.
        /// </summary>
        private static float _maxRange, _listAt, _nextLinks;

        /// <summary>
        /// Must run once before Tick or any menu call, since every setting below is read through
        /// these entries.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Voice", "Enabled", true,
                "Proximity voice chat: talk to players near you, hear them from where they stand. On by default, push to talk (you are only heard while you hold the talk key); turn it off here");
            _hinted = config.Bind("Voice", "HintShown", false, "The one-time hint about voice chat has been shown (don't change)");
            // Voice chat became on by default: switch an old off choice once, and show the hint again for anyone
            // who never used it. Switching it off later stays off.
            _migrated = config.Bind("Voice", "DefaultMigrated", false,
                "Voice chat became on by default; this marks that the old off default was switched once (don't change)");
            _mode = config.Bind("Voice", "Mode", Modes[0],
                new ConfigDescription("Push to talk (hold the Keys > VoiceTalk key) or Open mic (a noise gate opens when you speak)",
                    new AcceptableValueList<string>(Modes)));
            // Runs once per config file. Reading _enabled before forcing it on is what lets an old
            // off choice be noticed and turned into push to talk. After this, _migrated stays
            // true, so a later off choice is kept.
            if (!_migrated.Value)
            {
                _migrated.Value = true;
                if (!_enabled.Value) _mode.Value = Modes[0]; // an old off choice comes back as push to talk
                _enabled.Value = true;
                // Clearing the flag makes Hint show its message again on the next world load.
                _hinted.Value = false;
            }
            _gate = config.Bind("Voice", "OpenMicLevel", 0.035f,
                new ConfigDescription("Open mic: how loud you must be to open the gate (lower = more sensitive)", new AcceptableValueRange<float>(0.005f, 0.3f)));
            _output = config.Bind("Voice", "OutputVolume", 1f,
                new ConfigDescription("How loud other players sound", new AcceptableValueRange<float>(0f, 2f)));
            _range = config.Bind("Voice", "Range", 40f,
                new ConfigDescription("How far (m) your voice carries and you hear others; the realm sets the most", new AcceptableValueRange<float>(5f, 100f)));
            _muted = config.Bind("Voice", "MutedPlayers", "", "Characters you never hear (comma separated; the player menu's Mute voice)");
            _key = config.Bind("Keys", "VoiceTalk", KeyCode.CapsLock, "Voice chat: hold to talk to the players near you (Voice chat must be on in Settings)");
            if (_key.Value == KeyCode.V) _key.Value = KeyCode.CapsLock; // a retired default: never bound on purpose

            // Party and raid chat: a second call over the same links, with its own key, on unless you switch it
            // off. The server has the last word, like the rest of voice chat.
            _group = config.Bind("Voice", "PartyVoice", true,
                "Party and raid voice: your party (in a raid, the whole raid) hears you at any distance while you hold the party talk key, and you hear them. Applies when voice chat is on");
            _groupOut = config.Bind("Voice", "PartyVolume", 1f, new ConfigDescription("How loud party and raid members sound", new AcceptableValueRange<float>(0f, 2f)));
            _groupKey = config.Bind("Keys", "VoicePartyTalk", KeyCode.Mouse4, "Voice chat: hold to talk to your party, or your whole raid, at any distance (Mouse 5, the forward thumb button, by default)");
            // These three are bound through ServerConfig rather than the plain config file, and
            // are read only through ServerGroupEnabled, ServerEnabled and ServerMaxRange.
            _srvGroup = ServerConfig.Bind(config, "Voice", "ServerPartyVoice", true, "Party and raid voice is allowed on this realm");
            _srvEnabled = ServerConfig.Bind(config, "Voice", "ServerEnabled", true, "Proximity voice chat is allowed on this realm");
            _srvMax = ServerConfig.Bind(config, "Voice", "MaxRange", 40f, "The farthest apart (m) two players can hear each other");
        }

        /// <summary>
        /// A null entry means Bind has not run, and that counts as allowed.
        /// </summary>
        public static bool ServerGroupEnabled { get { return _srvGroup == null || _srvGroup.Value; } }

        public static bool GroupOn { get { return _group == null || _group.Value; } set { if (_group != null) _group.Value = value; } }
        /// <summary>
        /// The clamp keeps the volume within 0 to 2 even if the stored value somehow lies outside
        /// that range.
        /// </summary>
        public static float GroupOutput { get { return Mathf.Clamp(_groupOut != null ? _groupOut.Value : 1f, 0f, 2f); } }
        public static string GroupOutputLabel { get { return Mathf.RoundToInt(GroupOutput * 100f) + "%"; } }

        /// <summary>
        /// Example: a value of 1 is nearest index 3 of Outputs, so it steps to 1.5; from 1.5 it
        /// wraps to 0.25. A hand-edited 0.9 snaps to 1 first and so moves to 1.5.
        /// </summary>
        public static void CycleGroupOutput()
        {
            // The map's Party voice control, stepping through the same levels as OutputVolume.
            if (_groupOut != null) _groupOut.Value = Outputs[(Nearest(Outputs, _groupOut.Value) + 1) % Outputs.Length];
        }
        public static string GroupKeyName { get { return _groupKey != null ? _groupKey.Value.ToString() : "Mouse4"; } }
        public static bool ServerEnabled { get { return _srvEnabled == null || _srvEnabled.Value; } }
        /// <summary>
        /// Whatever the server sends is held between 0 and 150 m when read.
        /// </summary>
        public static float ServerMaxRange { get { return Mathf.Clamp(_srvMax != null ? _srvMax.Value : 40f, 0f, 150f); } }

        public static bool Enabled { get { return _enabled != null && _enabled.Value; } set { if (_enabled != null) _enabled.Value = value; } }
        public static bool OpenMic { get { return _mode != null && _mode.Value == Modes[1]; } }
        public static string ModeName { get { return _mode != null ? _mode.Value : Modes[0]; } }
        public static float Output { get { return Mathf.Clamp(_output != null ? _output.Value : 1f, 0f, 2f); } }
        /// <summary>
        /// The player's own setting is clamped to 5–100 m and then capped by the server's range
        /// once a list is held. Example: a setting of 40 with a server maximum of 25 gives 25. With
        /// no list (_maxRange 0) the cap is 100, so it gives 40.
        /// </summary>
        public static float Range { get { return Mathf.Min(Mathf.Clamp(_range != null ? _range.Value : 40f, 5f, 100f), _maxRange > 0 ? _maxRange : 100f); } }

        public static bool Available
        {
            get
            {
                // Steam must be initialised and this process must not be a dedicated server. An
                // exception while asking, for instance before Steam or ZNet is ready, counts as
                // unavailable.
                try { return SteamManager.Initialized && !(ZNet.instance != null && ZNet.instance.IsDedicated()); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Switching off tears everything down at once instead of waiting for the next Tick.
        /// </summary>
        public static void ToggleEnabled() { Enabled = !Enabled; if (!Enabled) Shutdown(); }
        public static void ToggleMode() { if (_mode != null) _mode.Value = OpenMic ? Modes[0] : Modes[1]; }

        /// <summary>
        /// Gates and GateNames are parallel arrays. A lower threshold is more sensitive, so 0.010
        /// reads as "Very high" and the 0.035 default as "Medium".
        /// </summary>
        public static string GateName { get { return GateNames[Nearest(Gates, _gate != null ? _gate.Value : 0.035f)]; } }
        public static void CycleGate() { if (_gate != null) _gate.Value = Gates[(Nearest(Gates, _gate.Value) + 1) % Gates.Length]; }
        public static string OutputLabel { get { return Mathf.RoundToInt(Output * 100f) + "%"; } }
        public static void CycleOutput() { if (_output != null) _output.Value = Outputs[(Nearest(Outputs, _output.Value) + 1) % Outputs.Length]; }
        public static string RangeLabel { get { return Mathf.RoundToInt(Range) + " m"; } }
        public static void CycleRange() { if (_range != null) _range.Value = Ranges[(Nearest(Ranges, _range.Value) + 1) % Ranges.Length]; }
        /// <summary>
        /// The "V" fallback only shows before Bind has run.
        /// </summary>
        public static string TalkKeyName { get { return _key != null ? _key.Value.ToString() : "V"; } }

        // The menu rebuilds when anything it shows changes.
        public static string Signature()
        {
            // Any change in one of these parts gives a different string. _maxRange is included so
            // that a new server list also redraws the menu.
            return Enabled + "|" + ModeName + "|" + GateName + "|" + OutputLabel + "|" + RangeLabel
                + "|" + Available + "|" + _maxRange + "|" + GroupOn + "|" + GroupOutputLabel;
        }

        /// <summary>
        /// Returns the index of the value closest to v. Ties keep the earlier index because the
        /// comparison is strictly less-than. Example: 35 in Ranges is 5 from both 30 and 40, so
        /// index 2 (30) wins.
        /// </summary>
        private static int Nearest(float[] values, float v)
        {
            int best = 0;
            for (int i = 1; i < values.Length; i++)
                if (Mathf.Abs(values[i] - v) < Mathf.Abs(values[best] - v)) best = i;
            return best;
        }

        // Muted characters, by name.
        private static HashSet<string> MutedSet()
        {
            // Rebuilt from the config string on every call: split on commas, empties dropped,
            // names trimmed, matched without regard to case. An edit to the setting therefore
            // takes effect on the next packet.
            return new HashSet<string>((_muted != null ? _muted.Value : "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
        }
        public static bool IsMuted(string name) { return !string.IsNullOrEmpty(name) && MutedSet().Contains(name); }
        public static void ToggleMute(string name)
        {
            if (_muted == null || string.IsNullOrEmpty(name)) return;
            HashSet<string> set = MutedSet();
            // Remove fails only when the name was not there, so the same call both unmutes and
            // mutes.
            if (!set.Remove(name)) set.Add(name);
            // Sorting keeps the stored string stable, whatever order the names were muted in.
            _muted.Value = string.Join(",", set.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray());
            if (IsMuted(name)) // silence whoever is talking right now
                foreach (Speaker s in _speakers.Values.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).ToList()) Drop(s);
        }

        // The server's list of who may talk to whom: each id, name, and what the pair do for each other.
        // Dropped if it stops arriving. Anything from anyone else is ignored.
        private static void RPC_List(long sender, ZPackage zp)
        {
            // The list only means anything once a router and ZNet exist.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            // On a host, only a list the server sent to itself is taken. On a client, only one
            // from the server peer's uid is taken. Anything else is ignored.
            if (ZNet.instance.IsServer() ? sender != ZNet.GetUID() : (ZNet.instance.GetServerPeer() == null || sender != ZNet.instance.GetServerPeer().m_uid)) return;
            try
            {
                // The first byte is a format version. Any other value leaves the current list as
                // it is.
                if (zp.ReadByte() != 1) return;
                float max = zp.ReadSingle();
                int n = zp.ReadInt();
                // A count below 0 or above 90 rejects the whole list and keeps the old one.
                if (n < 0 || n > 90) return;
                // The new list is built aside and only swapped in at the end. An id that fails to
                // parse returns before the swap, so a partial list never replaces a good one.
                var fresh = new Dictionary<ulong, Link>();
                for (int i = 0; i < n; i++)
                {
                    ulong id;
                    if (!ulong.TryParse(zp.ReadString(), out id)) return;
                    string name = zp.ReadString();
                    int flags = zp.ReadByte();
                    // A zero id, or a pair with no flags set, shares nothing and is left out,
                    // which closes its session below.
                    if (id == 0 || flags == 0) continue;
                    Link l;
                    // An existing Link is reused, so its sequence number, rate tokens and Body
                    // survive each refresh. Without this, replay checks would restart with every
                    // list.
                    if (!_links.TryGetValue(id, out l)) l = new Link { Id = id };
                    l.Name = name;
                    // Flag bits: 1 Hear (Accept takes their proximity voice), 2 Send (Capture
                    // sends them ours), 4 GHear, 8 GSend, 16 Raid, 32 Leader. Example: flags 11 =
                    // 1+2+8 gives Hear, Send and GSend.
                    l.Hear = (flags & 1) != 0; l.Send = (flags & 2) != 0;
                    l.GHear = (flags & 4) != 0; l.GSend = (flags & 8) != 0; l.Raid = (flags & 16) != 0;
                    l.Leader = (flags & 32) != 0;
                    fresh[id] = l;
                }
                // Peers missing from the new list lose their session, their verified mark and any
                // speaker still playing them.
                foreach (ulong id in _links.Keys.Where(k => !fresh.ContainsKey(k)).ToList())
                {
                    CloseSession(id);
                    Speaker s;
                    if (_speakers.TryGetValue(id, out s)) Drop(s);
                }
                // _links is readonly, so its contents are replaced in place rather than swapped
                // for the new dictionary.
                _links.Clear();
                foreach (KeyValuePair<ulong, Link> kv in fresh) _links[kv.Key] = kv.Value;
                _maxRange = max;
                // Both the eight-second staleness check in Tick and ServerAllows measure from this
                // moment.
                _listAt = Time.realtimeSinceStartup;
            }
            catch (Exception e)
            {
                // A short or malformed package throws from a Read call before the swap, so the
                // previous list stays in force.
                Plugin.Log.LogWarning("Voice: bad list from the server: " + e.Message);
            }
        }

        private static ZRoutedRpc _registeredOn; // a new world has a new router: register again on it
        /// <summary>
        /// Called on every Tick. The reference check makes it cheap except on the first frame with
        /// a new router.
        /// </summary>
        private static void RegisterRpcs()
        {
            if (ZRoutedRpc.instance == null) { _registeredOn = null; return; }
            if (_registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            // VoiceServer.RPC_On is registered on every peer, but is only called through the
            // router when this side reports to the server.
            _registeredOn.Register<bool>("ValheimMMO_VoiceOn", VoiceServer.RPC_On);
            _registeredOn.Register<ZPackage>("ValheimMMO_VoiceList", RPC_List);
            _toldSent = false; // the new world does not know ours yet
        }

        // Whether voice is on, as the server last heard it, and for which player.
        private static Player _toldFor;
        /// <summary>
        /// _session holds the Steam callback object in a field so it stays alive for as long as the
        /// process runs.
        /// </summary>
        private static bool _toldValue, _toldSent;
        private static Callback<SteamNetworkingMessagesSessionRequest_t> _session;

        // Sessions not yet checked are checked once a second.
        private static float _nextVerify;
        /// <summary>
        /// Order matters within each frame. RefreshLinks sets InRange and Body, Capture reads
        /// InRange to choose recipients, Accept checks InRange and Body, and Play places voices at
        /// Body. Relay checks run once a second, link refresh five times a second, and capture,
        /// receive and play run every frame.
        /// </summary>
        public static void Tick()
        {
            RegisterRpcs();
            // The server keeps the list; a dedicated server has no voice of its own
            if (ZNet.instance != null && ZNet.instance.IsServer()) VoiceServer.Tick();
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            Player me = Player.m_localPlayer;
            // Without Steam, a local player or a router, all voice state is torn down. _toldFor is
            // cleared so the server hears the on/off state again once play resumes.
            if (!Available || me == null || ZRoutedRpc.instance == null)
            {
                _toldFor = null;
                if (_links.Count > 0 || _recording || _speakers.Count > 0) Shutdown();
                SelfIcon(false);
                return;
            }
            Hint();
            bool want = Enabled;
            // The server must hear whether voice is on, and hear it again when the world (and its empty list) changes.
            if (!_toldSent || _toldFor != me || _toldValue != want)
            {
                _toldSent = true;
                _toldFor = me;
                _toldValue = want;
                // Sent only when the player, the wanted state or the world changes, not every
                // frame.
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_VoiceOn", want);
            }
            // Switched off: besides sessions and speakers, the open-mic level meter's microphone
            // is also released.
            if (!want) { if (_links.Count > 0 || _recording || _speakers.Count > 0 || _mic != null) Shutdown(); SelfIcon(false); return; }

            // The relay is set up and the session callback created once per process, on the first
            // frame that voice is on.
            if (_session == null)
            {
                RelayInit();
                _session = Callback<SteamNetworkingMessagesSessionRequest_t>.Create(OnSessionRequest);
            }
            // After eight seconds without a list, everything is shut down. Shutdown also zeroes
            // _listAt and clears _toldSent, so nothing is sent and the server is told again on the
            // next frame.
            if (Time.realtimeSinceStartup - _listAt > ListStale && _links.Count > 0) { Shutdown(); _links.Clear(); }
            if (Time.realtimeSinceStartup >= _nextLinks)
            {
                _nextLinks = Time.realtimeSinceStartup + 0.2f;
                RefreshLinks(me);
            }
            if (Time.realtimeSinceStartup >= _nextVerify)
            {
                _nextVerify = Time.realtimeSinceStartup + 1f;
                VerifyRelay();
            }
            // Capture runs before Receive and Play. SpeakingTag therefore sees this frame's
            // _talking value for the local player.
            Capture(me);
            Receive(me);
            Play(me);
        }

        // Push to talk is the default, so a new player would not know the mod can hear them at all: once, a
        // little after the world has settled, say so where the setting is.
        private static float _hintAt;
        /// <summary>
        /// _hintAt of zero means not yet scheduled. The first call with voice on schedules the hint
        /// 25 s ahead, and once shown the saved flag keeps it from ever showing again.
        /// </summary>
        private static void Hint()
        {
            if (_hinted == null || _hinted.Value || !Enabled) return;
            if (_hintAt == 0f) _hintAt = Time.realtimeSinceStartup + 25f;
            if (Time.realtimeSinceStartup < _hintAt) return;
            _hinted.Value = true;
            ValheimMMO.UI.Toast.Show("Voice chat is on: hold " + TalkKeyName + " to talk to players near you. Turn it off in Settings > ValheimMMO > Voice chat.");
        }

        /// <summary>
        /// The flag is set before the call, so a failed relay start is logged once and not retried.
        /// </summary>
        private static void RelayInit() { if (_relayInit) return; _relayInit = true; try { SteamNetworkingUtils.InitRelayNetworkAccess(); } catch (Exception e) { Plugin.Log.LogWarning("Voice: relay network access: " + e.Message); } }

        private static bool _relayInit;

        /// <summary>
        /// Sending, receiving and closing all use this channel, so both ends must agree on it.
        /// </summary>
        public const int Channel = 19;
        private const byte Magic = 0xa7;
        /// <summary>
        /// Header layout: byte 0 is Magic, bytes 1–2 are the sequence number in little-endian
        /// order, and byte 3 is 1 for a party or raid packet, otherwise 0.
        /// </summary>
        private const int Header = 4;
        /// <summary>
        /// Bounds both what is sent and what Receive accepts, leaving at most 1096 bytes of
        /// compressed voice per packet.
        /// </summary>
        private const int MaxPacket = 1100;
        private const float ListStale = 8f;
        /// <summary>
        /// Token bucket per sender: it refills at 80 packets a second up to 30, and each accepted
        /// packet costs one. Example: after a burst of 30 packets, one more is let through every
        /// 12.5 ms.
        /// </summary>
        private const float RatePerSecond = 80f;
        private const float RateBurst = 30f;
        private const float SilentAfter = 8f;     // a speaker silent this long is dropped
        private const float RadioCutoff = 4200f;  // a party voice over the radio, whoever it is and however close
        /// <summary>
        /// In push to talk, recording continues this long after the key is let go, so the tail of a
        /// word is still sent.
        /// </summary>
        private const float Hangover = 0.25f;

        /// <summary>
        /// SetIce(true) writes a zero into a four-byte native buffer and sets the global ICE switch
        /// to it. SetIce(false) passes a null value pointer, which Steam treats as resetting the
        /// global setting to its default. The buffer is freed once the call returns.
        /// </summary>
        private static bool SetIce(bool off)
        {
            IntPtr value = IntPtr.Zero;
            try
            {
                if (off)
                {
                    value = Marshal.AllocHGlobal(4);
                    Marshal.WriteInt32(value, 0);
                }
                return SteamNetworkingUtils.SetConfigValue(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_P2P_Transport_ICE_Enable,
                    ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
                    ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, value);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Voice: could not set ICE: " + e.Message);
                return false;
            }
            finally { if (value != IntPtr.Zero) Marshal.FreeHGlobal(value); }
        }

        // Runs the action with ICE switched off, then restores the default. A failed switch skips the action
        // and is counted in the status.
        private static int _iceOffFails;
        /// <summary>
        /// The ICE setting is global, so it is off only for the length of the action. The finally
        /// block restores it even if the action throws.
        /// </summary>
        private static bool IceOff(Action action)
        {
            if (!SetIce(true)) { _iceOffFails++; return false; }
            try { action(); } finally { SetIce(false); }
            return true;
        }

        private static SteamNetworkingIdentity Ident(ulong id)
        {
            var i = new SteamNetworkingIdentity();
            i.SetSteamID64(id);
            return i;
        }

        /// <summary>
        /// The verified mark is dropped first, so a session that reopens is checked by VerifyRelay
        /// again. Steam errors while closing are ignored.
        /// </summary>
        private static void CloseSession(ulong id)
        {
            _verified.Remove(id);
            try
            {
                var i = Ident(id);
                SteamNetworkingMessages.CloseChannelWithUser(ref i, Channel);
                SteamNetworkingMessages.CloseSessionWithUser(ref i);
            }
            catch (Exception) { }
        }

        // A session is accepted only from someone on the server's list who may talk with us at all.
        private static void OnSessionRequest(SteamNetworkingMessagesSessionRequest_t request)
        {
            // A peer refused for being direct is turned away until its minute is up, before any
            // list check.
            ulong from = request.m_identityRemote.GetSteamID64();
            if (from == 0 || IsRefused(from)) return;
            Link l;
            if (!Enabled || !_links.TryGetValue(from, out l)) return;
            // The peer must share at least one permission. Party and raid permissions count only
            // while party voice is on here.
            if (!l.Hear && !l.Send && !(GroupOn && (l.GHear || l.GSend))) return;
            var ident = request.m_identityRemote;
            // The session is accepted with ICE off, so it can only come up through the relay. If
            // ICE cannot be switched off, the request is not accepted at all.
            IceOff(() => SteamNetworkingMessages.AcceptSessionWithUser(ref ident));
        }

        /// <summary>
        /// _refused holds each refused peer's expiry time. A peer counts as refused only before
        /// that time.
        /// </summary>
        private static bool IsRefused(ulong id) { float until; return _refused.TryGetValue(id, out until) && Time.realtimeSinceStartup < until; }

        /// <summary>
        /// One native buffer, allocated for the life of the process and reused for every send.
        /// Sends must therefore happen one after another on the same thread.
        /// </summary>
        private static readonly IntPtr SendBuf = Marshal.AllocHGlobal(MaxPacket);

        // Unreliable, no delay: a late piece of voice is worth nothing
        private static bool SendTo(ulong id, byte[] data, int length)
        {
            // Refused peers get nothing. Returns true only when Steam reports the message as sent.
            if (IsRefused(id)) return false;
            Marshal.Copy(data, 0, SendBuf, length);
            var ident = Ident(id);
            EResult result = EResult.k_EResultFail;
            // A verified session sends as usual. An unverified one sends with ICE switched off, so
            // any session this send opens can only be relayed. If ICE cannot be switched off, the
            // packet is not sent.
            if (_verified.Contains(id)) result = SteamNetworkingMessages.SendMessageToUser(ref ident, SendBuf, (uint)length, Constants.k_nSteamNetworkingSend_UnreliableNoDelay, Channel);
            else if (!IceOff(() => result = SteamNetworkingMessages.SendMessageToUser(ref ident, SendBuf, (uint)length, Constants.k_nSteamNetworkingSend_UnreliableNoDelay, Channel))) return false;
            if (result == EResult.k_EResultOK) return true;
            _verified.Remove(id);                           // and re-check before the next packet
            return false;
        }

        // null while the session is not connected; otherwise whether it goes through the relay.
        private static bool? IsRelayed(ulong id, out string description)
        {
            // The result is null when the session is not connected or the query throws. A
            // connected session whose remote address is all-zero IPv6 is counted as relayed,
            // because the peer's own address is then not known.
            description = "unknown";
            try
            {
                var ident = Ident(id);
                SteamNetConnectionInfo_t i;
                SteamNetConnectionRealTimeStatus_t _;
                ESteamNetworkingConnectionState state = SteamNetworkingMessages.GetSessionConnectionInfo(ref ident, out i, out _);
                description = state.ToString().Replace("k_ESteamNetworkingConnectionState_", "");
                if (state != ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected) return null;
                bool relayed = i.m_addrRemote.IsIPv6AllZeros();
                description = relayed ? "relay (POP " + i.m_idPOPRelay.ToString() + ")" : "direct";
                return relayed;
            }
            catch (Exception) { return null; }
        }

        // A relayed session is marked verified; a direct one is closed and refused for a minute.
        private static void VerifyRelay()
        {
            // Expired refusals are pruned first, so those peers are checked again on this pass.
            float now = Time.realtimeSinceStartup;
            foreach (ulong id in _refused.Where(kv => kv.Value < now).Select(kv => kv.Key).ToList()) _refused.Remove(id);
            foreach (Link l in _links.Values)
            {
                if (_verified.Contains(l.Id)) continue; // verified once, stays until a send fails or the session closes
                if (IsRefused(l.Id)) continue;
                string how;
                bool? relayed = IsRelayed(l.Id, out how);
                // A direct session is closed and refused for 60 s. A session that is not yet
                // connected (null) is left alone and looked at again a second later.
                if (relayed == true) _verified.Add(l.Id);
                else if (relayed == false) { Plugin.Log.LogWarning("Voice: a session was not relayed; closed"); CloseSession(l.Id); _refused[l.Id] = now + 60f; }
            }
        }

        // ---------------------------------------------------------------- entities

        private sealed class Link
        {
            /// <summary>
            /// One per peer on the server's list. RPC_List sets the permissions, RefreshLinks sets
            /// Body, Distance and InRange, and Accept keeps Seq/SeqKnown and the rate bucket.
            /// Tokens start full, so a new link may burst RateBurst packets at once.
            /// </summary>
            public ulong Id;
            public string Name;
            public bool Hear, Send, InRange, GHear, GSend, Raid, Leader;
            public Player Body;
            public float Distance, TokensAt;
            public ushort Seq;
            public bool SeqKnown;
            public float Tokens = RateBurst;
        }

        /// <summary>
        /// One per peer currently heard, or per test tone. It owns a GameObject with an AudioSource
        /// and a low-pass filter, and a ring buffer. Push fills the ring on the main thread and
        /// Read drains it on Unity's audio thread, so both take Lock.
        /// </summary>
        private sealed class Speaker
        {
            public ulong Id;
            public string Name;
            public GameObject Go;
            public AudioSource Src;
            public AudioLowPassFilter Low;
            public SpriteRenderer Icon;
            public float LastPacket, NextOcclusion, Phase, ToneUntil, ToneDebt;
            public bool Blocked, Group, Raid, Leader;
            /// <summary>
            /// Ring holds one second of samples at the decode rate; Head is the oldest sample and
            /// Count is how many are queued.
            /// </summary>
            public float[] Ring;
            public int Head, Count;
            public bool Primed;
            /// <summary>
            /// Primed becomes true once Count reaches Prime, and playback waits until then.
            /// </summary>
            public int Prime;
            /// <summary>
            /// Play slides Cutoff toward CutoffGoal each frame rather than jumping, so occlusion
            /// fades in and out.
            /// </summary>
            public float Cutoff = 22000f;
            public float CutoffGoal = 22000f;
            public readonly object Lock = new object();
        }

        private static readonly Dictionary<ulong, Link> _links = new Dictionary<ulong, Link>();
        private static readonly Dictionary<ulong, Speaker> _speakers = new Dictionary<ulong, Speaker>();
        /// <summary>
        /// Filled by VerifyRelay. SendTo removes a peer whenever a send to them fails.
        /// </summary>
        private static readonly HashSet<ulong> _verified = new HashSet<ulong>(); // whose session we checked is relayed
        private static readonly Dictionary<ulong, float> _refused = new Dictionary<ulong, float>(); // closed as not relayed, until this time
        private static void RefreshLinks(Player me)
        {
            // Bodies are matched by player name, ignoring case, and the local player is skipped.
            // The first match wins.
            float range = Range;
            List<Player> all = Player.GetAllPlayers();
            foreach (Link l in _links.Values)
            {
                l.Body = null;
                foreach (Player p in all)
                    if (p != me && string.Equals(p.GetPlayerName(), l.Name, StringComparison.OrdinalIgnoreCase)) { l.Body = p; break; }
                // A listed peer with no loaded body gets float.MaxValue as its distance, which
                // keeps InRange false and blocks proximity voice both ways.
                l.Distance = l.Body != null ? Vector3.Distance(me.transform.position, l.Body.transform.position) : float.MaxValue;
                l.InRange = l.Body != null && l.Distance <= range;
            }
        }

        // ---------------------------------------------------------------- talking and hearing

        private static bool Busy()
        {
            // While any text field or console has focus, neither talk key transmits, so keys
            // pressed while typing never open the mic.
            return UI.UiKit.Typing || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible();
        }

        private static bool _recording;
        private static bool _talking;
        private static bool _gateOpen;
        private static float _hangUntil, _gateHoldUntil;
        private static float _lastSend;
        private static int _selfChannel; // who the talk key reaches right now: 0 nobody, 1 the area, 2 party, 3 raid
        /// <summary>
        /// One counter for all recipients, wrapping at 65536. Each chunk gets one number, and every
        /// recipient sees the same number for it.
        /// </summary>
        private static ushort _seq;

        private static string _micDevice;
        private static AudioClip _mic;
        private static float _level;

        /// <summary>
        /// In open mic the noise gate stands in for the talk key; in push to talk the key itself
        /// does. Both count only while alive, not typing, and holding a current list. The party key
        /// is checked on its own and reaches GSend links at any distance.
        /// </summary>
        private static void Capture(Player me)
        {
            bool keyHeld;
            if (OpenMic)
            {
                MicLevel();
                keyHeld = _gateOpen;
            }
            else
            {
                // The level meter's microphone is only for open mic
                StopMic();
                keyHeld = _key != null && ZInput.GetKey(_key.Value);
            }
            // A dead player, typing, or no current server list stops both calls.
            bool can = !me.IsDead() && !Busy() && ServerAllows();
            bool groupKey = GroupOn && ServerGroupEnabled && can && _groupKey != null && ZInput.GetKey(_groupKey.Value);
            bool nearbyKey = keyHeld && can;
            // Record only while someone would receive it.
            bool send = _links.Values.Any(l => nearbyKey && l.Send && l.InRange || groupKey && l.GSend);
            // Example: with the party key held and two GSend links, one of them marked Raid, the
            // channel is 3. With no GSend links it falls back to 1 or 0 from the proximity key.
            _selfChannel = groupKey && _links.Values.Any(l => l.GSend) ? (_links.Values.Any(l => l.GSend && l.Raid) ? 3 : 2) : (nearbyKey ? 1 : 0);
            keyHeld = nearbyKey || groupKey;
            // Open mic uses a shorter hangover, since the gate itself already stays open 0.6 s
            // after the last loud moment.
            if (keyHeld && send) _hangUntil = Time.realtimeSinceStartup + (OpenMic ? 0.1f : Hangover);
            // When every recipient is lost, recording stops at once even within the hangover.
            bool want = Time.realtimeSinceStartup < _hangUntil && send;
            if (want && !_recording)
            {
                SteamUser.StartVoiceRecording();
                _recording = true;
            }
            if (!want && _recording) StopRecording();
            _talking = false;
            // The HUD label shows only while a key or the gate is actually held, not during the
            // hangover.
            SelfIcon(_recording && keyHeld && send);
            if (!_recording) return;

            // Up to six voice chunks per frame
            for (int tick = 0; tick < 6; tick++)
            {
                uint avail;
                if (SteamUser.GetAvailableVoice(out avail) != EVoiceResult.k_EVoiceResultOK || avail == 0) break;
                uint written;
                // Steam hands back compressed voice in Voice. Anything empty, failed or larger
                // than the buffer ends this frame's reading.
                if (SteamUser.GetVoice(true, Voice, (uint)Voice.Length, out written) != EVoiceResult.k_EVoiceResultOK || written == 0 || written > (uint)Voice.Length) break;
                _talking = true;

                Out[0] = Magic;
                Out[1] = (byte)(_seq & 0xff);
                Out[2] = (byte)(_seq >> 8);
                _seq++;
                // The chunk is copied in after the header once and sent to every recipient; only
                // byte 3 changes per link.
                Buffer.BlockCopy(Voice, 0, Out, Header, (int)written);
                foreach (Link l in _links.Values)
                {
                    // A link both in the party and in range gets one copy, flagged as party,
                    // because the party case is checked first.
                    bool toGroup = groupKey && l.GSend;
                    if (!toGroup && !(nearbyKey && l.Send && l.InRange)) continue;
                    Out[3] = toGroup ? (byte)1 : (byte)0;
                    if (SendTo(l.Id, Out, Header + (int)written)) { _sent++; _bytesOut += (int)written + Header; }
                }
            }
        }

        // Only with a current list: without one there is no server to speak through
        private static bool ServerAllows() { return _maxRange > 0 && (Time.realtimeSinceStartup - _listAt) < ListStale; }

        private static void StopRecording()
        {
            _recording = false;
            try { SteamUser.StopVoiceRecording(); } catch (Exception) { }
        }

        /// <summary>
        /// A separate Unity microphone is used only to measure loudness: the first device, recorded
        /// into a looping one-second 16 kHz clip. While the write position is under 512, just after
        /// the start or a wrap, the gate keeps its last state.
        /// </summary>
        private static void MicLevel()
        {
            try
            {
                if (_mic == null)
                {
                    if (Microphone.devices.Length == 0) { _gateOpen = false; return; }
                    _micDevice = Microphone.devices[0];
                    _mic = Microphone.Start(_micDevice, true, 1, 16000);
                }
                int position = Microphone.GetPosition(_micDevice);
                if (position < 512) return;
                var samples = new float[512];
                // Reads the last 512 samples (32 ms at 16 kHz), calling AudioClip.GetData through
                // reflection.
                GetData.Invoke(_mic, new object[] { samples, position - 512 });
                float sum = 0;
                for (int i = 0; i < samples.Length; i++) sum += samples[i] * samples[i];
                _level = Mathf.Sqrt(sum / samples.Length);
                // Example: a steady amplitude of 0.05 gives an RMS of 0.05. That is at least the
                // default 0.035, so the gate opens and stays open for 0.6 s after the last loud
                // read.
                if (_level >= (_gate != null ? _gate.Value : 0.035f)) _gateHoldUntil = Time.realtimeSinceStartup + 0.6f;
                _gateOpen = Time.realtimeSinceStartup < _gateHoldUntil;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Voice: microphone level failed: " + e.Message);
                _gateOpen = false;
                // On failure the microphone is released, so the next frame tries to open it
                // afresh.
                StopMic();
            }
        }

        private static void StopMic()
        {
            if (_mic == null) return;
            try { Microphone.End(_micDevice); } catch (Exception) { }
            _mic = null;
            _gateOpen = false;
            _level = 0;
        }

        // ---------------------------------------------------------------- receiving

        private static readonly IntPtr[] RecvPtrs = new IntPtr[32];
        /// <summary>
        /// Voice holds the compressed payload and is sized so that header plus payload fits
        /// MaxPacket. Out is the outgoing packet.
        /// </summary>
        private static readonly byte[] Voice = new byte[MaxPacket - Header];
        private static readonly byte[] Out = new byte[MaxPacket];
        /// <summary>
        /// In is larger than MaxPacket, and Receive rejects anything longer than MaxPacket, so the
        /// copy always fits.
        /// </summary>
        private static readonly byte[] In = new byte[1400];
        private static readonly byte[] Compressed = new byte[MaxPacket];
        private static readonly byte[] Pcm = new byte[48 * 1024 * 2]; // more than a second of 48 kHz audio

        private static void Receive(Player me)
        {
            for (int batch = 0; batch < 4; batch++) // at most four batches a frame, so traffic never starves the game
            {
            // Up to 32 messages per batch, so at most 128 messages are handled per frame.
            int n = SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel, RecvPtrs, RecvPtrs.Length);
            if (n <= 0) break;
            for (int m0 = 0; m0 < n; m0++)
            {
                try
                {
                    SteamNetworkingMessage_t message = SteamNetworkingMessage_t.FromIntPtr(RecvPtrs[m0]);
                    int length = message.m_cbSize;
                    ulong from = message.m_identityPeer.GetSteamID64();
                    // Packets need at least two payload bytes beyond the header and no more than
                    // MaxPacket in total.
                    if (from == 0 || length > MaxPacket || length < Header + 2 || message.m_pData == IntPtr.Zero) { _dropped++; continue; }
                    Marshal.Copy(message.m_pData, In, 0, length);
                    Accept(me, from, length);
                }
                catch (Exception) { _dropped++; }
                finally { SteamNetworkingMessage_t.Release(RecvPtrs[m0]); }
            }
            }
        }

        // Only now was it worth the bandwidth: someone we agreed to hear, talking inside hearing range, that
        // has not been muted, and not spamming.
        private static void Accept(Player me, ulong from, int length)
        {
            // Checks run cheapest first: magic, list membership, permission, mute or ignore, rate,
            // then sequence. Only after all of them is the voice decompressed, so a flood costs
            // little.
            if (In[0] != Magic) { _dropped++; return; }
            bool group = In[3] == 1;
            Link l;
            if (!_links.TryGetValue(from, out l))
            {
                _dropped++;
                return;
            }
            // Party packets need party voice on both here and on the server, plus GHear, but no
            // distance. Proximity packets need Hear, the sender in range and a loaded body.
            if (group ? (!GroupOn || !ServerGroupEnabled || !l.GHear) : (!l.Hear || !l.InRange || l.Body == null)) { _dropped++; return; }
            if (IsMuted(l.Name) || ChatClient.IsIgnored(l.Name)) { _dropped++; return; }
            float now = Time.realtimeSinceStartup;
            // Example: with 0.5 tokens and 10 ms since the last packet, 0.8 is added, giving 1.3;
            // the packet is accepted and 0.3 remains. TokensAt starts at 0, so the first packet
            // finds a full bucket.
            l.Tokens = Mathf.Min(RateBurst, l.Tokens + (now - l.TokensAt) * RatePerSecond);
            l.TokensAt = now;
            if (l.Tokens < 1f) { _dropped++; _rateDropped++; return; }
            l.Tokens--;

            ushort seq = (ushort)(In[1] | (In[2] << 8));
            // The signed difference handles wraparound. After 65535, a 0 gives (short)1 and is
            // accepted. After 10, a 5 gives −5 and is dropped, as is any repeat.
            if (l.SeqKnown && (short)(seq - l.Seq) <= 0) { _dropped++; return; }
            l.Seq = seq;
            l.SeqKnown = true;

            int n = length - Header;
            Buffer.BlockCopy(In, Header, Compressed, 0, n);
            // Decoded at Steam's optimal rate, which also sizes the ring and Prime the first time
            // this speaker is made.
            uint rate = SteamUser.GetVoiceOptimalSampleRate();
            uint outBytes;
            if (SteamUser.DecompressVoice(Compressed, (uint)n, Pcm, (uint)Pcm.Length, out outBytes, rate) != EVoiceResult.k_EVoiceResultOK || outBytes < 2)
            {
                _dropped++;
                return;
            }
            // An existing speaker is reused, and rate matters only when one is created.
            Speaker s = SpeakerFor(l.Id, l.Name, (int)rate);
            // A party voice plays flat, over the radio; a nearby voice plays in 3D. Which it is settles per
            // packet, so someone speaking on both calls is heard as each.
            if (s.Group != group)
            {
                s.Group = group;
                s.Src.spatialBlend = group ? 0f : 1f;
                s.CutoffGoal = group ? RadioCutoff : 22000f;
                // Cutoff jumps straight to the goal on a switch of call, so the radio tone is not
                // slid in.
                s.Cutoff = s.CutoffGoal;
            }
            s.Raid = l.Raid;
            // The leader tag is shown only for party or raid packets.
            s.Leader = group && l.Leader;
            var samples = new float[(int)(outBytes / 2)];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (short)(Pcm[2 * i] | (Pcm[2 * i + 1] << 8)) / 32768f;
            Push(s, samples, samples.Length);
            s.LastPacket = now;
            _received++;
        }

        /// <summary>
        /// A speaker whose GameObject still exists is reused. A new one gets a ring of one second
        /// and a Prime of max(256, rate/8). Example: at 24000 Hz, 3000 samples (125 ms) must queue
        /// before sound starts.
        /// </summary>
        private static Speaker SpeakerFor(ulong id, string name, int rate)
        {
            Speaker s;
            if (_speakers.TryGetValue(id, out s) && s.Go != null) return s;
            s = new Speaker { Id = id, Name = name, Ring = new float[rate], Prime = Mathf.Max(256, rate / 8) };
            s.Go = new GameObject("ValheimMMO_Voice_" + name);
            // Kept across scene loads; only Drop destroys it.
            UnityEngine.Object.DontDestroyOnLoad(s.Go);
            s.Src = s.Go.AddComponent<AudioSource>();
            s.Low = s.Go.AddComponent<AudioLowPassFilter>();
            // A streamed clip whose reader calls Read on the audio thread to fill each block from
            // the ring.
            s.Src.clip = AudioClip.Create("voice", rate, 1, rate, true, data => Read(s, data));
            s.Src.loop = true;
            s.Src.spatialBlend = 1f;
            s.Src.dopplerLevel = 0f;
            // Loudness falls linearly from 3 m down to the maxDistance set in Play.
            s.Src.rolloffMode = AudioRolloffMode.Linear;
            s.Src.minDistance = 3f;
            s.Src.priority = 40;
            s.Src.Play();

            // The marker is a child, so it follows the voice; Play turns it toward the camera while it shows.
            var marker = new GameObject("Speaking");
            marker.transform.SetParent(s.Go.transform, false);
            marker.transform.localPosition = new Vector3(0f, 0.55f, 0f);
            s.Icon = marker.AddComponent<SpriteRenderer>();
            s.Icon.sprite = MarkerSprite();
            s.Icon.sortingOrder = 100; // above whatever the head wears near it
            s.Icon.enabled = false;
            marker.transform.localScale = Vector3.one * 0.3f;

            _speakers[id] = s;
            return s;
        }

        private static Sprite _marker;
        private static Sprite MarkerSprite()
        {
            if (_marker != null) return _marker;
            // Built once and shared by every speaker. It is a 32-pixel ring and dot: opaque from
            // 11 to 15 px from the centre and under 5 px, faint between, clear outside.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float r = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16, 16));
                    float a = r < 15f ? (r > 11f || r < 5f ? 1f : Hangover) : 0f;
                    tex.SetPixel(x, y, new Color(0.45f, 0.9f, 0.5f, a));
                }
            tex.Apply();
            // At 32 pixels per unit the sprite is one unit wide, and the marker's 0.3 scale
            // shrinks it to 0.3.
            _marker = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
            return _marker;
        }

        /// <summary>
        /// Runs under the speaker's lock, since Read drains the same ring from the audio thread.
        /// </summary>
        private static void Push(Speaker s, float[] samples, int count)
        {
            lock (s.Lock)
            {
                if (count > s.Ring.Length)
                {
                    // A frame longer than the whole buffer keeps its last moments: everything older is lost anyway
                    samples = samples.Skip(count - s.Ring.Length).ToArray();
                    count = s.Ring.Length;
                }
                // When the ring would overflow, the oldest samples go. Example: ring 24000, queued
                // 23000, pushing 2000 drops 1000; Head moves 1000, then 2000 are written after the
                // 22000 left, giving 24000.
                int drop = s.Count + count - s.Ring.Length;
                if (drop > 0) { s.Head = (s.Head + drop) % s.Ring.Length; s.Count -= drop; }
                int start = (s.Head + s.Count) % s.Ring.Length;
                for (int i = 0; i < count; i++) s.Ring[(start + i) % s.Ring.Length] = samples[i];
                s.Count += count;
            }
        }

        private static void Read(Speaker s, float[] data)
        {
            lock (s.Lock)
            {
                // No sound until Prime samples are queued. Once the ring empties, Primed clears
                // and it waits for a fresh Prime.
                if (!s.Primed && s.Count >= s.Prime) s.Primed = true;
                int written = 0;
                if (s.Primed)
                {
                    written = Math.Min(s.Count, data.Length);
                    for (int i = 0; i < written; i++) data[i] = s.Ring[(s.Head + i) % s.Ring.Length];
                    s.Head = (s.Head + written) % s.Ring.Length;
                    s.Count -= written;
                    if (s.Count == 0) s.Primed = false;
                }
                // Whatever the ring could not supply is filled with silence.
                for (int i = written; i < data.Length; i++) data[i] = 0f;
            }
        }

        // ---------------------------------------------------------------- playing

        private static readonly MethodInfo GetData = typeof(AudioClip).GetMethod("GetData", new[] { typeof(float[]), typeof(int) });
        /// <summary>
        /// Layers whose colliders count as a wall between speaker and listener in Play's linecast.
        /// </summary>
        private static readonly int BlockMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small");

        private static void Play(Player me)
        {
            float now = Time.realtimeSinceStartup;
            // The listener's ear is the local eye point. keep is the camera's rotation, copied
            // onto each icon so it faces the camera.
            Vector3 ear = me.GetEyePoint();
            Quaternion keep = GameCamera.instance != null ? GameCamera.instance.transform.rotation : Quaternion.identity;
            foreach (Speaker s in _speakers.Values.ToList())
            {
                Link l;
                _links.TryGetValue(s.Id, out l);
                Player body = l != null ? l.Body : null;
                // A test tone sounds on its own clock
                if (s.ToneUntil > now) Tone(s, body, now);
                // Dropped when its object is gone, when it has been silent longer than
                // SilentAfter, or when it is no longer on the list. A running tone holds off the
                // last two.
                if (s.Go == null || ((now - s.LastPacket) > SilentAfter && s.ToneUntil < now) || (l == null && s.ToneUntil < now)) { Drop(s); continue; }
                // Falls back to a name lookup, which is how a test tone finds its player.
                if (body == null) body = Player.GetAllPlayers().FirstOrDefault(p => string.Equals(p.GetPlayerName(), s.Name, StringComparison.OrdinalIgnoreCase));
                // Party voice nobody anywhere near is still heard, over the radio; a proximity voice needs a body.
                if (body == null && !s.Group) { Drop(s); continue; }
                Vector3 at;
                if (s.Group)
                {
                    // Over the radio: at the listener's own head, at the party volume, wherever the speaker is
                    s.Go.transform.position = ear;
                    s.Low.cutoffFrequency = RadioCutoff;
                    s.Src.volume = GroupOutput;
                    // The icon needs the speaker's body to be loaded. Its world position is set by
                    // hand because the icon's parent sits at the listener.
                    bool show = now - s.LastPacket < 0.35f && body != null;
                    if (s.Icon.enabled != show)
                    {
                        s.Icon.enabled = show;
                        // Orange for raid and blue for party, set only when the icon turns on.
                        s.Icon.color = s.Raid ? new Color(1f, 0.7f, 0.3f) : new Color(0.5f, 0.75f, 1f);
                    }
                    if (show) { s.Icon.transform.position = body.GetEyePoint() + Vector3.up * 0.55f; s.Icon.transform.rotation = keep; }
                    continue;
                }
                s.Icon.color = Color.white;
                // A straight ray between the heads: a wall between them muffles the voice and turns it down.
                // Cheap, and refreshed a few times a second, not every frame.
                at = body.GetEyePoint();
                s.Go.transform.position = at;
                // Back above the speaker's own head
                s.Icon.transform.localPosition = new Vector3(0f, 0.55f, 0f);
                // Never under 6 m, so the linear rolloff always spans past minDistance.
                s.Src.maxDistance = Mathf.Max(Range, 6f);
                if (now >= s.NextOcclusion)
                {
                    s.NextOcclusion = now + 0.2f;
                    // Cast at most five times a second. A blocked path muffles the voice to 900 Hz
                    // and lowers it to 70%.
                    s.Blocked = Physics.Linecast(ear, at, BlockMask, QueryTriggerInteraction.Ignore);
                    s.CutoffGoal = s.Blocked ? 900f : 22000f;
                }
                // At 60000 Hz per second the cutoff goes from 22000 to 900 in about 0.35 s.
                s.Cutoff = Mathf.MoveTowards(s.Cutoff, s.CutoffGoal, 60000f * Time.unscaledDeltaTime);
                s.Low.cutoffFrequency = s.Cutoff;
                s.Src.volume = Output * (s.Blocked ? 0.7f : 1f);
                bool speaking = now - s.LastPacket < 0.35f || s.ToneUntil > now;
                if (s.Icon.enabled != speaking) s.Icon.enabled = speaking;
                if (speaking) s.Icon.transform.rotation = keep;
            }
        }

        /// <summary>
        /// Removes the speaker from the dictionary and destroys its clip and object. Callers that
        /// loop over _speakers iterate a copy.
        /// </summary>
        private static void Drop(Speaker s)
        {
            _speakers.Remove(s.Id);
            if (s.Src != null && s.Src.clip != null) UnityEngine.Object.Destroy(s.Src.clip);
            if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
        }

        private static void SelfIcon(bool show)
        {
            // Your own "Talking" label on the HUD
            if (!show) { if (_selfLabel != null && _selfLabel.gameObject.activeSelf) _selfLabel.gameObject.SetActive(false); return; }
            // The text follows _selfChannel; channel 1 and any other value read "Talking".
            if (_selfLabel != null)
                _selfLabel.text = _selfChannel == 2 ? "Talking to party" : _selfChannel == 3 ? "Talking to raid" : "Talking";
            // The label is made on first use, and only once the UI canvas exists.
            if (_selfLabel == null)
            {
                if (UI.UiKit.Canvas == null) return;
                _selfLabel = UI.UiKit.Label(UI.UiKit.Canvas, "Talking", UI.TextStyle.Hud, UI.Theme.GoldBright,
                    TextAnchor.MiddleCenter, new Vector2(0.5f, 0f), new Vector2(0f, 190f), new Vector2(220f, 30f));
                _selfLabel.name = "ValheimMMO_VoiceSelf";
            }
            if (!_selfLabel.gameObject.activeSelf) _selfLabel.gameObject.SetActive(true);
        }

        private static Text _selfLabel;
        /// <summary>
        /// Counters used only by Status. They are never reset here.
        /// </summary>
        private static int _sent, _received, _dropped, _bytesOut, _rateDropped;

        // ---------------------------------------------------------------- control

        public static void Shutdown()
        {
            // Stops capture, destroys every speaker and closes every session. _refused is kept, so
            // refusals survive a restart. _listAt 0 makes ServerAllows false until a new list
            // arrives, and _toldSent false makes Tick report to the server again.
            if (_recording) StopRecording();
            StopMic();
            foreach (Speaker s in _speakers.Values.ToList()) Drop(s);
            _speakers.Clear();
            foreach (ulong id in _links.Keys.ToList()) CloseSession(id);
            _verified.Clear();
            _links.Clear();
            _listAt = 0f;
            _talking = false;
            _toldSent = false;
        }

        // Who is speaking, for the nameplate, and on which call. This machine's own name counts while it is
        // sending.
        public static string SpeakingTag(string name)
        {
            // Returns null when the name is not speaking. The local player counts only while a
            // chunk went out this frame on some channel; others count within 0.35 s of their last
            // packet.
            if (string.IsNullOrEmpty(name) || !Enabled) return null;
            if (_recording && _talking && _selfChannel > 0 && Player.m_localPlayer != null && string.Equals(Player.m_localPlayer.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase))
                return _selfChannel == 1 ? "speaking" : _selfChannel == 2 ? "party voice" : "raid voice";
            float now = Time.realtimeSinceStartup;
            foreach (Speaker s in _speakers.Values)
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) && (now - s.LastPacket) < 0.35f)
                    return !s.Group ? "speaking" : s.Leader ? "raid leader" : (s.Raid ? "raid voice" : "party voice");
            return null;
        }

        public static bool IsSpeaking(string name)
        {
            // The same test as SpeakingTag, but for the local player it does not look at the
            // channel.
            if (string.IsNullOrEmpty(name) || !Enabled) return false;
            if (_recording && _talking && Player.m_localPlayer != null && string.Equals(Player.m_localPlayer.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase)) return true;
            float now = Time.realtimeSinceStartup;
            foreach (Speaker s in _speakers.Values)
                if (string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) && (now - s.LastPacket) < 0.35f) return true;
            return false;
        }

        // A test tone played as if the named player spoke: proves the playback end to end without relying
        // on the microphone or a friend.
        private static void Tone(Speaker s, Player body, float now)
        {
            // Produces samples in step with unscaled time, using the ring length as the rate, at
            // most a quarter second per frame. Fractions of a sample carry over in ToneDebt.
            // Example: at 24000 Hz, a 1/60 s frame adds 400 samples of a 330 Hz sine at 0.3
            // amplitude.
            int rate = s.Ring.Length;
            s.ToneDebt += Time.unscaledDeltaTime * rate;
            int n = Mathf.Min((int)s.ToneDebt, rate / 4);
            if (n <= 0) return;
            s.ToneDebt -= n;
            var tone = new float[n];
            for (int i = 0; i < n; i++) { s.Phase += 2f * Mathf.PI * 330f / rate; tone[i] = Mathf.Sin(s.Phase) * 0.3f; }
            Push(s, tone, n);
            // Counts as a packet, so Play keeps the speaker and shows its icon.
            s.LastPacket = now;
        }

        public static string TestTone(string player, float seconds)
        {
            // The named player must be loaded in this world.
            if (Player.GetAllPlayers().FirstOrDefault(p => string.Equals(p.GetPlayerName(), player, StringComparison.OrdinalIgnoreCase)) == null)
                return "no such player nearby";
            // The speaker's id sets the top 16 bits and takes the lower 32 from the lowercase
            // name's hash code.
            ulong id = 0xFFFF000000000000UL | (uint)player.ToLowerInvariant().GetHashCode();
            int rate = (int)SteamUser.GetVoiceOptimalSampleRate();
            Speaker s = SpeakerFor(id, player, rate);
            // The length is clamped to between 0.5 s and RateBurst, that is 30 s.
            s.ToneUntil = Time.realtimeSinceStartup + Mathf.Clamp(seconds, 0.5f, RateBurst);
            s.LastPacket = Time.realtimeSinceStartup;
            return null;
        }

        // A packet from someone not on the list is dropped and makes no speaker.
        public static bool TestForge(ulong fromId)
        {
            // Builds a minimal packet in In with two payload bytes and runs it through Accept. The
            // result is true when it was counted as dropped and made no speaker.
            if (_links.ContainsKey(fromId)) return false;
            int before = _dropped;
            In[0] = Magic; In[1] = 1; In[2] = 0; In[3] = 0; In[4] = 0; In[5] = 0;
            Accept(Player.m_localPlayer, fromId, Header + 2);
            return _dropped == before + 1 && !_speakers.ContainsKey(fromId);
        }

        public static string TestFlood(string player, int count)
        {
            // Sends 1–1000 header-only packets with real sequence numbers, which the receiver's
            // rate limit should trim. Returns how many SendTo reported as sent.
            Link l = _links.Values.FirstOrDefault(x => string.Equals(x.Name, player, StringComparison.OrdinalIgnoreCase));
            if (l == null) return "not on the voice list";
            count = Mathf.Clamp(count, 1, 1000);
            int sent = 0;
            for (int i = 0; i < count; i++)
            {
                Out[0] = Magic; Out[1] = (byte)(_seq & 0xff); Out[2] = (byte)(_seq >> 8); Out[3] = 0; Out[4] = 0; Out[5] = 0;
                _seq++;
                if (SendTo(l.Id, Out, Header + 2)) sent++;
            }
            return "sent " + sent;
        }

        // Whether ICE can be switched off and back, and whether any connected session is direct.
        public static object TestRelay()
        {
            // Both calls run even if the first fails, and ICE ends back at its default.
            bool off = SetIce(true), restored = SetIce(false);
            return new { set = off, restored, relayed = _links.Keys.Any(id => { string _; return IsRelayed(id, out _) == false; }) };
        }

        // What a brand-new client starts with.
        public static object TestDefaults()
        {
            // Read from the live settings, so it reflects any migration Bind already made.
            return new { enabled = Enabled, migrated = _migrated != null && _migrated.Value, mode = ModeName, openMic = OpenMic, recording = _recording };
        }

        public static object Status(bool hideIds)
        {
            // A diagnostics snapshot. hideIds replaces the Steam ids, and each link's session is
            // queried through IsRelayed as it is built.
            return new
            {
                available = Available,
                enabled = Enabled,
                mode = ModeName,
                talkKey = TalkKeyName,
                range = Range,
                serverMax = _maxRange,
                listAge = _listAt > 0 ? Time.realtimeSinceStartup - _listAt : -1f,
                recording = _recording,
                talking = _talking,
                level = _level,
                gateOpen = _gateOpen,
                groupOn = GroupOn,
                groupKey = GroupKeyName,
                groupOutput = GroupOutput,
                selfChannel = _selfChannel,
                outputVolume = Output,
                muted = MutedSet().ToArray(),
                links = _links.Values.Select(l => new { id = hideIds ? "(hidden)" : l.Id.ToString(), name = l.Name, hearMe = l.Hear, iHear = l.Send, hearGroup = l.GHear, heardInGroup = l.GSend, raid = l.Raid, leader = l.Leader, inRange = l.InRange, distance = l.InRange ? l.Distance : -1f }).ToArray(),
                speakers = _speakers.Values.Select(s => new { name = s.Name, group = s.Group, raid = s.Raid, blocked = s.Blocked, cutoff = s.Cutoff, queued = s.Count, volume = s.Src != null ? s.Src.volume : 0f }).ToArray(),
                transport = "ISteamNetworkingMessages relay-only (ICE off)",
                iceOffFails = _iceOffFails,
                refused = _refused.Count,
                connections = _links.Values.Select(l => { string how; bool? r = IsRelayed(l.Id, out how); return new { name = l.Name, relayed = r, how = how, verified = _verified.Contains(l.Id) }; }).ToArray(),
                sent = _sent,
                received = _received,
                dropped = _dropped,
                rateDropped = _rateDropped,
                bytesOut = _bytesOut
            };
        }

        /// <summary>
        /// GateNames and Gates are parallel and must stay the same length.
        /// </summary>
        private static readonly string[] GateNames = { "Very high", "High", "Medium", "Low", "Very low" };
        private static readonly float[] Gates = { 0.010f, 0.020f, 0.035f, 0.060f, 0.100f };
        private static readonly float[] Outputs = { 0.25f, 0.5f, 0.75f, 1f, 1.5f };
        /// <summary>
        /// The steps stop at 40 while the setting allows up to 100. Example: a value of 100 snaps
        /// to 40 (index 3) and wraps to 10.
        /// </summary>
        private static readonly float[] Ranges = { 10f, 20f, 30f, 40f };
    }
}
