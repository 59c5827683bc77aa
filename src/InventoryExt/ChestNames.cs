// Chest names and a contents summary on the chest's hover text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Bank;
using ValheimMMO.Core;
using ValheimMMO.Guilds;
using ValheimMMO.Map;
using ValheimMMO.Party;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.InventoryExt
{
    /// <summary>
    /// Names players give their chests. The name lives on the chest's ZDO, the hover
    /// label shows it in place of the container's name, and the server validates every
    /// rename: rights, distance, rate and the cleaned text.
    /// </summary>
    [HarmonyPatch]
    public static class ChestNames
    {
        /// <summary>Client to server: set the name of the chest with this id.</summary>
        public const string RenameRpc = "ValheimMMO_ChestRename";

        /// <summary>Server to requester: the reply text.</summary>
        public const string AckRpc = "ValheimMMO_ChestRenameAck";

        /// <summary>Server to the chest's owner: store this name on your copy of the chest.</summary>
        public const string SetRpc = "ValheimMMO_ChestNameSet";

        /// <summary>Where the name is stored on the chest's ZDO.</summary>
        public const string Key = "vmmo_cname";

        /// <summary>Longest name kept.</summary>
        public const int MaxLength = 24;

        /// <summary>How far in metres the renamer may stand from the chest.</summary>
        private const float Reach = 8f;

        private const float Gap = 2f;

        public static ConfigEntry<bool> ServerOn;

        private static ConfigEntry<string> _blocked;
        private static ConfigEntry<int> _maxLength;

        /// <summary>The RPC provider the handlers below are registered on.</summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>Counts ZDOMan.RPC_ZDOData handlers running, so ZDO_Deserialize_After knows one is being applied.</summary>
        private static int _receiving;

        /// <summary>
        /// Server tallies: names put back by the revert guard, renames made and renames refused.
        /// </summary>
        public static long Reverted;
        public static long Renamed;
        public static long Refused;

        public static bool On
        {
            // False until Bind has run.
            get { return ServerOn != null && ServerOn.Value; }
        }

        public static void Bind(ConfigFile config)
        {
            ServerOn = ServerConfig.Bind(config, "ChestNames", "Enabled", false,
                "Players can name their chests: the name shows on hover and in the chest window, renamed with the pen in the window's title. Off: no names shown, no pen, the server refuses renames");
            _blocked = ServerConfig.Bind(config, "ChestNames", "BlockedWords", "",
                "Words a chest name may not contain, separated by commas (not case sensitive)");
            // The range stops at MaxLength, so the server never keeps more than an owner's own
            // Clean allows.
            _maxLength = ServerConfig.Bind(config, "ChestNames", "MaxLength", MaxLength,
                "Longest chest name in characters", new AcceptableValueRange<int>(4, MaxLength));
        }

        // ------------------------------------------------------- registration

        /// <summary>
        /// Registers the RPCs once per RPC provider. Outside a game it only clears what
        /// the last world left behind.
        /// </summary>
        public static void Tick()
        {
            // Outside a game the provider is forgotten and pending renames dropped, so none carry
            // into the next world.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _registeredOn = null;
                PendingNames.Clear();
                return;
            }
            // Handlers are registered once per RPC provider; a new provider in the next session
            // gets them again.
            if (ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
                return;

            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZDOID, string>(RenameRpc, new Action<long, ZDOID, string>((sender, id, name) =>
            {
                // Clients ignore rename requests; only the server acts on them.
                if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Rename(sender, id, name);
            }));
            _registeredOn.Register<ZDOID, string>(SetRpc, new Action<long, ZDOID, string>((sender, id, name) =>
            {
                ApplyOnOwner(sender, id, name);
            }));
            _registeredOn.Register<string>(AckRpc, new Action<long, string>((sender, text) =>
            {
                // Replies show only where a local player exists.
                if (Player.m_localPlayer != null) PartyChat.Show(null, text, "#e8b45a", "Chest");
            }));
        }

        // ------------------------------------------------------- the name

        /// <summary>
        /// Plain text in, name out: markup tags are dropped, only letters, digits and
        /// ' - . are kept, whitespace runs collapse and the length is capped.
        /// </summary>
        public static string Clean(string raw, int max = MaxLength)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Tags become a space so the words either side stay apart: "Ore<b>Box" gives "Ore
            // Box".
            raw = Tags.Replace(raw, " ");
            var b = new StringBuilder();
            // Starting as if after a space drops leading whitespace; any whitespace run becomes
            // one space.
            bool space = true;
            foreach (char ch in raw)
            {
                if (char.IsWhiteSpace(ch))
                {
                    if (!space)
                    {
                        b.Append(' ');
                        space = true;
                    }
                }
                else if (char.IsLetterOrDigit(ch) || ch == '\'' || ch == '-' || ch == '.')
                {
                    b.Append(ch);
                    space = false;
                }
            }
            string name = b.ToString().TrimEnd();
            if (name.Length <= max) return name;
            // Cut at max, then trim again so a space at the cut doesn't end the name: with max 4,
            // "Ore Box" gives "Ore".
            return name.Substring(0, max).TrimEnd();
        }

        /// <summary>The first configured banned word a name contains, not case sensitive, or null.</summary>
        public static string Blocked(string name, string list)
        {
            // An empty name, that is a cleared one, is never blocked.
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(list)) return null;
            string lower = name.ToLowerInvariant();
            foreach (string word in list.Split(new[] { ',' }))
            {
                string w = word.Trim().ToLowerInvariant();
                // A substring match, so a banned word inside a longer word also refuses it; empty
                // entries from ",," or trailing commas are skipped.
                if (w.Length > 0 && lower.Contains(w)) return w;
            }
            return null;
        }

        public static string NameOf(ZDO zdo)
        {
            if (zdo == null) return "";
            return zdo.GetString(KeyHash, "");
        }

        /// <summary>
        /// Client side: the refusal to show, or null when the rename was sent. The server
        /// repeats every check, this is only for the message.
        /// </summary>
        public static string Request(Container c, string name)
        {
            if (!On) return "Chest names are off on this realm.";
            // The network view may sit on the container or on a parent.
            ZNetView t = c != null ? (c.GetComponent<ZNetView>() ?? c.GetComponentInParent<ZNetView>()) : null;
            if (t == null || !t.IsValid() || ZRoutedRpc.instance == null) return "That chest can't be renamed.";
            ZRoutedRpc.instance.InvokeRoutedRPC(RenameRpc, new object[] { t.GetZDO().m_uid, name ?? "" });
            return null;
        }

        /// <summary>Would pressing the pen do anything. Client hint only, the server decides.</summary>
        public static bool Namable(Container c)
        {
            if (!On || c == null || Player.m_localPlayer == null) return false;
            return ChestPeek.Hidden(c, Player.m_localPlayer) == null;
        }

        /// <summary>The chest's name, or null when the normal container text stands.</summary>
        public static string Hover(Container c)
        {
            if (!On || c == null) return null;
            ZNetView t = c.GetComponent<ZNetView>() ?? c.GetComponentInParent<ZNetView>();
            if (t == null || !t.IsValid()) return null;
            string name = NameOf(t.GetZDO());
            // An empty stored name means unnamed, and the normal text stands.
            if (name.Length != 0) return name;
            return null;
        }

        /// <summary>Replaces the container's hover name with its given name.</summary>
        [HarmonyPatch(typeof(Container), "GetHoverName")]
        [HarmonyPostfix]
        private static void Container_GetHoverName(Container __instance, ref string __result)
        {
            string name = Hover(__instance);
            if (name != null) __result = name;
        }

        /// <summary>
        /// Puts the chest's name in place of the localized container name at the start of
        /// the hover text, or on its own line above it.
        /// </summary>
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        [HarmonyPostfix]
        [HarmonyPriority(800)]
        private static void Container_GetHoverText(Container __instance, ref string __result)
        {
            // Priority 800 runs before ChestPeek's low priority postfix, so the name is swapped in
            // before the contents list is appended.
            string name = Hover(__instance);
            if (name == null || string.IsNullOrEmpty(__result)) return;
            string prefab = Localization.instance != null
                ? Localization.instance.Localize(__instance.m_name)
                : __instance.m_name;
            // Ordinal match against the localized container name; when the text doesn't start with
            // it, the name goes on a line of its own above.
            if (!string.IsNullOrEmpty(prefab) && __result.StartsWith(prefab, StringComparison.Ordinal))
            {
                __result = name + __result.Substring(prefab.Length);
                return;
            }
            __result = name + "\n" + __result;
        }

        // ------------------------------------------------------- server

        /// <summary>
        /// Who asked, which chest, what to. When another client owns the chest, that
        /// client makes the write and reverts are suppressed until the name comes back.
        /// </summary>
        private static void RPC_Rename(long sender, ZDOID id, string raw)
        {
            ZDO container;
            string clean;
            string reason = Check(sender, id, raw, out container, out clean);
            if (reason != null)
            {
                Refused++;
                Reply(sender, reason);
                return;
            }
            long owner = container.GetOwner();
            // A connected client that owns the chest would send its own copy over the server's, so
            // that owner makes the write; with no owner, the server as owner, or an owner with no
            // peer, the server writes the name itself.
            if (owner != 0L && owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) != null)
            {
                // The whole table is dropped once it passes 256 entries; a dropped entry means the
                // owner's write comes back unannounced and the revert guard puts the old name
                // back.
                if (PendingNames.Count > 256) PendingNames.Clear();
                // The owner has 10 seconds to send the new name back; a change arriving later is
                // treated as a client's own edit and reverted.
                PendingNames[id] = new Pending { Name = clean, Until = Time.realtimeSinceStartup + 10f };
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, SetRpc, new object[] { id, clean });
            }
            else
            {
                ZdoTake.ToServer(container);
                container.Set(KeyHash, clean);
            }
            Renamed++;
            string who = CharacterServer.CharacterOf(sender) ?? "?";
            Vector3 pos = container.GetPosition();
            Plugin.Log.LogInfo(string.Format("Chest name: {0} named the chest {1} at {2:0},{3:0} \"{4}\"", who, id, pos.x, pos.z, clean));
            // An empty cleaned name means the player cleared it.
            Reply(sender, clean.Length == 0 ? "The chest's name is cleared." : "The chest is now called \"" + clean + "\".");
        }

        /// <summary>The write the server routed to the chest's owner. Only accepted from the server.</summary>
        private static void ApplyOnOwner(long sender, ZDOID id, string name)
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            // With no server peer the id to match is -1, so no sender passes.
            if (sender != (server != null ? server.m_uid : -1L)) return;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // Only the current owner writes; if ownership moved in the meantime the write is
            // dropped and the server's pending entry runs out.
            if (zdo == null || !zdo.IsOwner()) return;
            // The server already cleaned with the configured maximum, which is never above
            // MaxLength; cleaning again leaves such a name as it is.
            zdo.Set(KeyHash, Clean(name, MaxLength));
        }

        /// <summary>The server's checks for a rename; returns the refusal, or null with the cleaned name.</summary>
        public static string Check(long peer, ZDOID id, string raw, out ZDO zdo, out string name)
        {
            zdo = null;
            name = "";
            if (!On) return "Chest names are off on this realm.";
            string who = CharacterServer.CharacterOf(peer);
            if (who == null) return "Pick a character first.";
            float last;
            if (LastRename.TryGetValue(peer, out last) && Time.realtimeSinceStartup - last < 2f)
                return "Slow down a little.";
            if (LastRename.Count > 256) LastRename.Clear();
            // The timestamp is stored before the chest, reach and rights checks, so a refused
            // attempt also starts the 2 second wait; only a refusal for speed leaves the stored
            // time alone.
            LastRename[peer] = Time.realtimeSinceStartup;

            zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            if (zdo == null) return "That chest is gone.";

            // A container prefab, and not a ship, cart or grave.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            // Searched including inactive children, so a container anywhere in the prefab counts.
            if ((prefab != null ? prefab.GetComponentInChildren<Container>(true) : null) == null)
                return "That can't be renamed.";
            if (prefab.GetComponentInChildren<Ship>(true) != null
                || prefab.GetComponentInChildren<Vagon>(true) != null
                || prefab.GetComponentInChildren<TombStone>(true) != null)
                return "That can't be renamed.";

            // Chests without a creator belong to the world.
            long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            if (creator == 0L) return "That chest belongs to the world and can't be renamed.";

            // The coffer and bank checks need the chest instantiated on the server.
            ZNetView zdoView = ZNetScene.instance.FindInstance(zdo);
            Container cont = zdoView != null ? zdoView.GetComponentInChildren<Container>() : null;
            if (cont != null)
            {
                if (cont.GetComponent<HallCofferMarker>() != null || BankClient.IsBankInventory(cont.GetInventory()))
                    return "That can't be renamed.";
            }

            if (CharacterServer.IsVisitorPeer(peer))
                return "Visitors from other realms can't rename chests here.";

            ZNetPeer p = ZNet.instance.GetPeer(peer);
            ZDO player = p != null && !p.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
            // Measured from the character's ZDO position, not the client's word; no character
            // means too far.
            if (player == null || Vector3.Distance(player.GetPosition(), zdo.GetPosition()) > Reach)
                return "You are too far from that chest.";
            if (DeathSystem.GhostOn(player)) return "Spirits can't rename chests.";

            // Inside a ward the ward's container rights decide; elsewhere the builder or
            // another character on the builder's account.
            Vector3 pos = zdo.GetPosition();
            long playerId = TerritoryServer.PlayerIdOfPeer(peer);
            bool allowed;
            if (Access.WardAt(pos))
            {
                allowed = TerritoryServer.AllowedForStrict(peer, pos, WardPerm.Containers);
            }
            else
            {
                string ownAccount = CharacterServer.ByPlayerId(creator)?.Account;
                string reqAccount = CharacterServer.ByName(who)?.Account;
                // A requester with no player id is never allowed outside a ward; the builder's
                // other characters count only when both accounts are known and equal.
                allowed = playerId != 0L && (creator == playerId
                    || (!string.IsNullOrEmpty(ownAccount) && ownAccount == reqAccount));
            }
            if (!allowed)
            {
                // Staff may go past the rights check, and each such rename is noted with the
                // builder's name.
                if (!GmBypass.ForPeer(peer, false))
                    return "Only the builder, or someone the ward trusts with containers, can rename that chest.";
                GmBypass.Note(peer, "chest_name", CharacterServer.ByPlayerId(creator)?.Name ?? "someone", "renamed a player's chest");
            }

            name = Clean(raw, _maxLength != null ? _maxLength.Value : MaxLength);
            // A name that cleans to nothing is refused only when the player typed something; an
            // empty or blank request clears the name.
            if (name.Length == 0 && !string.IsNullOrWhiteSpace(raw))
                return "Names can use letters, digits, spaces and ' - . only.";
            if (Blocked(name, _blocked != null ? _blocked.Value : "") != null)
                return "That name isn't allowed.";
            return null;
        }

        private static void Reply(long peer, string text)
        {
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, AckRpc, new object[] { text });
        }

        // ------------------------------------------------------- revert guard

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPrefix]
        private static void ZDOMan_RPC_ZDOData_Enter()
        {
            // Counts rather than flags, and the finalizer below always runs, even when RPC_ZDOData
            // throws, so the count returns to zero; Deserialize calls outside a network receive
            // are never guarded.
            _receiving++;
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyFinalizer]
        private static void ZDOMan_RPC_ZDOData_Leave()
        {
            _receiving--;
        }

        /// <summary>On the server, the chest's name as it stands before the incoming version lands.</summary>
        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static void ZDO_Deserialize_Before(ZDO __instance, out string __state)
        {
            __state = null;
            // A null state tells the postfix not to guard this ZDO, which is the case on clients
            // and outside a network receive.
            if (_receiving > 0 && ZNet.instance != null && ZNet.instance.IsServer())
                __state = __instance.GetString(KeyHash, "");
        }

        /// <summary>
        /// Puts the server's name back when a client's version changed it, unless it is
        /// the name of a rename still pending for that chest.
        /// </summary>
        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        [HarmonyPostfix]
        private static void ZDO_Deserialize_After(ZDO __instance, string __state)
        {
            if (__state == null || _receiving <= 0) return;
            string seen = __instance.GetString(KeyHash, "");
            if (seen == __state) return;
            Pending pending;
            // A pending rename lets exactly one matching change through and is then consumed; a
            // different name while it is pending is still reverted, and the entry stays.
            if (PendingNames.TryGetValue(__instance.m_uid, out pending))
            {
                // Expired: forget it and revert this change.
                if (Time.realtimeSinceStartup > pending.Until)
                {
                    PendingNames.Remove(__instance.m_uid);
                }
                else if (pending.Name == seen)
                {
                    PendingNames.Remove(__instance.m_uid);
                    return;
                }
            }
            Reverted++;
            // Any other change, a cleared name included, is written back to the value held before
            // the update.
            __instance.Set(KeyHash, __state);
        }

        public static readonly int KeyHash = Key.GetStableHashCode();

        /// <summary>Last rename time per requester.</summary>
        private static readonly Dictionary<long, float> LastRename = new Dictionary<long, float>();

        /// <summary>Markup tags, removed from names.</summary>
        private static readonly Regex Tags = new Regex(@"<[^>]*>", RegexOptions.Compiled);

        /// <summary>Renames routed to a chest's owner and not yet seen back.</summary>
        private static readonly Dictionary<ZDOID, Pending> PendingNames = new Dictionary<ZDOID, Pending>();

        private class Pending
        {
            public string Name;
            public float Until;
        }
    }

    /// <summary>
    /// Lists what is in a chest on its hover text, only where the player could open it.
    /// </summary>
    [HarmonyPatch]
    public static class ChestPeek
    {
        public static ConfigEntry<bool> On;
        public static ConfigEntry<bool> ServerOn;

        /// <summary>Lines printed before the rest is summarised.</summary>
        private const int MaxLines = 12;

        /// <summary>How long a chest's listing is cached, in seconds.</summary>
        private const float Refresh = 0.25f;

        public static void Bind(ConfigFile config)
        {
            ServerOn = ServerConfig.Bind(config, "Interface", "ChestContentsOnHoverEnabled", true,
                "Hovering a chest a player could open lists what is in it");
            On = config.Bind("Interface", "ChestContentsOnHover", true,
                "Hovering a chest you could open lists what is in it");
        }

        /// <summary>
        /// Why a chest stays closed to this player, or null when it is open to them and
        /// the contents show.
        /// </summary>
        public static string Hidden(Container c, Player p)
        {
            // Any non-null answer hides the contents; Namable reads null as namable too.
            if (c == null || p == null) return "none";
            ZNetView t = c.GetComponent<ZNetView>() ?? c.GetComponentInParent<ZNetView>();
            if (t == null || !t.IsValid()) return "no view";
            // A container under a Player is a character's own inventory.
            if (c.GetComponentInParent<Player>() != null || c.GetComponent<TombStone>() != null) return "grave";
            if (BankClient.IsBankInventory(c.GetInventory()) || c.GetComponent<HallCofferMarker>() != null) return "coffer";
            // Only player-built pieces.
            Piece piece = c.GetComponentInParent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()) return "not a player's chest";
            // Container's private CheckAccess, called through reflection with the player id; the
            // result is a bool.
            if (!(bool)CheckAccess.Invoke(c, new object[] { p.GetPlayerID() })) return "private";
            Vector3 pos = c.transform.position;
            // With the territory system active its ward rights replace the game's own ward check.
            if (TerritoryClient.Active)
            {
                string reason;
                if (!TerritoryClient.AllowedHere(pos, WardPerm.Containers, out reason)) return "ward";
            }
            else if (c.m_checkGuardStone && !PrivateArea.CheckAccess(pos, 0f, false, false))
            {
                return "ward";
            }
            if (VehicleAccessClient.Refusal(VehicleAccess.ZdoOf(c), VehicleUse.Container) != null) return "vehicle";
            return null;
        }

        /// <summary>
        /// The appendix for a chest, empty when it would refuse to open (or nothing is there).
        /// Cached per chest for a fraction of a second.
        /// </summary>
        public static string Text(Container c)
        {
            if (On != null && !On.Value) return "";
            if (ServerOn != null && !ServerOn.Value) return "";
            Player p = Player.m_localPlayer;
            if (p == null || c == null) return "";
            int key = c.GetInstanceID();
            KeyValuePair<float, string> cached;
            if (Cache.TryGetValue(key, out cached) && Time.unscaledTime - cached.Key < Refresh)
                return cached.Value;
            // A refusal is cached as an empty string too, so a closed chest isn't checked again
            // within the refresh time.
            string r = Hidden(c, p) == null ? Build(c.GetInventory()) : "";
            // Past 64 chests the cache is emptied at once rather than trimmed.
            if (Cache.Count > 64) Cache.Clear();
            Cache[key] = new KeyValuePair<float, string>(Time.unscaledTime, r);
            return r;
        }

        /// <summary>Every stack in the chest grouped by name, largest amounts first, then by name.</summary>
        private static string Build(Inventory inv)
        {
            if (inv == null || inv.NrOfItems() == 0) return "";
            var stacks = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                string name = Localization.instance.Localize(item.m_shared.m_name);
                int have;
                // Stacks merge by localized name and a zero stack counts as 1: stacks of 50 and 20
                // wood give one line "Wood x70".
                stacks[name] = (stacks.TryGetValue(name, out have) ? have : 0) + Mathf.Max(1, item.m_stack);
            }
            var body = new StringBuilder();
            List<KeyValuePair<string, int>> sorted = stacks
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key)
                .ToList();
            // With 15 kinds only the first 12 lines print, then "and 3 more".
            foreach (KeyValuePair<string, int> entry in sorted.Take(MaxLines))
            {
                body.Append("\n<color=#d8cfb8>").Append(entry.Key).Append("</color> <color=#a89a82>x").Append(entry.Value).Append("</color>");
            }
            if (sorted.Count > MaxLines)
            {
                body.Append("\n<color=#a89a82>and ").Append(sorted.Count - MaxLines).Append(" more</color>");
            }
            return body.ToString();
        }

        [HarmonyPatch(typeof(Container), "GetHoverText")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void Container_GetHoverText(Container __instance, ref string __result)
        {
            // Low priority runs after ChestNames' hover postfix, so the list comes below the name.
            __result = __result + Text(__instance);
        }

        private static readonly MethodInfo CheckAccess =
            AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) }, null);

        private static readonly Dictionary<int, KeyValuePair<float, string>> Cache =
            new Dictionary<int, KeyValuePair<float, string>>();
    }
}
