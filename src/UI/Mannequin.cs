using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Cosmetics;
using ValheimMMO.Npcs;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI
{
    // A vitals view's own copy of the wearer, kept at a throwaway point far below the world. It is built
    // once and re-dressed whenever the wearer's look changes; the portrait camera and the avatar preview
    // are just two more eyes pointed at the same object, so the wearer looks the same in all of them.
    public static class Mannequin
    {
        /// <summary>
        /// Far below any playable ground. The root sits here and the model stays at local zero
        /// under it, so the model's world position is always this point.
        /// </summary>
        public static readonly Vector3 Origin = new(0f, -2000f, 0f);

        static readonly MethodInfo UpdateVisuals = AccessTools.Method(typeof(VisEquipment), "UpdateVisuals");

        // Every gear field VisEquipment keeps, copied from the wearer each poll so the look-diff compares
        // equipment and not where it stands. Names, so a game update renaming one is a skipped copy, not
        // a broken class.
        static readonly string[] IntNames =
        {
            "m_modelIndex", "m_hairItem", "m_beardItem", "m_helmetItem", "m_chestItem", "m_legItem",
            "m_shoulderItem", "m_utilityItem", "m_rightItem", "m_leftItem", "m_rightBackItem", "m_leftBackItem",
            "m_shoulderItemVariant", "m_leftItemVariant", "m_leftBackItemVariant", "m_rightItemQuality",
            "m_rightBackItemQuality", "m_shoulderItemQuality", "m_leftItemQuality", "m_leftBackItemQuality"
        };
        /// <summary>
        /// Entries are null for a field the game lacks. Every loop over this array checks for null,
        /// and the signature writes 0 in that position so the others keep their places.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, int>[] Ints = IntNames.Select(IntRef).ToArray();
        static readonly AccessTools.FieldRef<VisEquipment, int> RightItem = IntRef("m_rightItem");
        static readonly AccessTools.FieldRef<VisEquipment, int> LeftItem = IntRef("m_leftItem");
        static readonly AccessTools.FieldRef<VisEquipment, Vector3> SkinColor = AccessTools.FieldRefAccess<VisEquipment, Vector3>("m_skinColor");
        static readonly AccessTools.FieldRef<VisEquipment, Vector3> HairColor = AccessTools.FieldRefAccess<VisEquipment, Vector3>("m_hairColor");
        static readonly AccessTools.FieldRef<VisEquipment, string> Trinket = AccessTools.FieldRefAccess<VisEquipment, string>("m_trinketItem");

        // The drawn item hashes, m_current{Slot}ItemHash for every visible slot — what is ACTUALLY ON THE
        // BODIES, reported by the state view.
        public static readonly string[] ShownSlots =
            { "Helmet", "Chest", "Leg", "Shoulder", "Utility", "Right", "Left", "RightBack", "LeftBack",
              "Hair", "Beard" };
        /// <summary>
        /// Same order and length as ShownSlots, so index i names slot i. A null entry is reported
        /// as "?", never as an empty slot.
        /// </summary>
        static readonly AccessTools.FieldRef<VisEquipment, int>[] Shown =
            ShownSlots.Select(s => IntRef("m_current" + s + "ItemHash")).ToArray();

        static GameObject _root;   // the off-screen parent; deliberately not a child of anything
        static GameObject _model;
        static VisEquipment _vis;
        static VisEquipment _liveVis;
        static Animator _animator;
        static CosmeticRig _rig;
        static Player _liveOf;

        /// <summary>
        /// Null means nothing is applied, so the next poll re-dresses whatever the look is.
        /// </summary>
        static string _applied;    // what the diff compares — gear live signature, not a counter
        /// <summary>
        /// -1 means no settle is pending. Otherwise it holds the frame on or after which Settle
        /// runs.
        /// </summary>
        static int _readyFrame = -1;

        /// <summary>A stable token for the displayed state, so a feed recomputes when it SHOULD (gear
        /// changed) rather than every frame. Counters are wrong both ways: a static scene's counter is a
        /// timer, a look swap between two same-count looks is silence.</summary>
        public static string Signature => _applied;
        public static int Version { get; private set; }
        public static float ChangedAt { get; private set; }
        /// <summary>
        /// Needs a settle to have finished at least once and none to be pending, so a half-dressed
        /// model is never Ready.
        /// </summary>
        public static bool Ready => _model != null && _readyFrame < 0 && Version > 0;
        public static Transform Root => _model != null ? _model.transform : null;
        public static GameObject Model => _model;
        public static VisEquipment Vis => _vis;
        public static Animator Animator => _animator;
        public static CosmeticRig Rig => _rig;
        public static int Builds { get; private set; }

        public static int Dresses { get; private set; }
        static int _layer = -1;

        /// <summary>True when the last settle found particles on the model still emitting.</summary>
        public static bool Animated { get; private set; }

        // The highest unnamed layer from 31 down to 8 (31 if none is free), so only cameras and lights
        // that ask for it see the model. Resolved once.
        public static int Layer
        {
            get
            {
                // -1 marks "not yet resolved". Only layers 31 down to 8 are scanned. If every one
                // is named, 31 is used anyway.
                if (_layer < 0)
                {
                    _layer = 31;
                    for (int i = 31; i >= 8; i--)
                    {
                        if (string.IsNullOrEmpty(LayerMask.LayerToName(i)))
                        {
                            _layer = i;
                            break;
                        }
                    }
                }
                return _layer;
            }
        }
        public static string LastError { get; private set; }

        // One name per game version. A field a game removes is a skipped copy, never a broken class.
        static AccessTools.FieldRef<VisEquipment, int> IntRef(string name)
        {
            try { return AccessTools.FieldRefAccess<VisEquipment, int>(name); }
            catch (Exception) { return null; }
        }

        /// <summary>Settles a pending dress, then polls the local player's look and re-dresses the
        /// mannequin when it changed.</summary>
        public static void Tick()
        {
            // Runs before the player checks, so a pending settle still finishes after the player
            // goes away.
            if (_readyFrame >= 0 && Time.frameCount >= _readyFrame)
            {
                Settle();
            }
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            // ~2 Hz watching, ~7 Hz while the avatar preview is open.
            if (Time.unscaledTime < _nextPoll)
            {
                return;
            }
            // Unscaled time, so polling goes on while the game's time scale is zero.
            _nextPoll = Time.unscaledTime + (CharacterPreview.Active ? 0.15f : 0.5f);
            // The VisEquipment is looked up again only when the local Player object itself
            // changes.
            if (_liveOf != player)
            {
                _liveOf = player;
                _liveVis = player.GetComponent<VisEquipment>();
            }
            if (_liveVis == null)
            {
                return;
            }
            string[] cosmetics = CosmeticsClient.WornBy(player);
            string pieces = PieceVisuals.DesiredOf(_liveVis);
            string signature = LookSignature(_liveVis, cosmetics, pieces);
            // A matching signature skips the dress only while the model exists. A lost model is
            // rebuilt even for the same look.
            if (signature == _applied && _model != null)
            {
                return;
            }
            try
            {
                // A failed Create leaves _applied untouched, so every later poll tries again.
                // Create has already set LastError.
                if (_model == null && !Create())
                {
                    return;
                }
                Dress(cosmetics, pieces);
                _applied = signature;
                LastError = null;
            }
            catch (Exception e)
            {
                // UpdateVisuals is called through reflection, so its own exceptions arrive
                // wrapped. Unwrapping them reports the real cause.
                if (e is TargetInvocationException && e.InnerException != null)
                {
                    e = e.InnerException;
                }
                // Only the first failure in a run is logged. A successful dress clears LastError
                // and re-arms the warning.
                if (LastError == null)
                {
                    Plugin.Log.LogWarning("Mannequin: " + e);
                }
                LastError = e.GetType().Name + ": " + e.Message;
                // The same look is not retried until it changes or Invalidate is called.
                _applied = signature;   // stop retrying a build that just failed
            }
        }

        static float _nextPoll;

        // Every gear input, digested: the gear fields, skin and hair colours, the trinket, the sorted
        // cosmetics, the piece outfit and the quiver. Any of them changing moves the signature.
        static string LookSignature(VisEquipment vis, string[] cosmetics, string pieces)
        {
            var s = new System.Text.StringBuilder(160);
            foreach (var f in Ints)
            {
                s.Append(f != null ? f(vis) : 0).Append(',');
            }
            Vector3 skin = SkinColor(vis), hair = HairColor(vis);
            // Components are joined without separators and rounded to three decimals. Skin (0.5,
            // 1, 0.25) gives "0.5001.0000.250,". A change below 0.0005 does not move the
            // signature.
            s.Append(skin.x.ToString("F3")).Append(skin.y.ToString("F3")).Append(skin.z.ToString("F3")).Append(',');
            s.Append(hair.x.ToString("F3")).Append(hair.y.ToString("F3")).Append(hair.z.ToString("F3")).Append(',');
            // A null trinket appends nothing, the same as an empty one.
            s.Append(Trinket(vis)).Append('|');
            // Sorted, so the same cosmetics in another order give the same signature.
            foreach (string name in cosmetics.OrderBy(x => x))
            {
                s.Append(name).Append(',');
            }
            s.Append('|').Append(pieces);
            // The quiver is NOT a VisEquipment field, so it lands through its own part of the signature.
            s.Append('|').Append(QuiverVisuals.DesiredOf(vis));
            return s.ToString();
        }

        static bool Create()
        {
            // The root is made once and reused. Only the model is rebuilt.
            if (_root == null)
            {
                _root = new GameObject("ValheimMMO_Mannequin");
                _root.transform.position = Origin;
            }
            _model = PlayerModelNpc.SpawnStripped(_root.transform);
            if (_model == null)
            {
                LastError = "no Player prefab";
                return false;
            }
            _model.name = "Mannequin";
            _model.transform.localPosition = Vector3.zero;
            _model.transform.localRotation = Quaternion.identity;
            _vis = _model.GetComponent<VisEquipment>();
            // _model is cleared at once even though Destroy only takes effect at the end of the
            // frame. The next poll then builds afresh.
            if (_vis == null || _vis.m_bodyModel == null)
            {
                UnityEngine.Object.Destroy(_model);
                _model = null;
                LastError = "the Player prefab has no VisEquipment";
                return false;
            }
            _vis.m_isPlayer = true;
            _vis.m_playerComponent = null;
            // With the component disabled, its own update never runs. The look changes only
            // through the explicit calls in Dress.
            _vis.enabled = false;   // visuals are updated by hand in Dress
            _animator = _model.GetComponentInChildren<Animator>(true);
            // Only added when the animator doesn't already carry one.
            if (_animator != null && _animator.GetComponent<NpcAnimEvents>() == null)
            {
                _animator.gameObject.AddComponent<NpcAnimEvents>();
            }
            _rig = _model.AddComponent<CosmeticRig>();
            Builds++;
            return true;
        }

        static void Dress(string[] cosmetics, string pieces)
        {
            foreach (var f in Ints)
            {
                if (f != null)
                {
                    f(_vis) = f(_liveVis);
                }
            }
            PieceVisuals.SetOverride(_vis, pieces);
            QuiverVisuals.SetOverride(_vis, QuiverVisuals.DesiredOf(_liveVis));
            SkinColor(_vis) = SkinColor(_liveVis);
            HairColor(_vis) = HairColor(_liveVis);
            // A null trinket becomes "", matching how the signature treats it.
            Trinket(_vis) = Trinket(_liveVis) ?? "";
            // Twice, so the second pass runs against what the first one left standing.
            UpdateVisuals.Invoke(_vis, null);
            UpdateVisuals.Invoke(_vis, null);
            // After UpdateVisuals, so the items those passes just attached are stripped too.
            // Before Pose, so physics parts are gone before the Animator is stepped.
            Quiet(_model);
            Pose();
            PieceVisuals.Repose(_vis);
            // Clearing first makes the rig reapply the whole list, even when the names are
            // unchanged.
            _rig.Want(Array.Empty<string>());
            _rig.Want(cosmetics);
            // After every attachment is in place. Settle repeats it for anything added in the next
            // two frames.
            SetLayer(_model.transform, Layer);
            Dresses++;
            // Ready stays false and Version unchanged until Settle runs on this frame or later.
            _readyFrame = Time.frameCount + 2;   // settle two frames later
        }

        /// <summary>Makes everything the gear build added non-functional: joints, rigidbodies and
        /// colliders under the model are destroyed, sound effects and audio sources are disabled, and
        /// lights only reach the mannequin's own layer.</summary>
        static void Quiet(GameObject go)
        {
            foreach (Joint j in go.GetComponentsInChildren<Joint>(true))
            {
                // DestroyImmediate, so nothing is left when Pose steps the Animator this same
                // frame. Joints go first because a Joint requires its Rigidbody, which Unity
                // refuses to remove while a Joint depends on it.
                UnityEngine.Object.DestroyImmediate(j);
            }
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rb);
            }
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
            foreach (ZSFX sfx in go.GetComponentsInChildren<ZSFX>(true))
            {
                sfx.enabled = false;
            }
            foreach (var behaviour in go.GetComponentsInChildren<Behaviour>(true))
            {
                // Matched by exact type name, so subclasses of AudioSource are left alone.
                if (behaviour != null && behaviour.GetType().Name == "AudioSource")
                {
                    behaviour.enabled = false;
                }
            }
            // A held torch, a fresh attachment's emitter: they light only the mannequin's layer.
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
            {
                // Layer 31 gives 1 << 31 = -2147483648, a mask with only that bit set.
                light.cullingMask = 1 << Layer;
            }
        }

        static void SetLayer(Transform t, int layer)
        {
            // Recurses through inactive children as well.
            t.gameObject.layer = layer;
            for (int i = 0; i < t.childCount; i++)
            {
                SetLayer(t.GetChild(i), layer);
            }
        }

        /// <summary>Gives the model its relaxed STANDING pose: the Animator is rebound, the idle
        /// parameters and the held items' animation state are set, it is stepped forward and then
        /// frozen.</summary>
        static void Pose()
        {
            Animator anim = _animator;
            if (anim == null || anim.runtimeAnimatorController == null)
            {
                return;
            }
            anim.enabled = true;
            // Rebind resets the bones and state before any parameter is set, so nothing from the
            // previous look carries over.
            anim.Rebind();
            anim.updateMode = AnimatorUpdateMode.Normal;
            // Keeps evaluating even though no ordinary camera sees the model.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            anim.applyRootMotion = false;
            anim.speed = 1f;
            // Parameter NAMES, so a parameter a game update removes is skipped rather than an error.
            var names = new HashSet<string>();
            foreach (var p in anim.parameters)
            {
                names.Add(p.name);
            }
            // Parameters the controller lacks are skipped silently.
            void B(string n, bool v) { if (names.Contains(n)) anim.SetBool(n, v); }
            void F(string n, float v) { if (names.Contains(n)) anim.SetFloat(n, v); }
            B("onGround", true);
            B("inWater", false);
            B("encumbered", false);
            B("flying", false);
            B("crouching", false);
            B("blocking", false);
            B("slipping", false);
            B("skating", false);
            B("skategliding", false);
            B("wakeup", false);
            B("intro", false);
            B("dead", false);
            F("forward_speed", 0f);
            F("sideway_speed", 0f);
            F("turn_speed", 0f);
            // The held items pick the stance.
            int pose = (int)HoldState(LeftItem != null ? LeftItem(_vis) : 0, RightItem != null ? RightItem(_vis) : 0);
            // The same stance value is written both as a float and as an integer, whichever the
            // controller defines.
            F("statef", pose);
            if (names.Contains("statei")) anim.SetInteger("statei", pose);
            // Step it into the pose and stop.
            try
            {
                // 16 steps of 0.25 s advance 4 s of animation time, enough for the idle
                // transitions to finish.
                for (int i = 0; i < 16; i++)
                {
                    anim.Update(0.25f);
                }
            }
            catch (Exception)
            {
                // A game update that reshaped the Animator degrades to the last good pose, not a crash.
            }
            // With this false, disabling the Animator keeps the stepped pose instead of writing
            // the default values back.
            anim.writeDefaultValuesOnDisable = false;
            anim.enabled = false;
        }

        /// <summary>Which standing pose the player's HELD items ask for: the left item's animation state
        /// wins (a torch in the left hand takes the left-torch state), then the right item's, else
        /// unarmed.</summary>
        static ItemDrop.ItemData.AnimationState HoldState(int left, int right)
        {
            ItemDrop.ItemData.SharedData leftData = Shared(left);
            ItemDrop.ItemData.SharedData rightData = Shared(right);
            if (leftData != null)
            {
                // A torch in the left hand overrides whatever animation state its data carries.
                return leftData.m_itemType == ItemDrop.ItemData.ItemType.Torch
                    ? ItemDrop.ItemData.AnimationState.LeftTorch : leftData.m_animationState;
            }
            // Both hands empty give the enum's zero value.
            return rightData != null ? rightData.m_animationState : 0;
        }

        static ItemDrop.ItemData.SharedData Shared(int hash)
        {
            // 0 is an empty slot.
            if (hash == 0 || ObjectDB.instance == null)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared : null;
        }

        /// <summary>The late work after a dress: the layer is reapplied, playing particles are advanced
        /// and kept playing, and the displayed version moves on.</summary>
        static void Settle()
        {
            // Cleared before the model check, so a lost model can't leave a settle pending
            // forever.
            _readyFrame = -1;
            if (_model == null)
            {
                return;
            }
            SetLayer(_model.transform, Layer);
            bool particles = false;
            // Only particle systems that are active in the hierarchy.
            foreach (ParticleSystem particle in _model.GetComponentsInChildren<ParticleSystem>(false))
            {
                if (particle.isPlaying)
                {
                    // Restarts and fast-forwards 2 s so effects show their running state, not
                    // their first frame, then keeps them playing.
                    particle.Simulate(2f, false, true);
                    particle.Play(false);
                    // Animated is set only for systems that are still emitting. A playing system
                    // with no emission rate doesn't count.
                    if (particle.emission.enabled && particle.emission.rateOverTimeMultiplier > 0f)
                    {
                        particles = true;
                    }
                }
            }
            // Still emitting particles mean the image keeps moving.
            Animated = particles;
            // Bumped here, not in Dress, so feeds keyed on Version see only settled looks.
            Version++;
            ChangedAt = Time.unscaledTime;
        }

        /// <summary>Forget the applied look so the next poll re-dresses — for the exceptional case where
        /// the signature is unchanged but the model is not.</summary>
        public static void Invalidate()
        {
            _applied = null;
            // Zero makes the very next Tick poll without waiting for the interval.
            _nextPoll = 0f;
        }

        // ------------------------------------------------------------------
        // State (the viewer's data source)
        // ------------------------------------------------------------------

        static string ItemName(int hash)
        {
            if (hash == 0)
            {
                // An empty slot is "". A hash with no prefab falls back to the number itself.
                return "";
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            return prefab != null ? prefab.name : hash.ToString();
        }

        /// <summary>Shown hashes by slot name for one creature — "" for an empty slot.</summary>
        static Dictionary<string, string> ShownBy(VisEquipment vis)
        {
            var result = new Dictionary<string, string>();
            if (vis == null)
            {
                return result;
            }
            for (int i = 0; i < ShownSlots.Length; i++)
            {
                // "?" marks a field the game lacks, while "" marks an empty slot.
                result[ShownSlots[i]] = Shown[i] != null ? ItemName(Shown[i](vis)) : "?";
            }
            return result;
        }

        /// <summary>The piece outfit rig's record: what it applied, its live parts, its cuts and note,
        /// and the used cut vertices of both mask channels.</summary>
        static object PiecesState()
        {
            PieceVisuals.PieceRig rig = PieceVisuals.RigOf(_vis);
            if (rig == null)
            {
                return null;
            }
            return new
            {
                rig.Applied,
                Rigid = rig.Rigid.Count(g => g != null),
                Boots = rig.Boots.Count(x => x != null),
                rig.CutsFeet,
                rig.CutsHands,
                rig.Note,
                Mask1 = PieceVisuals.UsedCutVertices(_vis.m_bodyModel, 1),
                Mask2 = PieceVisuals.UsedCutVertices(_vis.m_bodyModel, 2),
            };
        }

        /// <summary>Everything the viewer shows, as plain data.</summary>
        public static object State()
        {
            Player player = Player.m_localPlayer;
            VisEquipment live = player != null ? player.GetComponent<VisEquipment>() : null;
            Dictionary<string, string> shown = ShownBy(_vis);
            Dictionary<string, string> worn = ShownBy(live);
            Vector3 at = _model != null ? _model.transform.position : Vector3.zero;
            Transform t = _model != null ? _model.transform : null;
            return new
            {
                Built = _model != null,
                Ready,
                LastError,
                Version,
                Builds,
                Dresses,
                // The gear signature — the dress triggers on NOTHING else — and whether the player's
                // current look still matches it.
                Signature = _applied,
                Current = live != null && LookSignature(live, CosmeticsClient.WornBy(player), PieceVisuals.DesiredOf(live)) == _applied,
                Pieces = PiecesState(),
                Layer,
                LayerName = LayerMask.LayerToName(Layer),
                Position = new[] { at.x, at.y, at.z },
                Renders = new { Portrait = PortraitCamera.Renders, Avatar = CharacterPreview.Renders },
                Animator = _animator != null && _animator.enabled,
                Visual = _vis != null && _vis.enabled,
                Animated,
                Shown = shown,
                Wearing = worn,
                // Only the slots that DIFFER from the player.
                Mismatch = shown.Where(kv => !worn.TryGetValue(kv.Key, out string w) || w != kv.Value).Select(kv => kv.Key).ToArray(),
                Cosmetics = _rig != null ? _rig.Describe() : Array.Empty<object>(),
                LeakedPlayers = t != null && Player.GetAllPlayers().Any(p => p != null && p.transform.IsChildOf(_root.transform)),
                LeakedCharacters = t != null && Character.GetAllCharacters().Any(c => c != null && c.transform.IsChildOf(_root.transform)),
                // Components under the model that should be inert or absent.
                Inert = t == null ? null : new
                {
                    Ids = _model.GetComponentsInChildren<ZNetView>(true).Count(z => z != null),
                    Humans = _model.GetComponentsInChildren<Character>(true).Length,
                    Rigidbodies = _model.GetComponentsInChildren<Rigidbody>(true).Length,
                    Colliders = _model.GetComponentsInChildren<Collider>(true).Length,
                    ActiveAudio = _model.GetComponentsInChildren<Behaviour>(true).Count(b => b != null && b.enabled && b.GetType().Name == "AudioSource"),
                    Renderers = _model.GetComponentsInChildren<Renderer>(true).Length,
                    StrayLayer = _model.GetComponentsInChildren<Transform>(true).Count(x => x.gameObject.layer != Layer),
                },
                WowHudPresent = player != null ? player.GetComponentsInChildren<Renderer>(true).Count(r => r.gameObject.layer == Layer) : 0,
                Preview = CharacterPreview.State(),
            };
        }
    }
}
