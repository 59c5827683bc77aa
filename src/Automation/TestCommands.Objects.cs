/*
 * Answers object-level automation commands. TryHandleObjects maps a command string and its JSON
 * arguments to handlers that spawn, inspect, hit, repair, interact with, move items into or out
 * of, and remove world objects, and it returns false for any command it does not recognise.
 * Objects are addressed by a "userId:id" ZDO string that FindObject parses, and several handlers
 * answer with the snapshot built by WorldObject. Repair and interaction handlers note the message
 * counter before acting and return the messages logged after that mark. NpcReport separately
 * builds a diagnostic snapshot of a quest NPC's equipment, animator, placement and live
 * components.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Building;
using ValheimMMO.InventoryExt;
using ValheimMMO.Npcs;
using ValheimMMO.World;
using ValheimMMO.World.Builds;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// <summary>
    /// Compares the NPC's intended look with the item hashes held in private VisEquipment fields,
    /// collecting a label per differing slot; equipped is true only when VisEquipment exists and no
    /// label was collected.
    /// </summary>
    private static object NpcReport(QuestNpc n)
    {
        var info = n.GetComponent<NpcModelInfo>();
        var look = info?.Look;
        var vis = info?.Vis;
        var tr = n.transform;
        var mismatches = new List<string>();
        if (vis != null && look != null)
        {
            // When HideHelmet is set, the expected helmet is null, so the helmet slot is checked
            // as empty.
            CheckSlot("helmet", "m_currentHelmetItemHash", look.HideHelmet ? null : look.Helmet, vis, mismatches);
            CheckSlot("chest", "m_currentChestItemHash", look.Chest, vis, mismatches);
            CheckSlot("legs", "m_currentLegItemHash", look.Legs, vis, mismatches);
            CheckSlot("cape", "m_currentShoulderItemHash", look.Cape, vis, mismatches);
            CheckSlot("utility", "m_currentUtilityItemHash", look.Utility, vis, mismatches);
            CheckSlot("right", "m_currentRightItemHash", look.Right, vis, mismatches);
            CheckSlot("left", "m_currentLeftItemHash", look.Left, vis, mismatches);
            CheckSlot("rightBack", "m_currentRightBackItemHash", look.RightBack, vis, mismatches);
            CheckSlot("leftBack", "m_currentLeftBackItemHash", look.LeftBack, vis, mismatches);
            // Hair and beard are compared only when no helmet is expected to be shown.
            if (look.HideHelmet || look.Helmet == null)
            {
                CheckSlot("hair", "m_currentHairItemHash", look.Hair, vis, mismatches);
                CheckSlot("beard", "m_currentBeardItemHash", look.Beard, vis, mismatches);
            }
            // The model index is read through reflection; if the field is absent or not an int, -1
            // is used, which records a model mismatch unless look.Model is also -1.
            int model = AccessTools.Field(typeof(VisEquipment), "m_currentModelIndex")?.GetValue(vis) is int m ? m : -1;
            if (model != look.Model)
                mismatches.Add("model:" + look.Model.ToString());
        }

        var anim = info?.Animator;
        object animState = null;
        if (anim != null)
        {
            // Only animator layer 0 is inspected.
            var st = anim.GetCurrentAnimatorStateInfo(0);
            // Floats are rounded to two decimals, e.g. 0.4567 becomes 45.67, then 46, then 0.46.
            // Hand heights are relative to the NPC root and are -1 when a hand is missing; absent
            // parameters give onGround false and statei -1.
            animState = new
            {
                controller = anim.runtimeAnimatorController != null ? anim.runtimeAnimatorController.name : null,
                initialized = anim.isInitialized,
                enabled = anim.enabled,
                culling = anim.cullingMode.ToString(),
                rootMotion = anim.applyRootMotion,
                onGround = HasParameter(anim, "onGround") && anim.GetBool("onGround"),
                statei = HasParameter(anim, "statei") ? anim.GetInteger("statei") : -1,
                stateHash = st.fullPathHash,
                stateLength = Mathf.Round(st.length * 100f) / 100f,
                stateTime = Mathf.Round(st.normalizedTime * 100f) / 100f,
                visible = anim.GetComponentsInChildren<SkinnedMeshRenderer>().Any(r => r.isVisible),
                rightHandY = vis != null && vis.m_rightHand != null ? Mathf.Round((vis.m_rightHand.position.y - tr.position.y) * 100f) / 100f : -1f,
                leftHandY = vis != null && vis.m_leftHand != null ? Mathf.Round((vis.m_leftHand.position.y - tr.position.y) * 100f) / 100f : -1f,
                speed = Mathf.Round(anim.speed * 100f) / 100f,
            };
        }

        // spotYaw and spotDist below are null when no camp spot exists for this definition.
        bool hasSpot = CampBuilder.TrySpot(n.Def, out var spotPos, out var spotRot);
        // Without a ZoneSystem the NPC's own height is the ground, so aboveGround starts at 0.
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(tr.position) : tr.position.y;
        // The ray starts 0.6 above the feet and runs 1.2 down, so only surfaces within 0.6 above
        // or below the feet count; taking the higher value lets a floor piece above the terrain
        // serve as ground. Triggers are ignored.
        if (Physics.Raycast(tr.position + Vector3.up * 0.6f, Vector3.down, out var hit, 1.2f,
                LayerMask.GetMask("Default", "static_solid", "piece", "terrain"), QueryTriggerInteraction.Ignore))
            ground = Mathf.Max(ground, hit.point.y);

        var visual = info?.Visual;
        // Horizontal position is rounded to 0.1 and height to 0.01. liveComponents searches
        // inactive children too and lists each matching type name once; a ZNetView is only listed
        // while valid.
        return new
        {
            id = n.Def.id,
            name = n.Def.name,
            title = n.Def.title,
            role = CampBuilder.RoleOf(n.Def),
            camp = CampOf(n.Def),
            playerModel = info != null && info.PlayerModel,
            pending = info != null && info.Pending,
            legacy = info?.Legacy,
            error = info?.Error,
            buildMs = info != null ? Mathf.Round(info.BuildMs * 10f) / 10f : 0f,
            look = DescribeLook(look),
            equipped = vis != null && mismatches.Count == 0,
            mismatches,
            anim = animState,
            pos = new[] { Mathf.Round(tr.position.x * 10f) / 10f, Mathf.Round(tr.position.y * 100f) / 100f, Mathf.Round(tr.position.z * 10f) / 10f },
            aboveGround = Mathf.Round((tr.position.y - ground) * 100f) / 100f,
            yaw = Mathf.Round(tr.eulerAngles.y),
            spotYaw = hasSpot ? Mathf.Round(spotRot) : (float?)null,
            spotDist = hasSpot ? Mathf.Round(Vector3.Distance(tr.position, spotPos) * 100f) / 100f : (float?)null,
            renderers = visual != null ? visual.GetComponentsInChildren<Renderer>().Count(r => r.enabled) : 0,
            liveComponents = visual == null
                ? new string[0]
                : visual.GetComponentsInChildren<Component>(true)
                    .Where(c => c is Character || c is Rigidbody || c is ZSyncTransform || c is ZSyncAnimation
                                || c is FootStep || c is CharacterAnimEvent || (c is ZNetView nv && nv.IsValid()))
                    .Select(c => c.GetType().Name)
                    .Distinct()
                    .ToArray(),
        };
    }

    /// <summary>
    /// Sets result and returns true for a known command, otherwise returns false with result null.
    /// Bad arguments surface as exceptions, either from the explicit throws or from the JSON casts.
    /// </summary>
    private static bool TryHandleObjects(string cmd, JObject args, out object result)
    {
        result = null;
        switch (cmd)
        {
            case "placement_rules":
                result = PlacementRules.Describe(Me);
                return true;

            case "world_place":
            {
                var me = Me;
                var prefab = ZNetScene.instance.GetPrefab((string)args["prefab"])
                             ?? throw new ArgumentException($"no prefab '{args["prefab"]}'");
                // Forward is flattened to the horizontal plane so the spawn point does not follow
                // the camera pitch.
                var fwd = me.transform.forward;
                fwd.y = 0f;
                fwd.Normalize();
                // Defaults to 3 units ahead of the player.
                var pos = me.transform.position + fwd * ((float?)args["distance"] ?? 3f);
                // x and z are taken together; giving x requires z.
                if (args["x"] != null)
                {
                    pos.x = (float)args["x"];
                    pos.z = (float)args["z"];
                }
                // An explicit y wins; otherwise ground plus height, e.g. ground 31.2 and height
                // 0.5 give 31.7.
                pos.y = args["y"] == null
                    ? ZoneSystem.instance.GetGroundHeight(pos) + ((float?)args["height"] ?? 0f)
                    : (float)args["y"];
                // Rotated by -fwd so the object faces back toward the player.
                var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-fwd));
                if (go.GetComponent<Character>() != null)
                    TestPeace.MarkTestSpawn(go);
                // Pieces get the player as creator, and any networked object is tagged in its ZDO
                // as a test piece.
                go.GetComponent<Piece>()?.SetCreator(me.GetPlayerID(), Splatform.PlatformUserID.None);
                go.GetComponent<ZNetView>()?.GetZDO()?.Set("mmo_test_piece", true);
                result = WorldObject(go);
                return true;
            }

            case "world_object":
                result = WorldObject(FindObject(args));
                return true;

            case "world_repair":
            {
                var piece = FindObject(args).GetComponent<Piece>() ?? throw new ArgumentException("not a piece");
                // The hammer is located by its drop prefab name and is required.
                var hammer = Me.GetInventory().GetAllItems()
                                 .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer")
                             ?? throw new ArgumentException("no Hammer in the inventory");
                // The mark is taken before repairing so only messages produced by this repair are
                // returned; it is also returned for later polling with messages_since.
                int mark = MessagesTotal;
                // The target is written into the private hovering-piece field before the private
                // Repair method is invoked by reflection with the hammer and a null second
                // argument.
                AccessTools.Field(typeof(Player), "m_hoveringPiece").SetValue(Me, piece);
                AccessTools.Method(typeof(Player), "Repair").Invoke(Me, new object[] { hammer, null });
                result = new { messages = MessagesSince(mark), mark, radius = AreaRepair.Radius };
                return true;
            }

            case "messages_since":
                result = new { messages = MessagesSince((int)args["mark"]) };
                return true;

            case "world_interact_direct":
            {
                var go = FindObject(args);
                // Looks for an Interactable on the object or its children first, then on its
                // parents.
                var target = go.GetComponentInChildren<Interactable>()
                             ?? go.GetComponentInParent<Interactable>()
                             ?? throw new ArgumentException("not interactable");
                int mark = MessagesTotal;
                // Calls the component directly; afterwards the player is detached from whatever it
                // attached to unless stay is true, and attached reports the state before
                // detaching.
                target.Interact(Me, false, false);
                result = new { attached = Me.IsAttached(), messages = MessagesSince(mark) };
                if (Me.IsAttached() && !((bool?)args["stay"] ?? false))
                    Me.AttachStop();
                return true;
            }

            case "world_interact":
            {
                var go = FindObject(args);
                var target = go.GetComponentInChildren<Interactable>()
                             ?? go.GetComponentInParent<Interactable>()
                             ?? throw new ArgumentException("not interactable");
                int mark = MessagesTotal;
                // Goes through the PlayerInteract invocation with the target's GameObject and the
                // alt flag instead of calling Interact directly, and never detaches.
                PlayerInteract.Invoke(Me, new object[] { ((Component)target).gameObject, false, (bool?)args["alt"] ?? false });
                result = new { messages = MessagesSince(mark) };
                return true;
            }

            case "items_near":
            {
                // The local player's position is the centre whenever one exists; x and z are used
                // only otherwise, with height 0. Distance is measured in 3D, so from that fallback
                // an item at height 30 is at least 30 away and outside the default radius of 20.
                Vector3 at = Player.m_localPlayer != null
                    ? Player.m_localPlayer.transform.position
                    : new Vector3((float?)args["x"] ?? 0f, 0f, (float?)args["z"] ?? 0f);
                float radius = (float?)args["radius"] ?? 20f;
                result = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Where(d => Vector3.Distance(d.transform.position, at) <= radius)
                    .Select(d => new { prefab = Utils.GetPrefabName(d.gameObject), stack = d.m_itemData.m_stack })
                    .ToArray();
                return true;
            }

            case "world_hit":
            {
                var go = FindObject(args);
                var target = go.GetComponentInChildren<IDestructible>() ?? throw new ArgumentException("not destructible");
                // The hit lands at the object's position pointing down, with tool tier 10.
                var hit = new HitData { m_point = go.transform.position, m_dir = Vector3.down, m_toolTier = 10 };
                // One value, default 50, is applied to chop, pickaxe and blunt damage alike.
                hit.m_damage.m_chop = hit.m_damage.m_pickaxe = hit.m_damage.m_blunt = (float?)args["damage"] ?? 50f;
                hit.m_damage.m_fire = (float?)args["fire"] ?? 0f;
                hit.m_damage.m_poison = (float?)args["poison"] ?? 0f;
                // The player is the attacker unless an attacker is given as "userId:id", which
                // replaces it.
                hit.SetAttacker(Me);
                if (args["attacker"] != null)
                {
                    var id = ((string)args["attacker"]).Split(':');
                    hit.m_attacker = new ZDOID(long.Parse(id[0]), uint.Parse(id[1]));
                }
                target.Damage(hit);
                result = new { hit = true };
                return true;
            }

            case "world_container":
            {
                // open is false when there is no inventory GUI or CurrentContainer returns null.
                var chest = InventoryGui.instance != null ? CurrentContainer(InventoryGui.instance) : null;
                result = new
                {
                    open = chest != null,
                    zdo = chest != null ? chest.GetComponentInParent<ZNetView>()?.GetZDO()?.m_uid.ToString() : null,
                    items = chest != null
                        ? chest.GetInventory().GetAllItems().Select(it => new { prefab = it.m_dropPrefab?.name, stack = it.m_stack }).ToArray()
                        : null,
                };
                return true;
            }

            case "world_container_put":
            case "world_container_take":
            {
                var chest = (InventoryGui.instance != null ? CurrentContainer(InventoryGui.instance) : null)
                            ?? throw new ArgumentException("no chest open");
                bool put = cmd == "world_container_put";
                // While the shared chest client is open, the move is first handed to
                // TryHandleSharedChest; only if that returns false does the ordinary inventory
                // move below run.
                if (SharedChestClient.IsOpen
                    && TryHandleSharedChest(put ? "sc_put" : "sc_take", SharedChestArgs(put, (string)args["prefab"]), out object shared))
                {
                    result = new { ok = true, shared };
                    return true;
                }
                // put moves from the player to the chest; take moves the other way.
                var from = put ? Me.GetInventory() : chest.GetInventory();
                var to = put ? chest.GetInventory() : Me.GetInventory();
                var prefab = (string)args["prefab"];
                // The first stack whose drop prefab name matches is moved in full, and the chest's
                // contents after the move are returned.
                var item = from.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                           ?? throw new ArgumentException("no " + prefab + " there");
                to.MoveItemToThis(from, item);
                result = new
                {
                    ok = true,
                    items = chest.GetInventory().GetAllItems().Select(it => new { prefab = it.m_dropPrefab?.name, stack = it.m_stack }).ToArray(),
                };
                return true;
            }

            case "world_container_close":
                InventoryGui.instance?.Hide();
                result = new { ok = true };
                return true;

            case "world_drop":
            {
                var me = Me;
                var prefab = (string)args["prefab"];
                // count is capped at the stack size, e.g. a stack of 10 with count 25 drops 10;
                // without count the whole stack is dropped.
                var item = Find(prefab) ?? throw new ArgumentException("no " + prefab + " in the inventory");
                int count = Math.Min(item.m_stack, (int?)args["count"] ?? item.m_stack);
                // Dropped 1.5 ahead of the player and 1 up, then that many are removed from the
                // inventory.
                var drop = ItemDrop.DropItem(item, count, me.transform.position + me.transform.forward * 1.5f + Vector3.up, Quaternion.identity);
                me.GetInventory().RemoveItem(item, count);
                result = WorldObject(drop.gameObject);
                return true;
            }

            case "world_pickup":
            {
                var go = FindObject(args);
                result = new { picked = Me.Pickup(go, false, false) };
                return true;
            }

            case "prefab_find":
            {
                // An empty match hits every name because IndexOf of an empty string is 0. Distinct
                // compares name and networked together, collapsing repeats; at most 80 results by
                // default.
                var match = (string)args["match"] ?? "";
                var found = ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs)
                    .Where(go => go != null && go.name.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(go => new { name = go.name, networked = go.GetComponent<ZNetView>() != null })
                    .Distinct();
                result = found.Take((int?)args["limit"] ?? 80).ToArray();
                return true;
            }

            case "prefab_tree":
            {
                // Lists every transform including inactive ones with its hierarchy path, own
                // active flag and component type names; null components are filtered out.
                var prefab = ZNetScene.instance.GetPrefab((string)args["prefab"] ?? "");
                if (prefab == null)
                    throw new ArgumentException($"no prefab '{args["prefab"]}'");
                result = prefab.GetComponentsInChildren<Transform>(true)
                    .Select(t => new
                    {
                        path = HierarchyPath(t),
                        active = t.gameObject.activeSelf,
                        components = t.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType().Name).ToArray(),
                    })
                    .ToArray();
                return true;
            }

            case "camp_demister":
            {
                // The host is found by GameObject name; its force field is searched in inactive
                // children too, and registered reports whether Demister's list holds that same
                // field.
                var host = GameObject.Find("ValheimMMO_MistgateDemister");
                var ff = host != null ? host.GetComponentInChildren<ParticleSystemForceField>(true) : null;
                result = new
                {
                    active = CampDemister.Active,
                    radius = CampDemister.Radius,
                    forceField = ff != null,
                    endRange = ff != null ? ff.endRange : 0f,
                    forceFieldEnabled = ff != null && ff.enabled,
                    forceFieldActive = ff != null && ff.gameObject.activeInHierarchy,
                    registered = Demister.GetDemisters().Any(d => d.m_forceField == ff),
                };
                return true;
            }

            case "world_remove":
            {
                var go = FindObject(args);
                var nview = go.GetComponent<ZNetView>();
                // Ownership is claimed before Destroy so the local peer owns the object it
                // removes; objects without a valid ZNetView are left alone, and removed is true in
                // both cases.
                if (nview != null && nview.IsValid())
                {
                    nview.ClaimOwnership();
                    ZNetScene.instance.Destroy(go);
                }
                result = new { removed = true };
                return true;
            }

            default:
                return false;
        }
    }

    /// <summary>
    /// Parses "userId:id", e.g. "123456:789" gives ZDOID(123456, 789). Throws when zdo is missing
    /// or the object is not instantiated in the local scene.
    /// </summary>
    private static GameObject FindObject(JObject args)
    {
        var id = ((string)args["zdo"] ?? throw new ArgumentException("zdo required")).Split(':');
        return ZNetScene.instance.FindInstance(new ZDOID(long.Parse(id[0]), uint.Parse(id[1])))
               ?? throw new ArgumentException($"no object with zdo {args["zdo"]} here");
    }

    /// <summary>
    /// The server id is this peer's session ID on a server, otherwise the server peer's uid, or 0
    /// without one; serverOwned compares the ZDO owner against it. Values read from the ZDO fall
    /// back to 0, false or -1 when there is no valid ZDO, health is -1 when never set, and roof is
    /// read through the private HaveRoof method only for WearNTear objects.
    /// </summary>
    private static object WorldObject(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        long server = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
        var container = go.GetComponentInChildren<Container>();
        var drop = go.GetComponent<ItemDrop>();
        var wnt = go.GetComponent<WearNTear>();
        return new
        {
            zdo = zdo?.m_uid.ToString(),
            prefab = Utils.GetPrefabName(go),
            pos = new[]
            {
                (float)Math.Round(go.transform.position.x, 1),
                (float)Math.Round(go.transform.position.y, 1),
                (float)Math.Round(go.transform.position.z, 1),
            },
            owner = zdo?.GetOwner() ?? 0L,
            serverOwned = zdo != null && zdo.GetOwner() == server,
            isOwner = nview != null && nview.IsOwner(),
            state = zdo?.GetInt(ZDOVars.s_state) ?? 0,
            fuel = zdo != null ? Math.Round(zdo.GetFloat(ZDOVars.s_fuel), 2) : 0d,
            inUse = zdo != null && zdo.GetInt(ZDOVars.s_inUse) == 1,
            enabled = zdo != null && zdo.GetBool(ZDOVars.s_enabled),
            items = container != null
                ? container.GetInventory().GetAllItems().Select(it => new { prefab = it.m_dropPrefab?.name, stack = it.m_stack }).ToArray()
                : null,
            stack = drop != null ? drop.m_itemData.m_stack : 0,
            health = zdo != null ? Math.Round(zdo.GetFloat(ZDOVars.s_health, -1f), 1) : -1d,
            roof = wnt != null && (bool)AccessTools.Method(typeof(WearNTear), "HaveRoof").Invoke(wnt, null),
        };
    }

    /// <summary>
    /// Throws unless a ZNet instance exists and is running as server.
    /// </summary>
    private static void OceanServerOnly()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            throw new InvalidOperationException("server only");
    }
}
