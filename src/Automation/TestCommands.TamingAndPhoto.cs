using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Commands;
using ValheimMMO.Loot;
using ValheimMMO.Pets;
using ValheimMMO.Progression;
using ValheimMMO.Stats;

namespace ValheimMMO.Automation;

public static partial class TestCommands
{
    /// <summary>
    /// Spawns a pet beside a test peer and feeds it its first catalogued food through the real path; when the feed
    /// returns null the job is finished inline. Reports eligibility before, ownership after, and whether the pet is gone.
    /// </summary>
    private static object? TameTest(string prefabName, string name)
    {
        long pid = PetTestPeer(name, out var steam, out var ground);
        var pet = SpawnBeside(prefabName, ground, 2f);
        var uid = pet.GetComponent<ZNetView>().GetZDO().m_uid;
        var def = PetCatalog.ForCharacter(pet);
        // Read before feeding, so it shows ownership that existed beforehand.
        bool eligibleBefore = def != null && PetServer.Owns(steam, def.Id);
        string food = def == null ? null! : PetCatalog.Foods(def).FirstOrDefault()!;
        string fed = PetServer.Feed(pid, steam, uid, food ?? "", out var err)!;
        // A null result counts as an accepted feed. Finishing the job here lets ownership and
        // removal be read below in the same call.
        if (fed == null) PetServer.TestFinish(uid);
        // gone is read before the stray cleanup, so it reflects only the feed path.
        bool gone = ZNetScene.instance.FindInstance(uid) == null;
        if (!gone) { var stray = ZNetScene.instance.FindInstance(uid); if (stray != null) ZNetScene.instance.Destroy(stray); }
        return new
        {
            peer = steam, prefab = prefabName, petId = def?.Id, food, err, feed = fed, eligibleBefore,
            follows = def != null && PetServer.Owns(steam, def.Id), fed = fed == null && gone,
            uid = uid.ToString(), state = PetServer.State()
        };
    }

    /// <summary>
    /// Feeds a spawned pet through the real path, optionally forces the server's break-free roll, and reports the live
    /// chance next to the chance table of every catalogued pet.
    /// </summary>
    private static object? BreakFreeTest(string prefabName, string name, bool force)
    {
        long pid = PetTestPeer(name, out var steam, out var ground);
        var pet = SpawnBeside(prefabName, ground, 2f);
        var uid = pet.GetComponent<ZNetView>().GetZDO().m_uid;
        var def = PetCatalog.ForCharacter(pet);
        string? food = def == null ? null : PetCatalog.Foods(def).FirstOrDefault();
        bool eligibleBefore = def != null && PetServer.Owns(steam, def.Id);
        string? fed = PetServer.Feed(pid, steam, uid, food ?? "", out var err);
        // The roll runs only when forced and the feed returned null; otherwise TestBreakFree is
        // never called.
        bool broke = force && fed == null && PetServer.TestBreakFree(uid);
        var ai = pet != null ? pet.GetBaseAI() : null;
        // Break-free chance at levels 1 and 3 for every catalogued pet.
        var curve = PetCatalog.Available
            .Select(d => new
            {
                id = d.Id,
                calm = System.Math.Round(PetServer.BreakFreeChance(d, 1, 100f), 4),
                alerted = System.Math.Round(PetServer.BreakFreeChance(d, 3, 100f), 4)
            }).ToArray();
        var chances = curve;
        var outcome = new
        {
            prefab = prefabName, petId = def?.Id, fed, eligibleBefore, force, broke,
            chance = pet != null && def != null ? System.Math.Round((double)PetServer.BreakFreeChance(pet, def), 4) : 0d,
            alerted = ai != null && ai.IsAlerted(), job = pet != null && PetServer.Jobs.ContainsKey(uid), chances
        };
        // The report is built before the pet is destroyed, because chance, alerted and job all
        // read the live pet.
        var live = ZNetScene.instance.FindInstance(uid);
        if (live != null) ZNetScene.instance.Destroy(live);
        return outcome;
    }

    /// <summary>
    /// Runs the vanilla taming paths (TamingUpdate, Tameable.Tame, the 'tame' console command, MonsterAI.MakeTame) on a
    /// spawned pet and logs the tamed state after each; then sets the flag directly to show that path still works.
    /// </summary>
    private static object? VanillaTameCheck(string prefabName, string name)
    {
        PetTestPeer(name, out _, out var ground);
        var pet = SpawnBeside(prefabName, ground, 6f);
        var comp = pet.GetComponent<Tameable>();
        var ai = pet.GetComponent<MonsterAI>();
        var zdo = pet.GetComponent<ZNetView>().GetZDO();
        var steps = new List<object>();
        // Each step records both IsTamed and the raw ZDO flag, so any difference between them
        // shows up.
        void step(string what) => steps.Add(new { what, tamed = pet.IsTamed(), flag = zdo.GetBool(ZDOVars.s_tamed) });
        step("spawned");
        if (comp != null)
        {
            zdo.Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);   // "fed a moment ago"
            zdo.Set(ZDOVars.s_tameTimeLeft, 0f);
            // Both methods are looked up by name through reflection on every call.
            AccessTools.Method(typeof(Tameable), "TamingUpdate").Invoke(comp, null);
            step("TamingUpdate with no time left");
            AccessTools.Method(typeof(Tameable), "Tame").Invoke(comp, null);
            step("Tameable.Tame");
        }
        // This acts on every tameable within 20 m of the pet, not only this one.
        Tameable.TameAllInArea(pet.transform.position, 20f);
        step("TameAllInArea (the 'tame' console command)");
        ai?.MakeTame();
        step("MonsterAI.MakeTame");
        // Captured before SetTamed: blocked is true only when none of the paths above tamed the
        // pet.
        bool patched = pet.IsTamed();
        pet.SetTamed(true);                                                      // and the field itself (IsTamed reads it)
        bool unpatched = pet.IsTamed();
        ZNetScene.instance.Destroy(pet.gameObject);
        return new { prefab = prefabName, tameable = comp != null, blocked = !patched, tamedDirectly = unpatched, steps };
    }

    // ---------- photo mode ----------

    /// <summary>
    /// While a near distance is set, every simulation-distance lookup returns it (far stays 2).
    /// </summary>
    [HarmonyPatch(typeof(SimulationDistance), "GetSimulationDistance")]
    [HarmonyPostfix]
    private static void PhotoSimDistancePostfix(ref SimulationDistance __result)
    {
        // A near of 0 or less leaves the game's own result untouched.
        if (_photoSimNear > 0) __result = new SimulationDistance(_photoSimNear, 2, false);
    }

    /// <summary>Restores what the previous call hid, then hides vegetation renderers closer than <paramref name="near"/> metres to
    /// <paramref name="from"/> and (optionally) those within <paramref name="width"/> of the <paramref name="from"/>→<paramref name="to"/>
    /// ray, short of its far end. Returns the number hidden.</summary>
    private static int PhotoClear(Vector3 from, Vector3 to, float near, float width)
    {
        // Restoring first keeps the hidden set from piling up across calls; a call with neither
        // near nor width set just shows everything again.
        foreach (var r in _photoHidden) if (r != null) r.enabled = true;
        _photoHidden.Clear();
        if (near <= 0f && width <= 0f) return 0;
        var all = AccessTools.Field(typeof(ZNetScene), "m_instances").GetValue(ZNetScene.instance) as Dictionary<ZDO, ZNetView>;
        var dir = to - from;
        float len = dir.magnitude;
        foreach (var zv in all.Values)
        {
            if (zv == null) continue;
            var n = zv.gameObject.name;
            // The mod's own objects are skipped before the vegetation match, so a keyword in their
            // names cannot hide them.
            if (n.StartsWith("ValheimMMO")) continue;   // never health bars / indicators
            if (!System.Array.Exists(PhotoVegetation, k => n.Contains(k))) continue;
            var p = zv.transform.position;
            bool hit = Vector3.Distance(p, from) < near;
            // A ray of 1 m or less skips the corridor test and uses only the near radius, which
            // keeps len² away from zero.
            if (!hit && width > 0f && len > 1f)
            {
                // t is p's projection onto the from→to segment, clamped to 0..1. For example, with
                // from (0,0,0), to (10,0,0) and p (5,3,0), t = 50/100 = 0.5, the closest point is
                // (5,0,0) and the distance is 3.
                float t = Mathf.Clamp01(Vector3.Dot(p - from, dir) / (len * len));
                // The last 15% of the ray is left alone: on a 10 m ray, nothing beyond 8.5 m along
                // it is hidden.
                hit = t < 0.85f && Vector3.Distance(p, from + dir * t) < width;   // never the target's own spot
            }
            if (!hit) continue;
            // Only renderers that are currently enabled are disabled and recorded, so restoring
            // never turns on one that was already off.
            foreach (var r in zv.GetComponentsInChildren<Renderer>()) if (r.enabled) { r.enabled = false; _photoHidden.Add(r); }
        }
        // This counts renderers, not objects; one plant can contribute several.
        return _photoHidden.Count;
    }

    /// <summary>
    /// Scales the fog density <c>SetEnv</c> has just written by the photo fog factor.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    [HarmonyPostfix]
    private static void PhotoFogPostfix()
    {
        // Scale 1 leaves fog alone. Otherwise the factor applies to what SetEnv has just written,
        // so 0.5 halves the environment's density.
        if (_photoFog != 1f) RenderSettings.fogDensity *= _photoFog;
    }

    /// <summary>Re-asserts the photo LOD bias, shadow distance and camera far clip, which the game rewrites.</summary>
    private static void ApplyPhotoQuality()
    {
        // A lever of 0 or less leaves the game's value alone.
        if (_photoLod > 0f) QualitySettings.lodBias = _photoLod;
        if (_photoShadow > 0f) QualitySettings.shadowDistance = _photoShadow;
        if (_photoCamFar > 0f && GameCamera.instance != null)
        {
            var cam = GameCamera.instance.GetComponent<Camera>();
            if (cam != null) cam.farClipPlane = _photoCamFar;
        }
    }

    /// <summary>Called each Update: re-applies the photo quality levers and, in photo mode, keeps canvases and indicators hidden.</summary>
    public static void TickPhoto()
    {
        // The quality levers apply every frame, photo mode or not.
        if (_photoLod > 0f || _photoShadow > 0f || _photoCamFar > 0f) ApplyPhotoQuality();
        if (!_photoMode || Time.frameCount < _photoNext) return;
        // The canvas sweep runs on frame numbers that are multiples of 5.
        _photoNext = Time.frameCount - Time.frameCount % 5 + 5;
        foreach (var c in UnityEngine.Object.FindObjectsOfType<Canvas>())
            if (c.enabled) c.enabled = false;
        // Indicators are rescanned only every 15 frames.
        if (Time.frameCount % 15 == 0) HidePhotoIndicators();
    }

    /// <summary>
    /// The walk goes up to the root, so any descendant of a named indicator counts.
    /// </summary>
    private static bool IsPhotoIndicator(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            var n = t.name;
            foreach (var prefix in PhotoIndicatorNames) if (n.StartsWith(prefix)) return true;
        }
        return false;
    }

    internal static void HidePhotoIndicators()
    {
        foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (!r.enabled) continue;
            // && binds tighter than ||, so this hides any line renderer with a Sprites/ shader
            // wherever it sits, plus mesh, line and sprite renderers anywhere under an indicator.
            if (r is LineRenderer && r.sharedMaterial != null && r.sharedMaterial.shader != null && r.sharedMaterial.shader.name.StartsWith("Sprites/")
                || (r is MeshRenderer or LineRenderer or SpriteRenderer)
                    && IsPhotoIndicator(r.transform))
            {
                r.enabled = false;
                _photoIndicatorRenderers.Add(r);
            }
        }
        foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>())
        {
            if (!l.enabled) continue;
            if (IsPhotoIndicator(l.transform))
            {
                l.enabled = false;
                _photoIndicatorBehaviours.Add(l);
            }
        }
    }

    internal static void RestorePhotoIndicators()
    {
        // Destroyed objects compare equal to null and are skipped; the lists are emptied either
        // way.
        foreach (var r in _photoIndicatorRenderers) if (r != null) r.enabled = true;
        foreach (var b in _photoIndicatorBehaviours) if (b != null) b.enabled = true;
        _photoIndicatorRenderers.Clear();
        _photoIndicatorBehaviours.Clear();
    }

    /// <summary>
    /// Runs after GameCamera.LateUpdate: steps the flyby, then, while the free cam is on, stamps its position,
    /// rotation and field of view over the game's camera.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    [HarmonyPostfix]
    private static void FreeCamPostfix(GameCamera __instance)
    {
        // The flyby advances even when the free cam is off.
        FlyStep();
        if (!_freeCam) return;
        // As a postfix, this overrides the game's camera placement for the frame.
        __instance.transform.SetPositionAndRotation(_freeCamPos, Quaternion.Euler(_freeCamEuler));
        var cam = __instance.GetComponent<Camera>();
        if (cam != null) cam.fieldOfView = _freeCamFov;
        // Re-asserted after the game's camera update, within the same frame.
        ApplyPhotoQuality();
    }

    /// <summary>True when the verb was a photo or flyby command.</summary>
    private static bool TryHandlePhoto(string cmd, JObject args, out object? result)
    {
        result = null;
        switch (cmd)
        {
            case "photo_mode":  // force UI hidden on/off
                {
                // A missing or null "on" counts as on; only an explicit false ends photo mode.
                bool photo = args["on"]?.Value<bool?>() != false;
                _photoMode = photo;
                foreach (var c in UnityEngine.Object.FindObjectsOfType<Canvas>(true))
                {
                    // World-space canvases are hidden with the rest but left as they are when photo mode ends.
                    bool protect = c.renderMode == RenderMode.WorldSpace;
                    // Entering hides every canvas. Leaving enables every screen-space canvas,
                    // including ones that were off before, and leaves world-space canvases
                    // disabled.
                    if (!protect || photo) c.enabled = !photo;
                }
                // The player model is hidden through its private m_visual field.
                if (Me != null && HarmonyLib.Traverse.Create(Me).Field<GameObject>("m_visual").Value is GameObject v) v.SetActive(!photo);
                foreach (var m in UnityEngine.Object.FindObjectsOfType<ParticleMist>(true)) m.gameObject.SetActive(!photo);
                if (photo) HidePhotoIndicators(); else RestorePhotoIndicators();
                if (!photo)
                {
                    _freeCam = false;
                    // Leaving photo mode also drops the free cam and any running flyby.
                    FlyAbort();
                }
                result = new { on = photo };
                return true;
                }
            case "photo_distance":  // world/camera/quality levers
                {
                    if (args["near"] != null)
                    {
                        _photoSimNear = (int)args["near"];
                        // Push it now — to this ZNet and, on a server, to every peer. Far stays 2.
                        if (ZNet.instance is { } znet)
                        {
                            // A near of 0 or less reverts to the graphics-settings value instead
                            // of the photo override.
                            var synSim = _photoSimNear > 0 ? new SimulationDistance(_photoSimNear, 2, false) : GraphicsSettingsManager.Instance.GetSimulationDistance();
                            HarmonyLib.Traverse.Create(znet).Field("m_simulationDistance").SetValue(synSim);
                            // On a server, each peer's stored distance is overwritten as well.
                            if (znet.IsServer()) foreach (var peer in znet.GetPeers()) HarmonyLib.Traverse.Create(peer).Field("m_simulationDistance").SetValue(synSim);
                            znet.ApplySimulationDistance(synSim);
                            if (!znet.IsServer()) znet.SimulationDistanceServerHandshake();
                        }
                    }
                    if (args["camFar"] != null) _photoCamFar = (float)args["camFar"];
                    if (args["lod"] != null) _photoLod = (float)args["lod"];
                    if (args["shadow"] != null) _photoShadow = (float)args["shadow"];
                    ApplyPhotoQuality();
                    var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
                    var synced = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance() : default;
                    int loaded = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : 0;
                    int objs = ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : 0;
                    // Read back through reflection so the report puts what ZNet holds next to the
                    // settings and synced values.
                    var znetSim = HarmonyLib.Traverse.Create(ZNet.instance).Field("m_simulationDistance").GetValue<SimulationDistance>().NearSimulationDistance;
                    result = new
                    {
                        loaded, objects = objs, znetNear = znetSim,
                        settingsNear = GraphicsSettingsManager.Instance.GetSimulationDistance().NearSimulationDistance,
                        syncedNear = synced.NearSimulationDistance, syncedFar = synced.FarSimulationDistance, classic = synced.IsClassic,
                        camFar = cam != null ? cam.farClipPlane : 0f, lod = QualitySettings.lodBias, shadow = QualitySettings.shadowDistance
                    };
                    return true;
                }
            case "photo_clear":  // hide vegetation renderers in a ray's way
                {
                    // Missing coordinates default to 0; with neither near nor width, only the
                    // restore runs.
                    var a = new Vector3((float?)args["x"] ?? 0f, (float?)args["y"] ?? 0f, (float?)args["z"] ?? 0f);
                    var b = new Vector3((float?)args["tx"] ?? 0f, (float?)args["ty"] ?? 0f, (float?)args["tz"] ?? 0f);
                    result = new { hidden = PhotoClear(a, b, (float?)args["near"] ?? 0f, (float?)args["width"] ?? 0f) };
                    return true;
                }
            case "photo_fog":  // scale global fog density
                // A missing scale resets the factor to 1. The density reported here is the current
                // one; the new scale lands on the next SetEnv.
                _photoFog = (float?)args["scale"] ?? 1f;
                result = new { scale = _photoFog, density = RenderSettings.fogDensity };
                return true;
            case "photo_envs":  // list the environments and the biomes' environment weights
                result = new
                {
                    envs = System.Linq.Enumerable.Select(EnvMan.instance.m_environments, e => new { name = e.m_name, fogDay = e.m_fogDensityDay, fogMorning = e.m_fogDensityMorning, fogEvening = e.m_fogDensityEvening, wet = e.m_isWet, sunAngle = e.m_sunAngle }).ToArray(),
                    biomes = System.Linq.Enumerable.Select(EnvMan.instance.m_biomes, b => new { name = b.m_name, biome = b.m_biome, envs = System.Linq.Enumerable.Select(b.m_environments, x => x.m_environment + ":" + x.m_weight.ToString()).ToArray() }).ToArray(),
                };
                return true;
            case "ground":   // the ground height at x,z, plus what a downward raycast strikes
                {
                    // x and z are required. The ray starts at 2000 and reaches 4000 down, so it
                    // covers heights from 2000 to -2000.
                    var p = new Vector3((float)args["x"], 2000f, (float)args["z"]);
                    float zone = ZoneSystem.instance.GetGroundHeight(p);
                    bool hit = Physics.Raycast(p, Vector3.down, out var rh, 4000f, LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece"));
                    result = new { zone, hit = hit ? rh.point.y : -1f, collider = hit ? rh.collider.name : "" };
                    return true;
                }
            case "freecam":  // hold the camera at x,y,z aimed pitch/yaw until freecam {off: true}
                FlyAbort();  // one camera, one mode: arming the free cam always cancels a running flyby
                if ((bool?)args["off"] ?? false) { _freeCam = false; result = new { freecam = false }; }
                else
                {
                    _freeCam = true;
                    _freeCamPos = new Vector3((float)args["x"], (float)args["y"], (float)args["z"]);
                    // Roll is always 0; a missing pitch or yaw means 0.
                    _freeCamEuler = new Vector3((float?)args["pitch"] ?? 0f, (float?)args["yaw"] ?? 0f, 0f);
                    // Without fov, the previous field of view is kept.
                    if (args["fov"] != null) _freeCamFov = (float)args["fov"];
                    result = new { freecam = true, pos = new[] { _freeCamPos.x, _freeCamPos.y, _freeCamPos.z } };
                }
                return true;
            default: return TryHandleFlyby(cmd, args, out result);
        }
    }

    /// <summary>Commands for the player-facing photo mode: state, switch, toggle, nudge, shot, and a health tweak.</summary>
    private static bool TryHandlePhotoMode(string cmd, JObject args, out object? result)
    {
        result = null;
        switch (cmd)
        {
            case "photomode_state":
                result = ValheimMMO.Photo.PhotoMode.State(Me); return true;
            case "photomode_switch":
                // A missing "on" means on.
                ValheimMMO.Photo.PhotoMode.Force((bool?)args["on"] ?? true);
                result = new { on = ValheimMMO.Photo.PhotoMode.Enabled }; return true;
            case "photomode_toggle":
                {
                    // {on} asserts the target state instead of flipping: a double-fired beat cannot put it back.
                    bool? want = (bool?)args["on"];
                    string note = null!;
                    // With no "on" it flips. With "on" equal to the current state nothing runs,
                    // and refused stays null.
                    if (want == null || want.Value != ValheimMMO.Photo.PhotoMode.Active)
                        note = ValheimMMO.Photo.PhotoMode.Toggle(Me);
                    result = new { enabled = ValheimMMO.Photo.PhotoMode.Active, refused = note };
                    return true;
                }
            case "photomode_nudge":
                {
                    var p = ValheimMMO.Photo.PhotoMode.Nudge(Me,
                        new UnityEngine.Vector3((float)args["x"], (float)args["y"], (float)args["z"]));
                    result = new { x = p.x, y = p.y, z = p.z, state = ValheimMMO.Photo.PhotoMode.State(Me) };
                    return true;
                }
            case "photomode_shot":
                result = new { ok = ValheimMMO.Photo.PhotoMode.TakeShot() }; return true;
            case "photomode_hurt":
                {
                    float amount = (float?)args["amount"] ?? 10f;
                    // Health never drops below 1, so this cannot kill: at 5 health, 10 damage
                    // leaves 1.
                    Me.SetHealth(Mathf.Max(1f, Me.GetHealth() - amount));
                    result = new { health = Me.GetHealth() };
                    return true;
                }
        }
        return false;
    }

    // ---------- item rows ----------

    /// <summary>One wire row for one real item, derived from what the item carries.</summary>
    private static object? PieceRow(ItemDrop.ItemData? i)
    {
        // A null item yields a null row.
        if (i is null) return null;
        return new
        {
            src = i.m_dropPrefab ? i.m_dropPrefab.name : null,
            jslot = i.m_customData.TryGetValue("ValheimMMO.JewelrySlot", out var js) ? js : null,
            weight = ValheimMMO.Classes.ArmorWeights.Of(i).ToString(),
            armor = i.GetArmor(),
            rarity = ValheimMMO.Loot.LootRoller.GetRarity(i).ToString(),
            ilvl = ValheimMMO.Loot.LootRoller.ItemLevel(i),
            role = ValheimMMO.Loot.ItemRoles.RoleOf(i).ToString(),
            jkind = ValheimMMO.Loot.Jewelry.KindOf(i).ToString(),
            reforgeable = ValheimMMO.Loot.Reforge.BudgetProblem(i),
            stats = System.Linq.Enumerable.Where(System.Enum.GetValues(typeof(ValheimMMO.Stats.StatType)).Cast<ValheimMMO.Stats.StatType>(), st => ValheimMMO.Loot.LootRoller.GetItemStat(i, st) > 0f)
                       .ToDictionary(st => st.ToString(), st => ValheimMMO.Loot.LootRoller.GetItemStat(i, st)),
        };
    }
}
