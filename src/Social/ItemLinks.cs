using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Loot;
using ValheimMMO.Party;
using ValheimMMO.UI;

namespace ValheimMMO.Social
{
/// <summary>
/// Alt+click in the inventory puts an item link into the chat line being typed, like WoW's
/// shift-click. Links ride the chat as an escape token, ride the network as compact item bytes,
/// get cached, and render as a coloured [Name] that shows the exact item on hover.
/// </summary>
[HarmonyPatch]
public static class ItemLinks
{
    /// <summary>
    /// Both the sender's broadcast and every receiver's handler use this name, so it must match on
    /// all peers.
    /// </summary>
    private const string LinkRpc = "ValheimMMO_ItemLink";
    private const int MaxPerMessage = 3;
    private const int MaxPayload = 4096;
    private const int CacheSize = 400;
    private const int MaxCustomData = 64;

    /// <summary> The id of the chat link under the pointer, or null. </summary>
    public static string HoveredLink { get; private set; }

    /// <summary> How many item links other players have sent to this client. </summary>
    public static int Received { get; private set; }

    /// <summary>
    /// Matches [[L&lt;id&gt;|&lt;name&gt;]]. Ids made here are 9 digits (100000000 to 999999998),
    /// inside the 6 to 10 allowed. Names are 1 to 60 characters with no brackets, pipes, angle
    /// brackets or newlines.
    /// </summary>
    private static readonly Regex Token = new Regex(@"\[\[L(\d{6,10})\|([^\[\]|<>\n]{1,60})\]\]");
    private static readonly AccessTools.FieldRef<Chat, float> HideTimer = AccessTools.FieldRefAccess<Chat, float>("m_hideTimer");
    private static readonly Dictionary<string, ItemDrop.ItemData> Cache = new Dictionary<string, ItemDrop.ItemData>();
    private static readonly Queue<string> CacheOrder = new Queue<string>();
    private static readonly List<KeyValuePair<string, ItemDrop.ItemData>> Pending = new List<KeyValuePair<string, ItemDrop.ItemData>>();
    /// <summary>
    /// -1 means the prefix changed nothing, so the postfix leaves the limit alone.
    /// </summary>
    private static int _savedLimit = -1;

    /// <summary> Register on whichever routed-RPC instance is current. </summary>
    private static ZRoutedRpc _registeredOn;
    private static string _insert;
    private static int _insertFrame;

    /// <summary>
    /// Registers the link RPC, opens the chat line a frame after an Alt+click and
    /// resolves the pointer's hover against chat links.
    /// </summary>
    public static void Tick()
    {
        // Each session brings a new routed-RPC instance that needs its own registration; the
        // comparison keeps one instance from being registered twice.
        if (ZRoutedRpc.instance != null && _registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string, ZPackage>(LinkRpc, RPC_Link);
        }

        Chat chat = Chat.instance;
        if (chat == null) return;
        // The line opens only on a frame later than the Alt+click that queued the label.
        if (_insert != null && Time.frameCount > _insertFrame) OpenWith(chat);
        HoverLinks(chat);
    }

    /// <summary>Quote a real item into the open chat line.</summary>
    public static void Insert(ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab == null || Chat.instance == null || Player.m_localPlayer == null
            || !FeatureSwitches.ItemLinks) return;
        Pending.RemoveAll(p => !InLine(p.Key));       // links edited out don't occupy a slot
        if (Pending.Count >= MaxPerMessage)
        {
            PartyChat.Show(null, $"At most {MaxPerMessage} item links per message.", "#c8b48a");
            return;
        }

        // Plain drops rich-text tags, brackets and pipes, so the name fits inside a token's name
        // part.
        string label = "[" + Plain(Localization.instance.Localize(item.m_shared.m_name)) + "]";
        Pending.Add(new KeyValuePair<string, ItemDrop.ItemData>(label, item.Clone()));
        _insert = label;
        _insertFrame = Time.frameCount;
    }

    private static bool InLine(string label) =>
        Chat.instance != null && Chat.instance.m_input.text.Contains(label);

    /// <summary>
    /// Shows the chat window and input line and appends the pending label to what is typed.
    /// </summary>
    private static void OpenWith(Chat chat)
    {
        // Cleared first so the next Tick doesn't append the same label again.
        string label = _insert; _insert = null;
        HideTimer(chat) = 0f;                                  // don't let the chat window fade
        chat.m_chatWindow.gameObject.SetActive(true);
        chat.m_input.gameObject.SetActive(true);
        string base_ = chat.m_input.text ?? "";
        // Exactly one space goes before the label unless the line is empty or already ends in one,
        // and a space follows it. E.g. "wts" becomes "wts [Sword] ".
        chat.m_input.text = base_.Length == 0 || base_.EndsWith(" ") ? base_ + label + " " : base_ + " " + label + " ";
        chat.m_input.ActivateInputField();
        chat.m_input.MoveTextEnd(false);
    }

    /// <summary>
    /// Outgoing: swap each known link label for an escape token BEFORE the game reads the input,
    /// with the input's character limit lifted so it cannot cut a token in half. Only tokens for
    /// links actually in the line are sent.
    /// </summary>
    [HarmonyPatch(typeof(Chat), "InputText")]
    [HarmonyPrefix]
    private static void Chat_InputText(Chat __instance)
    {
        if (Pending.Count == 0) return;
        if (!FeatureSwitches.ItemLinks) { Pending.Clear(); return; }
        string text = __instance.m_input.text;
        int count = 0;
        foreach (var entry in Pending)
        {
            // Ordinal, first occurrence. Two links with the same label take the first match, then
            // the next, because a replaced token no longer contains "[Sword]".
            int idx = text.IndexOf(entry.Key, StringComparison.Ordinal);
            // Links past the third, or edited out of the line, stay plain text.
            if (idx < 0 || count >= MaxPerMessage) continue;
            string id = UnityEngine.Random.Range(100000000, 999999999).ToString();
            var pkg = ItemCodec.Pack(entry.Value);
            if (pkg.Size() > MaxPayload) continue;              // too large: stays plain text
            // Cached before the broadcast, because RPC_Link drops our own copy.
            Remember(id, entry.Value);
            // Target 0 broadcasts to every peer.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, LinkRpc, id, pkg);
            string plain = entry.Key.Substring(1, entry.Key.Length - 2);
            // E.g. "[Sword]" (7 chars) becomes "[[L" + 9 digits + "|Sword]]" (20 chars), 13
            // longer. This is why the limit is lifted below.
            text = text.Substring(0, idx) + "[[L" + id + "|" + plain + "]]" + text.Substring(idx + entry.Key.Length);
            count++;
        }
        // Cleared even for labels not found, so stale links never carry into the next message.
        Pending.Clear();
        _savedLimit = __instance.m_input.characterLimit;
        __instance.m_input.characterLimit = 0;                    // no limit while the tokens are read
        __instance.m_input.text = text;
    }

    [HarmonyPatch(typeof(Chat), "InputText")]
    [HarmonyPostfix]
    private static void Chat_InputText_Post(Chat __instance)
    {
        if (_savedLimit < 0) return;
        __instance.m_input.characterLimit = _savedLimit;
        _savedLimit = -1;
    }

    /// <summary>
    /// Incoming item copy from another peer, checked and clamped before it is cached.
    /// </summary>
    private static void RPC_Link(long sender, string id, ZPackage pkg)
    {
        if (!FeatureSwitches.ItemLinks || sender == ZNet.GetUID()) return;         // our own is already cached
        // A 10-character id is the longest the token accepts. Payloads over 4096 bytes are refused
        // here just as on sending.
        if (string.IsNullOrEmpty(id) || id.Length > 10 || pkg == null || pkg.Size() > MaxPayload) return;
        try
        {
            var item = ItemCodec.Unpack(pkg);
            if (item == null) return;
            if (item.m_customData.Count > MaxCustomData) return;
            // The quality range is clamped with an upper bound of at least 1, so a max quality of
            // 0 can't invert the range.
            item.m_stack = Mathf.Clamp(item.m_stack, 1, item.m_shared.m_maxStackSize);
            item.m_quality = Mathf.Clamp(item.m_quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
            // Durability is always shown as full, whatever was sent.
            item.m_durability = item.GetMaxDurability();
            Remember(id, item);
            Received++;
        }
        catch (Exception e)
        {
            // Malformed payloads are logged at debug level and dropped.
            Plugin.Log.LogDebug("Item link from " + sender + " ignored: " + e.Message);
        }
    }

    /// <summary>
    /// FIFO cache of 400. Overwriting an id keeps its original age, and the oldest id is evicted
    /// first.
    /// </summary>
    private static void Remember(string id, ItemDrop.ItemData item)
    {
        if (!Cache.ContainsKey(id)) CacheOrder.Enqueue(id);
        Cache[id] = item;
        while (CacheOrder.Count > CacheSize) Cache.Remove(CacheOrder.Dequeue());
    }

    public static ItemDrop.ItemData Get(string id) => id != null && Cache.TryGetValue(id, out var it) ? it : null;

    /// <summary>
    /// Chat lines carrying link tokens are rendered as links before the chat stores them.
    /// Only our own tokens render; stray "[[" text is left be.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "AddString", typeof(string))]
    [HarmonyPrefix]
    private static void Terminal_AddString(Terminal __instance, ref string text)
    {
        // Only chat lines are rendered, not the console. The Contains check skips the regex for
        // ordinary lines.
        if (__instance is Chat && text != null && text.Contains("[[L")) text = Render(text);
    }

    /// <summary>Token text to clickable, coloured link markup, for everything that reads the log.</summary>
    public static string Render(string text) => Token.Replace(text, m =>
    {
        // An unknown id (evicted or never received) falls back to the name carried in the token.
        var item = Get(m.Groups[1].Value);
        string name = item != null ? Plain(Localization.instance.Localize(item.m_shared.m_name)) : m.Groups[2].Value;
        // trash is grey, rolled loot takes its rarity colour, everything else is gold
        string c = item != null && ItemQuality.IsTrash(item) ? "#9d9d9d"
                 : item != null && LootRoller.HasRarity(item) ? LootRoller.RarityColor(LootRoller.GetRarity(item))
                 : "#e8c872";
        // HoverLinks looks for the "vmmo:" prefix and strips it.
        return "<link=\"vmmo:" + m.Groups[1].Value + "\"><color=" + c + ">[" + name + "]</color></link>";
    });

    /// <summary>Text shown in the world is shown as is: reduce tokens to their plain [Name] there.</summary>
    [HarmonyPatch(typeof(Chat), "AddInworldText")]
    [HarmonyPrefix]
    private static void Chat_AddInworldText(ref string text)
    {
        if (text != null && text.Contains("[[L")) text = Token.Replace(text, m => "[" + m.Groups[2].Value + "]");
    }

    /// <summary>
    /// Hyperlink hover: asks the output text which link is under the pointer and shows the
    /// linked item's tooltip, only while the chat window is shown and the cursor is free.
    /// </summary>
    private static void HoverLinks(Chat chat)
    {
        HoveredLink = null;
        var output = chat.m_output;
        if (output == null || !chat.m_chatWindow.gameObject.activeInHierarchy || !ZCursorVisible()) return;
        var canvas = output.canvas;
        // Overlay canvases need a null camera for the hit test.
        Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        int link = TMPro.TMP_TextUtilities.FindIntersectingLink(output, ZInput.pointerPosition, cam);
        // The index is bounded by linkCount, not by the length of the linkInfo array.
        if (link < 0 || link >= output.textInfo.linkCount) return;
        string id = output.textInfo.linkInfo[link].GetLinkID();
        if (!id.StartsWith("vmmo:")) return;
        // 5 is the length of "vmmo:".
        HoveredLink = id.Substring(5);
        var item = Get(HoveredLink);
        if (item != null) ItemTooltip.ShowFor(item);
    }

    private static bool ZCursorVisible() => Cursor.visible || Cursor.lockState != CursorLockMode.Locked;

    /// <summary>
    /// Keeps the cursor free while the chat line has focus, is reopening or its layout is being edited.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    [HarmonyPostfix]
    private static void GameCamera_UpdateMouseCapture()
    {
        if (Chat.instance == null) return;
        if (!Chat.instance.HasFocus() && !ChatWindow.Reopening && !ChatLayout.Editing) return;
        // This runs after the game's own mouse capture, so it overrides that lock.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }

    /// <summary>
    /// Alt+click an inventory item to link it instead of the usual click.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool InventoryGui_OnSelectedItem(ItemDrop.ItemData item)
    {
        // Without Alt the game's own click handling runs. Returning false skips it.
        if (item == null || !AltHeld()) return true;
        Insert(item);
        return false;
    }

    /// <summary>Alt is held and no slot-lock chord is.</summary>
    public static bool AltHeld()
    {
        bool alt = ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt);
        // While the slot-lock chord is held, the click belongs to slot locks.
        return alt && !QuickWins.SlotLocks.ChordHeld();
    }

    private static string Plain(string s) => Regex.Replace(s ?? "", @"<[^>]*>|[\[\]|]", "").Trim();

    /// <summary>Scripted-check hook: the pending links and the cache size.</summary>
    public static object State() => new
    {
        pending = Pending.ConvertAll(p => p.Key),
        cached = Cache.Count,
        received = Received,
        hovered = HoveredLink,
        input = Chat.instance?.m_input.text,
        lines = LastLines(6),
        text = OverHeads()
    };

    /// <summary>The texts floating over heads in the world.</summary>
    private static string[] OverHeads()
    {
        var list = Chat.instance != null
            ? Traverse.Create(Chat.instance).Field("m_worldTexts").GetValue() as System.Collections.IEnumerable
            : null;
        var shown = new List<string>();
        if (list != null) foreach (var t in list)
            shown.Add(Traverse.Create(t).Field<string>("m_text").Value);
        return shown.ToArray();
    }

    private static string[] LastLines(int n)
    {
        var buffer = Chat.instance != null ? Traverse.Create(Chat.instance).Field<List<string>>("m_chatBuffer").Value : null;
        if (buffer == null) return new string[0];
        // E.g. with 4 lines and n = 6: start 0, count 4.
        return buffer.GetRange(Mathf.Max(0, buffer.Count - n), Mathf.Min(n, buffer.Count)).ToArray();
    }
}
}
