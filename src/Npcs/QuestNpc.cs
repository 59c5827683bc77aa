using ValheimMMO.Bank;
using ValheimMMO.Core;
using ValheimMMO.MiniGames;
using ValheimMMO.Mounts;
using ValheimMMO.Onboarding;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Sailing;
using ValheimMMO.Social;
using ValheimMMO.UI;
using ValheimMMO.World;
using UnityEngine;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// An NPC you can talk to: shows its name, title and role on hover, carries a
    /// floating quest marker above it, and opens the dialog that fits its role.
    /// </summary>
    public class QuestNpc : MonoBehaviour, Hoverable, Interactable
    {
        public NpcDef Def;

        /// <summary>The floating quest marker over the NPC: a "!" for an offered quest,
        /// a "?" for a quest that is pending or ready to hand in.</summary>
        private TextMesh _marker;

        private float _nextMarkerUpdate;

        /// <summary>The marker is visible within this many meters (flat distance).</summary>
        public const float MarkerRange = 60f;

        /// <summary>True when the flat distance is within the marker's range.</summary>
        public static bool MarkerVisible(float flatDistance) => flatDistance <= MarkerRange;

        /// <summary>The name NpcSpawner gives an NPC's object, from its id.</summary>
        public static string PrefabOf(string npc) => npc == null ? null : "ValheimMMO_NPC_" + npc;

        /// <summary>The marker's current text, for tests: "", "!" or "?".</summary>
        public string MarkerText => _marker != null ? _marker.text : null;

        private void Start()
        {
            var go = new GameObject("QuestMarker");
            go.transform.SetParent(transform, false);
            // Lifts the marker 2.6 m above the NPC's origin. The text is anchored at its bottom,
            // so it grows upward from there.
            go.transform.localPosition = new Vector3(0f, 2.6f, 0f);
            _marker = go.AddComponent<TextMesh>();
            // A real UI font so it reads as clean letters against the sky.
            var font = Jotunn.Managers.GUIManager.Instance.AveriaSerifBold;
            if (font != null)
            {
                _marker.font = font;
                // A TextMesh draws with its renderer's material, so the font's own material has to
                // go with the font for the glyphs to show.
                go.GetComponent<MeshRenderer>().material = font.material;
            }
            // A large font size scaled down by a small character size keeps the glyphs sharp.
            // Change the two together to keep the marker's size.
            _marker.fontSize = 96;
            _marker.characterSize = 0.05f;
            _marker.anchor = TextAnchor.LowerCenter;
            _marker.alignment = TextAlignment.Center;
            _marker.fontStyle = FontStyle.Bold;
        }

        private void Update()
        {
            if (_marker == null) return;
            if (GameCamera.instance != null)
            {
                // Turns the marker to look along the camera's view every frame, ahead of the
                // half-second throttle, so it never shows its back or mirrored letters.
                _marker.transform.rotation = Quaternion.LookRotation(
                    _marker.transform.position - GameCamera.instance.transform.position);
            }
            // The quest lookup runs at most twice a second; the text and colour hold between
            // updates.
            if (Time.time < _nextMarkerUpdate) return;
            _nextMarkerUpdate = Time.time + 0.5f;
            var player = Player.m_localPlayer;
            // With no local player, or beyond MarkerRange on the ground plane (height ignored),
            // the marker is blanked.
            if (player == null || !MarkerVisible(Utils.DistanceXZ(player.transform.position, transform.position)))
            {
                _marker.text = ""; // too far to read, no need to spend work
                return;
            }
            var m = QuestManager.MarkerFor(player, Def.id);
            // A quest ready to hand in, or one still pending, shows a "?"; any other
            // marker but none shows a "!".
            _marker.text = QuestManager.IsTurnIn(m) || m == QuestManager.Marker.Pending ? "?"
                : m == default(QuestManager.Marker) ? "" : "!";
            _marker.color = QuestManager.MarkerColor(m);
        }

        /// <summary>The hover line: the NPC's part, so you know what you are walking into.</summary>
        public string GetHoverText()
        {
            // Standing() brings its own leading newline, or nothing. $KEY_Use only becomes the
            // bound key through Localize; with no Localization instance the raw token shows.
            var text = Def.name + "\n<color=#c8c8c8>" + Def.title + "</color>" + Standing()
                + "\n[<color=yellow><b>$KEY_Use</b></color>] " + UseVerb();
            return Localization.instance != null
                ? Localization.instance.Localize(text)
                : text;
        }

        /// <summary>The player's standing with the NPC's camp, on the people who deal in reputation.</summary>
        private string Standing()
        {
            // A blank role counts as a quest giver here.
            var role = string.IsNullOrEmpty(Def.role) ? "quest" : Def.role;
            if (role != "quest" && role != "vendor" && role != "dailies") return "";
            // Wandering traders get a fixed line in place of a standing badge. No camp means the
            // starter camp, the same fallback Refuses uses.
            return Def.camp == "wandering"
                ? "\n<color=#c8c8c8>Wandering trader</color>"
                : "\n" + ReputationClient.Badge(string.IsNullOrEmpty(Def.camp) ? "starter" : Def.camp);
        }

        /// <summary>What pressing Use does for this role.</summary>
        private string UseVerb() => Def.role switch
        {
            "vendor" => "Trade",
            "trainer" or "classtrainer" => "Train",
            "flight" => "Fly",
            "mailbox" => MailClient.Unread > 0
                ? $"Mail <color=#e8c872>({MailClient.Unread} unread)</color>"
                : "Mail",
            "auctioneer" => "Auction house",
            "noticeboard" => "Notice board",
            "banker" => "Bank",
            "transmog" => "Transmogrify",
            "honor" => "PvP gear",
            "mentor" => "Mentor's Marks",
            "battlemaster" => "Battlegrounds",
            "riding" => Def.id == "arnbjorn" ? "Riding and mounts" : "Mounts",
            "dualspec" => "Second specialization",
            "harbour" => "Sailing",
            "ferry" => "Cross by ferry",
            "games" => "Play a game",
            _ => "Talk",
        };

        public string GetHoverName() => Def.name;
        public float GetHoverOffset() => 0f;

        /// <summary>Why someone's offices are shut today, if the server's switch is off.</summary>
        private static string Closed(string role) => role switch
        {
            "flight" when !WorldSwitches.FlightsOn => "The Valkyries are resting. Flights are closed on this realm.",
            "games" when !MiniGameConfig.Enabled => "The mini-games are closed.",
            "noticeboard" when !NoticeBoardServer.On => "The notice board is closed on this realm.",
            "mentor" when !ValheimMMO.Mentor.MentorServer.On => "The quartermaster has nothing to offer on this realm.",
            "harbour" when !SailingCatalog.On => "The harbour master has nothing to offer on this realm.",
            "ferry" when !Ferries.AnyOn => "The ferryman has nothing to offer on this realm.",
            "riding" when ValheimMMO.Mounts.MountServer.Enabled != null && !ValheimMMO.Mounts.MountServer.Enabled.Value => "The riding trainer has nothing to offer on this realm.",
            _ => null,
        };

        /// <summary>
        /// True, with a message naming the camp and the player's standing, when a
        /// vendor or quest giver's camp will not deal with the player.
        /// </summary>
        private static bool Refuses(NpcDef def)
        {
            // Only these three roles deal in reputation; every other role always goes through.
            var role = string.IsNullOrEmpty(def.role) ? "quest" : def.role;
            if (role != "vendor" && role != "quest" && role != "dailies") return false;
            var faction = string.IsNullOrEmpty(def.camp) ? "starter" : def.camp;
            if (!ReputationClient.Refuses(faction)) return false;
            // f may be null, and the message then says "The camp".
            var f = Reputation.Get(faction);
            // Only reached from Interact, after the user has been checked against the local
            // player.
            Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                $"{def.name} turns away. {f?.Name ?? "The camp"} will not deal with you ({ReputationClient.StandingWith(faction)}). Earn its trust back by fighting its outlaws.",
                0, null);
            return true;
        }

        /// <summary>Open their dialog.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held Use is ignored so one press opens one dialog, and nobody but the local player
            // opens anything here.
            if (hold || user != Player.m_localPlayer) return false;
            // A camp that will not deal with you turns you away first.
            if (Refuses(Def)) return false;
            // A refusal returns before this point, so a turned-away visit is not counted as a
            // talk. The talk is recorded for every other role, closed services included, before
            // any dialog opens.
            NpcLife.NoteTalk(this);
            QuestManager.OnTalk(Player.m_localPlayer, Def);
            FirstSteps.NpcOpened(Def.role);
            // Vendors and trainers open directly; Closed has no switch for them.
            if (Def.role == "vendor")
            {
                VendorDialog.Open(this);
            }
            else if (Def.role == "trainer")
            {
                TrainerDialog.Open(this);
            }
            else if (Def.role == "classtrainer")
            {
                ClassTrainerDialog.Open(this);
            }
            else
            {
                // A service the server has switched off: say so, with the reason,
                // rather than opening a dialog that quietly does nothing.
                var closed = Closed(Def.role);
                if (closed != null)
                {
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, closed);
                }
                else
                {
                    // The service menus, by role.
                    if (Def.role == "flight") FlightDialog.Open(this);
                    else if (Def.role == "banker") BankClient.Open(this);
                    else if (Def.role == "mailbox") MailPanel.Open(this);
                    else if (Def.role == "auctioneer") AuctionPanel.Open(this);
                    else if (Def.role == "noticeboard") NoticeBoardPanel.Open(this);
                    else if (Def.role == "transmog") TransmogPanel.Open(this);
                    else if (Def.role == "honor") HonorVendorDialog.Open(this);
                    else if (Def.role == "mentor") MentorVendorDialog.Open(this);
                    else if (Def.role == "battlemaster") BattlegroundPanel.Open(false);
                    else if (Def.role == "riding") RidingTrainerDialog.Open(this);
                    else if (Def.role == "dualspec") DualSpecDialog.Open(this);
                    else if (Def.role == "harbour") HarbourMasterDialog.Open(this);
                    else if (Def.role == "ferry") FerryDialog.Open(this);
                    else if (Def.role == "games") MiniGamesPanel.Open(this);
                    else QuestDialog.Open(this);
                }
            }
            // False on every path, whatever was opened.
            return false;
        }

        /// <summary>
        /// Nothing can be used on an NPC.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
