// Stand-in for Steamworks.NET (com.rlabrecque.steamworks.net): the Steam API types the plug-in
// names. Steam runs in every host process: auth session tickets (handed out by a client, checked
// by a server), a microphone that gives a plain tone while recording, and messages between players
// over a relay (LocalSteam.cs); callbacks are raised by SteamAPI.RunCallbacks, which the game's
// SteamManager calls each frame. The rest does nothing and returns its default.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = default;

        public ulong m_SteamID;

        public CSteamID(ulong steamID)
        {
            m_SteamID = steamID;
        }

        public bool IsValid() => m_SteamID != 0;

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;

        public override bool Equals(object obj) => obj is CSteamID other && Equals(other);

        public override int GetHashCode() => m_SteamID.GetHashCode();

        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;

        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;

        public override string ToString() => m_SteamID.ToString();
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = default;

        public uint m_HAuthTicket;

        public HAuthTicket(uint value)
        {
            m_HAuthTicket = value;
        }

        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;

        public override bool Equals(object obj) => obj is HAuthTicket other && Equals(other);

        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
    }

    public struct SteamNetworkingIdentity
    {
        public ulong m_steamID64;

        public void SetSteamID64(ulong steamID) => m_steamID64 = steamID;

        public ulong GetSteamID64() => m_steamID64;

        public void SetSteamID(CSteamID steamID) => m_steamID64 = steamID.m_SteamID;

        public CSteamID GetSteamID() => new CSteamID(m_steamID64);
    }

    public struct SteamNetworkingIPAddr
    {
        public bool IsIPv6AllZeros() => true;
    }

    public struct SteamNetworkingPOPID
    {
        public uint m_POPID;

        public override string ToString() => m_POPID.ToString();
    }

    public struct SteamNetConnectionInfo_t
    {
        public SteamNetworkingIdentity m_identityRemote;
        public SteamNetworkingIPAddr m_addrRemote;
        public SteamNetworkingPOPID m_idPOPRelay;
        public ESteamNetworkingConnectionState m_eState;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public ESteamNetworkingConnectionState m_eState;
        public int m_nPing;
    }

    public struct SteamNetworkingMessage_t
    {
        public IntPtr m_pData;
        public int m_cbSize;
        public SteamNetworkingIdentity m_identityPeer;
        public int m_nChannel;

        public static SteamNetworkingMessage_t FromIntPtr(IntPtr ptr) => ptr == IntPtr.Zero ? default : Marshal.PtrToStructure<SteamNetworkingMessage_t>(ptr);

        public static void Release(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return;
            Marshal.FreeHGlobal(FromIntPtr(ptr).m_pData);
            Marshal.FreeHGlobal(ptr);
        }
    }

    public struct ValidateAuthTicketResponse_t
    {
        public CSteamID m_SteamID;
        public EAuthSessionResponse m_eAuthSessionResponse;
        public CSteamID m_OwnerSteamID;
    }

    public struct GetAuthSessionTicketResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
    }

    public struct GamepadTextInputDismissed_t
    {
        public bool m_bSubmitted;
        public uint m_unSubmittedText;
    }

    public struct SteamNetworkingMessagesSessionRequest_t
    {
        public SteamNetworkingIdentity m_identityRemote;
    }

    /// <summary>A Steam callback registration: called back from SteamAPI.RunCallbacks.</summary>
    public class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        public DispatchDelegate m_Func;
        public bool m_bGameServer;
        private static readonly List<Callback<T>> Registered = new List<Callback<T>>();

        public Callback(DispatchDelegate func, bool bGameServer = false)
        {
            m_Func = func;
            m_bGameServer = bGameServer;
            lock (Registered) Registered.Add(this);
        }

        /// <summary>Queues the answer for the registrations of its side (client or game server).</summary>
        internal static void Post(T param, bool gameServer) => LocalSteam.Post(() =>
        {
            Callback<T>[] all;
            lock (Registered) all = Registered.ToArray();
            foreach (Callback<T> c in all) if (c.m_bGameServer == gameServer) c.m_Func?.Invoke(param);
        });

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public static Callback<T> CreateGameServer(DispatchDelegate func) => new Callback<T>(func, true);

        public void Unregister()
        {
            m_Func = null;
            lock (Registered) Registered.Remove(this);
        }

        public void Dispose() => Unregister();
    }

    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2
    }

    public enum EVoiceResult
    {
        k_EVoiceResultOK = 0,
        k_EVoiceResultNotInitialized = 1,
        k_EVoiceResultNotRecording = 2,
        k_EVoiceResultNoData = 3,
        k_EVoiceResultBufferTooSmall = 4,
        k_EVoiceResultDataCorrupted = 5
    }

    public enum EAuthSessionResponse
    {
        k_EAuthSessionResponseOK = 0,
        k_EAuthSessionResponseUserNotConnectedToSteam = 1
    }

    public enum EBeginAuthSessionResult
    {
        k_EBeginAuthSessionResultOK = 0,
        k_EBeginAuthSessionResultInvalidTicket = 1,
        k_EBeginAuthSessionResultDuplicateRequest = 2
    }

    public enum EFriendFlags
    {
        k_EFriendFlagNone = 0,
        k_EFriendFlagImmediate = 4
    }

    public enum EGamepadTextInputMode
    {
        k_EGamepadTextInputModeNormal = 0,
        k_EGamepadTextInputModePassword = 1
    }

    public enum EGamepadTextInputLineMode
    {
        k_EGamepadTextInputLineModeSingleLine = 0,
        k_EGamepadTextInputLineModeMultipleLines = 1
    }

    public enum EFloatingGamepadTextInputMode
    {
        k_EFloatingGamepadTextInputModeModeSingleLine = 0,
        k_EFloatingGamepadTextInputModeModeMultipleLines = 1
    }

    public enum ESteamNetworkingConnectionState
    {
        k_ESteamNetworkingConnectionState_None = 0,
        k_ESteamNetworkingConnectionState_Connecting = 1,
        k_ESteamNetworkingConnectionState_FindingRoute = 2,
        k_ESteamNetworkingConnectionState_Connected = 3,
        k_ESteamNetworkingConnectionState_ClosedByPeer = 4,
        k_ESteamNetworkingConnectionState_ProblemDetectedLocally = 5
    }

    public enum ESteamNetworkingConfigScope
    {
        k_ESteamNetworkingConfig_Global = 1,
        k_ESteamNetworkingConfig_SocketsInterface = 2,
        k_ESteamNetworkingConfig_ListenSocket = 3,
        k_ESteamNetworkingConfig_Connection = 4
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32 = 1,
        k_ESteamNetworkingConfig_Int64 = 2,
        k_ESteamNetworkingConfig_Float = 3,
        k_ESteamNetworkingConfig_String = 4,
        k_ESteamNetworkingConfig_Ptr = 5
    }

    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_Invalid = 0,
        k_ESteamNetworkingConfig_FakePacketLoss_Send = 2,
        k_ESteamNetworkingConfig_FakePacketLoss_Recv = 3,
        k_ESteamNetworkingConfig_FakePacketLag_Send = 4,
        k_ESteamNetworkingConfig_FakePacketLag_Recv = 5,
        k_ESteamNetworkingConfig_SendRateMin = 10,
        k_ESteamNetworkingConfig_SendRateMax = 11,
        k_ESteamNetworkingConfig_P2P_Transport_ICE_Enable = 104
    }

    public static class Constants
    {
        public const int k_nSteamNetworkingSend_Unreliable = 0;
        public const int k_nSteamNetworkingSend_NoDelay = 4;
        public const int k_nSteamNetworkingSend_UnreliableNoDelay = 4;
        public const int k_nSteamNetworkingSend_Reliable = 8;
    }

    /// <summary>Glue for the game's SteamManager (it calls this each frame): raises the callbacks that are due.</summary>
    public static class SteamAPI
    {
        public static void RunCallbacks() => LocalSteam.RunCallbacks();
    }

    public static class SteamUser
    {
        /// <summary>Glue for the host program (not a Steamworks API): the Steam id of this process.</summary>
        public static ulong HostSteamID;

        private static readonly Dictionary<uint, byte[]> Tickets = new Dictionary<uint, byte[]>();
        private static uint _lastTicket;
        private static System.Diagnostics.Stopwatch _recording;
        private static long _given;

        public static CSteamID GetSteamID() => new CSteamID(HostSteamID);

        /// <summary>A ticket is this Steam id and 16 random bytes; Steam's servers (LocalSteam) keep it until it is cancelled.</summary>
        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            pcbTicket = 0;
            if (pTicket == null || cbMaxTicket < LocalSteam.TicketLength) return HAuthTicket.Invalid;
            byte[] ticket = new byte[LocalSteam.TicketLength];
            BitConverter.GetBytes(HostSteamID).CopyTo(ticket, 0);
            System.Security.Cryptography.RandomNumberGenerator.Fill(ticket.AsSpan(8));
            LocalSteam.IssueTicket(ticket);
            ticket.CopyTo(pTicket, 0);
            pcbTicket = (uint)ticket.Length;
            var handle = new HAuthTicket(++_lastTicket);
            lock (Tickets) Tickets[handle.m_HAuthTicket] = ticket;
            Callback<GetAuthSessionTicketResponse_t>.Post(new GetAuthSessionTicketResponse_t { m_hAuthTicket = handle, m_eResult = EResult.k_EResultOK }, false);
            return handle;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
            byte[] ticket;
            lock (Tickets) if (!Tickets.Remove(hAuthTicket.m_HAuthTicket, out ticket)) return;
            LocalSteam.CancelTicket(ticket);
        }

        // The microphone: while recording, a 440 Hz tone in 20 ms frames, as fast as real time gives them.
        // A frame is its 16-bit samples (little-endian) at the optimal sample rate.
        private const int Rate = 24000, FrameSamples = Rate / 50, FrameBytes = FrameSamples * 2;

        public static void StartVoiceRecording()
        {
            if (_recording != null) return;
            _recording = System.Diagnostics.Stopwatch.StartNew();
            _given = 0;
        }

        public static void StopVoiceRecording()
        {
            _recording = null;
        }

        private static long FramesDue() => _recording == null ? 0 : (long)(_recording.Elapsed.TotalSeconds * 50) - _given;

        public static EVoiceResult GetAvailableVoice(out uint pcbCompressed)
        {
            pcbCompressed = (uint)(FramesDue() * FrameBytes);
            if (_recording == null) return EVoiceResult.k_EVoiceResultNotRecording;
            return pcbCompressed > 0 ? EVoiceResult.k_EVoiceResultOK : EVoiceResult.k_EVoiceResultNoData;
        }

        public static EVoiceResult GetVoice(bool bWantCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
        {
            nBytesWritten = 0;
            if (_recording == null) return EVoiceResult.k_EVoiceResultNotRecording;
            long frames = Math.Min(FramesDue(), Math.Min(cbDestBufferSize, pDestBuffer?.Length ?? 0) / FrameBytes);
            if (FramesDue() == 0) return EVoiceResult.k_EVoiceResultNoData;
            if (frames == 0) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            for (int i = 0; i < frames * FrameSamples; i++)
            {
                long n = _given * FrameSamples + i;
                short sample = (short)(3000 * Math.Sin(2 * Math.PI * 440 * n / Rate));
                pDestBuffer[2 * i] = (byte)sample;
                pDestBuffer[2 * i + 1] = (byte)(sample >> 8);
            }
            _given += frames;
            nBytesWritten = (uint)(frames * FrameBytes);
            return EVoiceResult.k_EVoiceResultOK;
        }

        /// <summary>Gives a frame's samples back, at the rate asked for (the nearest sample).</summary>
        public static EVoiceResult DecompressVoice(byte[] pCompressed, uint cbCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten, uint nDesiredSampleRate)
        {
            nBytesWritten = 0;
            if (pCompressed == null || cbCompressed % 2 != 0 || cbCompressed > pCompressed.Length) return EVoiceResult.k_EVoiceResultDataCorrupted;
            long rate = nDesiredSampleRate == 0 ? Rate : nDesiredSampleRate;
            long samples = cbCompressed / 2 * rate / Rate;
            if (samples * 2 > Math.Min(cbDestBufferSize, pDestBuffer?.Length ?? 0)) return EVoiceResult.k_EVoiceResultBufferTooSmall;
            for (long i = 0; i < samples; i++)
            {
                long from = i * Rate / rate;
                pDestBuffer[2 * i] = pCompressed[2 * from];
                pDestBuffer[2 * i + 1] = pCompressed[2 * from + 1];
            }
            nBytesWritten = (uint)(samples * 2);
            return EVoiceResult.k_EVoiceResultOK;
        }

        public static uint GetVoiceOptimalSampleRate() => Rate;
    }

    public static class SteamFriends
    {
        public static int GetFriendCount(EFriendFlags iFriendFlags) => 0;

        public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) => default;

        public static string GetFriendPersonaName(CSteamID steamIDFriend) => "";
    }

    public static class SteamUtils
    {
        public static bool IsSteamInBigPictureMode() => false;

        public static bool IsSteamRunningOnSteamDeck() => false;

        public static bool ShowGamepadTextInput(EGamepadTextInputMode eInputMode, EGamepadTextInputLineMode eLineInputMode, string pchDescription, uint unCharMax, string pchExistingText) => false;

        public static bool ShowFloatingGamepadTextInput(EFloatingGamepadTextInputMode eKeyboardMode, int nTextFieldXPosition, int nTextFieldYPosition, int nTextFieldWidth, int nTextFieldHeight) => false;

        public static bool GetEnteredGamepadTextInput(out string pchText, uint cchText)
        {
            pchText = "";
            return false;
        }
    }

    public static class SteamGameServer
    {
        private static readonly HashSet<ulong> Sessions = new HashSet<ulong>();

        public static void SetMaxPlayerCount(int cPlayersMax)
        {
        }

        /// <summary>OK for a ticket of this Steam id that Steam handed out and that is not cancelled;
        /// Steam's answer (ValidateAuthTicketResponse_t) follows with the callbacks.</summary>
        public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID)
        {
            if (pAuthTicket == null || cbAuthTicket != LocalSteam.TicketLength || cbAuthTicket > pAuthTicket.Length
                || BitConverter.ToUInt64(pAuthTicket, 0) != steamID.m_SteamID || !LocalSteam.TicketIssued(pAuthTicket))
                return EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;
            lock (Sessions) if (!Sessions.Add(steamID.m_SteamID)) return EBeginAuthSessionResult.k_EBeginAuthSessionResultDuplicateRequest;
            Callback<ValidateAuthTicketResponse_t>.Post(new ValidateAuthTicketResponse_t
            {
                m_SteamID = steamID, m_OwnerSteamID = steamID, m_eAuthSessionResponse = EAuthSessionResponse.k_EAuthSessionResponseOK
            }, true);
            return EBeginAuthSessionResult.k_EBeginAuthSessionResultOK;
        }

        public static void EndAuthSession(CSteamID steamID)
        {
            lock (Sessions) Sessions.Remove(steamID.m_SteamID);
        }
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess() => LocalSteam.OpenRelay();

        /// <summary>Steam takes the value (the relay here has no settings to change).</summary>
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => true;
    }

    public static class SteamGameServerNetworkingUtils
    {
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => false;
    }

    /// <summary>Messages between players over the relay (LocalSteam). Sending to a player opens a session with them;
    /// a message from a player without a session asks for one (SteamNetworkingMessagesSessionRequest_t) and is
    /// dropped until it is accepted.</summary>
    public static class SteamNetworkingMessages
    {
        private static readonly HashSet<ulong> Sessions = new HashSet<ulong>();
        private static readonly Dictionary<ulong, DateTime> Asked = new Dictionary<ulong, DateTime>();

        public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, IntPtr pubData, uint cubData, int nSendFlags, int nRemoteChannel)
        {
            var data = new byte[cubData];
            Marshal.Copy(pubData, data, 0, (int)cubData);
            return SendMessageToUser(ref identityRemote, data, cubData, nSendFlags, nRemoteChannel);
        }

        public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, byte[] pubData, uint cubData, int nSendFlags, int nRemoteChannel)
        {
            ulong to = identityRemote.GetSteamID64();
            if (!LocalSteam.Send(to, nRemoteChannel, pubData, (int)cubData)) return EResult.k_EResultFail;
            Sessions.Add(to);
            return EResult.k_EResultOK;
        }

        public static int ReceiveMessagesOnChannel(int nLocalChannel, IntPtr[] ppOutMessages, int nMaxMessages)
        {
            int n = 0;
            while (n < Math.Min(nMaxMessages, ppOutMessages.Length) && LocalSteam.Receive(nLocalChannel, out ulong from, out byte[] data))
            {
                if (!Sessions.Contains(from))
                {
                    // Asked again at most once a second while the sender keeps trying.
                    if (!Asked.TryGetValue(from, out DateTime at) || DateTime.UtcNow - at > TimeSpan.FromSeconds(1))
                    {
                        Asked[from] = DateTime.UtcNow;
                        var request = new SteamNetworkingMessagesSessionRequest_t();
                        request.m_identityRemote.SetSteamID64(from);
                        Callback<SteamNetworkingMessagesSessionRequest_t>.Post(request, false);
                    }
                    continue;
                }
                var message = new SteamNetworkingMessage_t { m_pData = Marshal.AllocHGlobal(Math.Max(1, data.Length)), m_cbSize = data.Length, m_nChannel = nLocalChannel };
                message.m_identityPeer.SetSteamID64(from);
                Marshal.Copy(data, 0, message.m_pData, data.Length);
                ppOutMessages[n] = Marshal.AllocHGlobal(Marshal.SizeOf<SteamNetworkingMessage_t>());
                Marshal.StructureToPtr(message, ppOutMessages[n++], false);
            }
            return n;
        }

        public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identityRemote)
        {
            Sessions.Add(identityRemote.GetSteamID64());
            return true;
        }

        public static bool CloseSessionWithUser(ref SteamNetworkingIdentity identityRemote) => Sessions.Remove(identityRemote.GetSteamID64());

        public static bool CloseChannelWithUser(ref SteamNetworkingIdentity identityRemote, int nLocalChannel) => Sessions.Contains(identityRemote.GetSteamID64());

        /// <summary>Connected, through the relay (no remote address), while a session is open with a player whose Steam runs.</summary>
        public static ESteamNetworkingConnectionState GetSessionConnectionInfo(ref SteamNetworkingIdentity identityRemote, out SteamNetConnectionInfo_t pConnectionInfo, out SteamNetConnectionRealTimeStatus_t pQuickStatus)
        {
            pConnectionInfo = default;
            pQuickStatus = default;
            ulong id = identityRemote.GetSteamID64();
            if (!Sessions.Contains(id) || !LocalSteam.Running(id)) return ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None;
            pConnectionInfo.m_identityRemote = identityRemote;
            pConnectionInfo.m_eState = pQuickStatus.m_eState = ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_Connected;
            return pConnectionInfo.m_eState;
        }
    }
}
