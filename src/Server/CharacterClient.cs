using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Server
{
    [HarmonyPatch]
    public static class CharacterClient
    {
        private const float AutoSaveSeconds = 60.0f;
        private const float MapSaveSeconds = 600.0f;
        public const string LegacyNotice = "This is a Legacy character from before 0.36.0. Play it as much as you like and it keeps everything it has, but it no longer earns achievements or new collection unlocks, and it doesn't use a character slot.";
        private static bool _tellLegacy;

        /// <summary>Character data to apply when the world starts. Null until the player has chosen one.</summary>
        public static CharacterData Pending;
        /// <summary>
        /// From the title screen: go straight to this character as soon as the roster arrives.
        /// Cleared when the player picks one themselves; discarded on disconnect.
        /// </summary>
        public static string PreferredCharacter;

        private static ZRoutedRpc _registeredOn;
        private static float _nextAutoSave;
        private static float _nextMapSave;
        private static float _nextListRequest;
        private static bool _appearanceApplied;

        /// <summary>
        /// -mmochar "Name" or "Name:class" lets the test harness log into a fresh character
        /// without clicking through the selection screen.
        /// </summary>
        private static readonly string _autoName;
        private static readonly string _autoClass;
        private static bool _autoTried;
        private static bool _wasConnected;

        private static readonly AccessTools.FieldRef<Game, PlayerProfile> GameProfile = AccessTools.FieldRefAccess<Game, PlayerProfile>("m_playerProfile");
        private static readonly AccessTools.FieldRef<Game, bool> QueuedIntro = AccessTools.FieldRefAccess<Game, bool>("m_queuedIntro");
        private static readonly AccessTools.FieldRef<PlayerProfile, long> ProfileId = AccessTools.FieldRefAccess<PlayerProfile, long>("m_playerID");
        private static readonly MethodInfo LoadMapData = AccessTools.Method(typeof(Minimap), "LoadMapData");
        private static readonly AccessTools.FieldRef<PlayerProfile, byte[]> ProfileData = AccessTools.FieldRefAccess<PlayerProfile, byte[]>("m_playerData");

        /// <summary>While a test has paused the client, no saves are sent.</summary>
        public static float TestPauseUntil;

        /// <summary>
        /// Reads "-mmochar Name" or "-mmochar Name:class" once per process. For "Name:ranger", spec
        /// is {"Name","ranger"}. A bare name gets "warrior". If -mmochar is the last argument, both
        /// fields stay null and the test auto-login never runs.
        /// </summary>
        static CharacterClient()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-mmochar");
            if (at >= 0 && at + 1 < args.Length)
            {
                // Only the first two pieces are used, so anything after a second ':' is ignored.
                string[] spec = args[at + 1].Split(':');
                _autoName = spec[0];
                _autoClass = spec.Length > 1 ? spec[1] : "warrior";
            }
        }

        /// <summary>True while this client is connected to a realm and should not be using the local save.</summary>
        public static bool Active => ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() != null;

        /// <summary>True from connecting until a character is chosen.</summary>
        public static bool Selecting => Active && !Chosen;

        /// <summary>The selection screen will be handled by auto-pick; it should stay hidden.</summary>
        public static bool AutoSelecting => Selecting && PreferredCharacter != null;

        public static bool ListReceived { get; private set; }
        /// <summary>Set from the server's roster reply.</summary>
        public static bool Admin { get; private set; }
        public static bool Chosen { get; private set; }
        /// <summary>Saves the server has accepted since this connection began.</summary>
        public static int SavesAccepted { get; private set; }
        /// <summary>The entering character predates classes; play goes through untouched.</summary>
        public static bool Legacy { get; private set; }
        internal static void TestSetLegacy(bool legacy) { Legacy = legacy; }
        public static List<CharacterSummary> List { get; private set; } = new List<CharacterSummary>();
        /// <summary>
        /// This is 5 until the first roster reply overwrites it.
        /// </summary>
        public static int MaxSlots { get; private set; } = 5;
        public static string Message { get; private set; } = "";
        /// <summary>The server's answer to the last save: empty when accepted, otherwise the refusal.</summary>
        public static string LastSaveResult { get; private set; } = "";

        public static int Version { get; private set; }

        public static void Tick()
        {
            // Without the game's networking there is no connection, so everything belonging to one
            // connection is reset here. The next realm then starts from an unchosen character, an
            // empty roster and a fresh auto-create attempt.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _registeredOn = null;
                Chosen = false;
                ListReceived = false;
                Pending = null;
                Legacy = _tellLegacy = false;
                _appearanceApplied = false;
                _autoTried = false;
                SavesAccepted = 0;
                // _wasConnected and PreferredCharacter survive the world load that happens between
                // connecting and the first roster reply: the title screen's destination is still
                // wanted at that point. Dropping the connection is the only thing that forgets it.
                if (_wasConnected && ZNet.instance == null)
                {
                    PreferredCharacter = null;
                }
                _wasConnected = false;
                return;
            }
            // A reconnect brings a new ZRoutedRpc instance, and the reply handlers must be
            // registered on each one. Comparing references keeps this to once per instance rather
            // than once per tick.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_CharsReply", RPC_Reply);
                // The realm asks to be saved before it reboots; the client only knows how to
                // answer with its own save, so that can stay here rather than on an action.
                _registeredOn.Register("ValheimMMO_SaveNow", (long _) => SaveNow());
            }
            // Set on every connected tick, so the reset branch can tell a dropped connection from
            // a world load that happened before any connection.
            _wasConnected = true;

            if (!Active)
            {
                return;
            }

            if (!Chosen)
            {
                // The roster is asked for at most once every 5 s, and only after the server peer
                // is ready. Once a reply arrives it is never asked for again, except when AutoPick
                // clears ListReceived.
                if (!ListReceived && Time.time >= _nextListRequest && ZNet.instance.GetServerPeer().IsReady())
                {
                    _nextListRequest = Time.time + 5.0f;
                    Request("list", null);
                }
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // Runs once per entry. Enter already marks characters that arrive with player data as
            // applied, so only new characters get a look and a kit.
            if (!_appearanceApplied)
            {
                ApplyNewCharacter(player);
            }
            if (_tellLegacy)
            {
                _tellLegacy = false;
                player.Message(MessageHud.MessageType.Center, "Legacy character");
                ValheimMMO.Party.PartyChat.Show(null, LegacyNotice, "#e8c872", "Realm");
            }

            // Autosave runs every 60 s, but the map only goes with it once 600 s have passed, so
            // it rides on about every tenth autosave.
            if (Time.time >= _nextAutoSave)
            {
                _nextAutoSave = Time.time + AutoSaveSeconds;
                SaveNow(withMap: Time.time >= _nextMapSave);
            }
        }

        // ---- Requests ---------------------------------------------------

        public static void Request(string op, Action<ZPackage> body = null)
        {
            // With no routed RPC the request is dropped silently, and no reply or error follows.
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(op);
            body?.Invoke(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_Chars", pkg);
        }

        public static void Create(string name, string classId, int model, string hair, string beard, Vector3 skin, Vector3 hairColor, bool gm = false)
        {
            Request("create", p => new CharacterData
            {
                Name = name, ClassId = classId, Model = model, Hair = hair, Beard = beard, SkinColor = skin, HairColor = hairColor, Gm = gm
            }.Write(p));
        }

        public static void Delete(string name) => Request("delete", p => p.Write(name));

        public static void Select(string name)
        {
            Message = "";
            // Version goes up on every selection and every server reply. Screens can compare it to
            // know when to repaint.
            Version++;
            Request("select", p => p.Write(name));
        }

        // ---- Server replies ---------------------------------------------

        private static void RPC_Reply(long sender, ZPackage pkg)
        {
            string op = pkg.ReadString();
            switch (op)
            {
                case "list":
                    // The read order must match what the server writes: slots, message, count,
                    // summaries, admin flag, then the optional list of legacy names.
                    MaxSlots = pkg.ReadInt();
                    Message = pkg.ReadString();
                    int count = pkg.ReadInt();
                    List = new List<CharacterSummary>();
                    for (int i = 0; i < count; i++)
                    {
                        List.Add(CharacterSummary.Read(pkg));
                    }
                    Admin = pkg.ReadBool();
                    // The legacy names are optional trailing data. Without them, no summary is
                    // marked legacy.
                    if (pkg.GetPos() < pkg.Size())
                    {
                        // Mark them here, on the titles the selection screen already has, instead of
                        // asking a second time and repainting shortly afterwards.
                        int n = pkg.ReadInt();
                        for (int i = 0; i < n; i++)
                        {
                            string got = pkg.ReadString();
                            foreach (CharacterSummary c in List)
                            {
                                // Names match case-insensitively, here and in the auto-pick
                                // lookups.
                                if (string.Equals(c.Name, got, StringComparison.OrdinalIgnoreCase))
                                {
                                    c.Legacy = true;
                                }
                            }
                        }
                    }
                    // Then, optionally, the names already told they are Legacy.
                    if (pkg.GetPos() < pkg.Size())
                    {
                        int n = pkg.ReadInt();
                        for (int i = 0; i < n; i++)
                        {
                            string got = pkg.ReadString();
                            foreach (CharacterSummary c in List)
                                if (string.Equals(c.Name, got, StringComparison.OrdinalIgnoreCase)) c.LegacyTold = true;
                        }
                    }
                    ListReceived = true;
                    AutoPick();
                    break;

                case "selected":
                    CharacterData data = CharacterData.Read(pkg);
                    // Trailing on the wire: a pre-classes server sends nothing, and everyone else does.
                    Legacy = pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                    // Only the entering character earns the notice, not every client that learns of it.
                    _tellLegacy = Legacy && pkg.GetPos() < pkg.Size() && pkg.ReadBool();
                    Enter(data);
                    break;

                case "saved":
                    string refusal = pkg.ReadString();
                    LastSaveResult = refusal;
                    // Only an empty answer counts as accepted. A non-empty one is kept in
                    // LastSaveResult and shown to the player.
                    if (refusal.Length == 0)
                    {
                        SavesAccepted++;
                    }
                    if (refusal.Length > 0)
                    {
                        // A refused save would otherwise look like one that worked; the next
                        // reconnect would then put the player back where the row still has them.
                        Character me = Player.m_localPlayer;
                        me?.Message(MessageHud.MessageType.Center, refusal);
                    }
                    break;

                case "error":
                    Message = pkg.ReadString();
                    // After an error the title-screen destination is dropped, so a later roster
                    // reply cannot auto-pick into the same failure.
                    PreferredCharacter = null;
                    break;
            }
            // This runs for every op, including ones this switch does not know.
            Version++;
        }

        /// <summary>
        /// Carries a title-screen "continue as X" through the connection: picks the character as soon as
        /// the roster confirms it still exists, and says so when it doesn't.
        /// </summary>
        private static void AutoPick()
        {
            if (PreferredCharacter != null && !Chosen)
            {
                // The value is cleared before Select so a failing branch cannot leave it set and
                // retry forever.
                string wanted = PreferredCharacter;
                PreferredCharacter = null;
                CharacterSummary have = List.FirstOrDefault(c => string.Equals(c.Name, wanted, StringComparison.OrdinalIgnoreCase));
                // An existing character with a non-empty server message is not picked. It falls
                // through to the visit retry, and if that declines, the message stands on its own.
                if (have != null && string.IsNullOrEmpty(Message))
                {
                    Select(have.Name);
                    PreferredCharacter = have.Name; // so a refusal back there can still explain
                }
                // A visit: the realm that owns them will have the row, and its own address disagrees.
                else if (ValheimMMO.Server.Visit.VisitClient.Retry(wanted))
                {
                    PreferredCharacter = wanted;
                    ListReceived = false;
                    // The roster is asked for again after 3 s instead of the usual 5, keeping the
                    // same destination.
                    _nextListRequest = Time.time + 3.0f;
                }
                else if (have == null)
                {
                    Message = wanted + " isn't on this realm any more.";
                }
                return;
            }
            if (_autoName == null || Chosen)
            {
                return;
            }
            // The command-line login works only when the test bridge is enabled.
            if (!Automation.TestBridge.Enabled)
            {
                return;
            }
            CharacterSummary existing = List.FirstOrDefault(c => string.Equals(c.Name, _autoName, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                Select(existing.Name);
                return;
            }
            // Creation is tried once per connection, so each later roster reply that still lacks
            // the name does not send another create. The flag resets on disconnect.
            if (_autoTried)
            {
                return;
            }
            _autoTried = true;
            Create(_autoName, _autoClass, 0, "Hair1", "Beard1", Vector3.one, new Vector3(0.6f, 0.45f, 0.3f));
        }

        private static void Enter(CharacterData data)
        {
            GmClient.OnEnter(data.Gm);

            // The profile is built only from the server's row. No local save file is read for a
            // server character.
            PlayerProfile profile = new PlayerProfile(null, FileHelpers.FileSource.Legacy);
            profile.SetName(data.Name);
            ProfileId(profile) = data.PlayerId;
            ProfileData(profile) = data.PlayerData;
            profile.m_firstSpawn = data.FirstSpawn;
            profile.SetHomePoint(data.Home);
            if (data.HaveLogout)
            {
                profile.SetLogoutPoint(data.Logout);
            }
            else
            {
                profile.ClearLoguoutPoint();
            }
            if (data.HaveCustomSpawn)
            {
                profile.SetCustomSpawnPoint(data.CustomSpawn);
            }
            if (data.HaveDeath)
            {
                profile.SetDeathPoint(data.Death);
            }
            if (data.MapData != null)
            {
                profile.SetMapData(data.MapData);
            }

            if (Game.instance != null)
            {
                // This replaces the game's own profile, so the spawn that follows uses the
                // server's positions and player data.
                GameProfile(Game.instance) = profile;
                // Show the intro only for a character that has never joined this realm.
                QueuedIntro(Game.instance) = data.FirstSpawn;
            }
            if (Minimap.instance != null)
            {
                // The map loads from the profile just filled. The null check covers the method not
                // being found by name.
                LoadMapData?.Invoke(Minimap.instance, null);
            }

            Pending = data;
            // A row without player data is treated as a new character. ApplyNewCharacter then
            // gives it its look and kit on first spawn.
            _appearanceApplied = data.PlayerData != null;
            Chosen = true;
            // The first autosave comes a full interval after entering, and the first map save ten
            // minutes after.
            _nextAutoSave = Time.time + AutoSaveSeconds;
            _nextMapSave = Time.time + MapSaveSeconds;
            Plugin.Log.LogInfo("Entering the world as " + data.Name + " (server character)");
        }

        private static void ApplyNewCharacter(Player p)
        {
            // The flag is set before the null check, so a missing Pending still ends the
            // once-per-entry attempt.
            _appearanceApplied = true;
            if (Pending == null)
            {
                return;
            }
            p.SetPlayerModel(Pending.Model);
            if (!string.IsNullOrEmpty(Pending.Hair)) p.SetHair(Pending.Hair);
            if (!string.IsNullOrEmpty(Pending.Beard)) p.SetBeard(Pending.Beard);
            p.SetSkinColor(Pending.SkinColor);
            p.SetHairColor(Pending.HairColor);
            if (!string.IsNullOrEmpty(Pending.ClassId))
            {
                Classes.Spellbook.ChooseClass(p, Pending.ClassId);
            }
            GiveStartingKit(p, Pending.ClassId);
            // This saves at once, with the map, so the server row holds the new look and kit well
            // before the first autosave 60 s later.
            SaveNow();
        }

        /// <summary>What a new character starts with: a weapon, some armour, and enough food for a first night.</summary>
        private static readonly Dictionary<string, string[]> StartingKits = new Dictionary<string, string[]>
        {
            { "warrior",    new[] { "Club", "ShieldWood", "ArmorLeatherChest", "ArmorLeatherLegs" } },
            { "ranger",     new[] { "Bow", "ArrowWood:50", "ArmorLeatherChest", "ArmorLeatherLegs" } },
            { "runeguard",  new[] { "Club", "ShieldWood", "ArmorLeatherChest", "ArmorLeatherLegs" } },
            { "volva",      new[] { "MMO_StaffHazel", "ArmorRagsChest", "ArmorRagsLegs" } },
            { "stormcaller",new[] { "MMO_StaffHazel", "ArmorRagsChest", "ArmorRagsLegs" } },
            { "thul",       new[] { "SpearFlint", "ShieldWood", "ArmorLeatherChest", "ArmorLeatherLegs" } },
        };
        /// <summary>
        /// Every class that has a kit also gets this food. A class with no kit gets neither.
        /// </summary>
        private static readonly string[] StarterFood = { "CookedMeat:6" };

        private static void GiveStartingKit(Player p, string classId)
        {
            if (string.IsNullOrEmpty(classId) || !StartingKits.TryGetValue(classId, out string[] kit))
            {
                return;
            }
            foreach (string entry in kit.Concat(StarterFood))
            {
                string[] parts = entry.Split(':');
                // An entry is "Item" or "Item:count". "ArrowWood:50" gives 50, while "Club" or a
                // count that does not parse gives 1.
                int amount = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 1;
                ItemDrop.ItemData item = Loot.ItemCodec.NewItem(parts[0], amount, 1);
                // A failed item is logged and skipped, and the rest of the kit is still given.
                if (item == null || !p.GetInventory().AddItem(item))
                {
                    Plugin.Log.LogWarning("Starting kit: could not give " + entry);
                    continue;
                }
                // Put the armour and the weapon on, not just in the bag: a new Ranger who found two
                // strings in their inventory and nothing on them looks broken, not generous.
                if (item.IsEquipable())
                {
                    p.EquipItem(item, true);
                }
            }
        }

        // ---- Saving -----------------------------------------------------

        // Redundant saves of one frame, collapsed.
        private static int _quickSaveFrame = -1;
        // Set by MarkChanged and cleared by every save: a change after a save in the same frame
        // still reopens the window for another one.
        private static bool _dirtySinceQuickSave;

        public static void QuickSave()
        {
            // A second quick save in the same frame is skipped unless MarkChanged ran after the
            // first save.
            if (_quickSaveFrame == Time.frameCount && !_dirtySinceQuickSave)
            {
                return;
            }
            // Quick saves never carry the map.
            SaveNow(withMap: false);
        }

        public static void MarkChanged()
        {
            _dirtySinceQuickSave = true;
        }

        public static void SaveNow() => SaveNow(withMap: true);

        private static void SaveNow(bool withMap)
        {
            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            if (!Active || !Chosen || player == null || profile == null)
            {
                return;
            }
            // A test that has paused the client gets no saves either.
            if (Automation.TestBridge.Enabled && Time.time < TestPauseUntil)
            {
                return;
            }

            // Before the profile is encoded, so the ledger rides inside the character row
            // rather than waiting for a file the client rewrites on its own schedule.
            Loot.LootWindow.StampWaiting(player);
            // A stray big stack must not earn a slot of its own on a save that's coming anyway.
            InventoryExt.StackGuard.Split(player.GetInventory());
            // The profile's player data must be written from the live player before ProfileData is
            // read into the row below.
            profile.SavePlayerData(player);
            // After the first save the character is no longer a first spawn, so the intro is not
            // queued again on its next entry.
            profile.m_firstSpawn = false;
            if (withMap)
            {
                // The map is written into the profile before GetMapData reads it below. Reversing
                // the order would send stale map bytes.
                Minimap.instance?.SaveMapData();
                _nextMapSave = Time.time + MapSaveSeconds;
            }
            // The logout point is stored before HaveLogoutPoint is read for the row.
            profile.SaveLogoutPoint();
            _quickSaveFrame = Time.frameCount;
            _dirtySinceQuickSave = false;
            CharacterData data = new CharacterData
            {
                Name = profile.GetName(),
                PlayerId = profile.GetPlayerID(),
                FirstSpawn = profile.m_firstSpawn,
                PlayerData = ProfileData(profile),
                HaveLogout = profile.HaveLogoutPoint(),
                Logout = profile.HaveLogoutPoint() ? profile.GetLogoutPoint() : Vector3.zero,
                Home = profile.GetHomePoint(),
                HaveCustomSpawn = profile.HaveCustomSpawnPoint(),
                CustomSpawn = profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : Vector3.zero,
                HaveDeath = profile.HaveDeathPoint(),
                Death = profile.HaveDeathPoint() ? profile.GetDeathPoint() : Vector3.zero,
                MapData = withMap ? profile.GetMapData() : null
            };
            Request("save", data.Write);
        }

        // The game must not touch the local profile while a server character is active: a local
        // respawn or save in that state would write the wrong world back to the server.
        [HarmonyPatch(typeof(Game), "UpdateRespawn")]
        [HarmonyPrefix]
        private static bool Game_UpdateRespawn() => !Selecting;

        /// <summary>
        /// While connected, the game's own profile save becomes a server save and the local write
        /// is skipped. Offline play saves locally as usual.
        /// </summary>
        [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
        [HarmonyPrefix]
        private static bool Game_SavePlayerProfile()
        {
            if (!Active)
            {
                return true;
            }
            SaveNow();
            return false;
        }
    }

    /// <summary>What a character is, as the server stores it.</summary>
    public class CharacterData
    {
        /// <summary>
        /// Written first in every encoding, ahead of all the fields.
        /// </summary>
        private const int Format = 1;

        public string Name = "";
        public long PlayerId;
        public bool FirstSpawn = true;
        public byte[] PlayerData;
        public bool HaveLogout;
        public bool HaveCustomSpawn;
        public bool HaveDeath;
        public Vector3 Logout;
        public Vector3 Home;
        public Vector3 CustomSpawn;
        public Vector3 Death;
        public byte[] MapData;
        public string ClassId = "";
        public int Model;
        public string Hair = "";
        public string Beard = "";
        public Vector3 SkinColor = Vector3.one;
        public Vector3 HairColor = Vector3.one;
        /// <summary>Whether the character enters as a GM.</summary>
        public bool Gm;

        // ---- Wire format --------------------------------------------

        public void Write(ZPackage pkg)
        {
            // The field order here must match Read and the server's reader exactly. Gm stays last
            // so rows without it still read.
            pkg.Write(Format);
            pkg.Write(Name);
            pkg.Write(PlayerId);
            pkg.Write(FirstSpawn);
            WriteBytes(pkg, PlayerData);
            pkg.Write(HaveLogout);
            pkg.Write(Logout);
            pkg.Write(Home);
            pkg.Write(HaveCustomSpawn);
            pkg.Write(CustomSpawn);
            pkg.Write(HaveDeath);
            pkg.Write(Death);
            WriteBytes(pkg, MapData);
            // Null strings go out as empty strings, so a round trip never returns null for these.
            pkg.Write(ClassId ?? "");
            pkg.Write(Model);
            pkg.Write(Hair ?? "");
            pkg.Write(Beard ?? "");
            pkg.Write(SkinColor);
            pkg.Write(HairColor);
            pkg.Write(Gm);
        }

        public static CharacterData Read(ZPackage pkg)
        {
            int format = pkg.ReadInt(); // versioned for when the shape changes
            CharacterData d = new CharacterData
            {
                Name = pkg.ReadString(),
                PlayerId = pkg.ReadLong(),
                FirstSpawn = pkg.ReadBool(),
                PlayerData = ReadBytes(pkg),
                HaveLogout = pkg.ReadBool(),
                Logout = pkg.ReadVector3(),
                Home = pkg.ReadVector3(),
                HaveCustomSpawn = pkg.ReadBool(),
                CustomSpawn = pkg.ReadVector3(),
                HaveDeath = pkg.ReadBool(),
                Death = pkg.ReadVector3(),
                MapData = ReadBytes(pkg),
                ClassId = pkg.ReadString(),
                Model = pkg.ReadInt(),
                Hair = pkg.ReadString(),
                Beard = pkg.ReadString(),
                SkinColor = pkg.ReadVector3(),
                HairColor = pkg.ReadVector3()
            };
            try
            {
                d.Gm = pkg.ReadBool();
            }
            catch (System.IO.EndOfStreamException)
            {
                // A rebuilt server feeds characters saved by this client, and vice versa; either
                // may be the build without the field. Older characters simply play at GM 0.
            }
            return d;
        }

        /// <summary>Same encoding as the wire.</summary>
        public byte[] ToBytes()
        {
            ZPackage pkg = new ZPackage();
            Write(pkg);
            return pkg.GetArray();
        }

        public static CharacterData FromBytes(byte[] bytes)
        {
            return Read(new ZPackage(bytes));
        }

        private static void WriteBytes(ZPackage pkg, byte[] bytes)
        {
            // A presence flag goes before the bytes, so null comes back as null and stays distinct
            // from an empty array.
            pkg.Write(bytes != null);
            if (bytes != null) pkg.Write(bytes);
        }

        private static byte[] ReadBytes(ZPackage pkg)
        {
            return pkg.ReadBool() ? pkg.ReadByteArray() : null;
        }
    }

    /// <summary>One entry on the selection screen.</summary>
    public class CharacterSummary
    {
        public string Name;
        public string ClassId;
        public int Level;
        public long LastPlayed;
        public bool Gm;
        /// <summary>From before classes: playable in full, never earns, and carries a badge.</summary>
        public bool Legacy;
        /// <summary>Whether the Legacy notice was already shown (the roster's last name list).</summary>
        public bool LegacyTold;

        /// <summary>
        /// The order must match Read. Legacy is not on the wire; only the roster's trailing name
        /// list sets it.
        /// </summary>
        public void Write(ZPackage pkg)
        {
            pkg.Write(Name);
            pkg.Write(ClassId ?? "");
            pkg.Write(Level);
            pkg.Write(LastPlayed);
            pkg.Write(Gm);
        }

        public static CharacterSummary Read(ZPackage pkg)
        {
            return new CharacterSummary
            {
                Name = pkg.ReadString(),
                ClassId = pkg.ReadString(),
                Level = pkg.ReadInt(),
                LastPlayed = pkg.ReadLong(),
                Gm = pkg.ReadBool()
            };
        }
    }
}
