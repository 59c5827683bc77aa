/*
 * Builds two networked prop prefabs by cloning vanilla pieces and turns pushed mechanic packets
 * into local messages, ground markers, lights, sounds and a temporary environment. Register must
 * run before Jotunn raises its vanilla-prefabs event; AddPrefabs then clones, strips and registers
 * each prop with a BossProp component that reads its name, hold time and colour from its ZDO and
 * reports use through a routed RPC. Tick must be called repeatedly: it registers RPC_Fx on each
 * new ZRoutedRpc instance, prunes Fires and re-evaluates the environment. RPC_Fx and UpdateSky
 * share the _sky state, and every received packet or prop use is appended to FxLog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Core;
using ValheimMMO.Raids;

namespace ValheimMMO.World
{
    /// <summary>
    /// Engine-level encounter mechanics on every client; the server only pushes
    /// small messages and states here, and clients ask for interactions.
    /// </summary>
    [HarmonyPatch]
    public static class BossMechanicsClient
    {
        /// <summary>
        /// Prefab names registered by AddPrefabs.
        /// </summary>
        public const string StonePrefab = "MMO_NornStone";
        public const string BodyPrefab = "MMO_FallenBody";
        /// <summary>
        /// ZDO key Start reads as an RGB vector; an absent value gives white, Vector3.one.
        /// </summary>
        public const string PropColorKey = "ValheimMMO.MechPropColor";

        /// <summary>
        /// Compared by reference in Tick, so a replacement RPC instance gets RPC_Fx registered
        /// again; reset to null while no instance exists.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Set only when AddProp finds no usable source prefab.
        /// </summary>
        public static string PropProblem;
        /// <summary>Recent mechanic FX received, for headless tests.</summary>
        public static readonly List<string> FxLog = new List<string>();
        /// <summary>
        /// Filled by the Fireplace Awake postfix; destroyed entries compare equal to null under
        /// Unity's overload and are pruned by Tick.
        /// </summary>
        public static readonly HashSet<Fireplace> Fires = new HashSet<Fireplace>();
        /// <summary>
        /// Attached to every cloned prop; all its data comes from the prop's ZDO, so a prop without
        /// a valid view shows an empty name and acts as a touch.
        /// </summary>
        public class BossProp : MonoBehaviour, Hoverable, Interactable
        {
            private ZNetView _nv;
            /// <summary>
            /// Negative means no press has started, and Interact then ignores hold calls.
            /// </summary>
            private float _holdStart = -1f;
            /// <summary>
            /// Ensures the completion phase 1 is sent at most once per press.
            /// </summary>
            private bool _sent;
            private Light _light;

            private void Awake()
            {
                _nv = GetComponent<ZNetView>();
                _light = GetComponentInChildren<Light>();
            }

            private void Start()
            {
                // Without a light or a valid ZDO the light keeps its prefab colour.
                if (_light == null || _nv == null || !_nv.IsValid()) return;
                Vector3 c = _nv.GetZDO().GetVec3(PropColorKey, Vector3.one);
                _light.color = new Color(c.x, c.y, c.z);
            }
            /// <summary>
            /// Null when the view is missing or invalid; every reader below treats null as no data.
            /// </summary>
            private ZDO Zdo => _nv != null && _nv.IsValid() ? _nv.GetZDO() : null;
            /// <summary>
            /// Seconds the use key must be held; zero or less makes the prop a single touch.
            /// </summary>
            private float Hold => Zdo?.GetFloat("ValheimMMO.MechPropHold", 0f) ?? 0f;

            public string GetHoverName() => Zdo?.GetString("ValheimMMO.MechPropName", "") ?? "";

            public string GetHoverText()
            {
                string name = GetHoverName();
                // Formats with no decimals, e.g. Hold 3.4 reads "(3 s)".
                string action = Hold > 0f ? string.Format("Hold to lay to rest ({0:0} s)", Hold)
                    : "Touch";
                string text = name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action;
                // Localize resolves the $KEY_Use token; without a localization instance the raw
                // text is returned.
                return Localization.instance == null ? text : Localization.instance.Localize(text);
            }

            public float GetHoverOffset() => 1.5f;

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                Player player = user as Player;
                // Only the local player can use a prop, and only when its ZDO exists.
                if (player == null || player != Player.m_localPlayer || Zdo == null) return false;
                float need = Hold;
                if (!hold)
                {
                    // A fresh press restarts the timer and re-arms phase 1, then always sends
                    // phase 0.
                    _holdStart = Time.time;
                    _sent = false;
                    Send(0);
                    if (need > 0f)
                        player.Message(MessageHud.MessageType.Center, "Laying " + GetHoverName()
                            .Replace("'s body", "") + " to rest... keep holding", 0, null);
                    // Touch props finish on the press; hold props report false until phase 1 is
                    // sent.
                    return need <= 0f;
                }
                // Hold calls do nothing for touch props, after phase 1, or without a recorded
                // press.
                if (need <= 0f || _sent || _holdStart < 0f) return false;
                // E.g. need 5 s, pressed at t=10: calls before t=15 return false, the first at or
                // after 15 sends phase 1.
                if (Time.time - _holdStart < need) return false;
                _sent = true;
                Send(1);
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

            /// <summary>Test driver: phase as if the local player held E for a moment.</summary>
            public bool TestUse(bool hold)
            {
                Player player = Player.m_localPlayer;
                if (!hold) return Interact(player, false, false);
                // Backdates the press so elapsed time exceeds Hold by at least 0.1 s; with Hold 5
                // at t=100 the start becomes at most 94.9.
                if (_holdStart < 0f) _holdStart = Time.time;
                _holdStart = Mathf.Min(_holdStart, Time.time - Hold - 0.1f);
                // Cleared so repeated test holds send phase 1 each time.
                _sent = false;
                return Interact(player, true, false);
            }

            public void Send(int phase)
            {
                if (ZRoutedRpc.instance == null || Zdo == null) return;
                // The routed call carries the prop's ZDO id and the phase, 0 for press and 1 for
                // completed hold.
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_BossPropUse", new object[] { Zdo.m_uid, phase });
                FxLog.Add("use|" + GetHoverName() + "|" + phase);
                // FxLog is capped at 60 entries by dropping the oldest.
                if (FxLog.Count > 60) FxLog.RemoveAt(0);
            }
        }

        public static void Register()
        {
            // If the event has already fired before this subscription, AddPrefabs never runs.
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
        }

        private static void AddPrefabs()
        {
            // Unsubscribes first so the props are added once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
            AddProp(StonePrefab, new[] { "stone_pillar", "stone_wall_2x1", "stone_wall_1x1" }, 1.0f);
            AddProp(BodyPrefab, new[] { "Player_tombstone", "stone_floor_2x2" }, 1.0f);
        }

        private static void AddProp(string name, string[] sources, float scale)
        {
            // Sources are tried in listed order; the first that exists and carries a ZNetView
            // wins, as the clone must be networked.
            GameObject source = sources.Select(s => PrefabManager.Instance.GetPrefab(s))
                .FirstOrDefault(g => g != null && g.GetComponent<ZNetView>() != null);
            if (source == null)
            {
                // On failure this prop is skipped, but the other AddProp call still runs.
                PropProblem = "no prefab to clone for " + name;
                Plugin.Log.LogError("Boss mechanics: " + PropProblem);
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, source);
            // Strip every gameplay component.
            foreach (Component c in clone.GetComponentsInChildren<Component>(true)
                .Where(c => c is WearNTear || c is TombStone || c is Container
                    || c is Floating || c is EffectArea || c is StaticPhysics
                    || (!(c is Piece) && (c is Interactable || c is Hoverable)))
                .ToArray())
                UnityEngine.Object.DestroyImmediate(c);
            foreach (Piece piece in clone.GetComponentsInChildren<Piece>(true).ToArray())
                UnityEngine.Object.DestroyImmediate(piece);
            Rigidbody body = clone.GetComponent<Rigidbody>();
            // Kinematic and gravity-free so the prop stays where it is spawned.
            if (body != null) { body.isKinematic = true; body.useGravity = false; }
            // Both callers pass 1, leaving the source size unchanged.
            clone.transform.localScale *= scale;
            clone.AddComponent<BossProp>();
            // Marked non-persistent so spawned props are not kept with the world.
            clone.GetComponent<ZNetView>().m_persistent = false;
            // On headless runs no light is added, so BossProp.Start finds none and skips
            // colouring.
            if (!Headless.Is)
            {
                GameObject glow = new GameObject("MMO_PropGlow");
                glow.transform.SetParent(clone.transform, false);
                glow.transform.localPosition = Vector3.up * 1.6f;
                Light l = glow.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 5f;
                l.intensity = 1.6f;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            Plugin.Log.LogInfo("Boss mechanics: " + name + " from " + source.name);
        }

        /// <summary>
        /// Harmony postfix recording each fireplace once its Awake has run.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), "Awake"), HarmonyPostfix]
        private static void Fireplace_Awake(Fireplace __instance) => Fires.Add(__instance);

        // ----- Client-side effects -----

        private static float _nextPrune;
        private static Material _lineMat;
        private static Sky _sky;
        /// <summary>
        /// Name of the environment currently forced, or null when none is.
        /// </summary>
        private static string _skyApplied;
        /// <summary>
        /// The m_debugEnv value from before the first override, restored once no environment is
        /// wanted.
        /// </summary>
        private static string _skyBefore;

        public static string SkyApplied => _skyApplied;

        public static void Tick()
        {
            // Losing the RPC instance drops registration and sky state so the next instance starts
            // fresh.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; _sky = null; _skyApplied = null; return; }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_BossFx", RPC_Fx);
            }
            if (Time.time >= _nextPrune)
            {
                // Pruning runs at most every 10 seconds.
                _nextPrune = Time.time + 10f;
                Fires.RemoveWhere(f => f == null);
            }
            UpdateSky();
        }

        /// <summary>
        /// Fields must be read in exactly this order to match the packet; all are read before any
        /// return, so every packet is logged.
        /// </summary>
        private static void RPC_Fx(long sender, ZPackage pkg)
        {
            string kind = pkg.ReadString();
            Vector3 from = pkg.ReadVector3();
            Vector3 dir = pkg.ReadVector3();
            float value = pkg.ReadSingle();
            float scale = pkg.ReadSingle();
            Vector3 color = pkg.ReadVector3();
            string text = pkg.ReadString();
            string fx = pkg.ReadString();
            string sfx = pkg.ReadString();
            ZDOID netId = pkg.ReadZDOID();

            FxLog.Add(kind + "|" + text);
            if (FxLog.Count > 60) FxLog.RemoveAt(0);
            // Test servers, a missing ZNet and dedicated servers stop here, after logging and
            // before any visuals or sounds.
            if (TestBridge.IsServer || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            Color col = new Color(color.x, color.y, color.z);
            switch (kind)
            {
                case "banner":
                    Message(MessageHud.MessageType.Center, text, col); break;
                case "note":
                    Message(MessageHud.MessageType.TopLeft, text, col); break;
                case "ring":
                    // For rings value is the radius and scale the lifetime in seconds.
                    Ring(from, value, scale, col, null); break;
                case "line":
                    // dir is used as the line's far end point, not a direction.
                    Line(from, dir, netId, scale, col); break;
                case "glow":
                    Glow(from, value, scale, col); break;
                case "mark":
                    Mark(netId, from, value, scale, col); break;
                case "cone":
                    float degrees;
                    // The cone width in degrees travels in text, parsed culture-independently;
                    // unparsable text gives 90.
                    Cone(from, dir, value, scale, col, float.TryParse(text, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out degrees) ? degrees : 90f);
                    break;
                case "env":
                    // text lists environment names split by '|', from is the centre, value the
                    // radius and scale the duration; empty names or a zero, negative or NaN
                    // duration clear the sky.
                    _sky = string.IsNullOrEmpty(text) || !(scale > 0f) ? null
                        : new Sky { Names = text, At = from, Radius = value, Until = Time.time + scale };
                    // Applied immediately instead of waiting for the next Tick.
                    UpdateSky();
                    break;
            }
            // Sounds and heavier effects ride along on any of the above kinds.
            Play(fx, sfx, from);
        }

        private static void Message(MessageHud.MessageType type, string text, Color color)
        {
            // Nothing is shown without a HUD or with empty text.
            if (MessageHud.instance == null || string.IsNullOrEmpty(text)) return;
            // Colour becomes a rich-text hex tag, e.g. (1, 0.5, 0) gives FF8000.
            MessageHud.instance.ShowMessage(type,
                "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>",
                0, null, false, true);
        }

        private static void Play(string fx, string sfx, Vector3 at)
        {
            // Comma-separated lists; blank entries are skipped, so "a, ,b" plays a and b. Effects
            // pass a null sound, sounds a null effect.
            foreach (string name in (fx ?? "").Split(',').Where(x => x.Trim().Length > 0))
                RaidClient.PlayFx(name.Trim(), null, at);
            foreach (string name in (sfx ?? "").Split(',').Where(x => x.Trim().Length > 0))
                RaidClient.PlayFx(null, name.Trim(), at);
        }

        /// <summary>Applies the pushed environment while the local player is inside
        /// its radius, and restores the previous one once it ends.</summary>
        private static void UpdateSky()
        {
            EnvMan env = EnvMan.instance;
            Player me = Player.m_localPlayer;
            if (env == null) return;
            string want = null;
            // An environment is wanted only while the sky is unexpired and the player is within
            // its radius on the XZ plane; the first listed name RaidClient accepts wins, so "A|B"
            // with A unknown picks B.
            if (_sky != null && Time.time < _sky.Until && me != null
                && Utils.DistanceXZ(me.transform.position, _sky.At) <= _sky.Radius)
                want = _sky.Names.Split('|').Select(n => n.Trim())
                    .FirstOrDefault(n => n.Length > 0 && RaidClient.HasEnvironment(n));
            // Expiry clears the sky, so a later check restores the old environment.
            if (_sky != null && Time.time >= _sky.Until) _sky = null;
            // No change means nothing is written.
            if (want == _skyApplied) return;
            if (want != null)
            {
                // Saved only on the first override, so switching between two pushed environments
                // still restores the original.
                if (_skyApplied == null) _skyBefore = env.m_debugEnv ?? "";
                env.m_debugEnv = want;
            }
            else env.m_debugEnv = _skyBefore ?? "";
            _skyApplied = want;
        }

        /// <summary>Cast bar text for the mechanic a character is casting.
        /// Returns null when none is in flight.</summary>
        public static string CastLine(Character c)
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            // Expected format is name|endTimeSeconds|progress.
            string v = nv != null && nv.IsValid() ? nv.GetZDO().GetString("ValheimMMO.MechCast", "") : "";
            if (v.Length == 0) return null;
            string[] p = v.Split('|');
            double until;
            // Needs three parts and a parsable end time; anything else shows no bar.
            if (p.Length < 3 || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out until))
                return null;
            // The end time is compared with network time when ZNet exists, otherwise with local
            // Time.time.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            float remain = (float)(until - now);
            if (remain <= 0f) return null;
            float progress;
            progress = float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out progress) ? progress : 0;
            // E.g. progress 0.37 gives n=4, drawing "||||......" and 37%; a remaining 2.34 shows
            // as 2.3s.
            int n = Mathf.Clamp(Mathf.RoundToInt(progress * 10), 0, 10);
            return string.Format("<color=#c890ff>{0} {1:0.0}s</color>  <color=#ffd060>[{2}{3}] {4}%</color>",
                p[0], remain, new string('|', n), new string('.', 10 - n),
                Mathf.RoundToInt(progress * 100));
        }

        /// <summary>
        /// Created lazily; if neither shader is found it stays null, so Ring draws only its light
        /// and Line and Cone draw nothing.
        /// </summary>
        private static Material LineMat
        {
            get
            {
                if (_lineMat != null) return _lineMat;
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply");
                if (sh != null) _lineMat = new Material(sh);
                return _lineMat;
            }
        }

        private static GameObject Ring(Vector3 at, float radius, float seconds, Color color, Transform follow)
        {
            GameObject ring = new GameObject("MMO_BossRing");
            // With a follow target the ring is parented and moves with it; otherwise it stays at a
            // fixed world point.
            if (follow != null)
            {
                ring.transform.SetParent(follow, false);
                ring.transform.localPosition = Vector3.up * 0.15f;
            }
            else ring.transform.position = at + Vector3.up * 0.15f;
            // Radii of 0.1 or less get no circle, only the light.
            if (LineMat != null && radius > 0.1f)
            {
                LineRenderer lr = ring.AddComponent<LineRenderer>();
                lr.material = LineMat;
                lr.useWorldSpace = false;
                lr.loop = true;
                // Width scales with radius: radius 5 gives 0.15, radius 20 clamps to 0.35.
                lr.widthMultiplier = Mathf.Clamp(radius * 0.03f, 0.08f, 0.35f);
                lr.startColor = lr.endColor = color;
                const int segments = 64;
                lr.positionCount = segments;
                for (int i = 0; i < segments; i++)
                {
                    // 64 evenly spaced points; loop closes the last one back to the first.
                    float a = i * Mathf.PI * 2f / segments;
                    lr.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
                }
            }
            // Light is what reads at night; lines alone vanish against the dark.
            GameObject glow = new GameObject("MMO_BossRingLight");
            glow.transform.SetParent(ring.transform, false);
            glow.transform.localPosition = Vector3.up * 1.2f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = Mathf.Max(3f, radius * 1.3f);
            light.intensity = 2.5f;
            ring.AddComponent<Pulse>().Until = Time.time + seconds;
            // Lives at least 0.3 s plus 0.2 s, so the Pulse speed-up near Until is visible before
            // removal.
            UnityEngine.Object.Destroy(ring, Mathf.Max(0.3f, seconds) + 0.2f);
            return ring;
        }

        private static void Line(Vector3 from, Vector3 to, ZDOID target, float seconds, Color color)
        {
            if (LineMat == null) return;
            GameObject line = new GameObject("MMO_BossLine");
            LineRenderer lr = line.AddComponent<LineRenderer>();
            lr.material = LineMat;
            lr.widthMultiplier = 0.18f;
            lr.startColor = lr.endColor = color;
            lr.positionCount = 2;
            lr.SetPosition(0, from + Vector3.up * 0.4f);
            lr.SetPosition(1, to + Vector3.up * 0.4f);
            // When the target is found, FollowLine moves the far end to it each frame; otherwise
            // the line stays static.
            GameObject live = target.IsNone() || ZNetScene.instance == null ? null
                : ZNetScene.instance.FindInstance(target);
            if (live != null) line.AddComponent<FollowLine>().Target = live.transform;
            // Minimum lifetime is 0.2 seconds.
            UnityEngine.Object.Destroy(line, Mathf.Max(0.2f, seconds));
        }

        private static void Glow(Vector3 at, float radius, float seconds, Color color)
        {
            // Object initializer places the light at the given point.
            GameObject go = new GameObject("MMO_BossGlow") { transform = { position = at } };
            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = Mathf.Max(2f, radius * 1.6f);
            light.intensity = 3f;
            go.AddComponent<Pulse>().Until = Time.time + seconds;
            UnityEngine.Object.Destroy(go, Mathf.Max(0.3f, seconds));
        }

        /// <summary>Ground sector, <paramref name="degrees"/> wide, centred on
        /// the heading of <paramref name="at"/> -> <paramref name="to"/>.</summary>
        private static void Cone(Vector3 at, Vector3 to, float radius, float seconds, Color color, float degrees)
        {
            if (LineMat == null || radius <= 0.1f) return;
            GameObject cone = new GameObject("MMO_BossCone");
            cone.transform.position = at + Vector3.up * 0.15f;
            Vector3 dir = to - at;
            dir.y = 0f;
            // A near-zero horizontal direction falls back to +Z; the heading is measured in the XZ
            // plane from +X toward +Z.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            float heading = Mathf.Atan2(dir.z, dir.x);
            // Width clamped to 10..359 degrees and halved to radians, e.g. 90 gives 45 degrees
            // either side.
            float half = Mathf.Clamp(degrees, 10f, 359f) * 0.5f * Mathf.Deg2Rad;
            LineRenderer lr = cone.AddComponent<LineRenderer>();
            lr.material = LineMat;
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.widthMultiplier = Mathf.Clamp(radius * 0.03f, 0.1f, 0.35f);
            lr.startColor = lr.endColor = color;
            const int edge = 32;
            // One apex plus 33 arc points; loop closes the outline back to the apex.
            lr.positionCount = edge + 2;
            lr.SetPosition(0, Vector3.zero);
            for (int i = 0; i <= edge; i++)
            {
                // i=0 lands on heading minus half, i=32 on heading plus half.
                float a = heading - half + (2f * half) * i / edge;
                lr.SetPosition(i + 1, new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }
            // Three fainter spokes at quarter steps across the arc; the middle one, i=2, lies on
            // the heading.
            for (int i = 1; i <= 3; i++)
            {
                GameObject spoke = new GameObject("Spoke");
                spoke.transform.SetParent(cone.transform, false);
                LineRenderer sp = spoke.AddComponent<LineRenderer>();
                sp.material = LineMat;
                sp.useWorldSpace = false;
                sp.widthMultiplier = lr.widthMultiplier * 0.6f;
                Color faint = color;
                faint.a *= 0.5f;
                sp.startColor = sp.endColor = faint;
                float a = heading - half + (2f * half) * i / 4f;
                sp.positionCount = 2;
                sp.SetPosition(0, Vector3.zero);
                sp.SetPosition(1, new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }
            // Light along the heading, behind the lines, so it reads at night.
            GameObject glow = new GameObject("MMO_BossConeLight");
            glow.transform.SetParent(cone.transform, false);
            // Light sits halfway out along the heading.
            Vector3 mid = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * radius * 0.5f;
            glow.transform.localPosition = mid + Vector3.up * 1.2f;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = Mathf.Max(3f, radius);
            light.intensity = 2.5f;
            cone.AddComponent<Pulse>().Until = Time.time + seconds;
            UnityEngine.Object.Destroy(cone, Mathf.Max(0.3f, seconds) + 0.2f);
        }

        /// <summary>Marks a living actor, by netid when we can see it nearby.</summary>
        private static void Mark(ZDOID target, Vector3 at, float radius, float seconds, Color color)
        {
            GameObject live = target.IsNone() || ZNetScene.instance == null ? null
                : ZNetScene.instance.FindInstance(target);
            // Radius is at least 1; the ring follows the target when it is loaded nearby.
            Ring(at, Mathf.Max(1f, radius), seconds, color,
                live != null ? live.transform : null);
        }

        private sealed class Sky
        {
            public string Names;
            public Vector3 At;
            public float Radius, Until;
        }

        /// <summary>
        /// Every caller adds its Light before Pulse, so Awake captures that light's intensity as
        /// the base.
        /// </summary>
        private class Pulse : MonoBehaviour
        {
            public float Until;
            private Light _light;
            private float _base;
            private void Awake()
            {
                _light = GetComponentInChildren<Light>();
                _base = _light != null ? _light.intensity : 2f;
            }
            private void Update()
            {
                if (_light == null) return;
                // Flickers at rate 14 in the last 1.5 seconds and 6 before, between 0.55 and 1.0
                // of the base intensity.
                float rate = Mathf.Max(0f, Until - Time.time) < 1.5f ? 14f : 6f;
                _light.intensity = _base * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * rate)));
            }
        }

        private class FollowLine : MonoBehaviour
        {
            public Transform Target;
            private LineRenderer _lr;
            /// <summary>
            /// Line adds its LineRenderer before this component, so Awake finds it.
            /// </summary>
            private void Awake() { _lr = GetComponent<LineRenderer>(); }
            private void Update()
            {
                // Once the target is destroyed the end point stops moving and keeps its last
                // position.
                if (Target != null && _lr != null) _lr.SetPosition(1, Target.position + Vector3.up * 0.4f);
            }
        }
    }
}
