using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Guilds;
using ValheimMMO.Party;
using ValheimMMO.Server;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// Client half of the territory model.
    ///
    /// Stock TeleportWorld and PrivateArea pieces keep working as placed.  Patches add
    /// the owner's settings, the destination list and the ward rule panel.  Portals
    /// are addressed by zdoid.
    ///
    /// Gated on the territory toggle and a chosen character: with the toggle off,
    /// stock pieces behave as stock.
    /// </summary>
    [HarmonyPatch]
    public static class TerritoryClient
    {
        /// <summary>
        /// Where each destination lives, filled by the most recent portal list and
        /// matched by zdoid when travelling.
        /// </summary>
        public static readonly List<Destination> Destinations = new List<Destination>();

        /// <summary>One camp the account has reached, travellable for its price.</summary>
        public class CampDestination
        {
            public string Id;
            public string Name;
            public UnityEngine.Vector3 Position;
            public long Price;
            /// <summary>Whether this character has learned the camp's flight path (discovered it).</summary>
            public bool Train => Player.m_localPlayer != null && ValheimMMO.World.Camps.Discovered(Player.m_localPlayer).Contains(Id);
            /// <summary>Whether the camp cooldown is over, as the list panel shows it.</summary>
            public bool Ready => CampCooldownLeft <= 0;
            /// <summary>Where the camp lies, x and z rounded to the metre.</summary>
            public string Where => $"{Position.x:0}, {Position.z:0}";
        }
        public static readonly List<CampDestination> Camps = new List<CampDestination>();

        /// <summary>Refreshed by each counts reply; the list panel reads them rather than asking twice.</summary>
        public static int Wards;
        public static int MaxWards;
        public static int Portals;
        /// <summary>How many portals the account may keep, -1 while unknown.</summary>
        public static int MaxPortals = -1;

        /// <summary>The last message from the server, or the current travel status.</summary>
        public static string LastMessage = "";
        public static int Version;
        /// <summary>The portal the list panel is open for, so a choice can be sent back.</summary>
        public static ZDOID ListFrom = ZDOID.None;
        public static long CampCooldownLeft =>
            Math.Max(0, _campReadyAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        private static long _campReadyAt;

        /// <summary>Who counts as yourself.  Every character on this account plus whoever is logged in.</summary>
        public static bool IsMine(string name) =>
            name != null && (CharacterClient.List.Any(c =>
                string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(Player.m_localPlayer?.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Ownership as this device can prove it from the account token stored on the
        /// structure, or null where no token is stored or no key has arrived yet.
        /// </summary>
        public static bool? OwnedByMyAccount(ZDO zdo)
        {
            // Null means "can't tell" and sends IsMine on to the creator id and the owner name.
            // That is the answer until the counts reply has delivered a key, and on structures
            // that carry no token.
            if (zdo == null || _myKey.Length == 0) return null;
            string stored = zdo.GetString("mmo_owner_tok", "");
            if (stored.Length == 0) return null;
            if (!MyTokens.TryGetValue(zdo.m_uid, out string mine))
            {
                // The cache is capped by clearing it wholesale rather than evicting. Past 4096
                // structures every token is simply derived again on demand.
                if (MyTokens.Count > 4096) MyTokens.Clear();
                MyTokens[zdo.m_uid] =
                    mine = WardOwners.TokenFor(_myKey, zdo.m_uid);
            }
            // The stored token is compared with the one this account's key derives for this
            // structure's id. Under another key, or for another id, it won't match.
            return stored == mine;
        }

        /// <summary>
        /// Whose a structure is: its account's token when one is stored, otherwise the
        /// creator's player id, otherwise the owner's name.
        /// </summary>
        public static bool IsMine(ZDO zdo)
        {
            if (zdo == null) return false;
            bool? byToken = OwnedByMyAccount(zdo);
            if (byToken.HasValue) return byToken.Value;
            long creator = zdo.GetLong(ZDOVars.s_creator);
            if (creator != 0
                && creator == Player.m_localPlayer?.GetPlayerID()) return true;
            return IsMine(OwnerOf(zdo));
        }
        /// <summary>This account's token key, sent by the server with the counts.</summary>
        private static string _myKey = "";
        private static readonly Dictionary<ZDOID, string> MyTokens =
            new Dictionary<ZDOID, string>();

        public static bool Active => TerritoryServer.Enabled is { Value: true } &&
            CharacterClient.Active && CharacterClient.Chosen;

        private static ZRoutedRpc _registeredOn;

        public static void Tick()
        {
            // The dedicated server or host skips all of this. Resetting _registeredOn makes the
            // handler register again on whichever ZRoutedRpc instance the next session creates.
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer()) { _registeredOn = null; return; }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                ZRoutedRpc.instance.Register<ZPackage>("ValheimMMO_TerritoryReply", RPC_Reply);
                // The limits and the token key come again with the next counts reply.
                MaxPortals = -1;
                _myKey = "";
                MyTokens.Clear();
            }
            if (!Active || Player.m_localPlayer == null) return;

            if (Time.time >= _nextCounts)
            {
                // Counts and the character list are asked for at most once every 60 seconds.
                // PlacementRefusal can pull this forward to 3 seconds.
                _nextCounts = Time.time + 60f;
                Request("counts");
                CharacterClient.Request("list");
            }
        }
        private static float _nextCounts;

        public static void Request(string op, Action<ZPackage> body = null)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Territory", pkg);
        }

        public static void AskDestinations(ZDOID from)
        {
            _lastPortalAsk = Time.time;
            Request("portal_list", p => p.Write(from));
        }
        public static void Travel(ZDOID from, ZDOID to) =>
            Request("portal_travel", p => { p.Write(from); p.Write(to); });
        public static void TravelToCamp(ZDOID from, string camp) =>
            Request("camp_travel", p => { p.Write(from); p.Write(camp); });
        public static void SavePortal(ZDOID portal, string name, PortalVisibility vis) =>
            Request("portal_set", p => { p.Write(portal); p.Write(name ?? ""); p.Write((int)vis); });
        public static void SaveWard(ZDOID ward, WardRules rules) =>
            Request("ward_set", p => { p.Write(ward); p.Write(rules.Encode()); });

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            // Replies are taken only from the server this client is connected to.
            if (ZRoutedRpc.instance == null || sender != ZRoutedRpc.instance.GetServerPeerID()) return;
            switch (pkg.ReadString())
            {
                case "msg":
                    LastMessage = pkg.ReadString();
                    (Player.m_localPlayer as Character)?.Message(MessageHud.MessageType.Center, LastMessage);
                    break;

                case "counts":
                {
                    // These four ints must be read in the order the server writes them, because a
                    // package has no field names.
                    Wards = pkg.ReadInt(); MaxWards = pkg.ReadInt();
                    Portals = pkg.ReadInt(); MaxPortals = pkg.ReadInt();
                    // Optional trailing fields: older replies end here.
                    if (pkg.GetPos() < pkg.Size())
                    {
                        string key = pkg.ReadString();
                        // Tokens derive from the key, so cached ones are dropped only when the key
                        // actually changes.
                        if (key != _myKey) { _myKey = key; MyTokens.Clear(); }
                    }
                    if (pkg.GetPos() < pkg.Size()) WardPrice.ClientLevel = pkg.ReadInt();
                    break;
                }

                case "ward_refund":
                {
                    // The reward flag is optional; when missing, nothing but the gold is handed back.
                    long gold = pkg.ReadLong();
                    string why = pkg.ReadString();
                    // The && stops ReadBool from being called when the package has already ended.
                    bool reward = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                    // With zero gold nothing is handed back, and that includes the scroll.
                    if (Player.m_localPlayer != null && gold > 0)
                    {
                        ValheimMMO.Currency.Gold.Add(Player.m_localPlayer, gold, false);
                        if (reward) LandmarkScroll.Give(Player.m_localPlayer,
                            Player.m_localPlayer.transform.position + Vector3.up);
                        CharacterClient.MarkChanged();
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                            ValheimMMO.Currency.Economy.Format(gold, false) +
                            (reward ? " and your Landmark Scroll" : "") + " handed back (" + why + ").");
                    }
                    break;
                }

                case "portal_list":
                {
                    // The read order is: the portal the list was asked from, the destinations, the
                    // camp cooldown, then the camps. It must match the server's write order.
                    ListFrom = pkg.ReadZDOID();
                    Destinations.Clear();
                    int n = pkg.ReadInt();
                    for (int i = 0; i < n; i++)
                        Destinations.Add(new Destination
                        {
                            Zdo = pkg.ReadZDOID(), Name = pkg.ReadString(), Owner = pkg.ReadString(),
                            Visibility = (PortalVisibility)pkg.ReadInt(),
                            Position = pkg.ReadVector3(), Mine = pkg.ReadBool()
                        });
                    Camps.Clear();
                    // The server sends seconds remaining, which are turned into an absolute Unix
                    // time. For example, 90 received at 1000 gives ready-at 1090, so
                    // CampCooldownLeft reads 60 at 1030 and 0 from 1090 on.
                    _campReadyAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + pkg.ReadLong();
                    int camps = pkg.ReadInt();
                    for (int i = 0; i < camps; i++)
                        Camps.Add(new CampDestination
                        {
                            Id = pkg.ReadString(), Name = pkg.ReadString(),
                            Position = pkg.ReadVector3(), Price = pkg.ReadLong()
                        });
                    ValheimMMO.UI.PortalPanel.Open();
                    break;
                }

                case "camp_go":
                {
                    var to = pkg.ReadVector3();
                    var rot = pkg.ReadQuaternion();
                    string name = pkg.ReadString();
                    long paid = pkg.ReadLong();
                    long cooldown = pkg.ReadLong();
                    var p = Player.m_localPlayer;
                    if (p == null) break;
                    // Camp travel is refused while the player can't teleport, is already
                    // teleporting, or has m_teleportCooldown below 2. camp_undo lets the server
                    // reverse its side of the trip.
                    if (!p.IsTeleportable() || p.IsTeleporting() ||
                        TeleportCooldown(p) < 2f)
                    {
                        p.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                        Request("camp_undo");
                        break;
                    }
                    // Gold is taken only after the teleport checks pass. When paying fails, the
                    // trip is undone on the server as well.
                    if (!ValheimMMO.Currency.Gold.TrySpend(p, paid))
                    {
                        p.Message(MessageHud.MessageType.Center, "Not enough money");
                        Request("camp_undo");
                        break;
                    }
                    p.TeleportTo(to, rot, true);
                    // The cooldown restarts from the value this reply carried, not from the last
                    // portal list.
                    _campReadyAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + cooldown;
                    ValheimMMO.UI.PortalPanel.Close();
                    LastMessage = "Travelling to " + name;
                    break;
                }

                case "travel":
                {
                    var to = pkg.ReadVector3();
                    var rot = pkg.ReadQuaternion();
                    string name = pkg.ReadString();
                    var p = Player.m_localPlayer;
                    if (p == null) break;
                    if (!p.IsTeleportable())
                    {
                        p.Message(MessageHud.MessageType.Center, "$msg_noteleport");
                        break;
                    }
                    ValheimMMO.UI.PortalPanel.Close();
                    p.TeleportTo(to, rot, true);
                    // An empty name still gives a readable status line.
                    LastMessage = "Travelling to " + (name.Length > 0 ? name : "the portal");
                    break;
                }
            }
            // Version increases after every reply, unknown ops included, so panels can notice that
            // something changed.
            Version++;
        }

        /// <summary>
        /// This reads Player's m_teleportCooldown field through Harmony rather than through a
        /// public member.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> TeleportCooldown =
            AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");

        /// <summary>
        /// The owner's name stored on a structure: the territory owner if set, otherwise
        /// the stock creator name, or null when neither is stored.
        /// </summary>
        public static string OwnerOf(ZDO zdo)
        {
            if (zdo == null) return null;
            string owner = zdo.GetString("mmo_owner", "");
            if (owner.Length == 0) owner = zdo.GetString(ZDOVars.s_creatorName, "");
            return owner.Length > 0 ? owner : null;
        }

        /// <summary>
        /// Whether the local player may perform `action` at `point` under the wards
        /// covering it.  `refusedBy` names the refusing ward's owner when not allowed.
        /// </summary>
        public static bool AllowedHere(Vector3 point, WardPerm action, out string refusedBy)
        {
            refusedBy = null;
            var me = Player.m_localPlayer;
            // With territory off, no local player, or the local GM bypass, everything is allowed
            // and refusedBy stays null.
            if (!Active || me == null || ValheimMMO.Server.GmBypass.Local) return true;
            return Access.Allowed(point, action, me.GetPlayerID(), me.GetPlayerName(),
                OwnerOf, Members, out refusedBy);
        }

        /// <summary>Party, guild and account relationships as this client knows them.</summary>
        internal static readonly ClientMembership Members = new ClientMembership();

        internal class ClientMembership : IMembership
        {
            public bool SameParty(string a, string b)
            {
                var names = PartyManager.Members.Where(m => !m.Simulated)
                    .Select(m => m.Name).ToList();
                // Simulated members are ignored. A party left with only one real member doesn't
                // count, so a player is never "in the same party" as themself alone.
                return names.Count > 1
                    && names.Any(n => Eq(n, a)) && names.Any(n => Eq(n, b));
            }
            public bool SameGuild(string a, string b)
            {
                var gv = GuildClient.State;
                return gv != null && gv.Members.Any(m => Eq(m.Name, a))
                    && gv.Members.Any(m => Eq(m.Name, b));
            }
            /// <summary>
            /// True only when both names belong to this account or to the logged-in player. Names
            /// from other accounts are never matched here.
            /// </summary>
            public bool SameAccount(string a, string b) => IsMine(a) && IsMine(b);
            // Only answered for actors on this account, by the structure's stored token.
            public bool? OwnersAccount(ZDO structure, string actorName)
            {
                // Null means "not known here" for actors on other accounts, so the access check
                // has to decide by other means.
                if (!IsMine(actorName)) return null;
                return TerritoryClient.OwnedByMyAccount(structure);
            }

            private static bool Eq(string x, string y) =>
                string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Refuses placing another ward or portal once the account has reached its
        /// limit.  When the placement goes ahead, the counts are asked for again soon.
        /// </summary>
        internal static string PlacementRefusal(ValheimMMO.Building.PlacementRules.Query q)
        {
            var piece = q.Piece;
            if (!Active || piece == null) return null;
            bool ward = Access.WardPrefabs.Contains(piece.name);
            bool portal = Access.PortalPrefabs.Contains(piece.name);
            if (!ward && !portal) return null;
            // Until the limits arrive, placement is never refused on this side.
            if (MaxPortals < 0) return null;  // the server's limits haven't arrived
            int mine = ward ? Wards : Portals;
            int cap = ward ? MaxWards : MaxPortals;
            if (mine < cap || ValheimMMO.Server.GmBypass.Local)
            {
                // Counts are asked for again in 3 seconds, so the new ward or portal is reflected
                // in Wards or Portals soon after it is placed.
                _nextCounts = Time.time + 3f;
                return null;
            }
            return $"You already have {cap} {(ward ? "wards" : "portals")}.";
        }

        private static WardPerm Classify(UnityEngine.Component target)
        {
            if (target is Container) return WardPerm.Containers;
            if (target is Door) return WardPerm.Doors;
            if (target is CraftingStation || target is Smelter || target is Fermenter
                || target is CookingStation || target is Incinerator) return WardPerm.Stations;
            if (target is Pickable pk) return Access.PickAction(pk);
            if (target is ItemDrop) return WardPerm.None;   // an item on the ground is loot, not a claim on the land
            if (target is TeleportWorld) return WardPerm.Portals;
            return WardPerm.Interact;
        }

        /// <summary>The permission of the current interaction, used by the access check
        /// below; Build when none is set.</summary>
        private static WardPerm? _context;

        [HarmonyPatch(typeof(Player), "Interact"), HarmonyPrefix]
        private static bool Player_Interact(Player __instance, GameObject go)
        {
            // The context is cleared first, so a permission left over from a refused or skipped
            // interaction never reaches CheckAccess.
            _context = null;
            if (!Active || __instance != Player.m_localPlayer || go == null) return true;
            var direct = go.GetComponentInParent<Interactable>() as UnityEngine.Component;
            if (direct == null) return true;
            // Quest NPCs and quest objects are not part of a place, and wards and
            // portals handle their own access below.
            if (direct is ValheimMMO.Npcs.QuestNpc || direct is ValheimMMO.Quests.QuestObject
                || direct is PrivateArea || direct is TeleportWorld) return true;
            // Camp stations are services, not territory objects.
            if (ValheimMMO.World.Builds.CampStations.IsCampStation(direct)) return true;
            // Rune stones and the Vegvisir are always readable, whatever the wards around them
            // say.
            if (direct is RuneStone || direct is Vegvisir) return true;
            var target = direct;
            var perm = Classify(target);
            if (!AllowedHere(target.transform.position, perm, out string refusedBy))
            {
                __instance.Message(
                    MessageHud.MessageType.Center,
                    refusedBy + "'s ward doesn't let you " + TerritoryServer.Verb(perm) + " here.");
                return false;
            }
            // The stock Interact that follows calls CheckAccess, which picks up this permission
            // instead of Build.
            _context = perm;
            return true;
        }

        /// <summary>
        /// A finalizer runs even when Interact throws, so the context can't leak into a later,
        /// unrelated access check.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Interact"), HarmonyFinalizer]
        private static void Player_Interact_Done() => _context = null;

        /// <summary>
        /// Any CheckAccess made while a piece is being removed is judged as Destroy.
        /// </summary>
        [HarmonyPatch(typeof(Player), "RemovePiece"), HarmonyPrefix]
        private static void Player_RemovePiece() => _context = WardPerm.Destroy;

        [HarmonyPatch(typeof(Player), "RemovePiece"), HarmonyFinalizer]
        private static void Player_RemovePiece_Done() => _context = null;

        [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.CheckAccess)), HarmonyPrefix]
        private static bool PrivateArea_CheckAccess(Vector3 point, ref bool __result)
        {
            if (!Active || Player.m_localPlayer == null) return true;
            // The stock check is replaced entirely. Checks made outside Interact or RemovePiece
            // fall back to Build.
            __result = AllowedHere(point, _context ?? WardPerm.Build, out _);
            return false;
        }

        [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.Interact)), HarmonyPrefix]
        private static bool PrivateArea_Interact(
            PrivateArea __instance, bool hold, bool alt, Piece ___m_piece, ref bool __result)
        {
            // Only a plain Shift+E press is taken over. Holding, or pressing E without Shift,
            // keeps the stock ward behaviour.
            if (!Active || hold || !alt) return true;
            // The rule panel opens only for the owner or under the GM bypass. A ward with no piece
            // is refused as well.
            if (___m_piece == null || (!IsMine(___m_piece.GetComponent<ZNetView>()?.GetZDO()) &&
                !ValheimMMO.Server.GmBypass.Local))
            {
                Player.m_localPlayer?.Message(
                    MessageHud.MessageType.Center, "Only the ward's owner can change its rules.");
                __result = false;
                return false;
            }
            ValheimMMO.UI.WardPanel.Open(__instance);
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.GetHoverText)), HarmonyPostfix]
        private static void PrivateArea_GetHoverText(Piece ___m_piece, ref string __result)
        {
            if (!Active || ___m_piece == null) return;
            var zdo = ___m_piece.GetComponent<ZNetView>()?.GetZDO();
            // A linked ward shares one rule set, so the hover text says so.
            if (Access.ZoneOf(zdo).Length > 0)
                __result += "\n<color=#a89a82>Part of a ward zone: its wards share one set of rules</color>";
            if (IsMine(zdo) || ValheimMMO.Server.GmBypass.Local)
                __result += "\n[<color=yellow><b>Shift+E</b></color>] Ward rules";
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact)), HarmonyPrefix]
        private static bool TeleportWorld_Interact(
            TeleportWorld __instance, bool hold, bool alt, ref bool __result)
        {
            if (!Active) return true;
            // While territory is active, stock portal interaction never runs. Holding the key does
            // nothing at all.
            __result = false;
            if (hold) return false;
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return false;

            if (alt)
            {
                if (!IsMine(zdo) && !ValheimMMO.Server.GmBypass.Local)
                {
                    Player.m_localPlayer.Message(
                        MessageHud.MessageType.Center, "Only the portal's builder can change it.");
                    return false;
                }
                ValheimMMO.UI.PortalPanel.OpenSettings(zdo);
                __result = true;
                return false;
            }
            // A plain press only asks for the list. The panel opens when the portal_list reply
            // arrives.
            AskDestinations(zdo.m_uid);
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport)), HarmonyPrefix]
        private static bool TeleportWorld_Teleport(TeleportWorld __instance, Player player)
        {
            if (!Active) return true;
            // Walking into a portal asks for its destination list instead of jumping.
            if (player == Player.m_localPlayer && !ValheimMMO.UI.PortalPanel.IsOpen
                && Time.time - _lastPortalAsk > 4f)
            {
                var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null) AskDestinations(zdo.m_uid);
            }
            // The stock jump is always blocked while territory is active. Travel happens only
            // through a travel or camp_go reply.
            return false;
        }
        private static float _lastPortalAsk;

        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText)), HarmonyPostfix]
        private static void TeleportWorld_GetHoverText(TeleportWorld __instance, ref string __result)
        {
            if (!Active) return;
            var zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            string name = zdo.GetString(ZDOVars.s_tag, "");
            var vis = (PortalVisibility)zdo.GetInt("mmo_vis", 0);
            // With no owner stored, the hover text shows "someone".
            string owner = OwnerOf(zdo) ?? "someone";
            bool mine = IsMine(zdo);
            bool canEdit = mine || ValheimMMO.Server.GmBypass.Local;

            __result =
                $"<b>{(name.Length > 0 ? name : "Unnamed portal")}</b>\n" +
                $"<color=#a89a82>{vis} portal of {(mine ? "yours" : owner)}</color>\n" +
                $"[<color=yellow><b>$KEY_Use</b></color>] Travel" +
                (canEdit ? "   [<color=yellow><b>Shift+E</b></color>] Name and access" : "");
            // Localization runs after the whole text is built, so $KEY_Use becomes the bound key.
            __result = Localization.instance.Localize(__result);
        }

        public class Destination
        {
            public ZDOID Zdo;
            public string Name;
            public string Owner;
            public PortalVisibility Visibility;
            public Vector3 Position;
            public bool Mine;
            /// <summary>A portal nobody built (no owner stored): the world's own.</summary>
            public bool Server => string.IsNullOrEmpty(Owner);
            /// <summary>The line the list panel shows under the name: visibility and whose.</summary>
            public string Note => $"{Visibility} portal " + (Mine ? (string.IsNullOrEmpty(Owner) ? "of yours" : $"of yours ({Owner})") : $"of {Owner}");
            /// <summary>Whether this client may open the portal's settings (its owner, or the GM bypass).</summary>
            public bool Manageable => Mine || ValheimMMO.Server.GmBypass.Local;
        }
    }
}
