/*
 * Client side of the blueprint feature: it sends requests to the server as an operation name plus
 * JSON, and turns the server's replies into chat messages and state that the blueprint window
 * reads. Tick runs every frame. It registers both routed RPCs again whenever a new ZRoutedRpc
 * instance appears, runs the server and preview ticks, binds received blueprints, and drives a
 * ghost layout mode. In that mode, Begin picks a carried blueprint and UpdatePlacing builds a
 * see-through model once BlueprintPreview has its data. UpdatePlacing then follows the camera,
 * rechecks the spot four times a second, and on a click hands the item to Place, which moves it
 * into escrow and sends the "place" request. Harmony patches route using a blueprint item to
 * Begin, hide the game's own placement ghost during a layout, and add a "blueprint" console
 * command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Building
{
    /// <summary>The blueprint loop: save a workbench's area, copy a blueprint, lay it out anywhere, build it.</summary>
    [HarmonyPatch]
    public static class BlueprintClient
    {
        /// <summary>
        /// The RPC instance the handlers were registered on, compared by reference so that a new
        /// session's instance gets them registered again.
        /// </summary>
        private static ZRoutedRpc? _registeredOn;
        /// <summary>
        /// Time.time after which BindReceived may scan the bags again; it moves two seconds ahead
        /// on each scan.
        /// </summary>
        private static float _nextBind;

        /// <summary>Messages this session, newest last, for the chat history.</summary>
        public static readonly List<string> Messages = new List<string>();

        /// <summary>The server's answer to mine, for the saved-blueprints list.</summary>
        public static JObject? MineState { get; private set; }
        /// <summary>Bumps when any answer arrives, so the window refreshes.</summary>
        public static int Version { get; private set; }
        /// <summary>The last answer to a place request.</summary>
        public static JObject? LastPlaced { get; private set; }

        // Ghost-build locals.
        private static ItemDrop.ItemData? _placing;
        /// <summary>
        /// The ghost object built by GhostModel, and the blueprint id it was built for, so that a
        /// different id makes UpdatePlacing rebuild it.
        /// </summary>
        private static GameObject? _preview;
        private static string? _previewFor;
        /// <summary>
        /// Turn in degrees, kept in [0, 360) by Mathf.Repeat, and height above the hit point in
        /// metres, clamped to -4..8.
        /// </summary>
        private static float _yaw;
        private static float _lift;
        /// <summary>
        /// _nextCheck is the time of the next Check, and setting it to 0 forces one on the next
        /// frame; _hintAt holds back repeats of the problem hint.
        /// </summary>
        private static float _nextCheck;
        private static float _hintAt;
        /// <summary>
        /// Result of the last Check, whether this frame's raycast found a surface, the ghost's
        /// spot, and the reason the spot fails.
        /// </summary>
        private static bool _valid;
        private static bool _hasSpot;
        private static Vector3 _at;
        private static string? _problem;
        /// <summary>
        /// Created together on the first call to Mat and kept for the rest of the session.
        /// </summary>
        private static Material? _okMat;
        private static Material? _badMat;
        /// <summary>
        /// Raycast layer mask, computed on first use; 0 means it has not been computed yet.
        /// </summary>
        private static int _mask;

        /// <summary>Per frame: keep the boot registration, and drive the ghost build.</summary>
        public static void Tick()
        {
            // With no network, forget the registration and the cached list and drop any ghost
            // without a message, so the next connection starts fresh.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            {
                _registeredOn = null; MineState = null;
                Cancel(false);
                return;
            }
            // Runs once per RPC instance: previews and the saved list from an earlier connection
            // are dropped, and the request handler is registered here too, so a host can answer
            // its own requests.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance; MineState = null;
                BlueprintPreview.ForgetAll();
                _registeredOn.Register<string, string>("ValheimMMO_BlueprintReq", BlueprintServer.OnRequest);
                _registeredOn.Register<string, string>("ValheimMMO_BlueprintReply", OnReply);
            }
            // Runs before the headless return, so a dedicated server still ticks the server side.
            BlueprintServer.Tick();
            // Everything below needs a local player and graphics.
            if (Headless.Is) return;

            BlueprintPreview.Tick();

            Player? p = Player.m_localPlayer;
            if (p == null) { Cancel(false); return; }

            BindReceived(p);

            // While input is false, the ghost still follows the camera, but no keys, wheel or
            // clicks are read.
            bool input = !UiKit.Typing && !SettingsPanel.Capturing && AbilityRunner.CanTakeInput();
            // The blueprint key toggles: it ends an active layout, or starts one directly when one
            // blueprint is carried, or opens a chooser when there are several.
            if (input && p.InPlaceMode() && Blueprints.Key.Down())
            {
                if (_placing != null) Cancel(true);
                else
                {
                    List<ItemDrop.ItemData> mine = Carried(p);
                    if (mine.Count == 0) Say(MessageHud.MessageType.Center, "You carry no blueprint.");
                    else if (mine.Count == 1) Begin(mine[0]);
                    else BlueprintPanel.Choose(mine);
                }
            }
            UpdatePlacing(p, input);
        }

        /// <summary>Send one request to the server.</summary>
        public static void Request(string op, object? args)
        {
            // Without an RPC instance the request is dropped silently; null args go as an empty
            // string, so RefreshMine sends op "mine" with "".
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_BlueprintReq", op, args == null ? "" : JsonConvert.SerializeObject(args));
        }

        /// <summary>
        /// Empty text is ignored; the history keeps at most 40 entries by dropping the oldest, and
        /// the text also shows on the HUD when there is a local player.
        /// </summary>
        internal static void Say(MessageHud.MessageType where, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            Messages.Add(text);
            if (Messages.Count > 40) Messages.RemoveAt(0);
            Player.m_localPlayer?.Message(where, text);
        }

        /// <summary>Server to client.</summary>
        private static void OnReply(long sender, string kind, string json)
        {
            // Only the server's replies count: on a host that is its own UID, on a client the
            // server peer's uid (-1 when there is none). Replies from anyone else, and replies
            // that are not valid JSON, are ignored.
            if (ZNet.instance == null || sender != (ZNet.instance.IsServer() ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? -1L)) return;
            JObject d;
            try { d = JObject.Parse(json); } catch { return; }

            switch (kind)
            {
                case "msg": Say(MessageHud.MessageType.Center, (string)d["Text"]!); break;
                case "saved": Say(MessageHud.MessageType.Center, string.Format("Blueprint saved: {0} ({1} pieces). The copy is in your bags.", (string)d["Name"]!, (int?)d["Pieces"] ?? 0)); break;
                case "copied": Say(MessageHud.MessageType.TopLeft, "Copied: Blueprint: " + (string)d["Name"]); break;
                // Kept as raw JSON for the saved-blueprints list to read.
                case "mine": MineState = d; break;
                case "preview":
                {
                    // A refusal stores only the id together with the reason, which UpdatePlacing
                    // shows before stopping; otherwise the whole reply is read as a BlueprintView.
                    string? refused = (string?)d["Refused"];
                    BlueprintPreview.Store(refused == null ? d.ToObject<BlueprintView>() : new BlueprintView { Id = (string)d["Id"]! }, refused);
                    break;
                }
                case "placed":
                {
                    // Kept for both success and failure.
                    LastPlaced = d;
                    bool ok = (bool?)d["Ok"] ?? false;
                    JArray? unknown = d["Unknown"] as JArray;
                    // Unknown lists the prefab names the server left out, shown by display name.
                    // When it is absent the list is empty and no extra line is added, so Placed 12
                    // reads "Name: 12 plans laid out. Use (E)...".
                    List<string>? left = unknown?.Select(t => Localize((string)t)).ToList();
                    left ??= new List<string>();
                    if (ok) Say(MessageHud.MessageType.Center, string.Format("{0}: {1} plans laid out. Use (E) on a plan with your hammer to build it.{2}", (string)d["Name"]!, (int?)d["Placed"] ?? 0, left.Count > 0 ? "\nLeft out (you don't know them yet): " + string.Join(", ", left.ToArray()) + "." : ""));
                    else Say(MessageHud.MessageType.Center, (string)d["Text"]!);
                    break;
                }
            }
            // Bumped after every parsed server reply, including kinds not handled above.
            Version++;
        }

        /// <summary>Maps a prefab name to its display name, for readable "left out" lists.</summary>
        private static string Localize(string s)
        {
            // A "$" token is localized directly; any other name is looked up as a prefab and its
            // Piece name localized; if either step fails, the raw name comes back.
            if (string.IsNullOrEmpty(s)) return s;
            if (s.StartsWith("$") && Localization.instance != null) return Localization.instance.Localize(s);
            GameObject? prefab = LocalPrefab.Find(s);
            Piece? piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            return piece != null && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : s;
        }

        /// <summary>The workbench the player is standing at, or null.</summary>
        public static CraftingStation? Bench(Player p)
        {
            // The current crafting station is tried first, then the nearest workbench within 5 m;
            // both must be named $piece_workbench, so other stations do not count.
            if (p == null) return null;
            CraftingStation? s = p.GetCurrentCraftingStation();
            if (s != null && s.m_name == "$piece_workbench") return s;
            s = CraftingStation.FindClosestStationInRange("$piece_workbench", p.transform.position, 5f);
            return s != null && s.m_name == "$piece_workbench" ? s : null;
        }

        /// <summary>Save the bench's area by its own identity. Null on success, the reason otherwise.</summary>
        public static string? Save(string name, float w, float d, float h)
        {
            CraftingStation? bench = Bench(Player.m_localPlayer);
            if (bench == null) return "Stand at a workbench to save a blueprint.";
            // A null from CleanName means the name is rejected, and the request is never sent.
            if (Blueprints.CleanName(name) == null) return "Give the blueprint a name (3 to 32 letters).";
            ZNetView? view = bench.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return "Stand at a workbench to save a blueprint.";
            // The bench is sent as its networked ZDOID (user and id), and the sizes pass through
            // unchanged. A null return only means the request went out; the outcome comes back as
            // a "saved" or "msg" reply.
            ZDOID id = view.GetZDO().m_uid;
            Request("save", new { Name = name, BenchUser = id.UserID, BenchId = id.ID, W = w, D = d, H = h });
            return null;
        }

        /// <summary>Re-read the saved-blueprints list.</summary>
        public static void RefreshMine() => Request("mine", null);

        /// <summary>An unequipped item of the price's kind, without extra data, to pay with.</summary>
        private static bool Plain(ItemDrop.ItemData i, ItemDrop drop)
        {
            // Custom data is allowed only when every key is an escrow slot key, so equipped items
            // and items carrying other data are never spent.
            return i.m_shared.m_name == drop.m_itemData.m_shared.m_name
                && i.m_quality == drop.m_itemData.m_quality
                && !i.m_equipped
                && i.m_customData.Keys.All(EscrowItems.IsSlotKey);
        }

        /// <summary>Buy a copy of a saved blueprint: pay the price into escrow and ask the server.</summary>
        public static string? Copy(string id)
        {
            Player? p = Player.m_localPlayer;
            if (p == null) return "No player.";
            // Player, bench and a free slot for the copy are all checked before anything is taken.
            if (Bench(p) == null) return "Stand at a workbench to copy a blueprint.";
            if (p.GetInventory().HaveEmptySlot() == false) return "Your bags are full.";

            Dictionary<string, int> price = Blueprints.CopyPrice();
            Inventory inv = p.GetInventory();
            // This first pass only counts, so nothing is removed unless every price line is
            // covered; an unknown item prefab counts as 0.
            foreach (KeyValuePair<string, int> r in price)
            {
                ItemDrop? drop = ObjectDB.instance.GetItemPrefab(r.Key)?.GetComponent<ItemDrop>();
                int had = drop == null ? 0 : inv.GetAllItems().Where(i => Plain(i, drop)).Sum(i => i.m_stack);
                if (had < r.Value) return "A copy costs " + GhostBuild.Describe(price) + ".";
            }

            // Pay, and keep the payment in escrow.
            EscrowClient.Before();
            // One clone per price line, holding the amount actually taken, for the escrow record.
            List<ItemDrop.ItemData> bag = new List<ItemDrop.ItemData>();
            foreach (KeyValuePair<string, int> r in price)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(r.Key);
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                int left = r.Value;
                // Snapshot with ToList because RemoveItem changes the inventory. For a price of 10
                // with stacks of 6 and 8, it takes 6, then 4, and left ends at 0.
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(i => Plain(i, drop)).ToList())
                {
                    if (left <= 0) break;
                    int take = Mathf.Min(left, i.m_stack);
                    inv.RemoveItem(i, take);
                    left -= take;
                }
                ItemDrop.ItemData paid = drop.m_itemData.Clone();
                // The stack is the amount removed; lines where nothing was removed are not
                // recorded.
                paid.m_stack = r.Value - left;
                paid.m_dropPrefab = prefab;
                if (paid.m_stack > 0) bag.Add(paid);
            }
            // Record returns the token the copy request carries as EscrowId; Before and After
            // bracket the removal, the record and the request.
            long token = EscrowClient.Record(0, bag);
            Request("copy", new { Id = id, EscrowId = token });
            EscrowClient.After();
            return null;
        }

        /// <summary>Lay out a blueprint at a spot. Null on success, the reason otherwise.</summary>
        public static string? Place(ItemDrop.ItemData item, Vector3 at, float yaw)
        {
            Player? p = Player.m_localPlayer;
            // Refuses when the item is gone from the bags or is no longer a blueprint.
            if (p == null || !Blueprints.IsBlueprint(item) || !p.GetInventory().ContainsItem(item)) return "That blueprint is no longer in your bags.";

            // Packed before it is removed, so the request carries the item's data while the item
            // itself goes into escrow.
            string packed = StoredItem.Pack(item);
            EscrowClient.Before();
            p.GetInventory().RemoveItem(item);
            long token = EscrowClient.Record(0, new[] { item });
            Request("place", new { Item = packed, X = at.x, Y = at.y, Z = at.z, Yaw = yaw, EscrowId = token });
            EscrowClient.After();
            // Success only means the request was sent; the answer arrives as a "placed" reply.
            p.Message(MessageHud.MessageType.TopLeft, "Laying out the blueprint...");
            return null;
        }

        /// <summary>Send a request with raw arguments.</summary>
        public static void Raw(string op, JObject? args) => Request(op, args);

        /// <summary>Every blueprint the player carries.</summary>
        public static List<ItemDrop.ItemData> Carried(Player? p) => p == null
            ? new List<ItemDrop.ItemData>()
            : p.GetInventory().GetAllItems().Where(Blueprints.IsBlueprint).ToList();

        /// <summary>Bind carried blueprints made by someone other than my own characters to me.</summary>
        private static void BindReceived(Player p)
        {
            if (Time.time < _nextBind) return;
            _nextBind = Time.time + 2f;
            // Waits for a non-empty character list, since without one every maker would look like
            // a stranger.
            if (!CharacterClient.ListReceived || CharacterClient.List.Count == 0) return;
            foreach (ItemDrop.ItemData it in Carried(p))
            {
                // Soulbound items and blueprints with an empty maker are left alone. A maker
                // matching none of this account's characters (ignoring case) makes the item
                // bind-on-pickup, bound to this player.
                if (Binding.IsSoulbound(it)) continue;
                string maker = Blueprints.Get(it, "ValheimMMO.BlueprintMaker");
                if (maker.Length > 0 && !CharacterClient.List.Any(c => string.Equals(c.Name, maker, StringComparison.OrdinalIgnoreCase)))
                {
                    Binding.Set(it, BindType.Pickup);
                    Binding.Bind(it, p);
                }
            }
        }

        /// <summary>Using a blueprint from the bags is the same as pressing its key.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        [HarmonyPrefix]
        private static bool Humanoid_UseItem(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Only the local player's blueprints are taken over; returning false skips the game's
            // own UseItem.
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !Blueprints.IsBlueprint(item)) return true;
            Begin(item);
            return false;
        }

        /// <summary>Is the ghost out.</summary>
        public static bool Placing => _placing != null;
        /// <summary>Does the current spot work.</summary>
        public static bool Valid => _valid;
        /// <summary>Why not, when it does not.</summary>
        public static string? Problem => _problem;
        /// <summary>Where the ghost stands.</summary>
        public static Vector3 Spot => _at;
        /// <summary>Its turn, degrees.</summary>
        public static float Yaw => _yaw;

        /// <summary>
        /// Starts a layout. Outside build mode it equips the item named $item_hammer that has build
        /// pieces, or else any item with build pieces. It turns the ghost to face the player's
        /// heading, resets lift and timers, and asks for the preview; the ghost appears in
        /// UpdatePlacing once the data arrives. Calling it during a layout replaces the blueprint
        /// in use.
        /// </summary>
        public static void Begin(ItemDrop.ItemData item)
        {
            Player? p = Player.m_localPlayer;
            if (p == null || item == null) return;
            if (!Blueprints.Enabled.Value) { Say(MessageHud.MessageType.Center, "Blueprints are off on this realm."); return; }
            if (!p.InPlaceMode())
            {
                ItemDrop.ItemData? hammer = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null && i.m_shared.m_name == "$item_hammer")
                    ?? p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_shared.m_buildPieces != null);
                if (hammer == null) { Say(MessageHud.MessageType.Center, "You need a hammer to lay out a blueprint."); return; }
                p.EquipItem(hammer);
            }
            InventoryGui.instance?.Hide();
            _placing = item;
            _yaw = p.transform.rotation.eulerAngles.y;
            _lift = 0f;
            _hintAt = 0f;
            _nextCheck = 0f;
            BlueprintPreview.Want(Blueprints.IdOf(item));
            Say(MessageHud.MessageType.Center, Blueprints.Title(item!) + "\nWheel turns it, Shift+wheel raises it, click lays it out. Middle mouse or Esc stops.");
        }

        /// <summary>
        /// Does nothing when no layout or ghost is out; tell decides whether the player sees the
        /// "stopped" message.
        /// </summary>
        public static void Cancel(bool tell)
        {
            if (_placing == null && _preview == null) return;
            _placing = null;
            if (_preview != null) UnityEngine.Object.Destroy(_preview);
            _preview = null;
            _previewFor = null;
            if (tell) Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Stopped laying out the blueprint.");
        }

        /// <summary>See-through materials for the ghost, kept for the whole session.</summary>
        private static Material Mat(bool ok)
        {
            // Sprites/Default is tried first, then a legacy particle shader. The materials are
            // green or red at 0.35 alpha, drawn in queue 3100, after the default transparent
            // queue.
            if (_okMat == null)
            {
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")!;
                _okMat = new Material(shader) { name = "MMO_BlueprintOk", renderQueue = 3100, color = new Color(0.45f, 1f, 0.55f, 0.35f) };
                _badMat = new Material(shader) { name = "MMO_BlueprintBad", renderQueue = 3100, color = new Color(1f, 0.35f, 0.3f, 0.35f) };
            }
            return ok ? _okMat : _badMat!;
        }

        /// <summary>Clone each saved piece's own mesh (highest LOD only) into the ghost, chunk by chunk.</summary>
        private static GameObject GhostModel(BlueprintView v)
        {
            // The root is moved and turned by UpdatePlacing; each chunk sits at its piece's saved
            // local position and rotation.
            GameObject root = new GameObject("ValheimMMO_BlueprintPlacing");
            Player? me = Player.m_localPlayer;
            foreach (Blueprints.Piece x in v.List)
            {
                GameObject? prefab = LocalPrefab.Find(x.Prefab);
                Piece? piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null) continue;
                // Pieces whose recipe the player does not know are left out of the ghost, unless
                // the no-cost cheat is on.
                if (me != null && !me.IsRecipeKnown(piece.m_name) && !me.NoCostCheat()) continue;
                GameObject chunk = new GameObject("piece");
                chunk.transform.SetParent(root.transform, false);
                chunk.transform.localPosition = x.Pos;
                chunk.transform.localRotation = x.Rot;

                // Renderers that only show far away would ghost in twice.
                HashSet<Renderer> spare = new HashSet<Renderer>();
                // Renderers in LOD levels 1 and up go into spare, so only the most detailed level
                // is copied.
                foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
                    for (int l = 1; l < lod.GetLODs().Length; l++)
                        foreach (Renderer r in lod.GetLODs()[l].renderers) if (r != null) spare.Add(r);

                // Each mesh's position and rotation are taken relative to the prefab root, and its
                // scale is the renderer's lossyScale.
                Transform src = prefab.transform;
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (spare.Contains(mr) || !mr.enabled) continue;
                    MeshFilter? mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    GameObject copy = new GameObject("mesh");
                    copy.transform.SetParent(chunk.transform, false);
                    copy.transform.localPosition = src.InverseTransformPoint(mr.transform.position);
                    copy.transform.localRotation = Quaternion.Inverse(src.rotation) * mr.transform.rotation;
                    copy.transform.localScale = mr.transform.lossyScale;
                    copy.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer r = copy.AddComponent<MeshRenderer>();
                    // No shadows; every submesh (at least one) starts with the "ok" material.
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    int n = Mathf.Max(1, mf.sharedMesh.subMeshCount);
                    Material[] mats = new Material[n];
                    for (int m = 0; m < n; m++) mats[m] = Mat(true);
                    r.sharedMaterials = mats;
                }
            }
            return root;
        }

        /// <summary>
        /// Swaps every material to green or red, skipping renderers whose first material already
        /// matches, so a repeated result costs no reassignments.
        /// </summary>
        private static void Tint(bool ok)
        {
            if (_preview == null) return;
            Material m = Mat(ok);
            foreach (MeshRenderer r in _preview.GetComponentsInChildren<MeshRenderer>())
            {
                Material[] mats = r.sharedMaterials;
                if (mats.Length == 0 || !ReferenceEquals(mats[0], m))
                {
                    for (int i = 0; i < mats.Length; i++) mats[i] = m;
                    r.sharedMaterials = mats;
                }
            }
        }

        private static void UpdatePlacing(Player p, bool input)
        {
            if (_placing == null) return;
            // A dead player or a blueprint gone from the bags ends the layout silently; leaving
            // build mode, Esc or the Remove button end it with a message.
            if (p.IsDead() || !p.GetInventory().ContainsItem(_placing)) { Cancel(false); return; }
            if (!p.InPlaceMode()) { Cancel(true); return; }

            if (input && (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("Remove"))) { Cancel(true); return; }

            // A refusal is shown once and ends the layout; with no data yet it keeps asking and
            // returns before any ghost is built.
            string id = Blueprints.IdOf(_placing!);
            BlueprintView? v = BlueprintPreview.Known(id);
            string? refused = BlueprintPreview.RefusalOf(id);
            if (refused != null) { Say(MessageHud.MessageType.Center, refused); Cancel(false); return; }
            if (v == null) { BlueprintPreview.Want(id); return; }

            // Rebuilt only when there is no ghost or the blueprint id changed.
            if (_preview == null || _previewFor != id)
            {
                if (_preview != null) UnityEngine.Object.Destroy(_preview);
                _preview = GhostModel(v);
                _previewFor = id;
            }

            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

            _hasSpot = false;
            if (GameCamera.instance != null)
            {
                Transform cam = GameCamera.instance.transform;
                // Casts 40 m from the camera, ignoring triggers, and lifts the hit point by _lift;
                // a wheel change this frame shows up on the next frame.
                if (Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 40f, _mask, QueryTriggerInteraction.Ignore))
                {
                    _hasSpot = true;
                    _at = hit.point + Vector3.up * _lift;
                }
            }

            if (input)
            {
                float scroll = ZInput.GetMouseScrollWheel();
                if (scroll != 0f)
                {
                    // Shift+wheel raises by 0.25 per notch within -4..8; the plain wheel turns 15°
                    // with wrap, so 350 becomes 5. Either change forces a recheck.
                    if (ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true))
                        _lift = Mathf.Clamp(_lift + Mathf.Sign(scroll) * 0.25f, -4f, 8f);
                    else
                        _yaw = Mathf.Repeat(_yaw + Mathf.Sign(scroll) * 15f, 360f);
                    _nextCheck = 0f;
                }
            }

            // With no surface hit, the ghost hides and both the check and the click are skipped.
            _preview.SetActive(_hasSpot);
            if (!_hasSpot) return;
            _preview.transform.position = _at;
            _preview.transform.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // Check tests every piece, so it runs at most every 0.25 s; the tint follows its
            // result.
            if (Time.time >= _nextCheck)
            {
                _nextCheck = Time.time + 0.25f;
                _problem = Check(p, v);
                _valid = _problem == null;
                Tint(_valid);
            }
            // The problem hint repeats at most every two seconds.
            if (Time.time > _hintAt && _problem != null)
            {
                _hintAt = Time.time + 2f;
                p.Message(MessageHud.MessageType.TopLeft, _problem);
            }

            // The spot, yaw and item are copied first because Cancel clears them; Place then sends
            // the request.
            if (input && ZInput.GetButtonDown("Attack"))
            {
                if (!_valid) { Say(MessageHud.MessageType.Center, _problem ?? "You can't lay it out here."); return; }
                ItemDrop.ItemData mine = _placing!;
                Vector3 spot = _at;
                float yaw = _yaw;
                Cancel(false);
                string? bad = Place(mine, spot, yaw);
                if (bad != null) Say(MessageHud.MessageType.Center, bad);
            }
        }

        /// <summary>Pieces that will not fit here, in full. Null when all of them will.</summary>
        public static string? Check(Player p, BlueprintView v)
        {
            // Distance is measured from the player to the ghost's spot, against the configured
            // place range.
            if (Vector3.Distance(p.transform.position, _at) > GhostBuild.PlaceRange.Value)
                return "Too far away: walk closer to where the build should stand.";
            int bad = 0;
            string? detail = null;
            foreach (Blueprints.Piece x in v.List)
            {
                // Each piece's world position comes from the spot and yaw. The GhostBuild reason
                // is tried first, then the rule that the spot must be in a ward allowing this
                // player to build; all failures are counted, but only the first reason is kept.
                Blueprints.Place(x, _at, _yaw, out Vector3 pos, out _);
                string? why = GhostBuild.WhyNotHere(pos, false)
                    ?? (Access.WardAt(pos) && TerritoryClient.AllowedHere(pos, WardPerm.Build, out _) ? null : "Every piece must stand inside a ward where you may build.");
                if (why != null) { bad++; detail ??= why; }
            }
            // Three failures give "3 pieces can't stand here: " followed by the first reason.
            return bad == 0 ? null : bad + " piece" + (bad == 1 ? "" : "s") + " can't stand here: " + detail;
        }

        /// <summary>While a blueprint is laid out, the game's own placement ghost stays hidden.</summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool Player_UpdatePlacement(Player __instance)
        {
            // At high priority, skips the game's placement update for the local player during a
            // layout and hides its ghost, read through reflection from m_placementGhost.
            if (_placing == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;
            GameObject? ghost = Traverse.Create(__instance).Field("m_placementGhost").GetValue<GameObject>();
            if (ghost != null && ghost.activeSelf) ghost.SetActive(false);
            return false;
        }

        /// <summary>Chat commands, for typing rather than clicking.</summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        [HarmonyPostfix]
        private static void RegisterCommands()
        {
            // At a workbench it opens the window; elsewhere it works like the blueprint key, with
            // a hint when no blueprint is carried.
            new Terminal.ConsoleCommand("blueprint", "- blueprints: open the blueprint window at a workbench, or lay out one from your bags", args =>
            {
                Player? p = Player.m_localPlayer;
                if (p == null) return;
                if (Bench(p) != null) { BlueprintPanel.Open(); return; }
                List<ItemDrop.ItemData> mine = Carried(p);
                if (mine.Count == 0) p.Message(MessageHud.MessageType.Center, "Stand at a workbench to save a blueprint.");
                else if (mine.Count == 1) Begin(mine[0]);
                else BlueprintPanel.Choose(mine);
            });
        }
    }
}
