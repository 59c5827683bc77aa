using System.Text;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimMMO.Loot;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI;
// The three quiver pockets of the worn bow. Each one shows the arrow type it holds
// and how many are in the bags. Left-click makes a pocket the one the bow shoots, right-click
// empties it, and clicking while holding a stack of arrows loads that type into the pocket.
public static class QuiverPockets
{
    public const float Size = 28f;
    public const float Gap = 6f;

    // Changes whenever the pockets need redrawing: each loaded pocket's type, how many of it
    // are in the bags, and which pocket is active. "-" with no bow worn.
    public static string Signature(Player p)
    {
        var bow = Quivers.Enabled ? Quivers.Worn(p) : null;
        if (bow == null) return "-";
        var sb = new StringBuilder();
        var kinds = Quivers.Loads(bow);
        // Each pocket adds "type:count,", then the active index is appended. Any change in type,
        // bag count or selection changes the string.
        for (int i = 0; i < kinds.Length; i++)
            sb.Append(kinds[i]).Append(':').Append(Quivers.Count(p, kinds[i])).Append(',');
        return sb.Append(Quivers.Active(bow)).ToString();
    }

    // centreX/y locate the row of three pockets.
    public static void Build(Transform root, Player p, float centreX, float y)
    {
        var bow = Quivers.Enabled ? Quivers.Worn(p) : null;
        if (bow == null) return;
        string[] loads = Quivers.Loads(bow);
        int active = Quivers.Active(bow);
        // Three boxes with two gaps between them, centred on centreX.
        const float rowHalf = (Size * 3f + Gap * 2f) / 2f;
        float left = centreX - rowHalf;
        for (int i = 0; i < 3; i++)
            Pocket(root, p, i, loads[i], i == active, left + i * (Size + Gap), y);
    }

    private static void Pocket(Transform root, Player p, int index, string prefab, bool active, float x, float y)
    {
        var box = UiKit.Box($"QuiverPocket{index + 1}", root, x, y, Size, Size);
        var boxGo = box.gameObject;
        var bg = boxGo.AddComponent<Image>();
        // A fully transparent Image still receives pointer events, which the triggers below rely
        // on.
        bg.color = new Color(0f, 0f, 0f, 0f);

        bool loaded = prefab.Length > 0;
        int count = loaded ? Quivers.Count(p, prefab) : 0;
        // Bright gold for the active loaded pocket, gold for other loaded ones, iron for empty
        // ones, even if an empty one is active.
        SlotFrame.Apply(boxGo, active && loaded ? Theme.GoldBright : loaded ? Theme.Gold : Theme.IronLight);

        if (loaded)
        {
            UiKit.Img(UiKit.Stretch("Icon", box, 3f), Quivers.IconOf(prefab),
                count > 0 ? Color.white : new Color(1f, 1f, 1f, 0.35f)).preserveAspect = true;
            var cnt = UiKit.Fill(UiKit.Rect("Count", box, new Vector2(1f, 0f), new Vector2(-1f, 0f),
                new Vector2(28f, 12f), new Vector2(1f, 0f)), count.ToString(), TextStyle.HudSmall,
                count > 0 ? Theme.Text : Theme.TextMuted, TextAnchor.LowerRight);
            // The count shrinks down to 7 px so large numbers fit the 28×12 corner.
            cnt.resizeTextForBestFit = true; cnt.resizeTextMinSize = 7; cnt.resizeTextMaxSize = cnt.fontSize;
        }
        else
        {
            var num = UiKit.Fill(box, (index + 1).ToString(), TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);
            num.color = new Color(num.color.r, num.color.g, num.color.b, 0.6f);
        }

        // Hover: what this pocket holds and what clicking does, plus the key for it.
        ItemTooltip.AttachText(boxGo, () => Tip(Player.m_localPlayer, index));

        // Clicking does NOT open the inventory: switching and emptying are one click each.
        var trig = boxGo.AddComponent<EventTrigger>();
        var down = new EventTrigger.Entry { eventID = EventTriggerType.PointerDown };
        // Fires on press, before PointerClick, so a left click on a loaded pocket presses its
        // stack first and then also runs Click.
        down.callback.AddListener(data =>
        {
            if (data is PointerEventData pe && pe.button == PointerEventData.InputButton.Left && InventoryDrag.Current == null && loaded)
            {
                var stack = Quivers.StackOf(Player.m_localPlayer, prefab);
                if (stack != null) ActionBar.PressItem(stack);
            }
        });
        trig.triggers.Add(down);
        var click = new EventTrigger.Entry { eventID = EventTriggerType.PointerClick };
        click.callback.AddListener(data =>
        {
            var local = Player.m_localPlayer;
            if (local == null || data is not PointerEventData pe) return;
            // Only the right button empties. Left or any other button selects.
            Click(local, index, pe.button == PointerEventData.InputButton.Right);
        });
        trig.triggers.Add(click);
        UiKit.AddClickSound(boxGo);
    }

    // Holding arrows: load them into that pocket. Otherwise right empties the pocket and left
    // makes it the active one. Returns an error for the status line, null on success. Shared
    // with the inventory buttons.
    public static string Click(Player p, int index, bool right)
    {
        var held = InventoryDrag.Current;
        string err = null;
        // On a failed load the message shows at screen centre and is also returned. The drag is
        // cancelled only on success.
        if (held != null) { err = Quivers.Load(p, index, held); if (err == null) InventoryDrag.Cancel(); else p.Message(MessageHud.MessageType.Center, err); }
        else if (right) Quivers.Unload(p, index);
        else Quivers.Select(p, index, true);
        // Refreshes whether or not the action failed.
        CharacterMenu.Refresh();
        return err;
    }

    private static string Tip(Player p, int index)
    {
        // No bow worn: an empty tooltip, not an NRE.
        var bow = p != null && Quivers.Enabled ? Quivers.Worn(p) : null;
        if (bow == null) return null;
        string prefab = Quivers.Loads(bow)[index];
        string key = Quivers.KeyText(index);
        var sb = new StringBuilder(string.Format("<b>Quiver pocket {0}</b>",
            (object)(index + 1)) + (key.Length > 0 ? "  <color=#9d9d9d>(" + key + ")</color>" : "") + "\n");
        if (prefab.Length == 0)
            return sb.Append("Empty. Drop a stack of arrows from your bags here: the arrows stay in your bags, the pocket remembers the type.").ToString();
        int n = Quivers.Count(p, prefab);
        sb.Append(string.Format("{0}: {1} in your bags\n",
            (object)Quivers.NameOf(prefab), (object)n));
        sb.Append(index == Quivers.Active(bow)
            ? "<color=#ffd75a>Your bow shoots these.</color>\n"
            : "Click to shoot these.\n");
        sb.Append("<color=#9d9d9d>Right-click to empty the pocket. Drag it onto your action bar to switch with a key.</color>");
        return sb.ToString();
    }
}
