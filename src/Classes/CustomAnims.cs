/*
 * Plays clips parsed from a JSON file onto player rigs through a per-frame step of its own rather
 * than through the game's Animator. Load fills the case-insensitive Clips table the first time
 * Has, Get or Names is used. Play checks that the player is not blocked, finds the clip's bones
 * through a per-instance cache, fades out any clip already running on that player and adds a
 * pooled Runner to Active. Install, called from Play, hooks Apply in once, and each frame Apply
 * advances every runner, writes its pose and takes off hips offsets that no runner wrote this
 * frame. Runners leave Active through Recycle, which logs a Run into History and returns the
 * runner to Pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.LowLevel;
using ValheimMMO.Core;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// User animations played as whole-body motions, sampled from clips in anim_clips.json.
    ///
    /// Each frame, after the game's own animation has run, the clip's bone rotations are
    /// blended onto the player's bones at the runner's fade weight, and an optional hips
    /// offset is added to the Hips bone (and taken off again once no clip writes it).
    /// A clip is faded out when the player dodges, staggers, sits, starts an attack or an
    /// emote, and its leg bones are let go while the player moves unless the clip keeps them.
    /// </summary>
    public static partial class CustomAnims
    {
        /// <summary>Path of the clip file, next to the plugin assembly.</summary>
        public static string OverridePath => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", "anim_clips.json");

        /// <summary>
        /// Parsed clip data. Parse fills every per-frame array with the same count, Frames, which
        /// is at least 2, so Rot[b] and Hips share frame indices.
        /// </summary>
        public class Clip
        {
            public string Name;
            public float Length;
            public float Fps = 30f;
            /// <summary>
            /// A loop needs both ends set and LoopEnd past LoopStart, so the -1 defaults give
            /// false; loop [0.5, 1.2] gives true and [1.2, 0.5] gives false.
            /// </summary>
            public bool Loops => LoopEnd > LoopStart && LoopStart >= 0f;
            public float FadeIn = 0.1f;
            public float FadeOut = 0.2f;
            public float LoopStart = -1f;
            public float LoopEnd = -1f;
            public bool LegsWhenMoving;
            public string[] Bones;          // parallel arrays, bone name and whether it is a leg bone
            /// <summary>
            /// Set when the bone name is in LegBones, which includes Hips, so the Hips rotation is
            /// also scaled by LegWeight.
            /// </summary>
            public bool[] IsLeg;
            public Quaternion[][] Rot;      // [bone][frame]
            public Vector3[] Hips;          // [frame], offset in the model root's space
            public int Frames;
        }

        /// <summary>
        /// Playback state of one clip on one player. Instances are reused through Pool, so Play
        /// resets every field that Advance and Pose read, and Recycle drops the references to scene
        /// objects.
        /// </summary>
        private class Runner
        {
            public Player Player;
            public Clip Clip;
            public Animator Animator;
            public Transform Root;
            /// <summary>
            /// Indexed like Clip.Bones; the size of 32 matches the bone limit in Parse, and entries
            /// past the clip's bone count stay null.
            /// </summary>
            public Transform[] Bones = new Transform[32];   // null if the rig lacks it
            public Transform HipsBone;
            /// <summary>
            /// Clip time in seconds. While Holding it wraps back into the loop segment, and it is
            /// capped at Length.
            /// </summary>
            public float Time;
            public float Weight;           // 0..1, faded in and out
            /// <summary>
            /// Scales the leg bones and the hips offset; Advance moves it toward 0 or 1 at 6 per
            /// second depending on Speed.
            /// </summary>
            public float LegWeight = 1f;
            public float FadeOutTime;
            public float Speed;            // smoothed horizontal speed, decides leg demotion
            /// <summary>
            /// Time.time after which a hold ends on its own; Play sets it at least 0.5 s ahead.
            /// </summary>
            public float HoldUntil;
            public bool Holding;           // loop at its hold segment until released
            public bool FadingOut;
            /// <summary>
            /// True when the animator already showed an attack tag at Play, so that state does not
            /// interrupt; Advance clears it once the tag is gone, so a later attack does interrupt.
            /// </summary>
            public bool AttackAtStart;
            public bool EmoteAtStart;
            public Vector3 LastPos;
            /// <summary>
            /// Written by Pose with the last hips value and offset it produced; the shown code only
            /// sets these.
            /// </summary>
            public Vector3 HipsWritten;
            public Vector3 HipsAdded;
            public bool HipsValid;
            public int Frames;               // frames it wrote, for the debug addon
            public float MaxWeight;
            public string EndReason;
            public float StartedAtTime;
        }

        /// <summary>
        /// Hips bookkeeping shared by every runner on one rig. Base is the bone's localPosition
        /// before any offset this frame, Added is the sum of this frame's offsets, and Written is
        /// the value put back, so the offset is later subtracted only if nothing else has moved the
        /// bone.
        /// </summary>
        private class HipsRec
        {
            public Vector3 Base;
            public Vector3 Added;
            public Vector3 Written;
            public int Frame;
            public bool Valid;
            public Player Player;
        }
        /// <summary>
        /// Keyed by the hips transform, so a runner fading out and a runner fading in on the same
        /// player add into one record.
        /// </summary>
        private static readonly Dictionary<Transform, HipsRec> HipsOf = new Dictionary<Transform, HipsRec>();
        /// <summary>
        /// Scratch list, needed because entries cannot be removed from HipsOf while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Transform> HipsDone = new List<Transform>();

        /// <summary>
        /// Summary of one ended runner, kept for Recent.
        /// </summary>
        public class Run
        {
            public string Clip;
            public bool Local;
            public int Frames;
            public float MaxWeight;
            public string End;
            public float Seconds;
            public float StartedAt;
        }
        private static readonly List<Run> History = new List<Run>();
        /// <summary>
        /// Counts offsets that TakeOffHips actually subtracted.
        /// </summary>
        public static int HipsRestored;

        /// <summary>
        /// OrdinalIgnoreCase, so "Wave" and "wave" name the same clip, and when a file holds both
        /// keys the later one wins.
        /// </summary>
        private static readonly Dictionary<string, Clip> Clips = new Dictionary<string, Clip>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set before parsing, so a missing or broken file is not re-read on every Has call; only
        /// an explicit Load reloads.
        /// </summary>
        private static bool _loaded;

        /// <summary>Clip errors, loud in the log and kept for the debug addon.</summary>
        public static readonly List<string> Problems = new List<string>();

        /// <summary>
        /// Runners that Apply advances each frame, in start order; Pose blends a later runner on
        /// top of an earlier one.
        /// </summary>
        private static readonly List<Runner> Active = new List<Runner>();
        private static readonly Stack<Runner> Pool = new Stack<Runner>();

        /// <summary>
        /// Counters for the debug view. Recycled counts every Recycle, including runners that never
        /// posed.
        /// </summary>
        public static int Started;
        public static int Interrupted;
        public static int Finished;
        public static int Recycled;
        public static int Failed;
        public static string LastStarted;
        public static string LastInterruptReason;

        /// <summary>
        /// Set before the hook attempt, so a failed hook falls back to LateDriver only once.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Only the first exception from ApplyAll is logged.
        /// </summary>
        private static bool _errorLogged;

        // animator state tags, compared against a state's tagHash
        private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
        private static readonly int DodgeTag = ZSyncAnimation.GetHash("dodge");
        private static readonly int StaggerTag = ZSyncAnimation.GetHash("stagger");
        private static readonly int SittingTag = ZSyncAnimation.GetHash("sitting");
        private static readonly int CutsceneTag = ZSyncAnimation.GetHash("cutscene");
        private static readonly int EmoteTag = ZSyncAnimation.GetHash("emote");

        // A roll the player started on purpose as part of a motion, so it does not count as a
        // dodge that blocks or interrupts the clip.
        private static readonly Dictionary<Player, float> OwnRollUntil = new Dictionary<Player, float>();
        /// <summary>
        /// Example: OwnRoll(p, 0.5) at time 10 counts as an own roll until 10.5, and until 12.5
        /// only while the dodge is still playing.
        /// </summary>
        private const float OwnRollTail = 2f;   // grace after expiry while the roll is still playing
        public static int OwnRollsIgnored;

        /// <summary>
        /// Bone maps keyed by player instance id; validated on each use in BonesOf and cleared once
        /// it holds more than 64 entries.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, Transform>> BoneCache = new Dictionary<int, Dictionary<string, Transform>>();
        /// <summary>
        /// Makes each missing clip name, and the no-bones case, log once.
        /// </summary>
        private static readonly HashSet<string> MissingLogged = new HashSet<string>();
        private static readonly HashSet<string> LegBones = new HashSet<string>
        {
            "Hips",
            "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase",
            "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase"
        };

        /// <summary>
        /// canonical name -> Unity HumanBodyBones. Bones are found by these names first;
        /// any the name search misses are taken from the Animator when the rig is humanoid.
        /// </summary>
        private static readonly Dictionary<string, HumanBodyBones> Human = new Dictionary<string, HumanBodyBones>
        {
            { "Hips", HumanBodyBones.Hips },
            { "Spine", HumanBodyBones.Spine }, { "Spine1", HumanBodyBones.Chest }, { "Spine2", HumanBodyBones.UpperChest },
            { "Neck", HumanBodyBones.Neck }, { "Head", HumanBodyBones.Head },
            { "LeftShoulder", HumanBodyBones.LeftShoulder }, { "LeftArm", HumanBodyBones.LeftUpperArm },
            { "LeftForeArm", HumanBodyBones.LeftLowerArm }, { "LeftHand", HumanBodyBones.LeftHand },
            { "RightShoulder", HumanBodyBones.RightShoulder }, { "RightArm", HumanBodyBones.RightUpperArm },
            { "RightForeArm", HumanBodyBones.RightLowerArm }, { "RightHand", HumanBodyBones.RightHand },
            { "LeftUpLeg", HumanBodyBones.LeftUpperLeg }, { "LeftLeg", HumanBodyBones.LeftLowerLeg },
            { "LeftFoot", HumanBodyBones.LeftFoot }, { "LeftToeBase", HumanBodyBones.LeftToes },
            { "RightUpLeg", HumanBodyBones.RightUpperLeg }, { "RightLeg", HumanBodyBones.RightLowerLeg },
            { "RightFoot", HumanBodyBones.RightFoot }, { "RightToeBase", HumanBodyBones.RightToes },
        };
        /// <summary>
        /// Reads Character's private m_animator field through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorField = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        /// <summary>
        /// Rebuilds Clips and Problems from scratch. A clip that fails to parse is skipped and
        /// recorded while the rest still load, and an unreadable file leaves Clips empty.
        /// </summary>
        public static void Load()
        {
            _loaded = true;
            Clips.Clear();
            Problems.Clear();
            try
            {
                string text = DataFiles.Text(OverridePath);
                // A null result from DataFiles.Text is treated as a missing file.
                if (text == null)
                {
                    Problems.Add("anim_clips.json not found");
                    return;
                }
                // A missing or non-object "clips" key loads nothing and records no problem.
                JObject clips = JObject.Parse(text)["clips"] as JObject;
                if (clips != null)
                {
                    foreach (KeyValuePair<string, JToken> entry in clips)
                    {
                        try
                        {
                            Clips[entry.Key] = Parse(entry.Key, (JObject)entry.Value);
                        }
                        catch (Exception e)
                        {
                            Problems.Add(entry.Key + ": " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Problems.Add("anim_clips.json: " + e.Message);
            }
            // All problems are logged again on each Load, including earlier ones.
            foreach (string problem in Problems)
                Plugin.Log.LogWarning("CustomAnims: " + problem);
        }

        /// <summary>
        /// Throws InvalidDataException on shape errors, and cast exceptions on wrongly typed
        /// tokens; Load catches both for each clip.
        /// </summary>
        internal static Clip Parse(string name, JObject o)
        {
            // Missing fields take defaults. Fades are clamped to 0.01..1 s, so the divisions by
            // FadeIn in Advance and by FadeOutTime never divide by zero.
            Clip clip = new Clip
            {
                Name = name,
                Length = ((float?)o["length"]).GetValueOrDefault(),
                Fps = ((float?)o["fps"]).GetValueOrDefault(30f),
                FadeIn = Mathf.Clamp(((float?)o["fadeIn"]).GetValueOrDefault(0.1f), 0.01f, 1f),
                FadeOut = Mathf.Clamp(((float?)o["fadeOut"]).GetValueOrDefault(0.2f), 0.01f, 1f),
                LegsWhenMoving = ((bool?)o["legsWhenMoving"]).GetValueOrDefault()
            };
            JArray loop = o["loop"] as JArray;
            // A loop array with any count other than 2 is ignored, which leaves the -1 defaults
            // and makes Loops false.
            if (loop != null && loop.Count == 2)
            {
                clip.LoopStart = (float)loop[0];
                clip.LoopEnd = (float)loop[1];
            }
            JArray bones = (JArray)o["bones"];
            JArray rot = (JArray)o["rot"];
            if (bones == null || rot == null || bones.Count != rot.Count || bones.Count == 0)
                throw new InvalidDataException("bones and rot don't match");
            // The limit matches the fixed 32-slot Runner.Bones array that Play fills by index.
            if (bones.Count > 32)
                throw new InvalidDataException("more than 32 bones");

            clip.Bones = new string[bones.Count];
            clip.IsLeg = new bool[bones.Count];
            clip.Rot = new Quaternion[bones.Count][];
            for (int b = 0; b < bones.Count; b++)
            {
                clip.Bones[b] = (string)bones[b];
                clip.IsLeg[b] = LegBones.Contains(clip.Bones[b]);
                JArray frames = (JArray)rot[b];
                // The first bone sets the frame count and every other bone must match it. At least
                // 2 frames are needed so Pose always has two frames to interpolate.
                if (b == 0)
                    clip.Frames = frames.Count;
                if (frames.Count != clip.Frames || clip.Frames < 2)
                    throw new InvalidDataException(string.Format("{0}: {1} frames (want {2})", clip.Bones[b], frames.Count, clip.Frames));
                clip.Rot[b] = new Quaternion[clip.Frames];
                for (int f = 0; f < clip.Frames; f++)
                {
                    JArray q = (JArray)frames[f];
                    Quaternion r = new Quaternion((float)q[0], (float)q[1], (float)q[2], (float)q[3]);
                    // Quaternions are normalised: (0,0,0,2) has length 2 and becomes (0,0,0,1).
                    // Lengths below 0.5, or NaN, are rejected.
                    float len = Mathf.Sqrt(r.x * r.x + r.y * r.y + r.z * r.z + r.w * r.w);
                    if (len < 0.5f || float.IsNaN(len))
                        throw new InvalidDataException(string.Format("{0} frame {1}: not a rotation", clip.Bones[b], f));
                    clip.Rot[b][f] = new Quaternion(r.x / len, r.y / len, r.z / len, r.w / len);
                }
            }

            JArray hips = o["hips"] as JArray;
            if (hips != null)
            {
                // Hips offsets are optional, but when present they need one entry for each
                // rotation frame.
                if (hips.Count != clip.Frames)
                    throw new InvalidDataException("hips frames don't match");
                clip.Hips = new Vector3[clip.Frames];
                for (int f = 0; f < clip.Frames; f++)
                {
                    JArray v = (JArray)hips[f];
                    clip.Hips[f] = new Vector3((float)v[0], (float)v[1], (float)v[2]);
                }
            }
            // Without a length the span of the frames is used: 31 frames at 30 fps give 1 s.
            if (clip.Length <= 0f)
                clip.Length = (clip.Frames - 1) / clip.Fps;
            if (clip.Loops)
                clip.LoopEnd = Mathf.Min(clip.LoopEnd, clip.Length);
            return clip;
        }

        /// <summary>
        /// Loads lazily on first use; a null or empty name is never found.
        /// </summary>
        public static bool Has(string name)
        {
            if (!_loaded) Load();
            return !string.IsNullOrEmpty(name) && Clips.ContainsKey(name);
        }

        public static Clip Get(string name)
        {
            if (!Has(name)) return null;
            return Clips[name];
        }

        /// <summary>
        /// Returns the dictionary's live key view rather than a copy.
        /// </summary>
        public static IEnumerable<string> Names
        {
            get
            {
                if (!_loaded) Load();
                return Clips.Keys;
            }
        }

        /// <summary>The clip named by a "clip:" entry of a '|'-separated spec, or null.</summary>
        public static string ClipOf(string spec)
        {
            // Empty parts are skipped. The first non-empty part without the "clip:" prefix ends
            // the search with null, while a clip part naming an unknown clip moves on.
            // "clip:a|clip:b" gives "b" when only b is loaded; "fx:x|clip:a" gives null.
            if (string.IsNullOrEmpty(spec)) return null;
            foreach (string part in spec.Split('|'))
            {
                string s = part.Trim();
                if (s.Length == 0) continue;
                if (!s.StartsWith("clip:")) return null;
                if (Has(s.Substring(5))) return s.Substring(5);
            }
            return null;
        }

        /// <summary>
        /// Returns false without starting when there is no player, Headless.Is is true, the clip is
        /// unknown, the player is blocked or no clip bone exists on the rig. A hold takes effect
        /// only for looping clips.
        /// </summary>
        public static bool Play(Player p, string name, bool hold = false, float maxHold = 30f)
        {
            if (p == null || Headless.Is) return false;
            Clip clip = Get(name);
            if (clip == null)
            {
                // A null name is logged under the empty key, so it also logs once.
                if (MissingLogged.Add(name ?? ""))
                    Plugin.Log.LogInfo("CustomAnims: no clip '" + name + "'");
                return false;
            }
            Animator animator = AnimatorOf(p);
            if (animator == null || Blocked(p, animator, out string _))
            {
                Failed++;
                return false;
            }
            // The hook is installed only once a play has passed the checks above.
            Install();

            // Any clip already on this player fades out over at most 0.15 s while the new one
            // fades in from 0, so both stay in Active for a short cross-fade.
            foreach (Runner other in Active)
            {
                if (other.Player == p && !other.FadingOut)
                    BeginFadeOut(other, Mathf.Min(other.Clip.FadeOut, 0.15f));
            }

            Runner r = Pool.Count > 0 ? Pool.Pop() : new Runner();
            r.Player = p;
            r.Clip = clip;
            r.Animator = animator;
            r.Root = animator.transform;
            Dictionary<string, Transform> bones = BonesOf(p, animator);
            int found = 0;
            // Bones are matched by the clip's names; one missing on this rig stays null and Pose
            // skips it.
            for (int i = 0; i < clip.Bones.Length; i++)
            {
                bones.TryGetValue(clip.Bones[i], out r.Bones[i]);
                if (r.Bones[i] != null) found++;
            }
            // With no bone found, the runner is recycled at once with empty stats, so History
            // records it ending as "gone" after 0 seconds.
            if (found == 0)
            {
                r.EndReason = null;
                r.Frames = 0;
                r.MaxWeight = 0f;
                r.StartedAtTime = Time.time;
                Recycle(r);
                Failed++;
                if (MissingLogged.Add("bones"))
                    Plugin.Log.LogWarning("CustomAnims: no player bones found");
                return false;
            }
            // The hips bone is looked up whether or not the clip lists Hips, because Pose needs it
            // only for the hips offset.
            bones.TryGetValue("Hips", out r.HipsBone);
            r.Time = 0f;
            r.Weight = 0f;
            r.LegWeight = 1f;
            r.Holding = hold && clip.Loops;
            // The hold lasts maxHold seconds but never less than 0.5 s.
            r.HoldUntil = Time.time + Mathf.Max(0.5f, maxHold);
            r.FadingOut = false;
            // Attack or emote states already running at Play are noted, so Advance does not treat
            // them as interruptions.
            r.AttackAtStart = HasTag(animator, AttackTag);
            r.EmoteAtStart = HasTag(animator, EmoteTag);
            // Starting point for the horizontal speed that Advance smooths.
            r.LastPos = p.transform.position;
            r.HipsValid = false;
            r.Speed = 0f;
            r.Frames = 0;
            r.MaxWeight = 0f;
            r.EndReason = null;
            r.StartedAtTime = Time.time;
            Active.Add(r);
            Started++;
            LastStarted = name;
            return true;
        }

        /// <summary>
        /// Null means none of Blocked's conditions hold; an unknown clip or missing bones can still
        /// make Play fail.
        /// </summary>
        public static string BlockedReason(Player p)
        {
            if (p == null) return "no player";
            if (Headless.Is) return "server";
            Animator animator = AnimatorOf(p);
            if (animator == null) return "no animator";
            return Blocked(p, animator, out string why) ? why : null;
        }

        /// <summary>
        /// Only holding runners are affected; each fades over its clip's FadeOut and keeps a null
        /// EndReason, so it is recorded as "finished".
        /// </summary>
        public static void Release(Player p)
        {
            foreach (Runner r in Active)
            {
                if (r.Player == p && r.Holding)
                {
                    r.Holding = false;
                    BeginFadeOut(r, r.Clip.FadeOut);
                }
            }
        }

        /// <summary>
        /// Runners already fading keep their own fade and end reason.
        /// </summary>
        public static void Stop(Player p, float fade = 0.1f)
        {
            foreach (Runner r in Active)
            {
                if (r.Player == p && !r.FadingOut)
                {
                    BeginFadeOut(r, fade);
                    r.EndReason = "stopped";
                }
            }
        }

        /// <summary>
        /// Drops this player's runners in the same call with no fade, walking backwards so RemoveAt
        /// keeps the indices valid. Restoring the hips here takes the offset off now instead of
        /// leaving it to the next TidyHips.
        /// </summary>
        public static int Kill(Player p)
        {
            int killed = 0;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Runner r = Active[i];
                if (r.Player != p) continue;
                r.EndReason = "killed";
                Recycle(r);
                Active.RemoveAt(i);
                killed++;
            }
            RestoreHips(p);
            return killed;
        }

        /// <summary>
        /// Also clears records whose bone or player has been destroyed, since Unity's == null is
        /// true for destroyed objects.
        /// </summary>
        private static void RestoreHips(Player p)
        {
            HipsDone.Clear();
            foreach (KeyValuePair<Transform, HipsRec> kv in HipsOf)
            {
                if (kv.Value.Player == p || kv.Key == null || kv.Value.Player == null)
                    HipsDone.Add(kv.Key);
            }
            foreach (Transform t in HipsDone)
                TakeOffHips(t);
        }

        private static void TakeOffHips(Transform t)
        {
            // The offset is subtracted only when the bone still holds exactly what Pose wrote. If
            // the animation has since written its own position, subtracting again would move the
            // hips off. The record is removed in either case.
            if (t != null && HipsOf.TryGetValue(t, out HipsRec rec) && rec.Valid && t.localPosition == rec.Written && rec.Added != Vector3.zero)
            {
                t.localPosition -= rec.Added;
                HipsRestored++;
            }
            HipsOf.Remove(t);
        }

        /// <summary>
        /// Reports the first record found for the player; intact tells whether the bone still holds
        /// the written position.
        /// </summary>
        public static object HipsState(Player p)
        {
            foreach (KeyValuePair<Transform, HipsRec> kv in HipsOf)
            {
                if (kv.Value.Player == p && kv.Key != null)
                    return new { added = V(kv.Value.Added), intact = kv.Key.localPosition == kv.Value.Written, frame = kv.Value.Frame };
            }
            return null;
        }

        /// <summary>
        /// Rounded to 4 decimals for the debug view.
        /// </summary>
        private static float[] V(Vector3 v)
        {
            return new[] { (float)Math.Round(v.x, 4), (float)Math.Round(v.y, 4), (float)Math.Round(v.z, 4) };
        }

        /// <summary>
        /// Runners that are fading out are counted too.
        /// </summary>
        public static int On(Player p)
        {
            int n = 0;
            foreach (Runner r in Active)
                if (r.Player == p) n++;
            return n;
        }

        /// <summary>
        /// Oldest first, at most 24 entries.
        /// </summary>
        public static List<object> Recent()
        {
            List<object> list = new List<object>();
            foreach (Run run in History)
            {
                list.Add(new
                {
                    clip = run.Clip,
                    local = run.Local,
                    frames = run.Frames,
                    maxWeight = Math.Round(run.MaxWeight, 2),
                    seconds = Math.Round(run.Seconds, 2),
                    end = run.End,
                    startedAt = Math.Round(run.StartedAt, 2)
                });
            }
            return list;
        }

        /// <summary>
        /// Fading runners do not count, so a clip is no longer playing once it has begun to fade.
        /// </summary>
        public static bool Playing(Player p, string name = null)
        {
            foreach (Runner r in Active)
            {
                if (r.Player == p && !r.FadingOut && (name == null || string.Equals(r.Clip.Name, name, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        public static int Count => Active.Count;
        public static int Pooled => Pool.Count;

        public static List<object> State()
        {
            List<object> list = new List<object>();
            foreach (Runner r in Active)
            {
                list.Add(new
                {
                    player = r.Player != null ? r.Player.GetPlayerName() : null,
                    local = r.Player == Player.m_localPlayer,
                    clip = r.Clip.Name,
                    time = Math.Round(r.Time, 2),
                    weight = Math.Round(r.Weight, 2),
                    holding = r.Holding,
                    fadingOut = r.FadingOut
                });
            }
            return list;
        }

        /// <summary>
        /// The weight falls from its current value at 1/seconds per second, so a runner at weight
        /// 0.5 with a 0.2 s fade reaches 0 after 0.1 s.
        /// </summary>
        private static void BeginFadeOut(Runner r, float seconds)
        {
            r.FadingOut = true;
            r.FadeOutTime = Mathf.Max(0.01f, seconds);
        }

        private static bool HasTag(Animator a, int tag)
        {
            // A missing or disabled animator reports no tag.
            if (a == null || !a.isActiveAndEnabled) return false;
            for (int layer = 0; layer < a.layerCount; layer++)
            {
                // During a transition the destination state is checked, and the extra check on
                // layer 0 covers the state being left, so both ends of a base-layer transition
                // count.
                int hash = a.IsInTransition(layer) ? a.GetNextAnimatorStateInfo(layer).tagHash : a.GetCurrentAnimatorStateInfo(layer).tagHash;
                if (hash == tag) return true;
                if (layer == 0 && a.GetCurrentAnimatorStateInfo(0).tagHash == tag) return true;
            }
            return false;
        }

        public static void OwnRoll(Player p, float seconds)
        {
            if (p == null) return;
            // Expired entries are removed only by InOwnRoll; once the table holds more than 32, it
            // is emptied as a whole.
            if (OwnRollUntil.Count > 32) OwnRollUntil.Clear();
            // The window is clamped to 0.2..2 s.
            OwnRollUntil[p] = Time.time + Mathf.Clamp(seconds, 0.2f, 2f);
        }

        public static bool InOwnRoll(Player p)
        {
            if (p == null || !OwnRollUntil.TryGetValue(p, out float until)) return false;
            // For the local player, dodge invincibility ends the own-roll grace at once, so the
            // roll is judged as an ordinary dodge from then on.
            if (p == Player.m_localPlayer && p.IsDodgeInvincible())
            {
                OwnRollUntil.Remove(p);
                return false;
            }
            if (Time.time < until) return true;
            Animator animator = AnimatorOf(p);
            // After the window, the roll still counts for up to OwnRollTail seconds, but only
            // while the dodge is still playing.
            if ((p.InDodge() || HasTag(animator, DodgeTag)) && Time.time < until + OwnRollTail) return true;
            OwnRollUntil.Remove(p);
            return false;
        }

        private static bool OwnMotion(Player p)
        {
            // Only the local player can be in its own motion; the window comes from SpellFx.Anims.
            return p == Player.m_localPlayer && SpellFx.Anims.InOwnWindow(p);
        }

        /// <summary>
        /// Checks in a fixed order and reports the first reason that matches. A dodge that
        /// InOwnRoll accepts is not treated as blocking.
        /// </summary>
        private static bool Blocked(Player p, Animator a, out string why)
        {
            why = null;
            if (p.IsDead())
                why = "dead";
            else if (p.IsAttached() || p.IsRiding())
                why = "attached";
            else if (p.IsSwimming())
                why = "swimming";
            else if ((p.InDodge() || HasTag(a, DodgeTag)) && !InOwnRoll(p))
                why = "dodge";
            else if (p.IsStaggering() || HasTag(a, StaggerTag))
                why = "stagger";
            else if (HasTag(a, SittingTag) || HasTag(a, CutsceneTag))
                why = "sitting";
            return why != null;
        }

        private static Animator AnimatorOf(Player p)
        {
            Animator animator = AnimatorField(p);
            // Unity's != treats a destroyed animator as null, so that case falls back to a search
            // of the children.
            return animator != null ? animator : p.GetComponentInChildren<Animator>();
        }

        /// <summary>
        /// The cached map is reused only while its Hips bone still exists under this animator,
        /// which catches a rebuilt or replaced rig.
        /// </summary>
        private static Dictionary<string, Transform> BonesOf(Player p, Animator a)
        {
            int id = p.GetInstanceID();
            if (BoneCache.TryGetValue(id, out Dictionary<string, Transform> bones) && bones.Count > 0
                && bones.TryGetValue("Hips", out Transform hips) && hips != null && hips.IsChildOf(a.transform))
                return bones;

            bones = new Dictionary<string, Transform>();
            // Includes inactive children; when a name occurs more than once, the first transform
            // returned keeps it.
            foreach (Transform t in a.GetComponentsInChildren<Transform>(true))
            {
                if (Human.ContainsKey(t.name) && !bones.ContainsKey(t.name))
                    bones[t.name] = t;
            }
            // On a humanoid rig, names that the search missed are filled from the Animator's human
            // bone mapping.
            if (a.isHuman)
            {
                foreach (KeyValuePair<string, HumanBodyBones> kv in Human)
                {
                    if (bones.ContainsKey(kv.Key)) continue;
                    Transform t = a.GetBoneTransform(kv.Value);
                    if (t != null) bones[kv.Key] = t;
                }
            }
            if (BoneCache.Count > 64) BoneCache.Clear();
            BoneCache[id] = bones;
            return bones;
        }

        /// <summary>
        /// Lists the Human names this rig lacks, or only "no animator".
        /// </summary>
        public static List<string> MissingBones(Player p)
        {
            List<string> missing = new List<string>();
            Animator animator = p != null ? AnimatorOf(p) : null;
            if (animator == null)
            {
                missing.Add("no animator");
                return missing;
            }
            Dictionary<string, Transform> bones = BonesOf(p, animator);
            foreach (string name in Human.Keys)
                if (!bones.ContainsKey(name)) missing.Add(name);
            return missing;
        }

        private static void Install()
        {
            if (_installed) return;
            _installed = true;
            try
            {
                // The player loop is a struct copy; the edited systems are written back and
                // applied with SetPlayerLoop.
                PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
                for (int i = 0; i < loop.subSystemList.Length; i++)
                {
                    if (loop.subSystemList[i].type != typeof(UnityEngine.PlayerLoop.PostLateUpdate)) continue;
                    PlayerLoopSystem late = loop.subSystemList[i];
                    List<PlayerLoopSystem> steps = new List<PlayerLoopSystem>(late.subSystemList ?? new PlayerLoopSystem[0]);
                    // Placed first in PostLateUpdate, so Apply runs after every LateUpdate script.
                    steps.Insert(0, new PlayerLoopSystem { type = typeof(Step), updateDelegate = Apply });
                    late.subSystemList = steps.ToArray();
                    loop.subSystemList[i] = late;
                    PlayerLoop.SetPlayerLoop(loop);
                    return;
                }
                throw new InvalidOperationException("no PostLateUpdate in the player loop");
            }
            catch (Exception e)
            {
                // The fallback drives Apply from a LateUpdate that persists across scene loads.
                Plugin.Log.LogWarning("CustomAnims: player loop step failed (" + e.Message + "), using a late behaviour");
                GameObject go = new GameObject("ValheimMMO_CustomAnims");
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<LateDriver>();
            }
        }

        private static void Apply()
        {
            // Runs while hips records remain, even with no runners, so TidyHips can take off the
            // last offsets.
            if (Active.Count == 0 && HipsOf.Count == 0) return;
            try
            {
                ApplyAll(Time.deltaTime);
            }
            catch (Exception e)
            {
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Plugin.Log.LogWarning("CustomAnims: " + e);
                }
                // After an error every runner is dropped, to avoid repeating the exception each
                // frame.
                foreach (Runner r in Active)
                {
                    r.EndReason = "error";
                    Recycle(r);
                }
                Active.Clear();
            }
            try
            {
                // Hips tidying is guarded separately, so its failure clears the records without
                // affecting the runners.
                TidyHips();
            }
            catch (Exception)
            {
                HipsOf.Clear();
            }
        }

        private static void ApplyAll(float dt)
        {
            // With dt of zero, as when paused, nothing advances, Advance never divides by dt, and
            // TidyHips takes off every hips offset because no record was refreshed.
            if (dt <= 0f) return;
            for (int i = 0; i < Active.Count; i++)
            {
                Runner r = Active[i];
                if (!Advance(r, dt))
                {
                    Recycle(r);
                    Active.RemoveAt(i);
                    // Steps back after RemoveAt so the next runner, which shifts into slot i, is
                    // not skipped.
                    i--;
                    continue;
                }
                Pose(r);
                r.Frames++;
                // MaxWeight tracks the raw weight, not the smoothed value that Pose uses.
                if (r.Weight > r.MaxWeight) r.MaxWeight = r.Weight;
            }
        }

        private static void TidyHips()
        {
            // A record not refreshed by Pose this frame has no runner writing it, and this is
            // where its offset is taken off after the last runner ends.
            if (HipsOf.Count == 0) return;
            int frame = Time.frameCount;
            HipsDone.Clear();
            foreach (KeyValuePair<Transform, HipsRec> kv in HipsOf)
            {
                if (kv.Key == null || kv.Value.Frame != frame)
                    HipsDone.Add(kv.Key);
            }
            foreach (Transform t in HipsDone)
                TakeOffHips(t);
        }

        /// <summary>
        /// Returns false to end the runner. The order is interruption checks, hold timeout, time
        /// advance and wrap, automatic fade, weight, and then speed and leg weight.
        /// </summary>
        private static bool Advance(Runner r, float dt)
        {
            Player p = r.Player;
            if (p == null || r.Animator == null || r.Root == null) return false;
            Clip clip = r.Clip;

            if (!r.FadingOut)
            {
                string why = null;
                if (!Blocked(p, r.Animator, out why))
                {
                    // Reached only when not blocked. OwnMotion changes only the reason text, since
                    // either reason interrupts.
                    if (HasTag(r.Animator, AttackTag))
                    {
                        if (!r.AttackAtStart)
                            why = OwnMotion(p) ? "own motion" : "attack";
                    }
                    else
                    {
                        r.AttackAtStart = false;
                    }
                }
                if (why == null)
                {
                    if (HasTag(r.Animator, EmoteTag))
                    {
                        // Skipped when a reason is already set, so a blocked runner never checks
                        // the emote tag.
                        if (!r.EmoteAtStart) why = "emote";
                    }
                    else
                    {
                        r.EmoteAtStart = false;
                    }
                }
                if (why != null)
                {
                    LastInterruptReason = clip.Name + ": " + why;
                    Interrupted++;
                    // Interruptions always fade in 0.1 s, whatever the clip's FadeOut.
                    BeginFadeOut(r, 0.1f);
                    r.EndReason = "interrupted: " + why;
                }
            }

            if (r.Holding && Time.time > r.HoldUntil)
            {
                r.Holding = false;
                BeginFadeOut(r, clip.FadeOut);
            }

            r.Time += dt;
            if (r.Holding && clip.Loops && r.Time >= clip.LoopEnd)
                r.Time = clip.LoopStart + (r.Time - clip.LoopEnd) % Mathf.Max(0.05f, clip.LoopEnd - clip.LoopStart);
            // A clip that is not held begins fading FadeOut seconds before its end: a 1 s clip
            // with a 0.2 s fade begins at 0.8 and reaches 0 near 1.0.
            if (!r.FadingOut && !r.Holding && r.Time >= clip.Length - clip.FadeOut)
                BeginFadeOut(r, clip.FadeOut);
            // The cap makes Pose keep showing the last frame while the fade finishes.
            if (r.Time > clip.Length) r.Time = clip.Length;

            if (r.FadingOut)
            {
                r.Weight -= dt / r.FadeOutTime;
                if (r.Weight <= 0f)
                {
                    Finished++;
                    if (r.EndReason == null) r.EndReason = "finished";
                    return false;
                }
            }
            else
            {
                r.Weight = Mathf.Min(1f, r.Weight + dt / clip.FadeIn);
            }

            Vector3 pos = p.transform.position;
            Vector3 moved = pos - r.LastPos;
            moved.y = 0f;
            r.LastPos = pos;
            // Horizontal speed is smoothed with a factor of dt*10, which is about 0.17 per frame
            // at 60 fps, so a single jump in position does not swap the legs.
            r.Speed = Mathf.Lerp(r.Speed, moved.magnitude / dt, Mathf.Clamp01(dt * 10f));
            // Above 0.8 units per second the leg bones are let go unless the clip keeps them; at 6
            // per second the switch takes about 0.17 s.
            float legTarget = clip.LegsWhenMoving || r.Speed < 0.8f ? 1f : 0f;
            r.LegWeight = Mathf.MoveTowards(r.LegWeight, legTarget, dt * 6f);
            return true;
        }

        private static void Pose(Runner r)
        {
            Clip clip = r.Clip;
            // The weight goes through Smooth, so 0.25 becomes 0.156 and 0.5 stays 0.5.
            float w = Smooth(Mathf.Clamp01(r.Weight));
            if (w <= 0f) return;

            // Example: Time 0.5 at 30 fps gives at 15.0, f0 15, f1 16 and t 0. At the end of a
            // 31-frame clip, at is 30 and both frames are 30.
            float at = Mathf.Clamp(r.Time * clip.Fps, 0f, clip.Frames - 1);
            int f0 = Mathf.Min((int)at, clip.Frames - 1);
            int f1 = Mathf.Min(f0 + 1, clip.Frames - 1);
            float t = at - f0;

            for (int b = 0; b < clip.Bones.Length; b++)
            {
                Transform bone = r.Bones[b];
                if (bone == null) continue;
                float bw = clip.IsLeg[b] ? w * r.LegWeight : w;
                if (bw <= 0.001f) continue;
                Quaternion q = Quaternion.Slerp(clip.Rot[b][f0], clip.Rot[b][f1], t);
                // Near full weight the clip rotation is written directly. Otherwise it is blended
                // from the current rotation, which is the animation's value or the pose left by an
                // earlier runner this frame.
                bone.localRotation = bw >= 0.999f ? q : Quaternion.Slerp(bone.localRotation, q, bw);
            }

            if (clip.Hips != null && r.HipsBone != null && r.HipsBone.parent != null)
            {
                // The offset is scaled by weight and leg weight, rotated from root space into
                // world space, and then turned into the hips parent's local space.
                Vector3 offset = Vector3.Lerp(clip.Hips[f0], clip.Hips[f1], t) * (w * r.LegWeight);
                Vector3 local = r.HipsBone.parent.InverseTransformVector(r.Root.rotation * offset);
                if (!HipsOf.TryGetValue(r.HipsBone, out HipsRec rec))
                    HipsOf[r.HipsBone] = rec = new HipsRec();
                int frame = Time.frameCount;
                // On the first write this frame the base is the current position, minus last
                // frame's offset if the bone still holds what was written, so offsets do not pile
                // up when nothing else moves the hips.
                if (rec.Frame != frame)
                {
                    Vector3 basePos = r.HipsBone.localPosition;
                    if (rec.Valid && basePos == rec.Written)
                        basePos -= rec.Added;
                    rec.Base = basePos;
                    rec.Added = Vector3.zero;
                    rec.Frame = frame;
                    rec.Player = r.Player;
                }
                // Later runners on the same rig this frame add onto the same base.
                rec.Added += local;
                r.HipsBone.localPosition = rec.Base + rec.Added;
                rec.Written = r.HipsBone.localPosition;
                rec.Valid = true;
                r.HipsWritten = rec.Written;
                r.HipsAdded = local;
                r.HipsValid = true;
            }
        }

        private static float Smooth(float x)
        {
            // Smoothstep: 0 stays 0 and 1 stays 1, with zero slope at both ends, so fades start
            // and end gently.
            return x * x * (3f - 2f * x);
        }

        private static void Recycle(Runner r)
        {
            if (r.Clip != null)
            {
                // Runners without a clip leave no history; the end reason defaults to "gone".
                History.Add(new Run
                {
                    Clip = r.Clip.Name,
                    End = r.EndReason ?? "gone",
                    Local = r.Player != null && r.Player == Player.m_localPlayer,
                    Frames = r.Frames,
                    MaxWeight = r.MaxWeight,
                    Seconds = Time.time - r.StartedAtTime,
                    StartedAt = r.StartedAtTime
                });
                // History keeps the 24 most recent runs, dropping the oldest.
                if (History.Count > 24) History.RemoveAt(0);
            }
            r.Player = null;
            r.Clip = null;
            r.Animator = null;
            r.Root = r.HipsBone = null;
            // Cleared so a pooled runner holds no old scene objects and Play starts from null
            // bones.
            Array.Clear(r.Bones, 0, r.Bones.Length);
            Recycled++;
            // The pool keeps at most 32 runners; any others are left to the garbage collector.
            if (Pool.Count < 32) Pool.Push(r);
        }

        /// <summary>
        /// Ends every runner, takes off every hips offset and empties the roll and bone caches.
        /// Clips, counters, History and the installed hook stay as they are.
        /// </summary>
        public static void Clear()
        {
            foreach (Runner r in Active)
            {
                r.EndReason = "cleared";
                Recycle(r);
            }
            Active.Clear();
            HipsDone.Clear();
            // Keys are copied first, because TakeOffHips removes entries from HipsOf.
            HipsDone.AddRange(HipsOf.Keys);
            foreach (Transform t in HipsDone)
                TakeOffHips(t);
            HipsOf.Clear();
            OwnRollUntil.Clear();
            BoneCache.Clear();
        }

        /// <summary>
        /// The fallback driver. The high execution order makes it run after LateUpdate scripts that
        /// use default ordering.
        /// </summary>
        [DefaultExecutionOrder(32000)]
        private class LateDriver : MonoBehaviour
        {
            private void LateUpdate()
            {
                Apply();
            }
        }
    }
}
