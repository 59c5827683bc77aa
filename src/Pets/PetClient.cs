/*
 * Keeps the local player's pet state in step with the server over routed RPCs, and shows pets on
 * every nearby player. Tick, called repeatedly, registers the reply handler once per ZRoutedRpc
 * instance. It sends "hello" every 10 s until a "mine" reply sets Ready, and every 0.5 s gives
 * each player a PetRig set to what ShownFor returns. All requests go out through Request as one
 * "ValheimMMO_Pets" RPC with an op string first. Answers arrive in RPC_Reply, which updates Owned,
 * Active and ByName, forces the next scan and bumps Version. TryFeed, HoverText and the pet
 * console command read the catalogue and this state before asking the server to act.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cosmetics;
using ValheimMMO.World;

namespace ValheimMMO.Pets
{
    /// <summary>
    /// The client side of the pet service: a series of RPCs and a per-frame scan that gives
    /// every visible character its pet.
    /// </summary>
    public static class PetClient
    {
        /// <summary>
        /// Species ids the server says this player owns, replaced wholesale on every "mine" reply.
        /// </summary>
        public static readonly HashSet<string> Owned = new HashSet<string>();
        /// <summary>
        /// The species the local player has out, or empty for none.
        /// </summary>
        public static string Active = "";
        /// <summary>
        /// False until the first "mine" reply for the current player name. ShownFor hides the local
        /// pet while this is false.
        /// </summary>
        public static bool Ready;
        /// <summary>
        /// A counter bumped on each state reset and each reply. It only ever increases.
        /// </summary>
        public static int Version;

        /// <summary>
        /// The RPC instance the reply handler was registered on. When a different instance appears,
        /// the handler is registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The player name the last hello was sent for. A different name triggers a state reset and
        /// a fresh hello.
        /// </summary>
        private static string _helloFor;
        private static float _nextHello;
        private static float _nextScan;
        private static float _nextFeed;

        // playerName -> species id, for the players who are nearby.
        private static readonly Dictionary<string, string> ByName = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        public static void Tick()
        {
            // With no network or RPC instance, everything is dropped so the next session starts
            // with a fresh registration and hello. Version is bumped only when Ready was true.
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                _registeredOn = null;
                _helloFor = null;
                ByName.Clear();
                if (Ready) { Ready = false; Owned.Clear(); Active = ""; Version++; }
                return;
            }
            // A reference comparison detects a new RPC instance after reconnecting. The handler
            // must be registered on each instance, and the old hello and nearby map no longer
            // apply.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_PetsReply", RPC_Reply);
                _helloFor = null;
                ByName.Clear();
            }
            Player me = Player.m_localPlayer;
            if (me == null) return;
            // An admin or server that doesn't have pets on simply serves us nothing.
            if (PetServer.Enabled != null && !PetServer.Enabled.Value) return;

            string name = me.GetPlayerName();
            // Announce on login, and keep re-announcing until the server answers. The first one
            // can land before the server has finished loading, or the request can simply be lost.
            if (_helloFor != name || (Time.time >= _nextHello && !Ready))
            {
                // Switching characters clears the previous character's pets before asking again.
                if (_helloFor != name) { Ready = false; Owned.Clear(); Active = ""; Version++; }
                _helloFor = name;
                _nextHello = Time.time + 10f;
                Request("hello", null);
            }

            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.5f;
                // Each visible player gets a PetRig added on first sight. Want is called on every
                // scan with the current pet id, or empty for none.
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (p == null) continue;
                    PetRig rig = p.GetComponent<PetRig>();
                    if (rig == null) rig = p.gameObject.AddComponent<PetRig>();
                    rig.Want(ShownFor(p));
                }
            }
        }

        /// <summary>The pet a character has out right now, if any. What you see comes from the server.</summary>
        public static string ShownFor(Player p)
        {
            // The local pet comes only from the server reply and stays empty until Ready. Other
            // players' pets come from ByName and are hidden entirely when the cosmetics
            // hide-others option is on.
            if (p == Player.m_localPlayer) return Ready ? Active : "";
            if (CosmeticsClient.HideOthers != null && CosmeticsClient.HideOthers.Value) return "";
            string id;
            return ByName.TryGetValue(p.GetPlayerName(), out id) ? id : "";
        }

        public static bool Owns(string species) { return Owned.Contains(species); }

        public static void Summon(string species)
        {
            // An empty species asks the server to put the pet away, which is what the pet off
            // command sends.
            Request("summon", p => p.Write(species ?? ""));
        }

        /// <summary>The Use key on a named creature. Returns true when it was handled as a taming offer.</summary>
        public static bool TryFeed(Player me, Character c)
        {
            // Returning false lets the Use key act normally: no player or creature, an already
            // tamed creature, pets disabled, or no catalogue entry. Every other path returns true,
            // even when nothing is sent, so the key press is taken as a taming offer.
            if (me == null || c == null || c.IsTamed() || PetServer.Enabled == null || !PetServer.Enabled.Value) return false;
            PetDef def = PetCatalog.ForCharacter(c);
            if (def == null) return false;
            string species = PetCatalog.Name(def);

            if (PetServer.InInstance(c.transform.position))
            {
                Tell("Creatures here can't be tamed.");
                return true;
            }
            if (def.Earned) { Tell("A " + species + " can't be tamed: " + SourceFor(def) + "."); return true; }
            if (Owns(def.Id)) { Tell("Already in your collection"); return true; }

            List<string> foods = PetCatalog.Foods(def);
            // The first food in the pet's list that the player carries is offered, so the list
            // order is the preference order.
            string food = foods.FirstOrDefault(f => FindItem(me, f) != null);
            if (food == null)
            {
                // At most four foods are named, shown by their item names.
                Tell("The " + species + " would eat " + string.Join(", ", foods.Take(4).Select(PetCatalog.ItemName).ToArray()) + ".");
                return true;
            }
            if (Time.time < _nextFeed) return true; // hold the key: one offer, not a stream
            _nextFeed = Time.time + 0.6f;

            ZNetView nv = c.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return true;
            // Sends the creature's ZDO id and the food prefab name. The item leaves the inventory
            // only when the server answers with "eat".
            Request("feed", p => { p.Write(nv.GetZDO().m_uid); p.Write(food); });
            InteractAnimation?.Invoke(me, c.gameObject);
            return true;
        }

        public static void RawFeed(ZDOID id, string food)
        {
            // The same feed request as TryFeed, but with none of its checks; a null food is sent
            // as empty.
            Request("feed", p => { p.Write(id); p.Write(food ?? ""); });
        }

        private static ItemDrop.ItemData FindItem(Player me, string prefab)
        {
            // Matches by drop prefab name, so any stack of that item counts. Returns the first
            // match, or null.
            return me.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        // ---------------- plumbing ----------------

        private static void Request(string op, System.Action<ZPackage> body)
        {
            // Does nothing when there is no RPC instance. The packet holds the op string followed
            // by whatever body writes: feed writes a ZDOID and then a food name, and summon writes
            // one string.
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Pets", pkg);
        }

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            // Each op reads its fields in the exact order the server wrote them. An unknown op
            // reads nothing more but still triggers the rescan below.
            string op = pkg.ReadString();
            switch (op)
            {
                case "mine":
                    {
                        // Owned is copied before the update so new pets can be found for the
                        // toast. The first "mine" after a reset shows no toasts, so logging in
                        // does not announce the whole collection. A later toast reads e.g. "New
                        // pet: Boar  (5 / 40)".
                        HashSet<string> before = new HashSet<string>(Owned);
                        bool first = !Ready;
                        Owned.Clear();
                        foreach (string s in PetCatalog.Split(pkg.ReadString())) Owned.Add(s);
                        Active = pkg.ReadString();
                        string msg = pkg.ReadString();
                        Ready = true;
                        Player me = Player.m_localPlayer;
                        // Keeps the local player's own entry in ByName equal to Active.
                        if (me != null) ByName[me.GetPlayerName()] = Active;
                        if (!first)
                        {
                            foreach (string fresh in Owned.Where(x => !before.Contains(x)))
                                ValheimMMO.UI.Toast.Show(string.Format("New pet: {0}  ({1} / {2})",
                                    PetCatalog.Name(PetCatalog.Get(fresh)), Owned.Count, PetCatalog.Available.Count),
                                    ValheimMMO.UI.Theme.GoldBright, 5f);
                        }
                        if (msg.Length > 0) Tell(msg);
                        break;
                    }
                case "all":
                    {
                        int n = pkg.ReadInt();
                        // The key's ReadString is evaluated before the value's, so each pair is
                        // read name first, then species.
                        for (int i = 0; i < n; i++) ByName[pkg.ReadString()] = pkg.ReadString();
                        break;
                    }
                case "set":
                    {
                        string playerName = pkg.ReadString(), species = pkg.ReadString();
                        ByName[playerName] = species;
                        Player me = Player.m_localPlayer;
                        // A "set" for the local player's name also updates Active.
                        if (me != null && string.Equals(me.GetPlayerName(), playerName, System.StringComparison.OrdinalIgnoreCase)) Active = species;
                        break;
                    }
                case "eat":
                    {
                        string food = pkg.ReadString(), msg = pkg.ReadString();
                        Player me = Player.m_localPlayer;
                        ItemDrop.ItemData item = me != null && food.Length > 0 ? FindItem(me, food) : null;
                        // The server's "eat" confirms the offer; only then is one of that food
                        // taken from the inventory, if the player still has it. A server message
                        // replaces the default line.
                        if (item != null) me.GetInventory().RemoveItem(item, 1);
                        if (msg.Length > 0) Tell(msg);
                        else if (food.Length > 0 && me != null) me.Message(MessageHud.MessageType.TopLeft, "It eats the " + PetCatalog.ItemName(food) + " from your hand.");
                        break;
                    }
                case "msg":
                    Tell(pkg.ReadString());
                    break;
                case "fx":
                    PetFx.Play(pkg.ReadString(), pkg.ReadVector3());
                    break;
            }
            // Forces the next Tick to rescan at once, so PetRigs pick up the change.
            _nextScan = 0f;
            Version++;
        }

        /// <summary>
        /// A delegate to Humanoid's non-public DoInteractAnimation, built once when the class is
        /// first used, so TryFeed can play the interact animation toward the creature.
        /// </summary>
        private static readonly System.Action<Humanoid, GameObject> InteractAnimation = AccessTools.MethodDelegate<System.Action<Humanoid, GameObject>>(
            AccessTools.Method(typeof(Humanoid), "DoInteractAnimation"));

        // The last message shown to the local player.
        public static string LastMessage = "";

        private static void Tell(string text)
        {
            // The text is also kept in LastMessage for the menu state, even when no local player
            // exists to show it.
            LastMessage = text;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// The full source text once you own the pet (or everything is shown), otherwise a hint.
        /// </summary>
        public static string SourceFor(PetDef def)
        {
            // def is dereferenced, so callers must pass a non-null def.
            return Owns(def.Id) || Progression.Seen.ShowAll ? PetCatalog.SourceText(def) : PetCatalog.HintText(def);
        }

        /// <summary>Hover text for a creature offering itself as a pet.</summary>
        public static string HoverText(Character c)
        {
            // Null means no taming hover text. This covers players, tamed or dead creatures, and
            // pets disabled; the lines below add bosses, ranks other than Normal, instance
            // positions and non-catalogue creatures.
            if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead() || PetServer.Enabled == null || !PetServer.Enabled.Value) return null;
            PetDef def = PetCatalog.ForCharacter(c);
            if (def == null || c.IsBoss() || MobLevels.GetRank(c) != MobRank.Normal) return null;
            if (PetServer.InInstance(c.transform.position)) return null;
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (zdo == null) return null;
            Player me = Player.m_localPlayer;
            string species = Localization.instance.Localize(c.m_name);

            if (def.Earned)
                return species + "\n" + ValheimMMO.UI.Theme.Tint(Owns(def.Id) ? "In your pet collection" : "Can't be tamed. " + SourceFor(def), "#ada18c");
            if (Owns(def.Id)) return species + "\n" + ValheimMMO.UI.Theme.Tint("Already in your collection", "#ada18c");

            // TamerKey on the creature's ZDO names the player taming it. Another player's name
            // there replaces the offer with a notice.
            string tamer = zdo.GetString(PetServer.TamerKey, "");
            if (tamer.Length > 0 && me != null && !string.Equals(tamer, me.GetPlayerName(), System.StringComparison.OrdinalIgnoreCase))
                return species + " ( being tamed by " + tamer + " )";

            string status;
            if (tamer.Length > 0)
            {
                // The creature counts as calm while the stored soothed time, in ticks, is later
                // than the network time. The progress float runs from 0 to 1 and is floored to a
                // percent, e.g. 0.456 shows 45%.
                bool soothed = zdo.GetLong(PetServer.SoothedKey, 0) > ZNet.instance.GetTime().Ticks;
                status = string.Format("{0} ( Taming {1}%, {2} )", species,
                    Mathf.FloorToInt(zdo.GetFloat(PetServer.ProgressKey) * 100f), soothed ? "calm" : "hungry");
            }
            else status = species + " ( Wild )";

            List<string> foods = PetCatalog.Foods(def);
            string have = me != null ? foods.FirstOrDefault(f => FindItem(me, f) != null) : null;
            // The whole line goes through Localize, so the $KEY_Use token is replaced there.
            if (have != null) return status + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Offer " + PetCatalog.ItemName(have) + " (tame as a pet)");
            return status + "\n" + ValheimMMO.UI.Theme.Tint("Tame it as a pet with: " + string.Join(", ", foods.Take(4).Select(PetCatalog.ItemName).ToArray()), "#ada18c");
        }

        /// <summary>For the menu: everything except the prefab instances themselves.</summary>
        public static object State()
        {
            // An anonymous object with lowercase member names. nearby is copied into a new
            // dictionary, and pet comes from each player's PetRig, or null when none is attached.
            return new
            {
                ready = Ready,
                owned = Owned.ToArray(),
                active = Active,
                available = PetCatalog.Available.Count,
                lastMessage = LastMessage,
                bonus = PetBonus.Describe(Player.m_localPlayer),
                nearby = ByName.ToDictionary(kv => kv.Key, kv => kv.Value),
                everyone = Player.GetAllPlayers().Where(p => p != null).Select(p => (object)new
                {
                    player = p.GetPlayerName(),
                    you = p == Player.m_localPlayer,
                    pet = p.GetComponent<PetRig>()?.Describe()
                }).ToArray()
            };
        }
    }

    /// <summary>
    /// A Harmony postfix on Terminal.InitTerminal, so the pet command is added after the terminal
    /// sets up its own commands.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class PetCommands
    {
        [HarmonyPostfix]
        private static void Register()
        {
            new Terminal.ConsoleCommand("pet", "[name|off] - summon a pet from your collection, put it away, or open the collection", args =>
            {
                // No argument opens the collection panel, and off or dismiss put the pet away. Any
                // other text goes through PetCatalog.Find, so ids, names and name prefixes all
                // work, and only owned pets are summoned.
                string want = (args.ArgsAll ?? "").Trim();
                if (want.Length == 0) { ValheimMMO.UI.DiscoveryPanel.OpenPets(); return; }
                if (want.Equals("off", System.StringComparison.OrdinalIgnoreCase) || want.Equals("dismiss", System.StringComparison.OrdinalIgnoreCase))
                {
                    PetClient.Summon("");
                    return;
                }
                PetDef def = PetCatalog.Find(want);
                if (def == null) { args.Context?.AddString("No pet called '" + want + "'."); return; }
                if (!PetClient.Owns(def.Id)) { args.Context?.AddString("You haven't tamed a " + PetCatalog.Name(def) + " yet."); return; }
                PetClient.Summon(def.Id);
            });
        }
    }
}
