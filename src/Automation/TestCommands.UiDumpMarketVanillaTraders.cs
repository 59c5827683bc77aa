/*
 * Answers automation test commands for UI inspection, the valuable market, vanilla trader stores
 * and trader server controls, each as an anonymous object for the caller to serialize. Each
 * TryHandle method takes a command name and its JSON arguments and returns false for a name it
 * does not own, so the caller can try the next handler. When it owns the name, it sets result and
 * returns true. Optional arguments are read through nullable casts with a fallback default, and a
 * missing required target throws ArgumentException instead of giving an empty result.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Server;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        /// <summary>
        /// Finds a nearby player by name, ignoring case, and reports what others would see of them:
        /// their ZDO looks and the item in each of seven VisEquipment slots. An unknown name
        /// throws. Distance to the local player is rounded to one decimal, and is -1 when there is
        /// no local player.
        /// </summary>
        private static object TransmogView(string name)
        {
            Player target = Player.GetAllPlayers()
                    .FirstOrDefault(x => string.Equals(x.GetPlayerName(), name,
                        System.StringComparison.OrdinalIgnoreCase))
                    ?? throw new System.ArgumentException("no player '" + name + "' near this game");
            // The null-conditional means a player without a ZNetView gives a null zdo, and the zdo
            // field then reports null instead of throwing.
            ZDO zdo = target.GetComponent<ZNetView>()?.GetZDO();
            VisEquipment vis = target.GetComponent<VisEquipment>();
            return new
            {
                name = target.GetPlayerName(),
                isMe = target == Player.m_localPlayer,
                distance = Player.m_localPlayer != null
                    ? System.Math.Round(Vector3.Distance(target.transform.position,
                        Player.m_localPlayer.transform.position), 1)
                    : -1d,
                zdo = zdo != null ? ZdoLooks(zdo) : null,
                visequipment = vis == null ? null : new
                {
                    right = ItemName(Built(vis, "m_currentRightItemHash")),
                    left = ItemName(Built(vis, "m_currentLeftItemHash")),
                    chest = ItemName(Built(vis, "m_currentChestItemHash")),
                    leg = ItemName(Built(vis, "m_currentLegItemHash")),
                    helmet = ItemName(Built(vis, "m_currentHelmetItemHash")),
                    shoulder = ItemName(Built(vis, "m_currentShoulderItemHash")),
                    utility = ItemName(Built(vis, "m_currentUtilityItemHash"))
                }
            };
        }

        /// <summary>
        /// Owns two commands. ui_rect hands off to UiRect, and ui_dump tallies every Image's sprite
        /// and every text's font under a UI root, with per-image detail up to a limit.
        /// </summary>
        private static bool TryHandleUiDump(string cmd, JObject args, out object result)
        {
            result = null;
            if (cmd == "ui_rect")
            {
                result = UiRect(args);
                return true;
            }
            // Any other command returns false so the caller's dispatch moves on to the next
            // handler.
            if (cmd != "ui_dump")
            {
                return false;
            }
            // With no root argument the inventory screen is dumped; RootOf resolves the name and
            // returns null when that UI is not up, which throws here.
            string rootName = (string)args["root"] ?? "InventoryGui";
            GameObject root = RootOf(rootName)
                    ?? throw new System.ArgumentException("no UI root '" + rootName + "'");
            // activeOnly defaults to true, and GetComponentsInChildren takes includeInactive, so
            // the flag is negated: activeOnly false also walks disabled objects.
            bool activeOnly = ((bool?)args["activeOnly"]) ?? true;
            List<object> images = new List<object>();
            Dictionary<string, int> bySprite = new Dictionary<string, int>();
            foreach (Image image in root.GetComponentsInChildren<Image>(!activeOnly))
            {
                // Images without a sprite are grouped together under the "(none)" key.
                string sprite = image.sprite != null ? image.sprite.name : "(none)";
                // Adds one to this sprite's count, starting at 1 the first time the sprite is
                // seen.
                bySprite[sprite] = bySprite.TryGetValue(sprite, out int c) ? c + 1 : 1;
                // The limit (default 400) only caps the detailed items list; continue rather than
                // break keeps the sprite tally complete. With 500 images and the default, items
                // holds 400 entries while the counts still sum to 500.
                if (images.Count >= ((int?)args["limit"] ?? 400))
                {
                    continue;
                }
                // Material is named with its shader only when it differs from the default UI
                // material, and is an empty string otherwise, so custom materials stand out.
                images.Add(new
                {
                    path = PathOf(image.transform, root.transform),
                    sprite,
                    type = image.type.ToString(),
                    color = "#" + ColorUtility.ToHtmlStringRGBA(image.color),
                    material = image.material != null
                        && image.material != Graphic.defaultGraphicMaterial
                            ? image.material.name + " (" + image.material.shader.name + ")"
                            : "",
                    size = Size(image.rectTransform)
                });
            }
            // TMP and legacy Text share one tally; the "TMP" and "UGUI" prefixes keep same-named
            // fonts of the two systems apart.
            Dictionary<string, int> byFont = new Dictionary<string, int>();
            foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(!activeOnly))
            {
                // TMP font sizes are floats and are formatted to whole numbers, so 24.3 counts as
                // "TMP name 24"; a missing font asset shows as "?".
                string font = string.Format("TMP {0} {1:0}",
                    text.font != null ? text.font.name : "?", text.fontSize);
                byFont[font] = byFont.TryGetValue(font, out int c) ? c + 1 : 1;
            }
            foreach (Text text in root.GetComponentsInChildren<Text>(!activeOnly))
            {
                // Legacy Text sizes are integers, so no rounding format is needed.
                string font = string.Format("UGUI {0} {1}",
                    text.font != null ? text.font.name : "?", text.fontSize);
                byFont[font] = byFont.TryGetValue(font, out int c) ? c + 1 : 1;
            }
            // GetComponentInParent also checks the root itself. canvasScale is the x of its lossy
            // scale, or 0 when no canvas is found.
            Canvas canvas = root.GetComponentInParent<Canvas>();
            // Both summaries are sorted by count, most common first.
            result = new
            {
                root = root.name,
                canvasScale = canvas != null ? canvas.transform.lossyScale.x : 0f,
                images = bySprite.OrderByDescending(kv => kv.Value)
                    .Select(kv => new { sprite = kv.Key, count = kv.Value }).ToArray(),
                fonts = byFont.OrderByDescending(kv => kv.Value)
                    .Select(kv => new { font = kv.Key, count = kv.Value }).ToArray(),
                items = images
            };
            return true;
        }

        /// <summary>Layout readback for a panel: its own rect and its parent's,
        /// every child's rect, scale and screen position, and the screen size.</summary>
        private static object UiRect(JObject args)
        {
            // Defaults to the kit root and resolves the name through RootOf. Any name it does not
            // map goes to GameObject.Find.
            string rootName = (string)args["root"] ?? "ValheimMMO_KitRoot";
            GameObject root = RootOf(rootName)
                    ?? throw new System.ArgumentException("no UI object '" + rootName + "'");
            List<object> children = new List<object>();
            // Enumerating a Transform yields only its direct children, so grandchildren are not
            // listed; children that are not RectTransforms are skipped.
            foreach (object child in root.transform)
            {
                if (child is RectTransform rect)
                {
                    children.Add(RectInfo(rect));
                }
            }
            // above is the parent's rect. RectInfo turns a missing parent, or a parent that is not
            // a RectTransform, into null.
            return new
            {
                root = RectInfo(root.transform as RectTransform),
                above = RectInfo(root.transform.parent as RectTransform),
                screen = new[] { Screen.width, Screen.height },
                children
            };
        }

        /// <summary>
        /// Captures one RectTransform's layout inputs (anchors, pivot, anchored position, size
        /// delta) next to their results (rect size, scale, corner positions), so a mismatch can be
        /// read off. It returns null for a null transform.
        /// </summary>
        private static object RectInfo(RectTransform rt)
        {
            if (rt == null)
            {
                return null;
            }
            Vector3[] corners = new Vector3[4];
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0
            // and 2 give the min and max. On a screen-space overlay canvas these world positions
            // are screen pixels.
            rt.GetWorldCorners(corners);
            // The components list reports a missing script as "null" and a disabled Behaviour with
            // an "(off)" suffix. Only the x of each scale is reported.
            return new
            {
                name = rt.name,
                active = rt.gameObject.activeInHierarchy,
                components = rt.GetComponents<Component>()
                        .Select(x => x == null ? "null"
                            : x.GetType().Name + (x is Behaviour b && !b.enabled ? "(off)" : ""))
                        .ToArray(),
                anchorMin = new[] { rt.anchorMin.x, rt.anchorMin.y },
                anchorMax = new[] { rt.anchorMax.x, rt.anchorMax.y },
                pivot = new[] { rt.pivot.x, rt.pivot.y },
                anchoredPosition = new[] { rt.anchoredPosition.x, rt.anchoredPosition.y },
                sizeDelta = new[] { rt.sizeDelta.x, rt.sizeDelta.y },
                rect = new[] { rt.rect.width, rt.rect.height },
                localScale = rt.localScale.x,
                lossyScale = rt.lossyScale.x,
                screenMin = new float[] { Mathf.Round(corners[0].x), Mathf.Round(corners[0].y) },
                screenMax = new float[] { Mathf.Round(corners[2].x), Mathf.Round(corners[2].y) }
            };
        }

        /// <summary>
        /// Maps known UI names to their singleton instance's GameObject, giving null when that
        /// instance does not exist. Other names go to GameObject.Find, which finds only active
        /// objects.
        /// </summary>
        private static GameObject RootOf(string name)
        {
            return name switch
            {
                "InventoryGui" => InventoryGui.instance?.gameObject,
                "Menu" => Menu.instance?.gameObject,
                "Hud" => Hud.instance?.gameObject,
                "Minimap" => Minimap.instance?.gameObject,
                "StoreGui" => StoreGui.instance?.gameObject,
                "TextInput" => TextInput.instance?.gameObject,
                "Chat" => Chat.instance?.gameObject,
                "FejdStartup" => FejdStartup.instance?.gameObject,
                _ => GameObject.Find(name)
            };
        }

        /// <summary>
        /// Builds a slash-separated path from just below root down to t, leaving the root itself
        /// out. An image two levels under root, in A then B, gives "A/B". If t is not under root,
        /// the walk runs to the scene top.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            List<string> parts = new List<string>();
            while (t != null && t != root)
            {
                parts.Add(t.name);
                t = t.parent;
            }
            // Names were collected from the leaf upward, so reversing puts them in top-down order.
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        private static string Size(RectTransform rt)
        {
            // Rect size rounded to whole units, such as "120x40"; a null transform gives an empty
            // string.
            return rt == null ? "" : string.Format("{0:0}x{1:0}", rt.rect.width, rt.rect.height);
        }

        /// <summary>
        /// Drives the valuable market from both ends, server-side describe, set, sell and save, and
        /// client-side quote and sell, plus opening, closing and reading vanilla trader stores.
        /// </summary>
        private static bool TryHandleValuableMarket(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "vm_server":
                    result = ValheimMMO.Currency.ValuableMarket.Describe();
                    return true;
                case "vm_set":
                    // recent defaults to 0, and Describe is returned afterwards so the caller sees
                    // the changed state.
                    ValheimMMO.Currency.ValuableMarket.TestSetRecent(
                        (string)args["prefab"],
                        (double?)args["recent"] ?? 0);
                    result = ValheimMMO.Currency.ValuableMarket.Describe();
                    return true;
                case "vm_server_sell":
                    // Anonymous-object members are evaluated in order, so why has already been
                    // filled by the ServerSell call when it is read for the second member.
                    result = new
                    {
                        paid = ValheimMMO.Currency.ValuableMarket.ServerSell(
                            (string)args["prefab"], (int?)args["count"] ?? 1, out string why),
                        why
                    };
                    return true;
                case "vm_save":
                    ValheimMMO.Currency.ValuableMarket.SaveState();
                    result = ValheimMMO.Currency.ValuableMarket.Describe();
                    return true;
                case "vm_client":
                {
                    // the client's own opinion: ledger (refreshed first when
                    // asked), what a sell would net, the valuables it carries,
                    // and the price line it would show on the held stack
                    string prefab = (string)args["prefab"];
                    // Refresh runs only when asked, before any value is read, so the ledger and
                    // prices below reflect it.
                    if (((bool?)args["refresh"]) ?? false)
                    {
                        ValheimMMO.Currency.ValuableMarketClient.Refresh(true);
                    }
                    // Fills the local held with each carried valuable stack, which becomes
                    // sellList. It differs from the held member at the end, which is the price
                    // line text.
                    ItemDropList(out object held);
                    result = new
                    {
                        ledger = ValheimMMO.Currency.ValuableMarketClient.Describe(),
                        basePrice = prefab == null ? 0
                            : ValheimMMO.Currency.ValuableMarket.BaseCopper(prefab),
                        unitPrice = prefab == null ? 0
                            : ValheimMMO.Currency.ValuableMarketClient.UnitPrice(prefab),
                        quote = prefab == null ? 0
                            : ValheimMMO.Currency.ValuableMarketClient.Quote(
                                prefab, (int?)args["count"] ?? 1),
                        trend = prefab == null ? null
                            : ValheimMMO.Currency.ValuableMarketClient.Trend(prefab),
                        recent = prefab == null ? 0
                            : ValheimMMO.Currency.ValuableMarketClient.Recent(prefab),
                        gold = ValheimMMO.Currency.Gold.Get(Me),
                        soldToday = ValheimMMO.Currency.NoCoins.SoldToday(Me),
                        cap = ValheimMMO.Currency.NoCoins.DailyCap(Me),
                        sellList = held,
                        sellable = ValheimMMO.UI.VendorDialog.SellList(Me)
                            .Select(i => new
                            {
                                prefab = i.m_dropPrefab == null ? null : i.m_dropPrefab.name,
                                stack = i.m_stack,
                                valuable = ValheimMMO.Currency.ValuableMarket.IsValuable(i)
                            }).ToArray(),
                        junk = ValheimMMO.QuickWins.SellJunk.Find(Me)
                            .Select(i => i.m_dropPrefab == null ? null : i.m_dropPrefab.name)
                            .ToArray(),
                        held = prefab == null ? null : HeldTooltip(prefab)
                    };
                    return true;
                }
                case "vm_give":
                {
                    // Puts count copies of the prefab into the bags; given is false when AddItem
                    // returns null.
                    ItemDrop.ItemData made = Me.GetInventory()
                        .AddItem((string)args["prefab"],
                            (int?)args["count"] ?? 1, 1, 0, 0L, "", false, false);
                    result = new { given = made != null };
                    return true;
                }
                case "vm_sell":
                {
                    // through the client's own sell path, as a player would.
                    // Returns the reply, the gold before and the quote.
                    string prefab = (string)args["prefab"];
                    // Only the first stack of the prefab is used, and having none throws.
                    ItemDrop.ItemData item = Me.GetInventory().GetAllItems()
                            .FirstOrDefault(i => i.m_dropPrefab != null
                                && i.m_dropPrefab.name == prefab)
                        ?? throw new System.ArgumentException("no " + prefab + " in the bags");
                    // Gold and the quote are read before Sell, so they can be compared with the
                    // gold afterwards to check what the sale paid.
                    long before = ValheimMMO.Currency.Gold.Get(Me);
                    long quoted = ValheimMMO.Currency.ValuableMarketClient.Quote(
                        prefab, (int?)args["count"] ?? 1);
                    // The same count, defaulting to 1, goes to both Quote and Sell, so the quote
                    // and the sale are for the same amount.
                    string reply = ValheimMMO.Currency.ValuableMarketClient.Sell(
                        Me, item, (int?)args["count"] ?? 1, null);
                    result = new { reply, beforeGold = before, quoted };
                    return true;
                }
                case "vm_cheat_sell":
                {
                    // The server's guard, aimed straight: name a stack in the
                    // bags but send the sell RPC bare, the way a patched client
                    // would, with an empty escrow record.
                    string prefab = (string)args["prefab"];
                    ItemDrop.ItemData item = Me.GetInventory().GetAllItems()
                            .FirstOrDefault(i => i.m_dropPrefab != null
                                && i.m_dropPrefab.name == prefab)
                        ?? throw new System.ArgumentException("no " + prefab + " in the bags");
                    // Skips the client sell path: records an escrow with zero value and no items,
                    // then sends the sell RPC directly with the item key, count and the id that
                    // Record returned.
                    string key = EscrowItems.Key(item);
                    long before = EscrowClient.Record(0L, new ItemDrop.ItemData[0]);
                    ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_VmSell",
                        new object[] { key, (int?)args["count"] ?? 1, before });
                    // Only reports that the RPC went out; the server's answer is not awaited here.
                    result = new { sent = true, before };
                    return true;
                }
                case "store_open":
                {
                    // the nearest body's own trader interact, as a player's
                    // use would reach it
                    Npcs.VanillaTraders.VanillaTraderKind want =
                        Npcs.VanillaTraders.VanillaTraderKinds.Get((string)args["id"])
                        ?? throw new System.ArgumentException("id: haldor, hildir or bogwitch");
                    // Picks the nearest body of that kind by horizontal distance, ignoring height.
                    Npcs.VanillaTraders.VanillaTraderBody body = Npcs.VanillaTraders.VanillaTraderBody.All
                            .Where(x => x.Kind?.Id == want.Id)
                            .OrderBy(x => Utils.DistanceXZ(x.transform.position,
                                Me.transform.position)).FirstOrDefault();
                    // Bodies beyond 12 m, or none at all, give ok false without interacting.
                    if (body == null || Utils.DistanceXZ(body.transform.position,
                            Me.transform.position) > 12f)
                    {
                        result = new { ok = false, reason = "no such trader within 12 m" };
                        return true;
                    }
                    // ok is true only when the store's root panel is showing after the interact,
                    // which confirms the trader opened it.
                    body.Trader.Interact(Me, false, false);
                    result = new { ok = StoreGui.instance != null
                        && StoreGui.instance.m_rootPanel.activeSelf };
                    return true;
                }
                case "store_close":
                    // Hides the store if one exists; the result is true either way.
                    StoreGui.instance?.Hide();
                    result = true;
                    return true;
                case "store_state":
                    result = ValheimMMO.Currency.StoreGuiPrices.State();
                    return true;
                default:
                    return false;
            }
        }

        private static void ItemDropList(out object held)
        {
            // One entry of prefab name and stack size for each carried item that counts as
            // valuable.
            held = Me.GetInventory().GetAllItems()
                .Where(i => ValheimMMO.Currency.ValuableMarket.IsValuable(i))
                .Select(i => new { prefab = i.m_dropPrefab.name, stack = i.m_stack })
                .ToArray();
        }

        /// <summary>The price line for the first carried stack of that prefab,
        /// or null when there is none or it is not valuable.</summary>
        private static string HeldTooltip(string prefab)
        {
            ItemDrop.ItemData first = Me.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null
                    && i.m_dropPrefab.name == prefab);
            // A missing stack and a non-valuable one both return null, so the caller can tell
            // apart no price line from an empty one.
            if (first == null || !ValheimMMO.Currency.ValuableMarket.IsValuable(first))
            {
                return null;
            }
            return ValheimMMO.Currency.ValuableMarketClient.PriceLine(first);
        }

        /// <summary>
        /// Test controls for the vanilla trader server. Most calls return null on success or a
        /// reason string, reported as ok and why.
        /// </summary>
        private static bool TryHandleVanillaTraders(string cmd, JObject args, out object result)
        {
            result = null;
            switch (cmd)
            {
                case "vtrader_state":
                    result = Npcs.VanillaTraders.VanillaTraderServer.Describe((string)args["id"]);
                    return true;
                case "vtrader_relocate":
                {
                    // spot may be absent and is passed as null; polite defaults to false.
                    string why = Npcs.VanillaTraders.VanillaTraderServer.ForceRelocate(
                        (string)args["id"], (int?)args["spot"],
                        ((bool?)args["polite"]) ?? false);
                    result = new { ok = why == null, why };
                    return true;
                }
                case "vtrader_stale_ids":
                {
                    // old defaults to false.
                    string why = Npcs.VanillaTraders.VanillaTraderServer.TestStaleIds(
                        (string)args["id"], ((bool?)args["old"]) ?? false);
                    result = new { ok = why == null, why };
                    return true;
                }
                case "vtrader_wander":
                {
                    string why = Npcs.VanillaTraders.VanillaTraderServer.ForceWander(
                        (string)args["id"], (int?)args["stroll"]);
                    result = new { ok = why == null, why };
                    return true;
                }
                case "vtrader_discover":
                {
                    // found defaults to true, so naming only an id marks that trader discovered.
                    string why = Npcs.VanillaTraders.VanillaTraderServer.SetDiscovered(
                        (string)args["id"], ((bool?)args["found"]) ?? true);
                    result = new { ok = why == null, why };
                    return true;
                }
                case "vtrader_clock":
                {
                    // sets the offset, or clears it with none
                    Npcs.VanillaTraders.VanillaTraderServer.ClockOffset
                        = (long?)args["seconds"] ?? 0L;
                    result = new
                    {
                        now = Npcs.VanillaTraders.VanillaTraderServer.Now,
                        offset = Npcs.VanillaTraders.VanillaTraderServer.ClockOffset
                    };
                    return true;
                }
                case "vtrader_client":
                {
                    result = VanillaClient();
                    return true;
                }
                case "vtrader_use":
                {
                    string id = (string)args["id"] ?? throw new System.ArgumentException("id");
                    result = VanillaUse(id);
                    return true;
                }
                case "vtrader_camp_props":
                {
                    // what stands at a road camp around x, z within the radius
                    result = VanillaCampProps(
                        new Vector3((float)(double)args["x"], 0f, (float)(double)args["z"]),
                        (float?)args["radius"] ?? 30f);
                    return true;
                }
                case "vtrader_grounding":
                {
                    // how the pieces of a road camp sit against the ground
                    string site = (string)args["site"] ?? throw new System.ArgumentException("site");
                    // Finds the camp by Id among the trader sites, throws when none matches, and
                    // passes its build to CampGrounding with defaults of limit 40, gap 0.25 and
                    // sunk 0.6.
                    World.Camps.Camp camp = Npcs.VanillaTraders.VanillaTraderSites.Camps
                        .FirstOrDefault(x => x.Id == site)
                        ?? throw new System.ArgumentException(
                            "no such road camp: " + site);
                    result = CampGrounding(ValheimMMO.World.Builds.CampBuilder.Get(camp),
                        (int?)args["limit"] ?? 40, (float?)args["gap"] ?? 0.25f,
                        (float?)args["sunk"] ?? 0.6f);
                    return true;
                }
                default:
                    return false;
            }
        }
    }
}
