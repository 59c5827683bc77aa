using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Stats;
using ValheimMMO.UI;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// A character that logs in without its kit is given its class's starter pieces.
    ///
    /// Decided on the server, which sends the pieces over a routed RPC; the client gives them to itself, putting
    /// on each piece whose slot is empty, and answers "placed", "full", "had" or "retry". A full bag has the kit
    /// mailed by the server.
    /// </summary>
    public static class StarterKitNet
    {
        public const string RpcGive = "ValheimMMO_StarterKit";
        public const string RpcReply = "ValheimMMO_StarterKitReply";

        private sealed class Offer
        {
            public string Name;
            public long PlayerId;
            public List<ItemDrop.ItemData> Items;
            public string Answer;
        }

        /// <summary>
        /// One open offer per connection. Send refuses a peer that has one until Forget removes it
        /// or a "retry" answer clears it.
        /// </summary>
        private static readonly Dictionary<long, Offer> Offers = new Dictionary<long, Offer>();

        // The last answer each character gave, for the character doctor's report.
        private static readonly Dictionary<string, string> LastAnswer = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterServer(ZRoutedRpc rpc)
        {
            rpc.Register<string>(RpcReply, RPC_Reply);
        }

        /// <summary>
        /// Does this character still owe its starter kit? Only when it wasn't handed out, the class is known and
        /// the last good save doesn't record the kit.
        /// </summary>
        public static bool Due(bool handedOut, string classId, SaveSummary lastGood)
        {
            return !handedOut
                && ClassRegistry.Get(classId) != null
                && (lastGood == null || !lastGood.Custom.ContainsKey("ValheimMMO.StarterKit"));
        }

        /// <summary>
        /// Offer a connection its class's starter pieces, the ones its equipped armor doesn't already cover.
        /// </summary>
        public static bool Send(long peer, string name, long playerId, string classId, int level,
                                IEnumerable<ItemDrop.ItemData> equipped)
        {
            if (Offers.ContainsKey(peer) || ObjectDB.instance == null || ZRoutedRpc.instance == null)
                return false;

            ClassDef c = ClassRegistry.Get(classId);
            if (c == null)
                return false;

            // Which slots the character already counts as worn armor.
            HashSet<string> owned = new HashSet<string>(
                (equipped ?? Enumerable.Empty<ItemDrop.ItemData>()).Where(ArmorPieces.IsPiece)
                    .Select(i => { string s; return i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out s) ? s : ""; }));

            List<ItemDrop.ItemData> pieces = new List<ItemDrop.ItemData>();
            foreach (PieceSlot slot in ArmorPieces.AllSlots)
            {
                if (owned.Contains(ArmorPieces.SlotName(slot)))
                    continue;
                ItemDrop.ItemData piece = ArmorPieces.NewStarter(c, slot, level);
                // If one piece can't be made, the whole offer is dropped. Nothing is recorded, so
                // a later Send can try again.
                if (piece == null)
                    return false;
                pieces.Add(piece);
            }

            // The offer is stored before the call so that the reply can find it.
            Offers[peer] = new Offer { Name = name, PlayerId = playerId, Items = pieces };
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcGive, JsonConvert.SerializeObject(
                pieces.Select(StoredItem.Pack).ToList()));
            Plugin.Log.LogInfo("Starter kit: offered " + pieces.Count + " pieces to " + name + " in the world");
            return true;
        }

        public static void Forget(long peer)
        {
            Offers.Remove(peer);
        }

        /// <summary>
        /// The stored answer of a character, for the character doctor; null when it has not answered yet.
        /// </summary>
        public static string AnswerOf(string name)
        {
            string answer;
            return name != null && LastAnswer.TryGetValue(name, out answer) ? answer : null;
        }

        public static void ForgetAnswer(string name)
        {
            if (name != null)
                LastAnswer.Remove(name);
        }

        // "placed" (kit in the world), "full" (kit mailed), "had" (kit given before) or "retry" (character wasn't in the world yet)
        private static void RPC_Reply(long sender, string answer)
        {
            Offer offer;
            // Only the first answer to an offer counts. Later replies, and replies from peers
            // without an offer, are ignored.
            if (!Offers.TryGetValue(sender, out offer) || offer.Answer != null)
                return;
            LastAnswer[offer.Name] = answer;
            if (answer == "retry")
            {
                Offers.Remove(sender);  // it said it wasn't in the world yet: try again when it can
                return;
            }
            // A null answer is stored as "" so the offer still counts as answered.
            offer.Answer = answer ?? "";

            if (answer == "full")
            {
                if (!MailServer.Active)
                {
                    Plugin.Log.LogWarning("Starter kit: " + offer.Name + "'s bags were full and the mailbox isn't open: the next login gives it");
                    // The offer stays answered, so this connection gets no new offer. KitHandedOut
                    // isn't called, so a later login is offered the kit again.
                    return;
                }
                SlotRebalance.MailKit(offer.Name, offer.PlayerId, offer.Items);
            }
            // the client handed the kit out
            if (answer == "placed" || answer == "full")
                CharacterServer.KitHandedOut(offer.Name);
            Plugin.Log.LogInfo("Starter kit: " + offer.Name + ": " + answer);
        }

        /// <summary>
        /// Client side: registers the kit handler on the current routed RPC object.
        /// </summary>
        public static void ClientTick()
        {
            // Follow the live connection: when the RPC object is rebuilt, the handler is registered again.
            if (ZRoutedRpc.instance == null)
            {
                _clientOn = null;
                return;
            }
            // Registers only once per RPC object. A new object gets the handler again.
            if (_clientOn == ZRoutedRpc.instance)
                return;
            _clientOn = ZRoutedRpc.instance;
            _clientOn.Register<string>(RpcGive, RPC_Give);
        }

        private static ZRoutedRpc _clientOn;

        private static void Answer(string answer)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcReply, answer);
        }

        // From the server: the character's pieces.
        private static void RPC_Give(long sender, string json)
        {
            Player who = Player.m_localPlayer;
            if (who == null || ClassRegistry.Of(who) == null)
            {
                Answer("retry");               // not finished entering the world yet
                return;
            }
            if (who.m_customData.ContainsKey("ValheimMMO.StarterKit"))
            {
                Answer("had");                 // a reconnect: the server asks once per connection
                return;
            }

            // The client filters again against what it wears now. A piece for a filled slot is
            // dropped, as is anything that isn't an armor piece.
            List<ItemDrop.ItemData> pieces = (JsonConvert.DeserializeObject<List<string>>(json ?? "") ?? new List<string>())
                .Select(StoredItem.Unpack).Where(i => i != null && ArmorPieces.IsPiece(i))
                .Where(i => ArmorPieces.Worn(who, ArmorPieces.Resolve(i).Slot) == null).ToList();
            string slots = string.Join("|", pieces.Select(i => ArmorPieces.SlotName(ArmorPieces.Resolve(i).Slot)).ToArray());

            Inventory inventory = who.GetInventory();
            // All or nothing: every piece needs an empty slot, otherwise none is added and the
            // server mails the kit.
            if (inventory.GetEmptySlots() < pieces.Count)
            {
                Answer("full");                // the server mails it to the player's mailbox
                if (slots.Length > 0)
                    who.Message(MessageHud.MessageType.Center, ArmorPieces.KitMessage("!" + slots));
                return;
            }

            foreach (ItemDrop.ItemData piece in pieces)
            {
                inventory.AddItem(piece);
                CharacterMenu.Equip(who, ArmorPieces.GearSlotOf(ArmorPieces.Resolve(piece).Slot), piece);
            }

            // The marker is set before saving and answering, so the saved character records the
            // kit and a later offer is answered "had".
            who.m_customData["ValheimMMO.StarterKit"] = "1";
            who.m_customData["ValheimMMO.StarterPieces"] = "1";
            if (slots.Length > 0)
                who.m_customData["ValheimMMO.StarterKitNotice"] = slots;
            // equipped armor just changed
            StatCalculator.Invalidate();
            MailClient.SaveCharacter();
            Answer("placed");
        }
    }
}
