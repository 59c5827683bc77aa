/*
 * Test commands that report trader and vendor-rotation state as anonymous objects, and drive those
 * systems for testing. TryHandleVendorRotation reads a command name and JObject arguments, calls
 * VendorRotation, VendorRotationServer or VendorRotationClient, and packs the outcome into result.
 * It returns true for each vr_ command it knows and false otherwise. VanillaClient, VanillaUse and
 * VanillaCampProps are separate helpers that read scene state: trader sites and bodies, a store
 * interaction, and the props around a camp.
 */
namespace ValheimMMO.Automation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using HarmonyLib;
    using Newtonsoft.Json.Linq;
    using UnityEngine;
    using ValheimMMO.Npcs;
    using ValheimMMO.Npcs.VanillaTraders;
    using ValheimMMO.Quests;
    using ValheimMMO.World.Builds;

    public static partial class TestCommands
    {
        /// <summary>
        /// The vanilla trader sites, camps, icons, pins and every trader body with its placement.
        /// </summary>
        private static object VanillaClient()
        {
            // The local player can be null, and then FromMe reports -1 instead of a distance.
            Player me = Player.m_localPlayer;
            return new
            {
                Sites = VanillaTraderSites.List.Select(s => new
                {
                    s.Id,
                    s.Kind,
                    X = Math.Round(s.X, 1),
                    Z = Math.Round(s.Z, 1),
                    Yaw = Math.Round(s.Yaw),
                }).ToArray(),
                VanillaTraderClient.SiteMessages,
                Camps = VanillaTraderSites.Camps.Select(c =>
                {
                    // Camp build state is matched by camp id. When no state exists, the
                    // null-conditionals make Built false, Error null and the three counts 0.
                    CampBuilder.State state = CampBuilder.AllSites.FirstOrDefault(x => x.Camp.Id == c.Id);
                    return new
                    {
                        c.Id,
                        Built = state?.Build != null,
                        Error = state?.Error,
                        Pieces = state?.Build?.Pieces.Count ?? 0,
                        Spawned = state?.Build?.Pieces.Count(p => p.Go != null) ?? 0,
                        Spots = state?.Build?.Spots.Count ?? 0,
                    };
                }).ToArray(),
                Icons = VanillaTraderClient.Icons(),
                Pins = VanillaTraderClient.MapPins(),
                Bodies = VanillaTraderBody.All.Where(b => b != null && b.Kind != null).Select(b =>
                {
                    // Drift compares the transform position with the body's ZDO position on the XZ
                    // plane only, so a height difference never counts as drift.
                    Vector3 pos = b.transform.position;
                    Vector3 zdo = b.ZdoPosition;
                    // NaN marks "no ground height": no ZoneSystem, or GetGroundHeight returned
                    // false. Ground and Gap then become null. Gap is pos.y + ModelLift - ground;
                    // for y 30.00, lift 0.25 and ground 30.10, Gap is 0.15.
                    float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float height) ? height : float.NaN;
                    // The ray starts 1.5 m above the body and runs 6 m down, so it finds surfaces
                    // from 1.5 m above to 4.5 m below. It ignores triggers. Floor is the body's
                    // height above the hit point and is null on a miss.
                    bool hitFloor = Physics.Raycast(pos + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 6f, LayerMask.GetMask("Default", "static_solid", "terrain", "piece"), QueryTriggerInteraction.Ignore);
                    bool hasGround = !float.IsNaN(ground);
                    return new
                    {
                        Kind = b.Kind.Id,
                        X = Math.Round(pos.x, 2),
                        Y = Math.Round(pos.y, 2),
                        Z = Math.Round(pos.z, 2),
                        Yaw = Math.Round(b.transform.eulerAngles.y, 1),
                        BaseYaw = Math.Round(b.BaseYaw, 1),
                        ZdoX = Math.Round(zdo.x, 2),
                        ZdoZ = Math.Round(zdo.z, 2),
                        Drift = Math.Round(Utils.DistanceXZ(pos, zdo), 2),
                        Ground = hasGround ? Math.Round(ground, 2) : (double?)null,
                        Gap = hasGround ? Math.Round(pos.y + b.ModelLift - ground, 2) : (double?)null,
                        ModelLift = Math.Round(b.ModelLift, 2),
                        Floor = hitFloor ? Math.Round(pos.y - hit.point.y, 2) : (double?)null,
                        b.Hidden,
                        b.Moved,
                        b.Placed,
                        b.Standing,
                        TraderEnabled = b.Trader != null && b.Trader.enabled,
                        FromMe = me != null ? Math.Round(Utils.DistanceXZ(pos, me.transform.position), 1) : -1d,
                    };
                }).ToArray(),
            };
        }

        /// <summary>
        /// Opens the nearest visible trader of the given kind and reports whether its store came up.
        /// </summary>
        private static object VanillaUse(string id)
        {
            Player me = Me;
            // An unknown id throws, and the message lists the accepted ids.
            VanillaTraderKind kind = VanillaTraderKinds.Get(id) ?? throw new ArgumentException("id: haldor, hildir or bogwitch");
            // Only bodies of this kind that are not hidden and have a Trader are candidates. The
            // nearest one by XZ distance to the player wins.
            VanillaTraderBody body = VanillaTraderBody.All
                .Where(x => x != null && x.Kind == kind && !x.Hidden && x.Trader != null)
                .OrderBy(x => Utils.DistanceXZ(x.transform.position, me.transform.position))
                .FirstOrDefault();
            if (body == null)
            {
                return new { Ok = false, Reason = "no " + kind.Name + " here" };
            }

            float distance = Utils.DistanceXZ(body.transform.position, me.transform.position);
            // Beyond 12 m in XZ the store is not tried. The message rounds to whole metres, so
            // 15.6 shows as "16 m away".
            if (distance > 12f)
            {
                return new { Ok = false, Reason = string.Format("{0} is {1:0} m away", kind.Name, distance) };
            }

            StoreGui store = StoreGui.instance;
            // The open state is captured before Interact, so the store is closed afterwards only
            // if this call opened it.
            bool wasOpen = store != null && store.m_rootPanel.activeSelf;
            body.Trader.Interact(me, false, false);
            // The store's private m_trader field is read through Harmony's Traverse. This checks
            // that the open store belongs to this trader and was not already showing another one.
            bool opened = store != null && store.m_rootPanel.activeSelf && Traverse.Create(store).Field("m_trader").GetValue<Trader>() == body.Trader;
            // Available comes from GetAvailableItems and Total counts every entry in m_items. Keys
            // lists the distinct non-empty global keys those items require, so the three figures
            // can be compared.
            int available = body.Trader.GetAvailableItems().Count;
            var useItems = body.Trader.m_useItems.Select(u => new
            {
                Prefab = u.m_prefab != null ? u.m_prefab.name : null,
                GlobalKey = u.m_setsGlobalKey,
                RemovesItem = u.m_removesItem,
            }).ToArray();
            // A store that was already open before the call is left open.
            if (opened && !wasOpen)
            {
                StoreGui.instance.Hide();
            }

            return new
            {
                Opened = opened,
                Reason = opened ? null : "the store did not open",
                Distance = Math.Round(distance, 1),
                Available = available,
                Total = body.Trader.m_items.Count,
                UseItems = useItems,
                Keys = body.Trader.m_items
                    .Where(i => !string.IsNullOrEmpty(i.m_requiredGlobalKey))
                    .Select(i => i.m_requiredGlobalKey)
                    .Distinct()
                    .ToArray(),
            };
        }

        /// <summary>
        /// The vegvisirs, chests and rune stones within the radius of a camp.
        /// </summary>
        private static object VanillaCampProps(Vector3 at, float radius)
        {
            // Each search scans all loaded objects of the type, unsorted. Objects count only when
            // their XZ distance is strictly less than radius.
            string[] vegvisirs = UnityEngine.Object.FindObjectsByType<Vegvisir>(FindObjectsSortMode.None)
                .Where(v => Utils.DistanceXZ(v.transform.position, at) < radius)
                .Select(v => v.name)
                .ToArray();
            // Chests are found by a case-insensitive "hildir_chest" name prefix on any Transform.
            // Names are de-duplicated, because several transforms can share a name.
            string[] chests = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Where(t => t.name.StartsWith("hildir_chest", StringComparison.OrdinalIgnoreCase) && Utils.DistanceXZ(t.position, at) < radius)
                .Select(t => t.name)
                .Distinct()
                .ToArray();
            // Rune stones are only counted, not named.
            int runeStones = UnityEngine.Object.FindObjectsByType<RuneStone>(FindObjectsSortMode.None)
                .Count(r => Utils.DistanceXZ(r.transform.position, at) < radius);
            // ZoneLoaded shows whether the zone at the camp is loaded, which the scene scans above
            // depend on.
            return new
            {
                Vegvisirs = vegvisirs,
                Chests = chests,
                RuneStones = runeStones,
                ZoneLoaded = ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(at),
            };
        }

        /// <summary>
        /// The vendor rotation commands: vr_info, vr_preview, vr_force, vr_daily, vr_daily_take,
        /// vr_server, vr_reset, vr_clock, vr_take, vr_client and vr_buy.
        /// </summary>
        private static bool TryHandleVendorRotation(string cmd, JObject args, out object result)
        {
            // result starts as null so an unknown command returns false with no result.
            result = null;
            switch (cmd)
            {
                case "vr_info":
                {
                    // For each vendor in the rotation data, Missing lists pool prefabs that
                    // ObjectDB cannot resolve. If ObjectDB is not ready, every prefab counts as
                    // missing. Broken lists entries whose priceMin is not positive or whose qtyMin
                    // is not above zero.
                    RotationFile data = VendorRotation.Data;
                    result = new
                    {
                        VendorRotation.LoadedFrom,
                        Salt = data.salt,
                        SlotMinutes = data.slotMinutes,
                        Chance = data.chance,
                        ItemsMin = data.itemsMin,
                        ItemsMax = data.itemsMax,
                        DurationMin = data.durationMin,
                        DurationMax = data.durationMax,
                        PerPlayerMax = data.perPlayerMax,
                        Vendors = data.vendors.Select(v => new
                        {
                            Vendor = v.vendor,
                            Zone = v.zone,
                            Level = v.level,
                            IsVendor = QuestManager.Db.npcs.Any(n => n.id == v.vendor && n.role == "vendor"),
                            Pool = v.pool.Count,
                            Missing = v.pool
                                .Where(r => ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(r.prefab) == null)
                                .Select(r => r.prefab)
                                .ToArray(),
                            Broken = v.pool
                                .Where(r => r.priceMin <= 0 || !(r.qtyMin > 0))
                                .Select(r => r.prefab)
                                .ToArray(),
                        }).ToArray(),
                    };
                    return true;
                }

                case "vr_preview":
                {
                    // vendor is required. hours defaults to 24, and from defaults to
                    // VendorRotationServer.Now in seconds.
                    string vendor = (string)args["vendor"] ?? throw new ArgumentException("vendor");
                    int hours = ((int?)args["hours"]).GetValueOrDefault(24);
                    long from = (long?)args["from"] ?? VendorRotationServer.Now;
                    long slotSeconds = VendorRotation.SlotSeconds;
                    var slots = new List<object>();
                    bool stable = true;
                    // The loop starts at the slot that contains from and runs while a slot starts
                    // before from + hours*3600. The 3600L keeps that product in long arithmetic.
                    // With 3600-second slots, from 7300 and hours 2, the loop covers slots 2, 3
                    // and 4, whose starts 7200, 10800 and 14400 are all below 14500.
                    for (long slot = from / slotSeconds; slot * slotSeconds < from + hours * 3600L; slot++)
                    {
                        // Plan is called twice with identical arguments to check that it is
                        // deterministic. Only the first result is reported.
                        LimitedOffer first = VendorRotation.Plan(vendor, slot, false, 0L, 0, "");
                        LimitedOffer second = VendorRotation.Plan(vendor, slot, false, 0L, 0, "");
                        // Stable turns false for good if any slot's two plans differ in being
                        // present, in Start or End, or in the sequence of their concatenated
                        // prefab, qty and price strings.
                        stable &= (first == null) == (second == null)
                            && (first == null
                                || first.Start == second.Start
                                && first.End == second.End
                                && first.Items.Select(i => i.Prefab + i.Qty + i.Price)
                                    .SequenceEqual(second.Items.Select(i => i.Prefab + i.Qty + i.Price)));
                        // Minutes converts the second-based span to whole minutes. InSlot shows
                        // whether the offer lies entirely inside its slot's bounds.
                        slots.Add(new
                        {
                            Slot = slot,
                            Offer = first == null ? null : new
                            {
                                first.Id,
                                first.Start,
                                first.End,
                                Minutes = (first.End - first.Start) / 60L,
                                InSlot = first.Start >= slot * slotSeconds && first.End <= (slot + 1L) * slotSeconds,
                                Items = first.Items.Select(i => new
                                {
                                    i.Prefab,
                                    i.Count,
                                    i.Qty,
                                    i.Price,
                                    i.MinLevel,
                                }).ToArray(),
                            },
                        });
                    }

                    result = new { Vendor = vendor, Stable = stable, Slots = slots.ToArray() };
                    return true;
                }

                case "vr_force":
                {
                    // vendor is required, minutes defaults to 60 and seed is optional. A null
                    // offer from ForceRoll gives a null result.
                    string vendor = (string)args["vendor"] ?? throw new ArgumentException("vendor");
                    int minutes = ((int?)args["minutes"]).GetValueOrDefault(60);
                    LimitedOffer offer = VendorRotationServer.ForceRoll(vendor, minutes, (string)args["seed"]);
                    result = offer == null ? null : new
                    {
                        offer.Id,
                        offer.Start,
                        offer.End,
                        Items = offer.Items.Select(i => new
                        {
                            i.Prefab,
                            i.Count,
                            i.Qty,
                            i.Left,
                            i.Price,
                            i.MinLevel,
                        }).ToArray(),
                    };
                    return true;
                }

                case "vr_daily":
                {
                    // day defaults to the current day computed from the server clock.
                    long day = (long?)args["day"] ?? VendorRotation.DayOf(VendorRotationServer.Now);
                    Dictionary<string, List<LimitedItem>> specials = VendorRotation.DailySpecials(day);
                    // Live Stock is read only on a server. On a client it is null, and only the
                    // planned specials are shown.
                    result = new
                    {
                        Day = day,
                        Enabled = VendorRotation.Data.daily.enabled,
                        Vendors = specials.Select(kv => new
                        {
                            Vendor = kv.Key,
                            Zone = VendorRotation.VendorOf(kv.Key)?.zone,
                            Items = kv.Value.Select(i => new
                            {
                                i.Prefab,
                                i.Qty,
                                i.Price,
                                i.Max,
                                i.RestockEvery,
                                i.RestockStep,
                            }).ToArray(),
                        }).ToArray(),
                        Stock = ZNet.instance != null && ZNet.instance.IsServer()
                            ? specials.Keys.Select(v => new
                            {
                                Vendor = v,
                                Items = VendorRotationServer.DailyItems(v, null).Select(i => new
                                {
                                    i.Prefab,
                                    i.Left,
                                    i.Qty,
                                    i.RestockIn,
                                }).ToArray(),
                            }).ToArray()
                            : null,
                    };
                    return true;
                }

                case "vr_daily_take":
                {
                    string vendor = (string)args["vendor"];
                    // The daily offer id is built from the vendor and today's day number, so only
                    // today's daily offer can be taken.
                    string offerId = VendorRotation.DailyOfferId(vendor, VendorRotation.DayOf(VendorRotationServer.Now));
                    // who defaults to "tester", and the out value from Take is ignored. Stock is
                    // read again after the take, so it shows what is left.
                    RotationBuyResult taken = VendorRotationServer.Take((string)args["who"] ?? "tester", vendor, offerId, (string)args["prefab"], out _);
                    result = new
                    {
                        taken.Ok,
                        taken.Reason,
                        taken.Price,
                        Stock = VendorRotationServer.DailyItems(vendor, null).Select(i => new
                        {
                            i.Prefab,
                            i.Left,
                            i.RestockIn,
                        }).ToArray(),
                    };
                    return true;
                }

                case "vr_server":
                    // The server's description for the given vendor is returned without further
                    // processing.
                    result = VendorRotationServer.Describe((string)args["vendor"]);
                    return true;

                case "vr_reset":
                    // Reset returns nothing, so the command reports true.
                    VendorRotationServer.Reset();
                    result = true;
                    return true;

                case "vr_clock":
                    // The offset replaces any earlier one rather than adding to it. The reply
                    // shows the resulting Now together with the offset.
                    VendorRotationServer.ClockOffset = (long)args["seconds"];
                    result = new { VendorRotationServer.Now, VendorRotationServer.ClockOffset };
                    return true;

                case "vr_take":
                {
                    string vendor = (string)args["vendor"];
                    // Without a current offer no take is attempted. The result then carries only
                    // the "no offer" reason, with the other fields at their defaults.
                    LimitedOffer offer = VendorRotationServer.Current(vendor, null);
                    RotationBuyResult taken;
                    if (offer != null)
                    {
                        taken = VendorRotationServer.Take((string)args["who"] ?? "tester", vendor, offer.Id, (string)args["prefab"], out _);
                    }
                    else
                    {
                        taken = new RotationBuyResult { Reason = "no offer" };
                    }

                    // The offer is read again after the take, so Left shows the remaining stock.
                    // It is null if no offer exists afterwards.
                    LimitedOffer after = VendorRotationServer.Current(vendor, null);
                    result = new
                    {
                        taken.Ok,
                        taken.Reason,
                        taken.Price,
                        taken.Count,
                        Left = after?.Items.Select(i => new { i.Prefab, i.Left }).ToArray(),
                    };
                    return true;
                }

                case "vr_client":
                {
                    string vendor = (string)args["vendor"];
                    // refresh is optional and defaults to false. When set, a new offer request
                    // goes out before the client state is described.
                    if (((bool?)args["refresh"]).GetValueOrDefault())
                    {
                        VendorRotationClient.Request(vendor);
                    }

                    // Have is -1 when no prefab is given, which marks it as not queried.
                    string prefab = (string)args["prefab"];
                    result = new
                    {
                        Offer = VendorRotationClient.Describe(vendor),
                        Have = prefab != null ? Count(prefab) : -1,
                        Gold = Currency.Gold.Get(Me),
                    };
                    return true;
                }

                case "vr_buy":
                {
                    string vendor = (string)args["vendor"];
                    string prefab = (string)args["prefab"];
                    // vr_buy needs a reply the client already holds. It throws if none is known or
                    // if the prefab is not in that offer.
                    RotationReply reply = VendorRotationClient.Get(vendor) ?? throw new ArgumentException("no offer known: ask with vr_client {refresh: true}");
                    LimitedItem item = reply.Offer.Items.FirstOrDefault(i => i.Prefab == prefab) ?? throw new ArgumentException(prefab + " is not in the offer");
                    // An explicit price overrides the listed one, so a purchase can be sent at a
                    // price that differs from the offer. Without it, the item's own price is used.
                    int price = (int?)args["price"] ?? item.Price;
                    // Gold is read before Buy, so the result can be compared against the gold left
                    // afterwards.
                    long goldBefore = Currency.Gold.Get(Me);
                    string message = VendorRotationClient.Buy(Me, vendor, reply.Offer, item, price);
                    result = new
                    {
                        Message = message,
                        GoldBefore = goldBefore,
                        Price = price,
                        item.Count,
                        Have = Count(prefab),
                    };
                    return true;
                }

                // false tells the caller the command was not handled here, and result stays null.
                default:
                    return false;
            }
        }
    }
}
