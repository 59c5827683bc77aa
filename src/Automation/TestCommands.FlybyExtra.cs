using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

using Object = UnityEngine.Object;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        // ---------------- camera flight ----------------

        // Once per frame: advances path playback and writes the free camera pose.
        // PATH PLAYBACK (flyby): a spline drives the pose until its duration runs out. Flown by arc
        // length, so the camera travels at constant speed however unevenly the control points are spaced.
        private static void FlyStep()
        {
            if (!_flyActive) return;
            if (Player.m_localPlayer == null) { _flyActive = _flyPlaying = false; _flyCarry = _flySaved = false; RecStop("logged out"); return; }
            // While recording along the path, every recorded frame advances the path by exactly 1/fps,
            // so the file plays back at the right speed however slowly the game ran.
            bool recFly = _recording && _recWithPath;
            // Outside recording, a long hitch is capped at 0.25 s, so the camera does not jump a
            // big stretch of path in one frame.
            float dt = recFly ? 1.0f / _recFps : Mathf.Min(Time.unscaledDeltaTime, .25f);
            if (_flyPlaying)
            {
                // HOLD THE PATH while the area around the camera is not loaded yet, so the playback does not
                // race ahead through unloaded terrain.
                bool advance = true;
                if (_flyHoldForLoad)
                {
                    if (recFly || Time.frameCount >= _flyNextCheck)
                    {
                        // Checks happen every third frame; while recording, every frame is
                        // checked, because each frame is written.
                        _flyNextCheck = Time.frameCount + 3;            // a few checks a second is plenty
                        // While recording, the active area has to be loaded as well, not just the area at the camera.
                        _flyAreaReady = (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(_freeCamPos))
                                     && (!recFly || ZoneSystem.instance == null || ZoneSystem.instance.IsActiveAreaLoaded());
                    }
                }
                // A hold lasts at most _flyMaxStall seconds. _flyStallNow is only reset once the
                // area reports ready, so after a stall times out the path keeps moving until the
                // area is ready again. A stall is counted once, on its first held frame.
                if (_flyHoldForLoad && !_flyAreaReady && _flyStallNow < _flyMaxStall)
                { if (_flyStallNow == 0f) _flyStalls++;
                _flyStallNow += dt; _flyStalledTotal += dt; advance = false; }
                else if (_flyAreaReady) _flyStallNow = 0f;
                // A held frame is not written while recording, so the file never shows the camera
                // standing still during a load.
                if (advance) _flyElapsed += dt; else if (recFly) _recSkipFrame = true;
                if (_flyElapsed >= _flySeconds)
                {
                    // Looping keeps the overshoot, e.g. 10.3 s on a 10 s path resumes at 0.3 s. A
                    // zero duration restarts at 0.
                    if (_flyLoop) _flyElapsed = _flySeconds > 0 ? _flyElapsed % _flySeconds : 0;
                    else { _flyElapsed = _flySeconds; _flyPlaying = false; }
                }
                Vector3 pos; Vector3 euler; float fov;
                // A zero duration shows the end pose.
                FlyPose(_flySeconds > 0 ? _flyElapsed / _flySeconds : 1f, out pos, out euler, out fov);
                _freeCamPos = pos; _freeCamEuler = euler; _freeCamFov = fov;
            }
            ProbeAdvance();
            // This is set even after playback stops, so the camera stays on the last pose.
            _freeCam = true;                                              // keep it holding at the end
            if (_flyCarry) FlyCarryMove(_freeCamPos);
        }

        private static int FlySegments
        {
            get
            {
                if (_flyKeys.Count <= 1) return 0;
                return _flyClosed ? _flyKeys.Count : _flyKeys.Count - 1;
            }
        }

        private static FlyKey FlyAt(int i)
        {
            int n = _flyKeys.Count;
            // Double modulo so negative indices wrap as well, e.g. i = -1 with 4 keys gives key 3.
            if (_flyClosed) return _flyKeys[((i % n) + n) % n];
            if (i >= 0 && i < n) return _flyKeys[i];
            // Open path past an end: reflect so the first/last segment keeps a proper curve.
            FlyKey end = i < 0 ? _flyKeys[0] : _flyKeys[n - 1];
            // With a single key, inner and end are the same key, so the reflection returns that
            // key unchanged.
            FlyKey inner = i < 0 ? _flyKeys[Mathf.Min(1, n - 1)] : _flyKeys[Mathf.Max(0, n - 2)];
            return new FlyKey
            {
                Pos = 2f * end.Pos - inner.Pos,
                Yaw = 2f * end.Yaw - inner.Yaw,
                Pitch = 2f * end.Pitch - inner.Pitch,
                Fov = 2f * end.Fov - inner.Fov
            };
        }

        // Walks every spline segment and records how far along the path each sample is, so the path
        // can then be played back at a constant speed.
        private static void FlyBuildArc()
        {
            _flyArcLen.Clear(); _flyArcParam.Clear();
            int segs = FlySegments;
            // The leading 0 entry gives the search a lower bound. With no segments it is the only
            // entry, which is why ProbeAdvance needs at least 2.
            _flyArcLen.Add(0f); _flyArcParam.Add(0f);
            if (segs == 0) return;
            Vector3 prev = FlySplinePos(0, 0f);
            float acc = 0f;
            for (int s = 0; s < segs; s++)
            {
                for (int i = 1; i <= FlySamplesPerSegment; i++)
                {
                    float u = i / 48f;
                    Vector3 p = FlySplinePos(s, u);
                    acc += Vector3.Distance(prev, p);        // straight-line approximation between samples
                    prev = p;
                    _flyArcLen.Add(acc);
                    // The parameter is s + u. The last sample of a segment (s + 1) equals the
                    // first of the next, so the lookup stays continuous at boundaries.
                    _flyArcParam.Add(s + u);
                }
            }
        }

        private static void FlyPose(float t, out Vector3 pos, out Vector3 euler, out float fov)
        {
            if (_flyKeys.Count == 1 || FlySegments == 0)
            {
                FlyKey only = _flyKeys[0];
                pos = only.Pos;
                euler = new Vector3(only.Pitch, only.Yaw, 0f);
                fov = only.Fov;
                FlyApplyLookAt(pos, ref euler);
                return;
            }
            float et = FlyEase(Mathf.Clamp01(t));
            float total = _flyArcLen[_flyArcLen.Count - 1];
            _flyLastDist = et * total;          // for the probe: how far along the camera has got
            float seg;              // position in segments, for reading the keys
            // When every key sits at one point the path has no length, so time is split evenly
            // across segments instead.
            if (total < .01f) seg = et * FlySegments;
            else
            {
                float want = et * total;
                int lo = 0, hi = _flyArcLen.Count - 1;
                // This needs _flyArcLen to never decrease, which holds because every added
                // distance is >= 0. It leaves arc[lo] < want <= arc[hi].
                while (hi - lo > 1) { int mid = (lo + hi) / 2; if (_flyArcLen[mid] < want) lo = mid; else hi = mid; }
                float span = _flyArcLen[hi] - _flyArcLen[lo];
                float frac = span > 1e-5f ? (want - _flyArcLen[lo]) / span : 0f;
                seg = Mathf.Lerp(_flyArcParam[lo], _flyArcParam[hi], frac);
            }
            // At the very end, seg equals FlySegments exactly. The clamp maps that to the last
            // segment with u = 1 rather than an index past the end.
            int s = Mathf.Clamp(Mathf.FloorToInt(seg), 0, FlySegments - 1);
            float u = Mathf.Clamp01(seg - s);
            pos = FlySplinePos(s, u);
            FlyKey k0 = FlyAt(s - 1), k1 = FlyAt(s), k2 = FlyAt(s + 1), k3 = FlyAt(s + 2);
            // On a closed path, the segment that wraps back to the first key unwraps the next
            // keys' yaw relative to k1. For example, 350 then 10 becomes 350 then 370, so the turn
            // is 20 degrees, not 340. Mathf.Repeat below folds the result back into 0..360.
            if (_flyClosed && s + 1 >= _flyKeys.Count)
            {
                k2.Yaw = k1.Yaw + Mathf.DeltaAngle(k1.Yaw, k2.Yaw);
                k3.Yaw = k2.Yaw + Mathf.DeltaAngle(k2.Yaw, k3.Yaw);
            }
            else if (_flyClosed && s + 2 >= _flyKeys.Count) k3.Yaw = k2.Yaw + Mathf.DeltaAngle(k2.Yaw, k3.Yaw);
            // On the first segment of a closed path, the previous key is the last one, so its yaw
            // is unwrapped the same way.
            if (_flyClosed && s == 0) k0.Yaw = k1.Yaw + Mathf.DeltaAngle(k1.Yaw, k0.Yaw);
            float yaw = FlyCr(k0.Yaw, k1.Yaw, k2.Yaw, k3.Yaw, u);
            // Pitch stays short of straight up or down, and fov stays in range, because the spline
            // can overshoot the key values between keys.
            float pitch = Mathf.Clamp(FlyCr(k0.Pitch, k1.Pitch, k2.Pitch, k3.Pitch, u), -89f, 89f);
            fov = Mathf.Clamp(FlyCr(k0.Fov, k1.Fov, k2.Fov, k3.Fov, u), 10f, 120f);
            euler = new Vector3(pitch, Mathf.Repeat(yaw, 360f), 0f);
            FlyApplyLookAt(pos, ref euler);
        }

        // A look_at target overrides aim entirely: the camera can keep whatever line it was given and
        // still face the point the whole time. Pitch is wrapped into [-180, 180].
        private static void FlyApplyLookAt(Vector3 pos, ref Vector3 euler)
        {
            if (!_flyLookAt.HasValue) return;
            Vector3 dir = _flyLookAt.Value - pos;
            // With the target almost at the camera there is no usable direction, so the keyed aim
            // is kept.
            if (dir.sqrMagnitude < 1e-4f) return;
            Vector3 e = Quaternion.LookRotation(dir.normalized).eulerAngles;
            // eulerAngles returns 0..360, so a pitch of 350 becomes -10, matching the signed pitch
            // used by the keys.
            euler = new Vector3(e.x > 180f ? e.x - 360f : e.x, e.y, 0f);
        }

        // Remaps 0..1 time through the ease curve, so the camera accelerates out of the first key and
        // settles into the last one instead of starting at full speed. "hermite" keeps zero velocity at
        // both ends.
        private static float FlyEase(float t)
        {
            string ease = _flyEase;
            if (ease == "linear") return t;
            if (ease == "sine") return .5f - .5f * Mathf.Cos(t * Mathf.PI);
            float r = _flyRamp;                  // "hermite" / "stop"
            // Accelerate over the first ramp, hold full speed, decelerate over the last ramp.
            float sc = 1f / (1f - r);
            float u;                             // distance fraction travelled
            // Example with r = 0.25, so sc = 4/3: t = 0.25 gives u ≈ 0.167, t = 0.5 gives u = 0.5,
            // and t = 1 gives u = 1. The scale makes the full-speed stretch cover exactly the
            // remaining distance.
            if (t < r) u = sc * t * t / (2f * r);
            else if (t > 1f - r) u = 1f - sc * (1f - t) * (1f - t) / (2f * r);
            else u = sc * (r / 2f + (t - r));
            return u;
        }

        // Centripetal Catmull-Rom: alpha 0.5 removes the cusps and self-intersections the plain
        // version produces on uneven point spacing. Falls back to a straight lerp when the knots
        // are (nearly) equal, otherwise the segment is ill-defined and dividing by zero garbles it.
        private static Vector3 FlySplinePos(int seg, float u)
        {
            return FlyCentripetal(FlyAt(seg - 1).Pos, FlyAt(seg).Pos, FlyAt(seg + 1).Pos, FlyAt(seg + 2).Pos, u);
        }

        private static Vector3 FlyCentripetal(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
        {
            const float alpha = 0.5f;                        // centripetal parameterisation
            // The knot spacing is the square root of the distance, e.g. 4 m apart gives 2. The
            // 0.0001 floor keeps every divisor below nonzero when two points coincide.
            float Knot(Vector3 a, Vector3 b) => Mathf.Max(Mathf.Pow((b - a).sqrMagnitude, alpha * 0.5f), 0.0001f);
            float t0 = 0f, t1 = t0 + Knot(p0, p1), t2 = t1 + Knot(p1, p2), t3 = t2 + Knot(p2, p3);
            // Only the p1..p2 spacing is tested here; the outer spacings already rely on the floor
            // in Knot.
            if (t2 - t1 < 0.001f) return Vector3.Lerp(p1, p2, u);    // near-duplicate knots: lerp
            float t = Mathf.Lerp(t1, t2, u);
            Vector3 a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
            Vector3 a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
            Vector3 a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
            Vector3 b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
            Vector3 b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
            return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
        }

        // Plain (uniform) Catmull-Rom; yaw is pre-unwrapped in FlyPose on closed paths so no frame
        // swings the long way round.
        private static float FlyCr(float p0, float p1, float p2, float p3, float u)
        {
            float u2 = u * u, u3 = u2 * u;
            return 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 + (-p0 + 3f * p1 - 3f * p2 + p3) * u3);
        }

        // ---------------- camera-following ("carry") mode ----------------
        // The player's body is kept hidden and invulnerable just below the camera, so the area around
        // the camera stays loaded while it flies.
        private static void FlyCarryBegin()
        {
            Player p = Player.m_localPlayer; if (p == null) return;
            // The flags are saved only once, so a second begin does not store the carry-forced
            // modes as the ones to restore.
            if (!_flySaved)
            {
                _flyPrevGod = p.InGodMode(); _flyPrevGhost = p.InGhostMode(); _flyPrevFly = p.InDebugFlyMode();
                _flySaved = true;
            }
            _flyCarry = true;
            FlyCarrySafe(p);
        }

        // Reapplied every frame, so nothing that switches god, ghost or fly mode off again in between
        // sticks. The previous flags are saved in FlyCarryBegin.
        private static void FlyCarrySafe(Player p)
        {
            if (!p.InGodMode()) p.SetGodMode(true);                // nothing can be killed while someone else drives the camera
            if (!p.InGhostMode()) p.SetGhostMode(true);
            if (!p.InDebugFlyMode()) Traverse.Create(p).Field("m_debugFly").SetValue(true);
            GameObject vis = Traverse.Create(p).Field<GameObject>("m_visual").Value;
            if (vis != null && vis.activeSelf) vis.SetActive(false);   // and the body stays out of the shot
        }

        // Moves the body to just below the camera, but never under the ground.
        private static void FlyCarryMove(Vector3 cam)
        {
            Player p = Player.m_localPlayer; if (p == null) return;
            FlyCarrySafe(p);
            Vector3 body = cam + Vector3.down * 3f;                   // the camera rides above the body
            float g;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(body, out g))
                body.y = Mathf.Max(body.y, g + 1f);                   // keep the body above the ground
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = body;
                // Leftover velocity is cleared so the body does not drift or fall between frames.
                // A kinematic body is left as it is.
                if (!rb.isKinematic) rb.linearVelocity = Vector3.zero;
            }
            p.transform.position = body;
        }

        // Optionally sets the body down on solid ground, then restores the saved modes and the body's
        // visibility.
        private static void FlyCarryEnd(bool land)
        {
            _flyCarry = false;
            Player p = Player.m_localPlayer;
            // With no player there is nothing to restore onto, so the saved flags are dropped.
            if (p == null) { _flySaved = false; return; }
            if (land)
            {
                Vector3 at = p.transform.position;
                // The solid surface is searched up to 1000, then the ground height is tried, then
                // the current height is kept.
                float y = ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float solid, 1000)
                    ? solid : (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y);
                at.y = y + 0.3f;
                Rigidbody rb = p.GetComponent<Rigidbody>();
                if (rb != null) { rb.position = at; if (!rb.isKinematic) rb.linearVelocity = Vector3.zero; }
                p.transform.position = at;
            }
            if (_flySaved)
            {
                p.SetGodMode(_flyPrevGod);
                p.SetGhostMode(_flyPrevGhost);
                Traverse.Create(p).Field("m_debugFly").SetValue(_flyPrevFly);
                _flySaved = false;
            }
            GameObject vis = Traverse.Create(p).Field<GameObject>("m_visual").Value;
            // Visibility follows photo mode instead of always turning the body back on.
            if (vis != null) vis.SetActive(!_photoMode);
        }

        // ---------------- frame recording ----------------

        // Starts writing numbered frames into a folder. JPEG by default; `format: png` writes lossless PNG.
        private static void RecStart(JToken args, bool withPath, float pathSeconds)
        {
            // Any running recording is stopped first, so two never write at once.
            RecStop("restarted");
            string dir = (string)args["dir"] ?? (string)args["record"] ?? throw new ArgumentException("record: a folder on this machine is needed");
            Directory.CreateDirectory(dir);
            _recDir = dir;
            _recFps = Mathf.Clamp((int?)args["fps"] ?? 30, 10, 120);
            _recPng = string.Equals((string)args["format"], "png", StringComparison.OrdinalIgnoreCase);
            _recQuality = Mathf.Clamp((int?)args["quality"] ?? 95, 50, 100);
            int scrW = Screen.width, scrH = Screen.height;
            int w = (int?)args["width"] ?? Mathf.Min(1920, scrW);
            // Height keeps the screen's aspect, e.g. on a 2560x1440 screen, width 1920 gives
            // height 1080.
            int h = (int?)args["height"] ?? Mathf.RoundToInt(scrH * ((float)w / Mathf.Max(1, scrW)));
            // Clearing the low bit rounds down to even, e.g. 1081 becomes 1080.
            _recW = Mathf.Max(16, w & ~1);                                     // even sizes keep YUV 4:2:0 clean
            _recH = Mathf.Max(16, h & ~1);
            _recWithPath = withPath;
            float seconds = (float?)args["seconds"] ?? (withPath ? pathSeconds + 60f : 10f);
            // For example, 10 s at 30 fps gives 300 frames, and never fewer than 1.
            int baseFrames = Mathf.Max(1, Mathf.CeilToInt(seconds * _recFps));
            int tail = withPath ? Mathf.CeilToInt(((float?)args["tail"] ?? 1f) * _recFps) : 0;
            _recMaxFrames = baseFrames + (withPath ? tail : 0);
            _recTailFrames = withPath ? Mathf.CeilToInt(((float?)args["tail"] ?? 1f) * _recFps) : 0;
            // The default real-time limit for 300 frames is max(120, 300 * 0.5 + 60) = 210 s.
            _recMaxReal = (float?)args["maxRealSeconds"] ?? Mathf.Max(120f, _recMaxFrames * 0.5f + 60f);
            _recFrames = _recSkipped = 0; _recError = null; _recReason = "";
            _recStartReal = Time.realtimeSinceStartup; _recSkipFrame = false;
            if (_recHost == null)
            {
                GameObject host = new GameObject("ValheimMMO_FlybyRecorder");
                UnityEngine.Object.DontDestroyOnLoad(host);
                _recHost = host.AddComponent<FlyRecHost>();
            }
            _recording = true;
            // A fixed capture framerate makes game time advance exactly 1/fps per rendered frame,
            // however slowly frames are actually produced.
            Time.captureFramerate = _recFps;
            // Each start passes the loop a new generation number.
            _recHost.StartCoroutine(_recHost.Loop(++_recGen));
        }

        private static void RecStop(string reason)
        {
            if (!_recording) return;
            _recording = false; _recReason = reason;
            // Zero returns the game to real-time stepping.
            Time.captureFramerate = 0;
        }

        private static void RecFrameEnd()
        {
            if (Player.m_localPlayer == null) { RecStop("logged out"); return; }
            if (Time.realtimeSinceStartup - _recStartReal > _recMaxReal) { RecStop("watchdog: too long"); return; }
            if (_recWithPath && !_flyActive) { RecStop("path ended"); return; }
            if (_recSkipFrame) { _recSkipFrame = false; _recSkipped++; return; }
            RecCapture();
            // Path done: wait out the tail so the last frame holds, then stop - but
            // never run past a known frame budget if something keeps the path going.
            if (_recWithPath && !_flyPlaying && (_recTailFrames -= 1) <= 0) RecStop("done");
            if (_recFrames >= _recMaxFrames) RecStop(_recWithPath ? "frame limit" : "done");
        }

        private static void RecCapture()
        {
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                Texture2D use = tex;
                if (tex.width != _recW || tex.height != _recH)
                {
                    // Scale to the requested size through a temporary render texture.
                    RenderTexture rt = RenderTexture.GetTemporary(_recW, _recH, 0);
                    // Blit scales the capture to the target size on the GPU.
                    Graphics.Blit(tex, rt);
                    RenderTexture prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    if (_recTex == null || _recTex.width != _recW || _recTex.height != _recH)
                    { if (_recTex != null) Object.Destroy(_recTex); _recTex = new Texture2D(_recW, _recH, TextureFormat.RGB24, false); }
                    _recTex.ReadPixels(new Rect(0f, 0f, _recW, _recH), 0, 0);
                    _recTex.Apply(false);
                    // The previous render target is restored so later rendering is unaffected.
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                    use = _recTex;
                }
                // Encode now, while the capture is still valid; only the disk write is deferred.
                byte[] bytes = _recPng ? use.EncodeToPNG() : use.EncodeToJPG(_recQuality);
                // Six-digit zero padding keeps file names in order, e.g. frame_000042.jpg.
                string path = Path.Combine(_recDir, string.Format("frame_{0:D6}.{1}", _recFrames, _recPng ? "png" : "jpg"));
                _recFrames++;
                while (Volatile.Read(ref _recPending) > 24) Thread.Sleep(1);   // don't let the disk fall far behind
                Interlocked.Increment(ref _recPending);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Write errors are only recorded for status; the latest one replaces earlier
                    // ones.
                    try { File.WriteAllBytes(path, bytes); }
                    catch (Exception e) { _recError = "write: " + e.Message; }
                    finally { Interlocked.Decrement(ref _recPending); }
                });
            }
            finally
            {
                // A capture texture is created on every call, so it is destroyed here, even if
                // encoding throws.
                Object.Destroy(tex);
            }
        }

        private static object RecStatus()
        {
            return new
            {
                recording = _recording,
                frames = _recFrames,
                skipped = _recSkipped,
                pending = Volatile.Read(ref _recPending),
                fps = _recFps,
                width = _recW,
                height = _recH,
                dir = _recDir,
                reason = _recReason,
                error = _recError,
                captureFramerate = Time.captureFramerate,
                seconds = _recDir == null ? 0 : Math.Round(Time.realtimeSinceStartup - _recStartReal, 1)
            };
        }

        // ---------------- terrain/clipping probe + gate trace ----------------

        // Layers the probe ignores: characters, items, effects, water, triggers and the like.
        // Everything else can stand between the camera and the ground.
        private static int ProbeMask => ~(LayerMask.GetMask(
            "UI", "Ignore Raycast", "TransparentFX", "effect", "character", "character_net",
            "character_ghost", "character_noenv", "character_trigger", "hitbox", "item", "ghost",
            "Water", "WaterVolume", "smoke", "mist", "skybox", "weapon", "Hidden", "blocker", "viewblock"));

        // `true` probes with defaults, or `{radius, step, view}`. `view` also reports anything
        // between camera and look_at point.
        private static void ProbeStart(JToken p)
        {
            // Null or false turns probing off; true or an object turns it on.
            _probe = p != null && p.Type != JTokenType.Null && (p.Type != JTokenType.Boolean || (bool)p);
            _probeRadius = p is JObject po0 && po0["radius"] != null ? (float)po0["radius"] : 0.6f;
            // The step floor of 0.05 m bounds how many checks one frame can run.
            _probeStep = p is JObject po1 && po1["step"] != null ? Mathf.Max(0.05f, (float)po1["step"]) : 0.25f;
            // The view check needs a look_at target that is already set when probing starts.
            _probeView = p is JObject po2 && (bool?)po2["view"] == true && _flyLookAt.HasValue;
            _probeDist = 0f; _probeChecked = _probeUnloaded = 0;
            _probeClips.Clear();
        }

        // Runs against the distance the flight has actually moved, so a hold at a loading stall
        // checks nothing new and the spacing stays the same at any flight speed.
        private static void ProbeAdvance()
        {
            if (!_probe || _flyArcLen.Count < 2) return;
            // While playing, checks run only up to where the camera has got. Once stopped, they
            // cover the rest of the path.
            float end = _flyPlaying ? _flyLastDist : _flyArcLen[_flyArcLen.Count - 1];
            // The small margin includes a sample landing exactly on the end.
            while (_probeDist <= end + 1e-4f)
            {
                FlyParamAtDist(_probeDist, out int s, out float u);
                ProbeCheck(FlySplinePos(s, u), s, u, _probeDist);
                _probeDist += _probeStep;
            }
        }

        private static void ProbeCheck(Vector3 p, int seg, float u, float dist)
        {
            // Unloaded points are counted separately and not retried.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(p)) { _probeUnloaded++; return; }   // a zone not loaded yet proves nothing
            _probeChecked++;
            string hit = ProbeBlocked(p) ?? ProbeViewBlocked(p);
            // Past 300 reported clips, points are still counted as checked but no longer listed.
            if (hit == null || _probeClips.Count >= 300) return;
            // How far up until the point is clear - add it to the waypoint and the spot is solved.
            float lift = -1f;
            // The climb is tested in 0.5 m steps up to 30 m; -1 means nothing within that was
            // clear.
            for (float l = .5f; l <= 30f; l += .5f)
                if (ProbeBlocked(p + Vector3.up * l) == null && ProbeViewBlocked(p + Vector3.up * l) == null) { lift = l; break; }
            _probeClips.Add(new
            {
                seg,
                u = Math.Round(u, 3),
                dist = Math.Round(dist, 2),
                at = new double[] { Math.Round(p.x, 2), Math.Round(p.y, 2), Math.Round(p.z, 2) },
                hit,
                liftM = lift
            });
        }

        private static string ProbeBlocked(Vector3 p)
        {
            // A sphere whose bottom reaches below the ground height counts as clipping.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y - _probeRadius < ground)
                return "terrain (below ground)";
            Player self = Player.m_localPlayer;
            foreach (Collider c in Physics.OverlapSphere(p, _probeRadius, ProbeMask, QueryTriggerInteraction.Ignore))
            {
                if (c == null) continue;
                if (self != null && c.transform.IsChildOf(self.transform)) continue;     // the body being carried, not a clip
                return c.name + " (" + LayerMask.LayerToName(c.gameObject.layer) + ")";
            }
            return null;
        }

        // Spherecast toward the look_at point, then terrain samples along the line. The last stretch
        // before the target is left alone, because the aim point is meant to sit on whatever the
        // shot is about.
        private static string ProbeViewBlocked(Vector3 p)
        {
            if (!_probeView || !_flyLookAt.HasValue) return null;
            Vector3 to = _flyLookAt.Value - p;
            // The ray stops 2.5 m short of the target.
            float len = to.magnitude - 2.5f;
            if (len <= 0.1f) return null;
            Player self = Player.m_localPlayer;
            foreach (RaycastHit h in Physics.SphereCastAll(p, 0.25f, to.normalized, len, ProbeMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                if (self != null && h.collider.transform.IsChildOf(self.transform)) continue;
                return "view blocked by " + h.collider.name + " (" + LayerMask.LayerToName(h.collider.gameObject.layer) + ")";
            }
            // Terrain, stepping along the line.
            if (ZoneSystem.instance != null)
                for (float f = .1f; f < 1f; f += .1f)
                {
                    Vector3 s = p + to.normalized * (len * f);
                    // Nine samples from 10% to 90% of the line, each needing 0.2 m of clearance
                    // above ground.
                    if (ZoneSystem.instance.GetGroundHeight(s, out float g) && s.y < g + .2f) return "view blocked by the terrain";
                }
            return null;
        }

        private static object ProbeStatus()
        {
            return new
            {
                probing = _probe,
                viewing = _probeView,
                radiusM = _probeRadius,
                stepM = _probeStep,
                probedToM = Math.Round(_probeDist, 2),
                probes = _probeChecked,
                unloaded = _probeUnloaded,
                clipping = _probeClips.ToArray()
            };
        }

        // ---------------- flyby extra commands ----------------

        // Maps distance along the path back to (segment, u). Used by the probe, which walks the
        // path in metres.
        private static void FlyParamAtDist(float want, out int seg, out float u)
        {
            int lo = 0, hi = _flyArcLen.Count - 1;
            while (hi - lo > 1) { int mid = (lo + hi) / 2; if (_flyArcLen[mid] < want) lo = mid; else hi = mid; }
            float span = _flyArcLen[hi] - _flyArcLen[lo];
            // Distances past the end clamp to the end of the path.
            float frac = span > 1e-5f ? Mathf.Clamp01((want - _flyArcLen[lo]) / span) : 0f;
            float seg2 = Mathf.Lerp(_flyArcParam[lo], _flyArcParam[hi], frac);
            // Max(0, ...) keeps seg at 0 when there are no segments.
            seg = Mathf.Clamp(Mathf.FloorToInt(seg2), 0, Mathf.Max(0, FlySegments - 1));
            u = Mathf.Clamp01(seg2 - seg);
        }

        private static bool TryHandleFlybyExtra(string cmd, JObject args, out object result)
        {
            result = null; switch (cmd) {
case "frame_record":
{
    // Status and stop answer even when no one is in game.
    if ((bool?)args["status"] == true) { result = RecStatus(); return true; }
    if ((bool?)args["stop"] == true) { RecStop("stopped"); result = RecStatus(); return true; }
    if (Player.m_localPlayer == null) throw new InvalidOperationException("not in game");
    RecStart(args, false, 0f);
    result = RecStatus();
    return true;
}

case "flyby_gates":
{
    string id = (string)args["camp"] ?? throw new ArgumentException("camp");
    result = FlybyGates(id);
    return true;
}
}
            return false;
        }

        // Where every gate of a camp's palisade sits on the ground: the gap between the walls on
        // either side of it, the headroom above it and its outward direction.
        private static object FlybyGates(string campId)
        {
            var camp = World.Camps.Get(campId) ?? throw new ArgumentException("no camp " + campId);
            World.Builds.PalisadeDef pz = World.Builds.CampBuilder.Plan(campId)?.palisade;
            if (pz == null || pz.gates == null) return new { camp = campId, gates = new object[0] };
            int solids = LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid");
            var gates = new System.Collections.Generic.List<object>();
            foreach (float id in pz.gates)
            {
                Vector3 dir = World.Builds.TownBuilder.Compass(id);
                // This is dir turned 90 degrees in the horizontal plane.
                Vector3 along = new Vector3(dir.z, 0f, -dir.x);      // across the gate, along the wall
                Vector3 p = camp.Position + dir * pz.radius;
                bool found = ZoneSystem.instance.GetGroundHeight(p, out float g); p.y = g;
                float outer = -1f, inner = -1f, headY = -1f;
                if (found)
                {
                    Vector3 probe = p + Vector3.up * 1.5f;
                    // Both rays start 1.5 m above ground and reach 12 m to each side.
                    if (Physics.Raycast(probe, -along, out RaycastHit hitInner, 12f, solids, QueryTriggerInteraction.Ignore)) inner = hitInner.distance;
                    if (Physics.Raycast(probe, along, out RaycastHit hitOuter, 12f, solids, QueryTriggerInteraction.Ignore)) outer = hitOuter.distance;
                    // For example, inner 3 and outer 5 moves the point 1 m toward the outer wall
                    // and gives an 8 m gap.
                    if (outer > 0f && inner > 0f) p += along * ((outer - inner) * .5f);      // centre it between the two walls
                    if (ZoneSystem.instance.GetGroundHeight(p, out float g2)) p.y = g2;
                    if (Physics.Raycast(p + Vector3.up * .3f, Vector3.up, out RaycastHit hitUp, 30f, solids, QueryTriggerInteraction.Ignore))
                    { headY = hitUp.distance + .3f; }                              // overhead cover
                }
                gates.Add(new { id, x = Math.Round(p.x, 2), z = Math.Round(p.z, 2), y = Math.Round(p.y, 2), found,
                    gapM = (outer > 0 && inner > 0) ? Math.Round(outer + inner, 2) : -1.0,
                    headroomM = Math.Round(headY, 2), widthM = pz.gateWidth,
                    forward = new double[] { Math.Round(dir.x, 3), Math.Round(dir.z, 3) } });
            }
            return new { camp = campId, at = new double[] { Math.Round(camp.Position.x, 2), Math.Round(camp.Position.z, 2) },
                radius = pz.radius, gates };
        }

    }
}
