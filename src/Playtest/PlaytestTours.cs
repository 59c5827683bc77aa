using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using ValheimMMO.Automation;
using ValheimMMO.Core;
using ValheimMMO.Pets;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Playtest
{
    /// <summary>
    /// The server half of the guided tutorial's live steps. A tour step asks the server over the
    /// ValheimMMO_PlaytestReq routed RPC. The server checks the sender is on a Test realm (or a GM
    /// character) and acts on their state - the same gate, and the same CharacterServer.IsGmPeer
    /// test, as the admin command path (TestBridge). Each step's reply text comes back on
    /// ValheimMMO_PlaytestReply and is shown as an on-screen message.
    /// </summary>
    public static class PlaytestTours
    {
        public const string ReqRpc = "ValheimMMO_PlaytestReq";
        public const string ReplyRpc = "ValheimMMO_PlaytestReply";

        /// <summary>The account Saga points a tour tops the player up to.</summary>
        public const int SagaPoints = 55;
        /// <summary>How long the rare drop chances stay boosted after the tour turns them on.</summary>
        public const float ChanceMinutes = 60f;

        static ZRoutedRpc _serverOn;
        static ZRoutedRpc _clientOn;
        static float _chanceUntil;

        /// <summary>Ask the server for a step's hands on bits.</summary>
        public static void Request(string op, string arg = "")
        {
            // Without a local player there is nobody to stage for, so nothing is sent.
            if (ZRoutedRpc.instance == null || Player.m_localPlayer == null) return;
            // A null argument is sent as an empty string.
            ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, op, arg ?? "");
        }

        /// <summary>Client half: show the reply text the server sends back as an on-screen
        /// message.</summary>
        public static void ClientTick()
        {
            if (ZRoutedRpc.instance == null) { _clientOn = null; return; }
            // Registration is tied to the routed RPC instance: a new instance after a reconnect
            // gets the handler again, and the same one never gets it twice.
            if (ReferenceEquals(_clientOn, ZRoutedRpc.instance)) return;
            _clientOn = ZRoutedRpc.instance;
            _clientOn.Register<string>(ReplyRpc,
                (sender, text) => Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
                    "Playtest: " + text));
        }

        /// <summary>Stages a tour's current card: resets, spawns, items and server requests.</summary>
        public static void Setup(Player p, string tour, int stage, Action<string> say)
        {
            // Keys are "tour:stage". Stages with no case stage nothing.
            switch (tour + ":" + stage)
            {
                case "pets:1":
                {
                    // The whole taming chain, staged: two Boars and a Neck stand right in front,
                    // already with their food.
                    Request("forget", "Boar,Neck");
                    Request("breakfree_next", "Neck");
                    GiveFood(p, "Boar", 20);
                    GiveFood(p, "Neck", 10);
                    Spawn(p, "Boar", 4f, -1.5f);
                    Spawn(p, "Boar", 6f, 1.5f);
                    Spawn(p, "Neck", 8f, 0f);
                    say("Playtest: two Boars and a Neck stand in front of you, with their food in your bags.");
                    break;
                }
                case "pets:3":
                    Request("chance", "on");
                    GuidedPlaytest.TopUp(p, "TrophyDeer", 2);
                    say($"Playtest: rare pet drops are at 100% on this realm for {ChanceMinutes:0} minutes (until this tour stops or moves on).");
                    break;
                case "pets:4":
                    Request("chance", "off");
                    Request("specials", "");
                    break;
                case "saga:1":
                    // Only raises the level to 20, never lowers it.
                    if (ProgressionData.Get(p).Level < 20) XpSystem.SetLevel(p, 20);
                    Request("saga", SagaPoints.ToString());
                    break;
            }
        }

        /// <summary>Stopping or finishing a tour takes the rare chance boost back off, server-side
        /// too, so a tour can never leave a realm at 100%. Safe to call repeatedly.</summary>
        public static void Cleanup(string tour)
        {
            if (tour == "pets") Request("chance", "off");
        }

        static void GiveFood(Player p, string species, int count)
        {
            PetDef def = PetCatalog.Find(species);
            // A species missing from the catalog, or one with no listed food, gives nothing.
            string food = def == null ? null : PetCatalog.Foods(def).FirstOrDefault();
            if (food != null) GuidedPlaytest.TopUp(p, food, count);
        }

        static void Spawn(Player p, string prefabName, float ahead, float side)
        {
            GameObject pre = ZNetScene.instance?.GetPrefab(prefabName);
            if (pre == null) { Plugin.Log.LogWarning($"Playtest: no prefab '{prefabName}'"); return; }
            Transform t = p.transform;
            Vector3 pos = t.position + t.forward * ahead + t.right * side;
            // Never drops below the ground height, then lifts 0.2 so the spawn does not start
            // inside the terrain.
            if (ZoneSystem.instance != null) pos.y = Mathf.Max(pos.y, ZoneSystem.instance.GetGroundHeight(pos)) + 0.2f;
            // Rotated to face back toward the player.
            var c = UnityEngine.Object.Instantiate(pre, pos, Quaternion.LookRotation(-t.forward)).GetComponent<Character>();
            if (c != null) MobLevels.SetRank(c, MobRank.Normal);
        }

        /// <summary>Server half: register once per routed RPC instance, and count the boost down
        /// so a forgotten one switches itself off.</summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                _serverOn = null;
                // Leaving the server role also drops any running boost, so it can't carry over
                // into the next session.
                if (_chanceUntil > 0f) { _chanceUntil = 0f; PetRewards.TestChance = null; }
                return;
            }
            // Same once-per-instance rule as ClientTick, so a rebuilt routed RPC still answers
            // tour requests.
            if (!ReferenceEquals(_serverOn, ZRoutedRpc.instance))
            {
                _serverOn = ZRoutedRpc.instance;
                _serverOn.Register<string, string>(ReqRpc, RPC_Request);
            }
            if (_chanceUntil > 0f && Time.time >= _chanceUntil)
            {
                _chanceUntil = 0f;
                PetRewards.TestChance = null;
                Plugin.Log.LogInfo("Playtest: rare pet drop chances are back to normal (time is up)");
            }
        }

        static void RPC_Request(long sender, string op, string arg)
        {
            string name = CharacterServer.CharacterOf(sender);
            string account = CharacterServer.AccountOf(sender);
            // Senders with no known character are ignored before the gate, without a log line.
            if (string.IsNullOrEmpty(name)) return;
            // The same gate as the admin command path: a Test realm, or a GM character.
            if (!TestBridge.Enabled && !CharacterServer.IsGmPeer(sender))
            {
                Plugin.Log.LogWarning($"Playtest: refused '{op}' from {name}: not a test realm or a GM character");
                return;
            }
            string reply;
            try { reply = Run(name, account, op, arg ?? ""); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) { reply = e.Message; }
            Plugin.Log.LogInfo($"Playtest: {name} {op} {arg}: {reply}");
            // Steps that return null or empty text (forget, breakfree_next, chance off) send no
            // reply.
            if (!string.IsNullOrEmpty(reply))
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, reply);
        }

        static string Run(string name, string account, string op, string arg)
        {
            switch (op)
            {
                case "forget":
                    // Setup's reset, done server-side on the player's own pets.
                    foreach (string id in arg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (PetServer.Owns(name, id)) PetServer.AdminGrant(name, id, true);
                    }
                    return null;
                case "breakfree_next":
                    // Keyed by character and species, joined with '|'.
                    PetServer.MarkBreakNext(name + "|" + arg);
                    return null;
                case "chance":
                {
                    // Time-boxed in ServerTick.
                    bool on = arg == "on";
                    PetRewards.TestChance = on ? 1f : (float?)null;
                    // Measured in Time.time seconds: 60 minutes is 3600 seconds from now. Turning
                    // it off zeroes the deadline, which stops the countdown.
                    _chanceUntil = on ? Time.time + ChanceMinutes * 60f : 0f;
                    return on ? "rare pet drops at 100%" : null;
                }
                case "specials":
                {
                    var granted = new List<string>();
                    foreach (PetDef def in PetCatalog.AvailableSpecials)
                        if (!PetServer.Owns(name, def.Id)
                            && PetServer.GrantEarned(name, def, null))
                            granted.Add(PetCatalog.Name(def));
                    return granted.Count > 0
                        ? $"{granted.Count} rare pets added to your collection"
                        : "every rare pet is already in your collection";
                }
                case "saga":
                    if (string.IsNullOrEmpty(account)) throw new InvalidOperationException("no account");
                    // A non-numeric argument falls back to SagaPoints.
                    int target = int.TryParse(arg, out int g) ? g : SagaPoints;
                    // Grants only the shortfall and never takes points away. For example, a target
                    // of 55 with 40 held grants 15, and with 70 held it grants 0.
                    AccountProgress.TestGrant(account, Math.Max(0, target - AccountProgress.SagaPointsOf(account)));
                    // Reports the larger figure, so an account already above the target shows its
                    // own total.
                    return $"your account has {Math.Max(target, AccountProgress.SagaPointsOf(account))} Saga points";
            }
            throw new ArgumentException("unknown playtest request " + op);
        }
    }
}
