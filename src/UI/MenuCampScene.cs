using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.UI
{
    // The live scene behind the main menu: a camp your character has discovered, built from its
    // own plan with its fires burning, while the menu's camera circles it slowly. When it cannot
    // be built (no plan, no prefabs at the menu, no camera) it says why and MenuBackdrop's stills
    // stand in. Nothing it makes is networked: the pieces are plain copies under one root.
    public static class MenuCampScene
    {
        const float DegreesPerSecond = 3f, DefaultDist = 30f, Height = 0.45f;
        const int MaxPieces = 600;

        struct Spot { public string Prefab; public Vector3 Pos; public Quaternion Rot; }

        static GameObject _root;
        static Camera _cam;
        static Vector3 _camPos;
        static Quaternion _camRot;
        static Vector3 _origin;
        static string _camp, _forced, _why;
        static float _angle, _dist = DefaultDist;
        static float? _forcedAngle, _forcedDist;
        static int _pieces, _missing;
        static bool _failed;

        /// <summary>True when the live scene could not be built; the stills show instead.</summary>
        public static bool Failed => _failed;

        /// <summary>Runs every menu frame: builds the scene when the menu wants it, turns the camera, tears down when not wanted.</summary>
        public static void Tick(FejdStartup fejd, bool want)
        {
            if (!want)
            {
                Release();
                return;
            }
            if (_failed) return;
            if (_root == null && !Build()) return;
            if (_cam == null) { Fail("the menu camera is gone"); return; }
            if (_forcedAngle == null) _angle = (_angle + DegreesPerSecond * Time.unscaledDeltaTime) % 360f;
            Vector3 offset = Quaternion.Euler(0f, _angle, 0f) * new Vector3(0f, _dist * Height, -_dist);
            _cam.transform.position = _origin + offset;
            _cam.transform.LookAt(_origin + Vector3.up * 2f);
        }

        /// <summary>Test rig: show this camp (null: back to the discovered ones), from this angle and distance.</summary>
        public static void Force(string camp, float? angle, float? dist)
        {
            _forced = camp;
            _forcedAngle = angle;
            _forcedDist = dist;
            if (angle != null) _angle = angle.Value;
            _dist = dist ?? DefaultDist;
            Release();
            _failed = false;
        }

        public static object Report()
        {
            return new
            {
                running = _root != null,
                failed = _failed,
                why = _why,
                camp = _camp,
                forced = _forced,
                pieces = _pieces,
                missing = _missing,
                angle = Mathf.Round(_angle),
                dist = _dist
            };
        }

        /// <summary>The menu is leaving: the scene goes with it, and the next menu tries afresh.</summary>
        public static void OnMenuDestroyed()
        {
            Release();
            _failed = false;
            _why = null;
        }

        static bool Build()
        {
            try
            {
                _cam = Camera.main;
                if (_cam == null) return Fail("no menu camera");
                _camPos = _cam.transform.position;
                _camRot = _cam.transform.rotation;
                string camp = _forced ?? MenuBackdrop.KnownCamps().OrderBy(c => c == "starter" ? 1 : 0).ThenBy(c => c, StringComparer.Ordinal)
                    .FirstOrDefault(c => CampBuilder.Plan(c) != null);
                TownPlan plan = camp == null ? null : CampBuilder.Plan(camp);
                if (plan == null) return Fail("no camp plan for " + (camp ?? "any discovered camp"));
                _camp = camp;
                Vector3 forward = _cam.transform.forward;
                forward.y = 0f;
                if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
                _origin = _camPos + forward.normalized * (_forcedDist ?? DefaultDist) + Vector3.down * 2f;

                _root = new GameObject("ValheimMMO_MenuCampScene");
                _pieces = _missing = 0;
                var specs = new List<Spot>();
                try
                {
                    CampBuild build = TownBuilder.Expand(plan, camp, _origin, CampBuilder.ThemeName(camp), null);
                    foreach (PieceSpec p in build.Pieces)
                        if (string.IsNullOrEmpty(p.Key)) specs.Add(new Spot { Prefab = p.Prefab, Pos = p.Pos, Rot = p.Rot });
                }
                catch (Exception e)
                {
                    // Without the world's ground the full build may not expand; the plan's props
                    // and a fire in the middle still make a camp.
                    Plugin.Log.LogInfo("MenuCampScene: " + camp + " laid out from its props only: " + e.Message);
                    specs.Add(new Spot { Prefab = "fire_pit", Pos = _origin, Rot = Quaternion.identity });
                    foreach (PropDef p in plan.props)
                        if (string.IsNullOrEmpty(p.key))
                            specs.Add(new Spot { Prefab = p.p, Pos = _origin + new Vector3(p.x, p.y, p.z), Rot = Quaternion.Euler(0f, p.yaw, 0f) });
                }
                bool was = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;   // copies, not world objects: no ZDOs
                try
                {
                    foreach (Spot s in specs.Take(MaxPieces))
                    {
                        GameObject prefab = Prefab(s.Prefab);
                        if (prefab == null) { _missing++; continue; }
                        UnityEngine.Object.Instantiate(prefab, s.Pos, s.Rot, _root.transform);
                        _pieces++;
                    }
                }
                finally { ZNetView.m_forceDisableInit = was; }
                if (_pieces == 0) return Fail("none of " + camp + "'s " + specs.Count + " pieces exist at the menu");
                _angle = _forcedAngle ?? 0f;
                _why = null;
                Plugin.Log.LogInfo($"MenuCampScene: {camp}, {_pieces} pieces ({_missing} missing)");
                return true;
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        static GameObject Prefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (string part in name.Split('|'))
            {
                GameObject go = null;
                try { go = PrefabManager.Cache.GetPrefab<GameObject>(part.Trim()); } catch { }
                if (go != null) return go;
            }
            return null;
        }

        static bool Fail(string why)
        {
            _why = why;
            _failed = true;
            Plugin.Log.LogInfo("MenuCampScene: no live scene (" + why + "); the stills stand in");
            Release();
            return false;
        }

        static void Release()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            if (_cam != null)
            {
                _cam.transform.position = _camPos;
                _cam.transform.rotation = _camRot;
            }
            _cam = null;
            _pieces = 0;
        }
    }
}
