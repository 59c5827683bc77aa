// Stand-in for Steamworks.NET (com.rlabrecque.steamworks.net): the Steam API types the plug-in
// names. There is no Steam here: every call does nothing and returns its default (false, 0,
// a failing result), and no callback is ever raised.
using System;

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

        public static SteamNetworkingMessage_t FromIntPtr(IntPtr ptr) => default;

        public static void Release(IntPtr ptr)
        {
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

    /// <summary>A Steam callback registration; never called back here.</summary>
    public class Callback<T>
    {
        public delegate void DispatchDelegate(T param);

        public DispatchDelegate m_Func;
        public bool m_bGameServer;

        public Callback(DispatchDelegate func, bool bGameServer = false)
        {
            m_Func = func;
            m_bGameServer = bGameServer;
        }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public static Callback<T> CreateGameServer(DispatchDelegate func) => new Callback<T>(func, true);

        public void Unregister()
        {
            m_Func = null;
        }

        public void Dispose()
        {
            m_Func = null;
        }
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
        k_EVoiceResultNoData = 3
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

    public static class SteamUser
    {
        /// <summary>Glue for the host program (not a Steamworks API): the Steam id of this process.</summary>
        public static ulong HostSteamID;

        public static CSteamID GetSteamID() => new CSteamID(HostSteamID);

        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            pcbTicket = 0;
            return HAuthTicket.Invalid;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket)
        {
        }

        public static void StartVoiceRecording()
        {
        }

        public static void StopVoiceRecording()
        {
        }

        public static EVoiceResult GetAvailableVoice(out uint pcbCompressed)
        {
            pcbCompressed = 0;
            return EVoiceResult.k_EVoiceResultNotInitialized;
        }

        public static EVoiceResult GetVoice(bool bWantCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten)
        {
            nBytesWritten = 0;
            return EVoiceResult.k_EVoiceResultNotInitialized;
        }

        public static EVoiceResult DecompressVoice(byte[] pCompressed, uint cbCompressed, byte[] pDestBuffer, uint cbDestBufferSize, out uint nBytesWritten, uint nDesiredSampleRate)
        {
            nBytesWritten = 0;
            return EVoiceResult.k_EVoiceResultNotInitialized;
        }

        public static uint GetVoiceOptimalSampleRate() => 0;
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
        public static void SetMaxPlayerCount(int cPlayersMax)
        {
        }

        public static EBeginAuthSessionResult BeginAuthSession(byte[] pAuthTicket, int cbAuthTicket, CSteamID steamID) => EBeginAuthSessionResult.k_EBeginAuthSessionResultInvalidTicket;

        public static void EndAuthSession(CSteamID steamID)
        {
        }
    }

    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess()
        {
        }

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => false;
    }

    public static class SteamGameServerNetworkingUtils
    {
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => false;
    }

    public static class SteamNetworkingMessages
    {
        public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, IntPtr pubData, uint cubData, int nSendFlags, int nRemoteChannel) => EResult.k_EResultFail;

        public static EResult SendMessageToUser(ref SteamNetworkingIdentity identityRemote, byte[] pubData, uint cubData, int nSendFlags, int nRemoteChannel) => EResult.k_EResultFail;

        public static int ReceiveMessagesOnChannel(int nLocalChannel, IntPtr[] ppOutMessages, int nMaxMessages) => 0;

        public static bool AcceptSessionWithUser(ref SteamNetworkingIdentity identityRemote) => false;

        public static bool CloseSessionWithUser(ref SteamNetworkingIdentity identityRemote) => false;

        public static bool CloseChannelWithUser(ref SteamNetworkingIdentity identityRemote, int nLocalChannel) => false;

        public static ESteamNetworkingConnectionState GetSessionConnectionInfo(ref SteamNetworkingIdentity identityRemote, out SteamNetConnectionInfo_t pConnectionInfo, out SteamNetConnectionRealTimeStatus_t pQuickStatus)
        {
            pConnectionInfo = default;
            pQuickStatus = default;
            return ESteamNetworkingConnectionState.k_ESteamNetworkingConnectionState_None;
        }
    }
}
