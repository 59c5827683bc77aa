/*
 * Plays spell visuals and sounds on each client from a compact RPC message. OnRpc unpacks the
 * message, Handle culls it by distance and picks a data stage, and Play either fires one-shot
 * prefabs or registers a lasting task: a cast hold, a persisting effect, a ground area, a
 * projectile wait or a movement. Prefab references resolve through item, status-effect, consume,
 * dodge or raid-client lookups and are cached by reference string. Tick must run once per frame:
 * it runs delayed stages, expires spawned instances, and advances the task lists and the pooled
 * sigil, beam, light, streak, ring and afterimage renderers. All state is static and shared, and
 * Clear drops it when the world is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Classes
{
    /// <summary>
    /// The generic spell-FX spawner. Deeds send an ability id, a kind and a
    /// point over one RPC; every client resolves the id against its own effect
    /// data and instantiates its own copies of the named effect prefabs.
    ///
    /// Everything here is cosmetic: gameplay components are stripped from
    /// each instance, colliders are disabled, and prefabs that carry a
    /// ZNetView are instantiated with ZNetView init disabled so no ZDO is
    /// ever created. Messages from casters farther than Range from the local
    /// view are dropped, live instances are capped, and other players' FX
    /// can be hidden with the other-FX toggle.
    /// </summary>
    internal static class SpellFxSpawner
    {
        /// <summary>
        /// Ring buffer of the last 40 "ability:kind" strings received. OnRpc appends to it and
        /// drops the oldest entry once the count passes 40.
        /// </summary>
        public static readonly List<string> Recent = new List<string>();
        /// <summary>
        /// References that resolved to nothing. Because HashSet.Add returns false for a duplicate,
        /// each missing reference is warned about only once per session.
        /// </summary>
        public static readonly HashSet<string> MissingRefs = new HashSet<string>();

        /// <summary>
        /// Cull distance in metres from ViewPoint to a message's effect point. Beyond it, Handle
        /// counts the message as Culled and plays nothing, except Stop and StopGround messages,
        /// which are handled before the test.
        /// </summary>
        public const float Range = 70f;

        /// <summary>Live FX instances, global.</summary>
        public static int Cap => SpellFx.Current == SpellFx.Level.Reduced ? 45 : 90;

        /// <summary>
        /// Diagnostic counters reported by State. Capped is shared by the instance cap and all the
        /// pooled renderers (sigils, beams, lights, ghosts, streaks, rings).
        /// </summary>
        public static int Received, Spawned, Culled, Capped, HiddenOthers;
        /// <summary>
        /// Token bucket for Allow: it holds at most 40 tokens and refills at 30 per second of
        /// unscaled time.
        /// </summary>
        static float _tokens = 40f;
        /// <summary>
        /// Time of the last refill. It starts at zero, so the first call computes a large elapsed
        /// time and the bucket fills to 40.
        /// </summary>
        static float _tokensAt;

        // An effect NAME resolves many times for a few dozen distinct names,
        // and resolving one walks ObjectDB, so the answer is cached.
        static readonly Dictionary<string, List<GameObject>> RefCache =
            new Dictionary<string, List<GameObject>>();

        /// <summary>
        /// Token-bucket rate limit. It refills by elapsed seconds times 30, capped at 40, and
        /// spends one token per true result. For example, 10 tokens left followed by a 0.5 s gap
        /// gives min(40, 10 + 15) = 25 tokens, so 25 calls pass before the next refusal.
        /// </summary>
        internal static bool Allow()
        {
            float now = Time.unscaledTime;
            _tokens = Mathf.Min(40f, _tokens + (now - _tokensAt) * 30f);
            _tokensAt = now;
            if (_tokens < 1f) return false;
            _tokens--;
            return true;
        }

        // MARK: resolution

        /// <summary>
        /// One reference -> zero or more local prefab GameObjects. A "|" in the
        /// reference tries alternatives in order, stopping at the first that
        /// yields any prefab.
        /// </summary>
        public static List<GameObject> Resolve(string reference, string weapon)
        {
            // Empty input returns a fresh empty list and is not cached or reported as missing.
            if (string.IsNullOrEmpty(reference)) return new List<GameObject>();
            // A "weapon:" reference reads the caster's held weapon, so its
            // cache entry is per weapon.
            string key = reference.StartsWith("weapon:") || reference.Contains("|weapon:")
                ? reference + "#" + weapon : reference;
            // The cached list instance is returned itself, and the same instance is shared by
            // every caller of the same key.
            if (RefCache.TryGetValue(key, out List<GameObject> cached)) return cached;

            var result = new List<GameObject>();
            // Alternatives are tried left to right. For "a|b", "b" is resolved only when "a"
            // yields no enabled prefab, and the first non-empty result wins.
            foreach (string alt in reference.Split('|'))
            {
                var got = ResolveOne(alt.Trim(), weapon);
                if (got.Count <= 0) continue;
                result = got;
                break;
            }

            // The warning is keyed by the full reference, not the weapon-specific cache key, so
            // one warning covers every weapon.
            if (result.Count == 0 && MissingRefs.Add(reference))
                Plugin.Log.LogWarning($"SpellFx: effect '{reference}' not found");

            // Never cache a miss from before the game's databases exist.
            if (ZNetScene.instance != null && ObjectDB.instance != null)
                RefCache[key] = result;
            return result;
        }

        /// <summary>
        /// Resolves a single alternative by its prefix: item/weapon effect slots, a consumable's
        /// status effect, a status effect by name, the player's dodge effects, or otherwise a
        /// custom prefab looked up by name through the raid client.
        /// </summary>
        static List<GameObject> ResolveOne(string r, string weapon)
        {
            var list = new List<GameObject>();
            if (r.Length == 0) return list;

            EffectList effects = null;
            // Only the effect-list branches fall through to the enabled-prefab filter below. The
            // custom branch returns its one prefab directly.
            if (r.StartsWith("item:") || r.StartsWith("weapon:"))
            {
                // Segment 0 is the kind, the last segment is the effect slot;
                // "weapon:" takes the item from the caster's held weapon.
                string[] seg = r.Split(':');
                // For "item:X:hit" the segments are ["item","X","hit"], giving item X and slot
                // "hit". For "weapon:secondary.hit" the item is the weapon string from the message
                // and the slot is "secondary.hit". An empty weapon leaves data null, so nothing
                // resolves.
                string item = seg[0] == "weapon" ? weapon
                    : seg.Length > 1 ? seg[1] : null;
                string slot = seg[seg.Length - 1];
                var data = string.IsNullOrEmpty(item) ? null
                    : ObjectDB.instance?.GetItemPrefab(item)
                        ?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (data != null) effects = ItemEffects(data, slot);
            }
            else if (r.StartsWith("consume:"))
            {
                // A food's or potion's consume status effect start effects.
                var food = ObjectDB.instance?.GetItemPrefab(r.Substring(8))
                    ?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                effects = food?.m_consumeStatusEffect?.m_startEffects;
            }
            else if (r.StartsWith("se:"))
            {
                // The status-effect name after "se:" is hashed with the game's stable string hash,
                // which is the id form ObjectDB.GetStatusEffect takes.
                var se = ObjectDB.instance?.GetStatusEffect(r.Substring(3).GetStableHashCode());
                effects = se?.m_startEffects;
            }
            else if (r == "player:dodge")
            {
                // The character's own dodge roll effects.
                var p = Player.m_localPlayer != null ? Player.m_localPlayer
                    : ZNetScene.instance?.GetPrefab("Player")?.GetComponent<Player>();
                effects = p?.m_dodgeEffects;
            }
            else
            {
                // A custom effect prefab registered by the raid client.
                var fx = ValheimMMO.Raids.RaidClient.FindFx(r);
                if (fx != null) list.Add(fx);
                return list;
            }

            // Disabled entries and entries without a prefab are skipped, so an effect list made
            // only of those resolves to an empty list, which lets Resolve try the next
            // alternative.
            if (effects?.m_effectPrefabs != null)
            {
                foreach (var entry in effects.m_effectPrefabs)
                    if (entry.m_enabled && entry.m_prefab != null) list.Add(entry.m_prefab);
            }
            return list;
        }

        /// <summary>
        /// Maps a slot path onto an item's effect lists. "holdstart" reads the shared data
        /// directly. "secondary.X" reads X from the secondary attack. "attack.X" or a bare X reads
        /// the primary attack. Unknown slots return null.
        /// </summary>
        static EffectList ItemEffects(ItemDrop.ItemData.SharedData shared, string path)
        {
            if (path == "holdstart") return shared.m_holdStartEffect;
            bool secondary = path.StartsWith("secondary.");
            Attack a = secondary ? shared.m_secondaryAttack : shared.m_attack;
            if (a == null) return null;
            // Substring(10) strips "secondary." and Substring(7) strips "attack.", so
            // "secondary.trigger" becomes "trigger".
            switch (secondary ? path.Substring(10)
                   : path.StartsWith("attack.") ? path.Substring(7) : path)
            {
                case "start": return a.m_startEffect;
                case "trigger": return a.m_triggerEffect;
                case "hit": return a.m_hitEffect;
                case "trail": return a.m_trailStartEffect;
                case "burst": return a.m_burstEffect;
                case "projectile.hit":
                    // The projectile's hit effects are read from the attack's projectile prefab,
                    // if it has a Projectile component.
                    return a.m_attackProjectile == null ? null
                        : a.m_attackProjectile.GetComponent<Projectile>()?.m_hitEffects;
                default: return null;
            }
        }

        // MARK: spawning

        /// <summary>
        /// True when a prefab carries a ZNetView and so must be instantiated
        /// with ZNetView init disabled.
        /// </summary>
        public static bool Networked(GameObject prefab)
            => prefab != null && prefab.GetComponent<ZNetView>() != null;

        // MARK: receive

        static readonly List<Live> Lives = new List<Live>();

        /// <summary>
        /// Component type names destroyed on every spawned instance, matched by the simple type
        /// name. Destroying them keeps a spawned copy of a gameplay prefab from dealing damage,
        /// editing terrain, shaking the camera or syncing a transform.
        /// </summary>
        static readonly string[] Strip =
        {
            "Aoe", "Projectile", "EffectArea", "SpawnAbility", "CamShaker",
            "TerrainModifier", "TerrainOp", "Destructible", "WearNTear",
            "ZSyncTransform", "Pickable", "Fireplace", "SmokeSpawner", "CinderSpawner",
        };

        /// <summary>
        /// Unpacks one spell-FX message. Headless still counts it, so the
        /// received count is visible on a dedicated server.
        /// </summary>
        internal static void OnRpc(long sender, ZPackage pkg)
        {
            // The count comes before the headless and scene checks, so a dedicated server still
            // counts every message it receives.
            Received++;
            if (Headless.Is || ZNetScene.instance == null) return;
            Msg m;
            try
            {
                // A leading format version other than 1 drops the message silently. The reads
                // below must match the sender's write order exactly, and a short or malformed
                // package throws into the catch.
                if (pkg.ReadInt() != 1) return;
                m = new Msg
                {
                    Ability = pkg.ReadString(),
                    Kind = (SpellFx.Kind)pkg.ReadInt(),
                    CasterId = pkg.ReadZDOID(),
                    TargetId = pkg.ReadZDOID(),
                    Point = pkg.ReadVector3(),
                    From = pkg.ReadVector3(),
                    Seconds = pkg.ReadSingle(),
                    Radius = pkg.ReadSingle(),
                    Weapon = pkg.ReadString(),
                };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"SpellFx: bad message: {e.Message}");
                return;
            }

            // The stave hook runs for every decoded message, before the distance cull and the
            // stage lookup. A failure there is logged and does not stop the visuals.
            try { StaveLine.OnSpellFx(m.Ability, (int)m.Kind, m.CasterId); }
            catch (Exception e) { Plugin.Log.LogWarning($"SpellFx: stave deed: {e.Message}"); }

            // Note the incoming message, so a player who sees nothing can tell
            // whether their client got the message at all.
            Recent.Add(m.Ability + ":" + m.Kind);
            if (Recent.Count > 40) Recent.RemoveAt(0);
            // Errors inside Handle, including those from its immediate Play call, are logged with
            // the ability and kind and then swallowed, so one bad entry cannot break the RPC
            // handler.
            try { Handle(m); }
            catch (Exception e) { Plugin.Log.LogWarning($"SpellFx: {m.Ability} {m.Kind}: {e.Message}"); }
        }

        /// <summary>
        /// Stops first, then the distance test against the local view, then
        /// stage lookup, foreign posing and the visibility decision.
        /// </summary>
        static void Handle(Msg m)
        {
            var local = Player.m_localPlayer;
            // Only Player instances count as casters. A message from a creature leaves Caster
            // null, so hand, caster and pose positions fall back to the message point.
            m.Caster = ZNetScene.instance.FindInstance(m.CasterId)?.GetComponent<Player>();
            m.Mine = m.Caster != null && m.Caster == local;

            // A STOP deed ends the caster's hold whatever the distance, so a
            // far caster's held pose is never left behind.
            if (m.Kind == SpellFx.Kind.Stop)
            {
                if (!m.Mine && m.Caster != null) CustomAnims.Release(m.Caster);
                StopCast(m.CasterId);
                return;
            }
            // Ends the ground circle alone, matched by caster, ability and point.
            if (m.Kind == SpellFx.Kind.StopGround)
            {
                StopGround(m.CasterId, m.Ability, m.Point);
                return;
            }

            // Travel messages reuse TargetId as the projectile's id, which TickTravels looks up
            // later, so Travel does not treat it as a target character.
            if (!m.TargetId.IsNone() && m.Kind != SpellFx.Kind.Travel)
                m.Target = ZNetScene.instance.FindInstance(m.TargetId)
                    ?.GetComponent<Character>();
            // The effect point is the target's position when a target was found. Otherwise it is
            // the caster's position for Move and for kinds that come no later than Travel in the
            // enum, and otherwise the sent point. This point decides the cull, not where effects
            // appear.
            Vector3 effectPoint = m.Target != null ? m.Target.transform.position
                : m.Caster != null && (m.Kind <= SpellFx.Kind.Travel
                  || m.Kind == SpellFx.Kind.Move)
                    ? m.Caster.transform.position : m.Point;
            float dist = Vector3.Distance(effectPoint, ViewPoint());
            if (dist > Range)
            {
                Culled++;
                return;
            }

            if (m.Ability.StartsWith("element:"))
            {
                // "element:" is 8 characters. An unknown element leaves Stage null, and the
                // message then ends at the null check below.
                SpellFxData.Data.Elements.TryGetValue(
                    m.Ability.Substring(8), out m.Stage);
                m.Tint = SpellFxData.Color(m.Stage?.Tint, Color.white);
                m.HasTint = m.Stage?.Tint != null;
            }
            else
            {
                SpellFxData.Entry def = SpellFxData.For(m.Ability);
                // A Move message uses the entry's movement stage. Any other kind looks up the
                // stage named by KindStage, and a kind with no stage name gives null.
                m.Stage = m.Kind == SpellFx.Kind.Move
                    ? SpellFxData.MoveOf(def, out _)
                    : SpellFxData.StageOf(def, KindStage(m.Kind));
                // A stage tint wins over the entry's colour, and white is the fallback. HasTint is
                // true only for an explicit stage tint, so the entry's colour alone does not
                // recolour prefabs in Spawn.
                m.Tint = SpellFxData.Color(m.Stage?.Tint ?? def?.Color, Color.white);
                m.HasTint = m.Stage?.Tint != null;
            }
            if (m.Stage == null) return;

            // Foreign posing: a foreign CAST holds the caster's body in the
            // stage's clip, a foreign RELEASE plays it once.
            if (!m.Mine && m.Caster != null
                && (m.Kind == SpellFx.Kind.Release
                    || m.Kind == SpellFx.Kind.Cast))
            {
                // For a watcher, a Release of an ability whose movement stage carries "dodge" also
                // plays the caster's own roll, in addition to the clip below.
                if (m.Kind == SpellFx.Kind.Release)
                {
                    // A `dodge` move poses the caster's own roll for watchers.
                    SpellFxData.Stage roll = SpellFxData
                        .MoveOf(SpellFxData.For(m.Ability), out _);
                    if (roll?.Carry == "dodge")
                        CustomAnims.OwnRoll(m.Caster, 1.2f);
                }
                string clip = CustomAnims.ClipOf(m.Stage.Anim);
                // Cast holds the clip (third argument true) for the cast's seconds plus one, and
                // Release plays it without the hold flag.
                if (clip != null)
                    CustomAnims.Play(m.Caster, clip,
                        m.Kind == SpellFx.Kind.Cast, m.Seconds + 1f);
            }

            // The other-FX toggle hides other casters' visuals; sound and
            // animation are never gated by it.
            m.Visuals = SpellFx.Current != SpellFx.Level.Off
                && (m.Mine
                    || !ValheimMMO.QuickUi.OtherFx.On);
            // This counts foreign messages whenever the toggle is on, even when the level is Off
            // and visuals would be hidden anyway.
            if (!m.Visuals && !m.Mine && ValheimMMO.QuickUi.OtherFx.On)
                HiddenOthers++;

            // A stage delay over 0.01 s queues Play for the next Tick at or after that time. The
            // Msg object is captured, so its resolved caster and target are the ones seen at
            // receipt.
            float after = m.Stage.Delay ?? 0f;
            if (after > 0.01f) Later(after, () => Play(m));
            else Play(m);
        }

        /// <summary>
        /// Maps a message kind to the stage name in the effect data. Move, Stop and StopGround
        /// return null here; Move is handled separately and the stop kinds never reach it.
        /// </summary>
        static string KindStage(SpellFx.Kind k)
        {
            switch (k)
            {
                case SpellFx.Kind.Cast: return "cast";
                case SpellFx.Kind.Release: return "release";
                case SpellFx.Kind.Travel: return "travel";
                case SpellFx.Kind.Impact: return "impact";
                case SpellFx.Kind.Burst: return "burst";
                case SpellFx.Kind.Tick: return "tick";
                case SpellFx.Kind.Persist: return "persist";
                case SpellFx.Kind.Ground: return "ground";
                default: return null;
            }
        }

        /// <summary>Where our own eyes are, for the distance test.</summary>
        static Vector3 ViewPoint()
        {
            if (GameCamera.instance != null)
                return GameCamera.instance.transform.position;
            return Player.m_localPlayer != null
                ? Player.m_localPlayer.transform.position
                : Vector3.zero;
        }

        // MARK: lifetime effects

        // Actions waiting for a stage's Delay after a message.
        static readonly List<Pending> Delayed = new List<Pending>();

        /// <summary>
        /// Cast, Travel, Persist, Ground and Move start lasting tasks ticked each frame. Every
        /// other kind, such as Release, Impact, Burst and Tick, is a one-shot handled in the
        /// default branch.
        /// </summary>
        static void Play(Msg m)
        {
            SpellFxData.Stage s = m.Stage;

            switch (m.Kind)
            {
                case SpellFx.Kind.Cast:
                    StartCast(m);
                    break;
                case SpellFx.Kind.Travel:
                    Travels.Add(new TravelTask { Id = m.TargetId, Msg = m,
                        Until = Time.time + 1.5f });
                    break;
                case SpellFx.Kind.Persist:
                    StartPersist(m);
                    break;
                case SpellFx.Kind.Ground:
                    StartGround(m);
                    break;
                case SpellFx.Kind.Move:
                    StartMove(m);
                    break;
                default:
                {
                    string at = s.At ?? DefaultAt(m.Kind);
                    // "point" uses the sent point. Any At starting with "target" uses the target
                    // character. Everything else uses the caster. Where falls back to the sent
                    // point when that character is missing.
                    Vector3 where = Where(m, at, at == "point" ? null : (at.StartsWith("target")
                        ? m.Target : m.Caster), out Transform parent);

                    if (s.Beam == true && m.Visuals && m.Target != null)
                    {
                        // A zero From vector means the sender gave no start point; the beam then
                        // starts at the caster's hand, or at the sent point when there is no
                        // caster.
                        Vector3 from = m.From != Vector3.zero ? m.From
                            : m.Caster != null ? Hand(m.Caster).position : m.Point;
                        Beam(from, m.Target.GetCenterPoint(), m.Tint);
                    }

                    // A scatter volley: N spawns over the radius.
                    int count = Mathf.Max(1, s.Scatter ?? 1);
                    // Reduced level halves volleys larger than two, rounding up, so a scatter of 5
                    // gives ceil(2.5) = 3.
                    if (SpellFx.Current == SpellFx.Level.Reduced && count > 2)
                        count = Mathf.CeilToInt(count / 2f);
                    // Without a stage radius, the scatter spreads over 80% of the message radius:
                    // a radius of 5 scatters within 4 m.
                    float scatterRadius = s.Radius ?? (m.Radius > 0f ? m.Radius * 0.8f : 0f);
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 p = where;
                        // A single spawn is offset only when the stage explicitly sets Scatter and
                        // a radius exists. Offset points are dropped onto the ground and raised
                        // 0.2 m.
                        if (count > 1 || (scatterRadius > 0f && s.Scatter.HasValue))
                        {
                            Vector2 r = UnityEngine.Random.insideUnitCircle * scatterRadius;
                            p = Ground(new Vector3(where.x + r.x, where.y, where.z + r.y))
                                + Vector3.up * 0.2f;
                        }
                        // Volley spawns are not parented, so they stay where they landed. Sound
                        // plays on the first spawn, or on all of them for volleys of three or
                        // fewer: a volley of 6 makes one sound.
                        SpawnAll(m, s.Fx, p, Rotation(m),
                            count > 1 ? null : parent, s.Life ?? 0f,
                            i == 0 || count <= 3);
                    }

                    if (s.Sigil != null && m.Visuals)
                    {
                        // A Release sigil sits under the caster's feet. Other kinds use the effect
                        // position, dropped to the ground.
                        Vector3 c = Ground(m.Kind == SpellFx.Kind.Release
                            && m.Caster != null ? m.Caster.transform.position : where);
                        // A positive Sigil value is the radius. Otherwise the message radius is
                        // used with a 1 m minimum, and the lifetime is the stage Life or 1.2 s.
                        Sigil(c, s.Sigil.Value > 0f ? s.Sigil.Value : Mathf.Max(1f, m.Radius),
                            m.Tint, s.Life ?? 1.2f, null);
                    }

                    if (s.Flash == true && m.Target != null && m.Visuals && SpellFx.HitFlash)
                        Flash(m.Target, m.Tint);

                    // Camera shake applies only to the local player's own abilities, with its
                    // strength capped at 1.2.
                    if (m.Mine && s.Shake > 0f && SpellFx.CameraShake)
                        GameCamera.instance?.AddShake(where, 40f, Mathf.Min(1.2f, s.Shake.Value),
                            false);
                    break;
                }
            }
        }

        /// <summary>
        /// Default anchors when a stage sets no At: a Release plays at the caster's feet, a Cast at
        /// the hand, and other kinds at the target.
        /// </summary>
        static string DefaultAt(SpellFx.Kind k)
            => k == SpellFx.Kind.Release ? "caster"
                : k == SpellFx.Kind.Cast ? "hand" : "target";

        static Quaternion Rotation(Msg m)
            => m.Caster != null ? m.Caster.transform.rotation : Quaternion.identity;

        /// <summary>
        /// Returns the spawn position for an anchor and reports through parent the transform a
        /// spawn may follow. "head" is 0.35 m above the eye point. "chest" and "target" use the
        /// centre point. Unknown names use the feet.
        /// </summary>
        static Vector3 Where(Msg m, string at, Character c, out Transform parent)
        {
            parent = null;
            if (c == null) return m.Point; // "point" or a missing target
            switch (at)
            {
                case "hand":
                    parent = Hand(c);
                    return parent.position;
                case "head":
                    parent = c.transform;
                    return c.GetEyePoint() + Vector3.up * 0.35f;
                case "chest": case "target":
                    parent = c.transform;
                    return c.GetCenterPoint();
                default: // "caster" - feet
                    parent = c.transform;
                    return c.transform.position;
            }
        }

        /// <summary>The character's right hand, or its root when it has none.</summary>
        static Transform Hand(Character c)
        {
            // Falls back to the character root when there is no VisEquipment or no right-hand
            // bone.
            var vis = c.GetComponent<VisEquipment>();
            if (vis == null || vis.m_rightHand == null) return c.transform;
            return vis.m_rightHand;
        }

        /// <summary>
        /// Every prefab a stage names, FX and then sound.
        /// </summary>
        static void SpawnAll(Msg m, string[] refs, Vector3 pos, Quaternion rot,
            Transform parent, float life, bool withSound)
        {
            // A null FX list also skips the sound list, because the method returns before reaching
            // Sfx.
            if (refs == null) return;
            foreach (string reference in refs)
                foreach (GameObject prefab in Resolve(reference, m.Weapon))
                    Spawn(m, prefab, pos, rot, parent, life, withSound);

            // Sound prefabs spawn only when withSound is set, with lifetime 0 so the prefab's own
            // timer or the 5 s default governs them.
            if (m.Stage.Sfx == null || !withSound) return;
            foreach (string reference in m.Stage.Sfx)
                foreach (GameObject prefab in Resolve(reference, m.Weapon))
                    Spawn(m, prefab, pos, rot, parent, 0f, true);
        }

        /// <summary>
        /// Instantiates one cosmetic copy of a prefab and records it in Lives with an expiry time.
        /// Tick fades it out at that time. Returns null when the prefab is skipped or the cap is
        /// reached.
        /// </summary>
        static GameObject Spawn(Msg m, GameObject prefab, Vector3 pos, Quaternion rot,
            Transform parent, float life, bool sound)
        {
            if (prefab == null) return null;
            // A prefab counts as playable if it carries a ZSFX anywhere, and as visible if it has
            // any particle system or renderer, inactive children included.
            bool playable = prefab.GetComponentInChildren<ZSFX>(true) != null;
            bool visible = prefab.GetComponentInChildren<ParticleSystem>(true) != null
                || prefab.GetComponentInChildren<Renderer>(true) != null;
            // With sound off, a prefab that has nothing to show is skipped. With visuals hidden, a
            // prefab without ZSFX is skipped, because only its sound would remain.
            if (!sound && !visible) return null;
            if (!m.Visuals && !playable) return null;

            // Reap first, so the cap charges against instances still alive.
            if (Lives.Count >= Cap) Lives.RemoveAll(l => l.Go == null);
            // The cap is 90 live instances, or 45 at Reduced, across all casters. Past the cap the
            // spawn is dropped and counted.
            if (Lives.Count >= Cap) { Capped++; return null; }

            bool net = Networked(prefab);
            // The static init-disable flag is set only around Instantiate, and the finally block
            // resets it even when Instantiate throws. Otherwise every later ZNetView in the game
            // would skip initialisation.
            if (net) ZNetView.m_forceDisableInit = true;
            GameObject go;
            try { go = UnityEngine.Object.Instantiate(prefab, pos, rot); }
            finally { if (net) ZNetView.m_forceDisableInit = false; }

            foreach (var behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Destroy takes effect at the end of the frame, so the stripped components may
                // still run their Awake during this Instantiate.
                if (behaviour != null && Array.IndexOf(Strip, behaviour.GetType().Name) >= 0)
                    UnityEngine.Object.Destroy(behaviour);
            }
            // A spell FX instance has no business with physics.
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            // With an explicit lifetime, the prefab's TimedDestruction components are removed. The
            // GetComponent below then finds none, so the lifetime alone sets the expiry.
            if (life > 0f)
            {
                // Our own lifetime governs, not the prefab's TimedDestruction.
                foreach (var td in go.GetComponentsInChildren<TimedDestruction>(true))
                    UnityEngine.Object.Destroy(td);
            }

            float scale = m.Stage.Scale ?? 1f;
            // Scale is multiplied only when it differs from 1 by more than 0.01, so a stage scale
            // of 1 leaves prefab scales untouched.
            if (Mathf.Abs(scale - 1f) > 0.01f) go.transform.localScale *= scale;
            if (m.HasTint) Tint(go, m.Tint);

            // The global volume times the stage volume: 0.8 × 0.5 gives 0.4. ZSFX sources get it
            // as a modifier; plain AudioSources without ZSFX have their volume scaled directly.
            float volume = SpellFx.Volume * (m.Stage.Volume ?? 1f);
            foreach (var z in go.GetComponentsInChildren<ZSFX>(true))
                z.SetVolumeModifier(volume);
            foreach (var source in go.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.GetComponent<ZSFX>() == null) source.volume *= volume;
            }

            // Hidden visuals keep the object alive so its ZSFX sound can still play while
            // particles, renderers and lights are off.
            if (!m.Visuals) Mute(go);
            if (!sound)
                foreach (var source in go.GetComponentsInChildren<AudioSource>(true))
                    source.mute = true;

            // Parented after placing, keeping world position, so the instance follows a hand or
            // body from the spawn point.
            if (parent != null) go.transform.SetParent(parent, true);

            var timer = go.GetComponent<TimedDestruction>();
            // Expiry is the given lifetime, else the prefab timer's timeout plus 0.5 s, else 5 s.
            // A 3 s timeout expires at 3.5 s.
            float end = Time.time + (life > 0f ? life
                : timer != null ? timer.m_timeout + 0.5f : 5f);
            Lives.Add(new Live { Go = go, Until = end, Mine = m.Mine });
            Spawned++;
            return go;
        }

        // MARK: colour and fading

        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int TintId = Shader.PropertyToID("_TintColor");
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Tint every colour field a prefab might read, keeping its alpha.
        /// </summary>
        public static void Tint(GameObject go, Color color)
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                var mode = main.startColor;
                // Single-colour and two-colour start colours keep their own alphas, and the second
                // colour is 80% as bright. Gradient or random modes are replaced with the flat
                // colour at its own alpha.
                if (mode.mode == ParticleSystemGradientMode.Color)
                    main.startColor = WithAlpha(color, mode.color.a);
                else if (mode.mode == ParticleSystemGradientMode.TwoColors)
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        WithAlpha(color, mode.colorMin.a),
                        WithAlpha(color * 0.8f, mode.colorMax.a));
                else main.startColor = new ParticleSystem.MinMaxGradient(color);

                var cols = ps.colorOverLifetime;
                // Colour-over-lifetime multiplies the start colour, so it is turned white with the
                // original alpha keys; otherwise its hues would cancel the tint.
                if (cols.enabled && cols.color.mode == ParticleSystemGradientMode.Gradient
                    && cols.color.gradient != null)
                {
                    // Keep the gradient's own alpha shape, drop its colour.
                    var g = new Gradient();
                    g.SetKeys(new[] { new GradientColorKey(Color.white, 0f),
                                      new GradientColorKey(Color.white, 1f) },
                        cols.color.gradient.alphaKeys);
                    cols.color = new ParticleSystem.MinMaxGradient(g);
                }
            }

            foreach (var light in go.GetComponentsInChildren<Light>(true))
                light.color = color;
            foreach (var trail in go.GetComponentsInChildren<TrailRenderer>(true))
            {
                trail.startColor = WithAlpha(color, trail.startColor.a);
                trail.endColor = WithAlpha(color, trail.endColor.a);
            }
            foreach (var line in go.GetComponentsInChildren<LineRenderer>(true))
            {
                line.startColor = WithAlpha(color, line.startColor.a);
                line.endColor = WithAlpha(color, line.endColor.a);
            }

            var block = new MaterialPropertyBlock();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers were tinted through their own components
                // above and are skipped here.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                var m = r.sharedMaterial;
                if (m == null) continue;
                // Reading the existing block first keeps any other per-renderer overrides. Clear
                // resets the shared block before the next renderer.
                r.GetPropertyBlock(block);
                if (m.HasProperty(ColorId))
                    block.SetColor(ColorId, WithAlpha(color, m.GetColor(ColorId).a));
                if (m.HasProperty(TintId))
                    block.SetColor(TintId, WithAlpha(color, m.GetColor(TintId).a));
                if (m.HasProperty(EmissionId))
                    block.SetColor(EmissionId, color * 0.8f);
                r.SetPropertyBlock(block);
                block.Clear();
            }
        }

        static Color WithAlpha(Color c, float a)
            => new Color(c.r, c.g, c.b, a);

        /// <summary>
        /// Hide an FX instance's visuals: no emission, renderers and lights off.
        /// </summary>
        static void Mute(GameObject go)
        {
            // Emission is disabled and particles already alive are cleared, children included, so
            // nothing shows even for a frame.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var em = ps.emission;
                em.enabled = false;
                ps.Clear(true);
            }
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        /// <summary>
        /// End an effect: stop emission and let the particles drain, let the
        /// sound fade, then destroy it.
        /// </summary>
        static void Fade(GameObject go)
        {
            // Destroyed objects are skipped, since task and instance lists may still hold
            // references to them.
            if (go == null) return;
            // Stop emitting; the living particles run out on their own.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (var z in go.GetComponentsInChildren<ZSFX>(true)) z.FadeOut();
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
            // Detaching keeps a fading effect from being destroyed or dragged along with a
            // character that goes away during the 1.2 s drain.
            go.transform.SetParent(null, true);
            UnityEngine.Object.Destroy(go, 1.2f);
        }

        // MARK: lifetime effects

        static readonly List<CastTask> Casts = new List<CastTask>();
        static readonly Dictionary<string, PersistTask> Persists = new Dictionary<string, PersistTask>();
        static readonly List<GroundTask> Grounds = new List<GroundTask>();
        static readonly List<TravelTask> Travels = new List<TravelTask>();

        static void StartCast(Msg m)
        {
            // StopCast runs before the caster check, so a Cast from a caster that is not loaded
            // still ends any earlier hold on that id.
            StopCast(m.CasterId); // one hold per caster: a new cast replaces the old
            if (m.Caster == null) return;
            // A hold lasts its clamped seconds plus 0.5: 3 s gives 3.5 s, and 20 s is clamped to
            // 12.5 s. Next is now, so the first TickCasts emits straight away.
            var t = new CastTask { Caster = m.CasterId, Msg = m,
                Until = Time.time + Mathf.Clamp(m.Seconds, 0.2f, 12f) + 0.5f,
                Next = Time.time };
            Transform hand = Hand(m.Caster);

            // Cast sounds play once at the hand and follow it, and they are not repeated by
            // TickCasts.
            if (m.Stage.Sfx != null)
                foreach (string reference in m.Stage.Sfx)
                    foreach (GameObject prefab in Resolve(reference, m.Weapon))
                        Spawn(m, prefab, hand.position, hand.rotation, hand, 0f, true);

            if (m.Visuals && m.Stage.Light == true)
            {
                t.Light = HandLight(hand, m.Tint);
                // The cast light glows at the lower 0.45 base and is released with the hold
                // instead of after the default 12 s.
                if (t.Light != null) { t.Light.Base = 0.45f; t.Light.Until = t.Until; }
            }

            if (m.Visuals && m.Stage.Sigil.HasValue)
                t.Sigil = Sigil(m.Caster.transform.position,
                    CastSigilRadius(m.Stage.Sigil.Value),
                    m.Tint, t.Until - Time.time, m.Caster.transform, CastSigilStrength);

            Casts.Add(t);
        }

        /// <summary>
        /// Tuning for cast holds: the sigil's opacity, the largest sigil radius, the light's base
        /// intensity and an FX scale value.
        /// </summary>
        internal const float CastSigilStrength = 0.4f;
        internal const float CastSigilMaxRadius = 2f;
        internal const float CastLightBase = 0.45f;
        internal const float CastFxScale = 0.6f;

        /// <summary>
        /// Non-positive stage radii give 1.5 m, and larger ones are capped at 2: 1 → 1, 3 → 2, 0 →
        /// 1.5.
        /// </summary>
        internal static float CastSigilRadius(float stageRadius)
            => Mathf.Min(stageRadius > 0f ? stageRadius : 1.5f, CastSigilMaxRadius);

        static void StopCast(ZDOID caster)
        {
            // Iterates backwards because matched tasks are removed in place.
            for (int i = Casts.Count - 1; i >= 0; i--)
            {
                if (Casts[i].Caster != caster) continue;
                EndCast(Casts[i]);
                Casts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Spawned objects drain through Fade, the light returns to the pool, and the sigil gets
        /// its half-second fade.
        /// </summary>
        static void EndCast(CastTask t)
        {
            foreach (var go in t.Objects) Fade(go);
            t.Light?.Release();
            t.Sigil?.FadeOut();
        }

        /// <summary>
        /// Keep a cast alive for as long as its contract says, re-emitting at a
        /// bounded rate. A vanished caster (logout, death, unload) ends it.
        /// </summary>
        static void TickCasts()
        {
            // Iterates backwards because finished tasks are removed in place.
            for (int i = Casts.Count - 1; i >= 0; i--)
            {
                CastTask t = Casts[i];
                // A hold ends on expiry or on a caster who is unloaded (a destroyed Unity object
                // compares equal to null) or dead.
                if (Time.time > t.Until || t.Msg.Caster == null || t.Msg.Caster.IsDead())
                {
                    EndCast(t);
                    Casts.RemoveAt(i);
                    continue;
                }
                // Hidden or FX-less casts only keep their timers, sound and light. Emission waits
                // for Next.
                if (!t.Msg.Visuals || t.Msg.Stage.Fx == null || Time.time < t.Next) continue;

                float every = t.Msg.Stage.Every ?? 0f;
                // An Every of 0.05 or less emits once, by parking Next at float.MaxValue.
                t.Next = every > 0.05f ? Time.time + every : float.MaxValue;
                Transform hand = Hand(t.Msg.Caster);
                t.Objects.RemoveAll(o => o == null);
                foreach (string reference in t.Msg.Stage.Fx)
                    foreach (GameObject prefab in Resolve(reference, t.Msg.Weapon))
                    {
                        // Repeating pieces live 1.5× the interval with a 0.6 s minimum, so they
                        // overlap: 0.2 s emits 0.6 s pieces and 1 s emits 1.5 s pieces. A single
                        // emission lasts the remaining hold.
                        GameObject go = Spawn(t.Msg, prefab, hand.position, hand.rotation, hand,
                            every > 0.05f ? Mathf.Max(every * 1.5f, 0.6f) : t.Until - Time.time,
                            false);
                        if (go != null)
                        {
                            // A full-size weapon trail fills the hand - scale it down.
                            go.transform.localScale *= 0.6f;
                            t.Objects.Add(go);
                        }
                    }
            }
        }

        static void StartPersist(Msg m)
        {
            // A lasting effect needs a resolved target character to follow.
            if (m.Target == null) return;
            // The effect runs for the shorter of the sent seconds and the stage life: 10 s sent
            // with a 4 s stage life gives 4 s.
            float seconds = Mathf.Min(m.Seconds, m.Stage.Life ?? m.Seconds);
            if (seconds <= 0.05f) return;

            // One task per caster, ability and target, so two casters applying the same effect to
            // one target get separate tasks.
            string key = m.CasterId + "|" + m.Ability + "|" + m.TargetId;
            if (Persists.TryGetValue(key, out var existing))
            {
                // A re-applied status effect is the same lasting thing: extend,
                // do not stack.
                existing.Until = Mathf.Max(existing.Until, Time.time + seconds);
                return;
            }

            var t = new PersistTask { Key = key, Msg = m, Until = Time.time + seconds,
                Next = Time.time };

            // The sound lands once at apply, never per tick.
            if (m.Stage.Sfx != null)
                foreach (string reference in m.Stage.Sfx)
                    foreach (GameObject prefab in Resolve(reference, m.Weapon))
                        Spawn(m, prefab, m.Target.GetCenterPoint(), Quaternion.identity,
                            m.Target.transform, 0f, true);

            // Without a positive Sigil value, the circle radius is the target's radius plus 0.6 m.
            if (m.Visuals && m.Stage.Sigil.HasValue)
                t.Sigil = Sigil(m.Target.transform.position,
                    m.Stage.Sigil.Value > 0f ? m.Stage.Sigil.Value : m.Target.GetRadius() + 0.6f,
                    m.Tint, seconds, m.Target.transform);

            Persists[key] = t;
        }

        static void TickPersists()
        {
            if (Persists.Count == 0) return;
            // Iterates a copy, because tasks are removed from the dictionary inside the loop.
            foreach (PersistTask t in Persists.Values.ToList())
            {
                Character target = t.Msg.Target;
                // The task ends when the target is gone, dead or past its time. Spawned pieces
                // fade immediately.
                if (target == null || target.IsDead() || Time.time > t.Until)
                {
                    foreach (var go in t.Objects) Fade(go);
                    // A lost target fades the circle early; otherwise it runs
                    // out on its own lifetime.
                    if (t.Sigil != null && target != null && target.IsDead()
                        && t.Sigil.Follow == target.transform)
                        t.Sigil.FadeOut();
                    Persists.Remove(t.Key);
                    continue;
                }
                if (!t.Msg.Visuals || t.Msg.Stage.Fx == null || Time.time < t.Next) continue;

                // `every: 0` means once; repeating only at the Full level.
                float every = t.Msg.Stage.Every ?? 0f;
                // Repeated emission only happens at the Full level. Other levels emit once with
                // pieces lasting the whole effect.
                bool repeat = every > 0.05f && SpellFx.Current == SpellFx.Level.Full;
                t.Next = repeat ? Time.time + every : float.MaxValue;

                t.Objects.RemoveAll(o => o == null);
                // The persist anchor defaults to "chest". Where recomputes it from the target each
                // emission, so repeats follow a moving target.
                Vector3 where = Where(t.Msg, t.Msg.Stage.At ?? "chest", target, out Transform parent);
                foreach (string reference in t.Msg.Stage.Fx)
                    foreach (GameObject prefab in Resolve(reference, t.Msg.Weapon))
                    {
                        GameObject go = Spawn(t.Msg, prefab, where, Quaternion.identity,
                            parent, repeat ? Mathf.Max(every, 1f) : t.Until - Time.time, false);
                        if (go != null) t.Objects.Add(go);
                    }
            }
        }

        /// <summary>Every lasting effect of the ability runs out at the next tick, which fades it.</summary>
        internal static void EndPersists(string ability)
        {
            // Setting Until to -1 makes the next TickPersists treat each matching task as expired,
            // fade it and remove it.
            foreach (PersistTask t in Persists.Values)
                if (t.Msg.Ability == ability) t.Until = -1f;
        }

        static void StartGround(Msg m)
        {
            // As with persists, the area lasts the shorter of sent seconds and stage life, and
            // very short areas are ignored.
            float seconds = Mathf.Min(m.Seconds, m.Stage.Life ?? m.Seconds);
            if (seconds <= 0.05f) return;

            // With a target the area is carried: it starts at the target and follows it each tick.
            Character target = !m.TargetId.IsNone()
                ? ZNetScene.instance.FindInstance(m.TargetId)?.GetComponent<Character>() : null;
            Vector3 point = target != null ? target.transform.position : m.Point;
            // A positive Sigil value is the radius, otherwise the message radius with a 0.5 m
            // floor.
            float radius = m.Stage.Sigil.HasValue && m.Stage.Sigil.Value > 0f
                ? m.Stage.Sigil.Value : Mathf.Max(0.5f, m.Radius);

            var t = new GroundTask { Msg = m, Point = point,
                Until = Time.time + seconds, Next = Time.time, Follow = target };
            if (m.Visuals && m.Stage.Sigil.HasValue)
                t.Sigil = Sigil(point, radius, m.Tint, seconds,
                    target != null ? target.transform : null);

            // The sound lands once at cast.
            if (m.Stage.Sfx != null)
                foreach (string reference in m.Stage.Sfx)
                    foreach (GameObject prefab in Resolve(reference, m.Weapon))
                        Spawn(m, prefab, point, Quaternion.identity, null, 0f, true);

            Grounds.Add(t);
        }

        /// <summary>
        /// Fade a ground effect (circle and anything still emitting) without
        /// touching the caster's own hold.
        /// </summary>
        static void StopGround(ZDOID caster, string ability, Vector3 point)
        {
            // Matches on caster id, ability and a centre within 1 m of the sent point, so another
            // area of the same caster and ability elsewhere keeps running.
            for (int i = Grounds.Count - 1; i >= 0; i--)
            {
                GroundTask g = Grounds[i];
                if (g.Msg.CasterId != caster || g.Msg.Ability != ability
                    || Vector3.Distance(g.Point, point) > 1f) continue;
                foreach (var go in g.Objects) Fade(go);
                g.Sigil?.FadeOut();
                Grounds.RemoveAt(i);
            }
        }

        /// <summary>
        /// Expires areas, moves carried ones, and re-emits FX on the stage's interval. Unlike
        /// casts, an area does not end when its caster dies.
        /// </summary>
        static void TickGrounds()
        {
            for (int i = Grounds.Count - 1; i >= 0; i--)
            {
                GroundTask t = Grounds[i];
                if (Time.time > t.Until)
                {
                    foreach (var go in t.Objects) Fade(go);
                    Grounds.RemoveAt(i);
                    continue;
                }
                // A carried area follows its carrier.
                if (t.Follow != null) t.Point = t.Follow.transform.position;
                if (!t.Msg.Visuals || t.Msg.Stage.Fx == null || Time.time < t.Next) continue;

                // Reduced: never restart existing emitters.
                if (SpellFx.Current == SpellFx.Level.Reduced && t.Next > 0f && t.Objects.Count > 0) continue;

                float every = t.Msg.Stage.Every ?? 0f;
                t.Next = every > 0.05f ? Time.time + every : float.MaxValue;
                t.Objects.RemoveAll(o => o == null);
                foreach (string reference in t.Msg.Stage.Fx)
                    foreach (GameObject prefab in Resolve(reference, t.Msg.Weapon))
                    {
                        // Pieces sit 0.1 m above the ground under the area and follow the carrier
                        // if there is one. Repeating pieces live 1.2× the interval with a 1 s
                        // floor.
                        GameObject go = Spawn(t.Msg, prefab,
                            Ground(t.Point) + Vector3.up * 0.1f, Quaternion.identity,
                            t.Follow != null ? t.Follow.transform : null,
                            every > 0.05f ? Mathf.Max(every * 1.2f, 1f) : t.Until - Time.time, false);
                        if (go != null) t.Objects.Add(go);
                    }
            }
        }

        static void TickTravels()
        {
            for (int i = Travels.Count - 1; i >= 0; i--)
            {
                TravelTask t = Travels[i];
                // The id sent with a Travel is the projectile's ZDO. Its instance may appear a few
                // frames after the message.
                GameObject go = ZNetScene.instance.FindInstance(t.Id);
                if (go == null)
                {
                    // Keep waiting until the projectile has had its whole window.
                    if (Time.time > t.Until) Travels.RemoveAt(i);
                    continue;
                }
                // A found projectile is handled once and the task is dropped, even when visuals
                // are hidden.
                Travels.RemoveAt(i);
                if (!t.Msg.Visuals) continue;

                // The projectile itself carries the tint.
                if (t.Msg.Stage.Tint != null) Tint(go, t.Msg.Tint);
                if (t.Msg.Stage.Light == true)
                {
                    // The light parents itself to the projectile, so it moves with it and is
                    // released when its 4 s run out or the projectile is destroyed.
                    LightSlot light = HandLight(go.transform, t.Msg.Tint);
                    if (light != null) light.Until = Time.time + 4f;
                }
                if (t.Msg.Stage.Fx != null)
                    SpawnAll(t.Msg, t.Msg.Stage.Fx, go.transform.position, go.transform.rotation,
                        go.transform, 4f, false);
            }
        }

        // MARK: shared line renderer

        static Material _lineMat;
        static bool _lineMatTried;

        static Material LineMat()
        {
            // Shader.Find warns on a miss, so it is asked once per session.
            if (_lineMat != null || _lineMatTried) return _lineMat;
            _lineMatTried = true;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                Plugin.Log.LogWarning("SpellFx: no line shader; ground circles and beams are off");
                return null;
            }
            _lineMat = new Material(shader) { name = "ValheimMMO_SpellFxLine" };
            return _lineMat;
        }

        static Transform PoolRoot
        {
            get
            {
                // A single hidden container that survives scene loads. Pooled sigils, beams,
                // streaks, ghosts and released lights sit under it.
                if (_poolRoot == null)
                {
                    var go = new GameObject("ValheimMMO_SpellFxPool");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _poolRoot = go.transform;
                }
                return _poolRoot;
            }
        }

        static Transform _poolRoot;

        /// <summary>The walkable surface at a point: terrain, solid pieces, default.</summary>
        static Vector3 Ground(Vector3 p)
        {
            // The mask is built lazily on first use, with 0 meaning not yet built.
            if (_groundMask == 0)
                _groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece");
            // Casts from 3 m above down 8 m, so surfaces from 3 m above to 5 m below the point are
            // found. Triggers are ignored. A miss falls back to the zone ground height.
            if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 8f, _groundMask,
                QueryTriggerInteraction.Ignore))
                return hit.point;
            return ZoneSystem.instance != null
                ? new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p), p.z) : p;
        }

        static int _groundMask;

        // MARK: pooled renderers

        // A flat ring on the ground with two braided wavefronts walking
        // around the rim.
        static readonly List<SigilSlot> Sigils = new List<SigilSlot>();

        /// <summary>
        /// A pooled braided ground circle. Busy marks it in use, Until is when it is released, and
        /// the two height arrays cache ground samples for the outer and inner rings.
        /// </summary>
        internal sealed class SigilSlot
        {
            public GameObject Go;
            /// <summary>
            /// Four line renderers: an outer ring, an inner ring at 84% of the radius, and two
            /// braid lines weaving between them.
            /// </summary>
            public LineRenderer Outer, Inner, BraidA, BraidB;
            public Vector3 Center;
            public Vector3 Sampled;
            public Transform Follow;
            public bool Following;
            public float Radius;
            public float Born, Until, SampledAt;
            public Color Color;
            public bool Busy;
            /// <summary>Per-segment ground heights, resampled when the centre moves.</summary>
            public float[] HeightOut, HeightIn;

            /// <summary>
            /// Start a half-second fade-out; the slot stays busy until it ends.
            /// </summary>
            public void FadeOut()
            {
                // Only the first call counts. A slot that is already fading or idle is left alone,
                // so repeated calls cannot extend the fade.
                if (Busy && FadeFrom < 0f)
                {
                    FadeFrom = Time.time;
                    Until = Time.time + 0.5f;
                }
            }
            public float FadeFrom = -1f;
            /// <summary>0..1 opacity.</summary>
            public float Strength = 1f;
        }

        /// <summary>
        /// Caps the number of circles alive at once. Asking for a fifteenth while all are busy
        /// returns null and counts as Capped.
        /// </summary>
        const int SigilCap = 14;                            // rings, not node renderers
        /// <summary>
        /// Points per ring. The closed ring needs Segments + 1 points so the last one meets the
        /// first.
        /// </summary>
        const int Segments = 56;

        /// <summary>Find a reusable braided circle, or null past SigilCap.</summary>
        internal static SigilSlot Sigil(Vector3 center, float radius, Color color, float seconds, Transform follow,
            float strength = 1f)
        {
            // Returns null without a line material or for a non-positive duration. Callers treat a
            // null slot as no circle.
            if (LineMat() == null || seconds <= 0f) return null;

            // Reuses the first idle slot before creating a new one, so the pool grows only up to
            // the cap.
            SigilSlot s = Sigils.FirstOrDefault(x => !x.Busy);
            if (s == null)
            {
                if (Sigils.Count >= SigilCap) { Capped++; return null; }
                var go = new GameObject("ValheimMMO_SpellCircle");
                go.transform.SetParent(PoolRoot, false);
                s = new SigilSlot
                {
                    Go = go,
                    Outer = Line(go, "outer"), Inner = Line(go, "inner"),
                    BraidA = Line(go, "braidA"), BraidB = Line(go, "braidB"),
                };
                Sigils.Add(s);
            }

            s.Busy = true;
            s.Go.SetActive(true);
            s.Center = center;
            s.Follow = follow;
            s.Following = follow != null;
            // The radius is clamped to 0.4–25 m.
            s.Radius = Mathf.Clamp(radius, 0.4f, 25f);
            s.Color = color;
            s.Born = Time.time;
            s.Until = Time.time + seconds;
            s.FadeFrom = -1f;
            s.SampledAt = -1f;
            s.Strength = Mathf.Clamp01(strength);
            // Clearing the heights forces Shape to resample the ground for the new centre.
            s.HeightOut = null;
            // Line width grows with size: a 5 m circle gets 0.035 + 0.03 = 0.065 m rings and
            // 0.0455 m braids.
            float width = 0.035f + s.Radius * 0.006f;
            foreach (var ring in new[] { s.Outer, s.Inner })
            { ring.widthMultiplier = width; ring.positionCount = Segments + 1; }
            foreach (var braid in new[] { s.BraidA, s.BraidB })
            { braid.widthMultiplier = width * 0.7f; braid.positionCount = Segments * 2 + 1; }

            Shape(s);
            return s;
        }

        /// <summary>
        /// Builds one world-space line renderer under a pooled object, using the shared line
        /// material and with shadows off.
        /// </summary>
        static LineRenderer Line(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = LineMat();
            line.useWorldSpace = true;
            line.loop = false;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>
        /// Rebuild a ring each frame; the ground sample re-runs only when the
        /// centre has moved and the last sample is old enough.
        /// </summary>
        static void Shape(SigilSlot s)
        {
            // Rebuilds the rings and braids around the current centre, which follows the transform
            // if there is one. Ground heights are resampled only when the centre has moved more
            // than 0.2 m (0.04 squared) and the last sample is over 0.25 s old, or when none
            // exist.
            Vector3 c = s.Follow != null ? s.Follow.position : s.Center;
            bool resample = s.HeightOut == null
                || ((c - s.Sampled).sqrMagnitude > 0.04f && Time.time - s.SampledAt > 0.25f);
            s.Center = c;
            float outerR = s.Radius;
            float innerR = s.Radius * 0.84f;
            if (resample)
            {
                s.SampledAt = Time.time;
                s.Sampled = c;
                if (s.HeightOut == null)
                {
                    s.HeightOut = new float[Segments + 1];
                    s.HeightIn = new float[Segments + 1];
                }
                for (int i = 0; i <= Segments; i++)
                {
                    float a = 2f * Mathf.PI * i / Segments;
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    s.HeightOut[i] = Ground(c + dir * outerR).y + 0.07f;
                    s.HeightIn[i] = Ground(c + dir * innerR).y + 0.07f;
                }
            }

            // Between samples a moving ring rides its follower's height.
            float rise = c.y - s.Sampled.y;
            for (int i = 0; i <= Segments; i++)
            {
                float a = 2f * Mathf.PI * i / Segments;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                s.Outer.SetPosition(i, new Vector3(c.x + dir.x * outerR,
                    s.HeightOut[i] + rise, c.z + dir.z * outerR));
                s.Inner.SetPosition(i, new Vector3(c.x + dir.x * innerR,
                    s.HeightIn[i] + rise, c.z + dir.z * innerR));
            }
            // The braid phase advances a quarter of a radian per second, scaled by detail below,
            // so the waves walk around the rim.
            float phase = (Time.time - s.Born) * 0.25f;
            int segments = Segments * 2;
            // Wave count around the rim scales with radius: 2 m gives round(5) → clamped to 6, and
            // 4 m gives 10, with at most 24.
            int detail = Mathf.Clamp(Mathf.RoundToInt(s.Radius * 2.5f), 6, 24);
            for (int i = 0; i <= segments; i++)
            {
                float a = 2f * Mathf.PI * i / segments;
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Braid point i uses height sample i/2, since the braids have twice the ring's
                // points.
                int ring = Mathf.Clamp(i / 2, 0, Segments);
                for (int braid = 0; braid < 2; braid++)
                {
                    // wave runs from 0 to 1, moving the point from the inner to the outer ring.
                    // Braid B is shifted by π, so the two lines cross each other.
                    float wave = 0.5f + 0.5f * Mathf.Sin(detail * a + phase * detail + braid * Mathf.PI);
                    float r = Mathf.Lerp(innerR, outerR, wave);
                    float y = Mathf.Lerp(s.HeightIn[ring], s.HeightOut[ring], wave) + rise + 0.01f;
                    (braid == 0 ? s.BraidA : s.BraidB).SetPosition(i,
                        new Vector3(c.x + dir.x * r, y, c.z + dir.z * r));
                }
            }
        }

        /// <summary>
        /// Drives each busy circle: follower loss, release at Until, fade-in over 0.25 s, fade-out
        /// over 0.5 s, a pulse, and the reshape.
        /// </summary>
        static void TickSigils()
        {
            foreach (var s in Sigils)
            {
                if (!s.Busy) continue;
                // A circle whose follower is gone fades out.
                if (s.Following && s.Follow == null) s.FadeOut();
                if (Time.time >= s.Until)
                {
                    // Released only once the fade-out is over.
                    s.Busy = false;
                    s.Go.SetActive(false);
                    continue;
                }
                // Circles that reach their last half second without an explicit FadeOut start
                // fading here, so every circle ends with a fade.
                if (s.FadeFrom < 0f && s.Until - Time.time < 0.5f)
                    s.FadeFrom = Time.time;
                float alpha = Mathf.Clamp01((Time.time - s.Born) / 0.25f);
                if (s.FadeFrom >= 0f)
                    alpha *= 1f - Mathf.Clamp01((Time.time - s.FadeFrom) / 0.5f);
                // Pulse between 0.6 and 1.0 at 4 radians per second.
                alpha *= 0.8f + 0.2f * Mathf.Sin((Time.time - s.Born) * 4f);
                alpha *= s.Strength;
                // The outer ring draws at 90% of the computed alpha; the inner ring and braids at
                // 55%.
                var ringColor = WithAlpha(s.Color, alpha * 0.9f);
                var braidColor = WithAlpha(s.Color, alpha * 0.55f);
                s.Outer.startColor = s.Outer.endColor = ringColor;
                s.Inner.startColor = s.Inner.endColor = braidColor;
                s.BraidA.startColor = s.BraidA.endColor = s.BraidB.startColor = s.BraidB.endColor = braidColor;
                Shape(s);
            }
        }

        // A short jittered line for a stage's Beam, aimed at its target.

        static readonly List<BeamSlot> Beams = new List<BeamSlot>();

        /// <summary>
        /// Starts a 0.3 s jittered line from one point to another. Its endpoints are fixed at the
        /// call, so it does not track a moving target. The pool holds up to 16 beams.
        /// </summary>
        static void Beam(Vector3 from, Vector3 to, Color color)
        {
            if (LineMat() == null) return;
            BeamSlot b = Beams.FirstOrDefault(x => !x.Busy);
            if (b == null)
            {
                if (Beams.Count >= 16) { Capped++; return; }
                var go = new GameObject("ValheimMMO_SpellBeam");
                go.transform.SetParent(PoolRoot, false);
                b = new BeamSlot { Line = Line(go, "line") };
                // The beam uses SkinCap's value of 12 as its point count.
                b.Line.positionCount = SkinCap;
                Beams.Add(b);
            }
            b.Busy = true;
            b.From = from;
            b.To = to;
            b.Born = Time.time;
            b.Until = Time.time + 0.3f;
            b.Color = color;
            b.Line.widthMultiplier = 0.09f;
            b.Line.gameObject.SetActive(true);
        }

        static void TickBeams()
        {
            foreach (var b in Beams)
            {
                if (!b.Busy) continue;
                if (Time.time >= b.Until) { b.Busy = false; b.Line.gameObject.SetActive(false); continue; }
                // f falls linearly from 1 to 0 over the beam's life, and the far end is drawn at
                // 70% of that alpha.
                float f = 1f - (Time.time - b.Born) / (b.Until - b.Born);
                b.Line.startColor = WithAlpha(b.Color, f);
                b.Line.endColor = WithAlpha(b.Color, f * 0.7f);
                // A slightly bent line reads as a lightning flash rather than a
                // laser.
                int n = b.Line.positionCount;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    Vector3 p = Vector3.Lerp(b.From, b.To, t);
                    // Endpoints stay exact while inner points jump up to 0.22 m in a new random
                    // direction each frame.
                    if (i > 0 && i < n - 1)
                        p += UnityEngine.Random.insideUnitSphere * 0.22f;
                    b.Line.SetPosition(i, p);
                }
            }
        }

        // Pooled point lights, capped at eight.

        static readonly List<LightSlot> Lights = new List<LightSlot>();

        /// <summary>
        /// Takes a pooled point light (range 2.5 m, no shadows), parents it at the origin of the
        /// given transform and returns its slot. At most 8 exist, and further requests return null
        /// and count as Capped.
        /// </summary>
        static LightSlot HandLight(Transform at, Color color)
        {
            // A busy slot whose Light was destroyed with its parent is also reusable, and gets a
            // new Light below.
            LightSlot l = Lights.FirstOrDefault(x => !x.Busy || x.Light == null);
            if (l == null)
            {
                if (Lights.Count >= 8) { Capped++; return null; }
                var go = new GameObject("ValheimMMO_SpellLight");
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.shadows = LightShadows.None;
                light.range = 2.5f;
                l = new LightSlot { Light = light };
                Lights.Add(l);
            }
            if (l.Light == null)
            {
                var go = new GameObject("ValheimMMO_SpellLight");
                l.Light = go.AddComponent<Light>();
                l.Light.type = LightType.Point;
                l.Light.shadows = LightShadows.None;
                l.Light.range = 2.5f;
            }
            l.Busy = true;
            l.Born = Time.time;
            // Defaults of 12 s and base intensity 1.1. Callers overwrite Until and Base for
            // shorter or dimmer lights.
            l.Until = Time.time + 12f;
            l.Base = 1.1f;
            l.Light.color = color;
            l.Light.transform.SetParent(at, false);
            l.Light.transform.localPosition = Vector3.zero;
            // A released slot keeps its Light disabled; switch it back on.
            l.Light.enabled = true;
            return l;
        }

        static void TickLights()
        {
            foreach (var l in Lights)
            {
                if (!l.Busy) continue;
                // A light without a parent, whose Light was destroyed, or past its time is
                // released back to the pool.
                if (l.Light == null || l.Light.transform.parent == null
                    || Time.time > l.Until)
                { l.Release(); continue; }
                // Ramp up over 0.3 s, then flicker around the base intensity.
                l.Light.intensity = Mathf.Clamp01((Time.time - l.Born) / 0.3f) * l.Base
                    * (0.85f + 0.15f * Mathf.Sin(Time.time * 9f));
            }
        }

        /// <summary>
        /// Reads the character's private visual root through a Harmony field accessor.
        /// </summary>
        static readonly AccessTools.FieldRef<Character, GameObject> VisualOf
            = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

        // Brief emission pop on a hit, reset afterwards - never left glowing.

        static readonly List<FlashTask> Flashes = new List<FlashTask>();

        /// <summary>
        /// Gives a non-player character a 0.12 s emission pop, applied through the game's
        /// MaterialMan. One flash per visual at a time; players are not flashed.
        /// </summary>
        static void Flash(Character c, Color color)
        {
            if (c is Player || MaterialMan.instance == null) return;
            GameObject visual = VisualOf(c);
            if (visual == null || Flashes.Any(f => f.Go == visual)) return; // already flashing
            MaterialMan.instance.SetValue(visual, EmissionId, color * 0.6f);
            Flashes.Add(new FlashTask { Go = visual, Until = Time.time + 0.12f });
        }

        static void TickFlashes()
        {
            for (int i = Flashes.Count - 1; i >= 0; i--)
            {
                // A flash is kept until its time passes. Its emission is reset only if the visual
                // still exists, and the entry is dropped either way.
                if (Flashes[i].Go != null && Time.time < Flashes[i].Until) continue;
                if (Flashes[i].Go != null && MaterialMan.instance != null)
                    MaterialMan.instance.ResetValue(Flashes[i].Go, EmissionId);
                Flashes.RemoveAt(i);
            }
        }

        // MARK: per-frame driver

        static void Later(float seconds, Action run)
        {
            // Delayed actions run in the first Tick at or after At, in no particular order among
            // those due.
            Delayed.Add(new Pending { At = Time.time + seconds, Run = run });
        }

        /// <summary>
        /// The per-frame driver: delayed stages, instance lifetimes and every
        /// pooled effect.
        /// </summary>
        internal static void Tick()
        {
            if (Headless.Is) return;
            // With neither a local player nor a scene, everything is cleared once per Tick until a
            // world is loaded again.
            if (Player.m_localPlayer == null && ZNetScene.instance == null)
            {
                // Out of the world: everything we instantiated is going away.
                Clear();
                return;
            }
            // Iterates backwards, so actions queued by a running action are appended past the
            // index and wait for the next frame.
            for (int i = Delayed.Count - 1; i >= 0; i--)
            {
                if (Time.time < Delayed[i].At) continue;
                Action run = Delayed[i].Run;
                Delayed.RemoveAt(i);
                try { run(); } catch (Exception e)
                { Plugin.Log.LogWarning($"SpellFx: {e.Message}"); }
            }
            for (int i = Lives.Count - 1; i >= 0; i--)
            {
                // Expired or destroyed instances are dropped. Fade ignores ones already destroyed
                // and drains the rest over 1.2 s.
                if (Lives[i].Go != null && Time.time < Lives[i].Until) continue;
                Fade(Lives[i].Go);
                Lives.RemoveAt(i);
            }
            TickCasts();
            TickPersists();
            TickGrounds();
            if (Travels.Count > 0) TickTravels();
            TickSigils();
            TickBeams();
            TickLights();
            TickFlashes();
            TickMoves();
        }

        /// <summary>
        /// Destroys live instances outright and drops every task without fading. Pooled renderers
        /// are only deactivated and kept for reuse, lights go back to the pool root, and the
        /// reference cache is emptied so the next world resolves fresh.
        /// </summary>
        internal static void Clear()
        {
            foreach (var l in Lives)
                if (l.Go != null) UnityEngine.Object.Destroy(l.Go);
            Lives.Clear();
            Casts.Clear();
            Persists.Clear();
            Grounds.Clear();
            Travels.Clear();
            Delayed.Clear();
            Flashes.Clear();
            foreach (var s in Sigils) { s.Busy = false; if (s.Go != null) s.Go.SetActive(false); }
            foreach (var b in Beams) { b.Busy = false; if (b.Line != null) b.Line.gameObject.SetActive(false); }
            foreach (var l in Lights) l.Release();
            ClearMoves();
            RefCache.Clear();
            CustomAnims.Clear();
        }

        /// <summary>Diagnostic snapshot of the spawner's state.</summary>
        internal static object State()
        {
            // Anonymous snapshot for diagnostics, combining settings, counters, pool usage,
            // animation stats, recent messages, missing references and movement state.
            return new
            {
                level = SpellFx.Current.ToString(),
                volume = SpellFx.Volume,
                cameraShake = SpellFx.CameraShake,
                hitFlash = SpellFx.HitFlash,
                sent = SpellFx.Sent,
                received = Received,
                spawned = Spawned,
                culled = Culled,
                capped = Capped,
                hiddenOthers = HiddenOthers,
                live = Lives.Count(l => l.Go != null),
                cap = Cap,
                casts = Casts.Count,
                persists = Persists.Count,
                grounds = Grounds.Count,
                sigils = Sigils.Count(s => s.Busy),
                beams = Beams.Count(b => b.Busy),
                lights = Lights.Count(l => l.Busy),
                flashes = Flashes.Count,
                sigilPool = Sigils.Count,
                beamPool = Beams.Count,
                lightPool = Lights.Count,
                animHolding = SpellFx.Anims.Holding,
                animLastPlayed = SpellFx.Anims.LastPlayed,
                animLastHeld = SpellFx.Anims.LastHeld,
                animPlayed = SpellFx.Anims.Played,
                animSkipped = SpellFx.Anims.Skipped,
                recent = Recent.ToArray(),
                missing = MissingRefs.ToArray(),
                moves = MoveState(),
                carry = SpellFxCarry.State(),
            };
        }

        // MARK: movement

        // The visible half of a mobility ability: body lean and hop, hiding
        // for a blink, afterimages of the skinned pose, a ground trail, an
        // arrival burst, a streak and a ring where it landed.

        public const float GhostRange = 45f;
        /// <summary>
        /// Upper bound on skinned meshes baked per afterimage, and on the afterimage count of one
        /// move.
        /// </summary>
        const int SkinCap = 12;
        const float HideLongest = 0.6f;

        public static int MovesStarted;
        public static int GhostsMade;

        /// <summary>
        /// Pooled afterimage slots across all casters: 16, or 8 at Reduced.
        /// </summary>
        public static int GhostCap => SpellFx.Current == SpellFx.Level.Reduced ? 8 : 16;

        static readonly AccessTools.FieldRef<Character, GameObject> VisualRoot
            = AccessTools.FieldRefAccess<Character, GameObject>("m_visual");

        static readonly List<MoveTask> Moves = new List<MoveTask>();
        /// <summary>
        /// Scale multiplier for a blink's squeeze: thin and tall before the body hides.
        /// </summary>
        static readonly Vector3 Squeezed = new Vector3(0.12f, 1.18f, 0.12f);

        /// <summary>
        /// Starts the visible half of a movement ability for a caster: it records the body's base
        /// pose, plays start FX, and queues a MoveTask that TickMoves drives until the move
        /// finishes.
        /// </summary>
        static void StartMove(Msg m)
        {
            if (m.Caster == null || m.Caster.IsDead()) return;
            // A new move while one is running: finish the old one rather than
            // stacking.
            for (int i = Moves.Count - 1; i >= 0; i--)
                if (Moves[i].Caster == m.Caster) { EndMove(Moves[i]); Moves.RemoveAt(i); }

            SpellFxData.Entry def = SpellFxData.For(m.Ability);
            SpellFxData.Stage s = SpellFxData.MoveOf(def, out string kind);
            if (s == null) return;
            var t = new MoveTask { Kind = kind, Msg = m, Caster = m.Caster, S = s,
                Ghost = def.Afterimage,
                GhostColor = SpellFxData.Color(def.Afterimage?.Tint ?? s.Tint ?? def.Color, Color.white),
                Born = Time.time,
                Length = Mathf.Clamp(s.Duration ?? (m.Seconds > 0f ? m.Seconds : 0.4f), 0.1f, 1f),
                Start = m.Caster.transform.position, LastPos = m.Caster.transform.position };

            GameObject visual = VisualRoot(m.Caster);
            if (visual != null)
            {
                t.Visual = visual.transform;
                t.BasePos = t.Visual.localPosition;
                t.BaseRot = t.Visual.localRotation;
                t.BaseScale = t.Visual.localScale;
                // The base pose is taken before any posing, so EndMove can restore it exactly.
                // PoseGuard is told the visual is being moved.
                PoseGuard.Touched(t.Visual, t.BasePos, t.BaseScale);
            }

            // A blink starts at the body's centre; other moves start 0.1 m above the ground at the
            // start point. A stage At overrides both.
            Vector3 at = kind == "blink" ? m.Caster.GetCenterPoint()
                : Ground(t.Start) + Vector3.up * 0.1f;
            if (s.At != null) at = Where(m, s.At, m.Caster, out _);

            SpawnAll(m, s.Fx, at, m.Caster.transform.rotation, null,
                s.Life ?? 0f, true);

            // A blink leaves one afterimage where it started.
            if (m.Visuals && t.Ghost != null && kind == "blink")
                Snapshot(t, 1f, false);

            if (m.Mine && s.Fov > 0f && SpellFx.CameraShake)
                Fov.Punch(s.Fov.Value, kind == "blink" ? 0.22f : 0.3f);

            // A blink draws one straight streak between its two points.
            if (m.Visuals && kind == "blink" && s.Streak == true)
                t.Streak = Streak(m.Caster.GetCenterPoint(), m.Tint);
            // A blink makes no afterimages along the way.
            t.NextGhost = Time.time + (kind == "blink" ? 999f : 0.02f);
            t.NextTrail = Time.time + 0.03f;
            Moves.Add(t);
            MovesStarted++;
        }

        /// <summary>
        /// Advances every move and then the afterimage, streak and ring pools. A move ends when its
        /// caster is unloaded or dead or its visual is gone.
        /// </summary>
        static void TickMoves()
        {
            float now = Time.time;
            for (int i = Moves.Count - 1; i >= 0; i--)
            {
                MoveTask t = Moves[i];
                if (t.Caster == null || t.Caster.IsDead() || t.Visual == null)
                { EndMove(t); Moves.RemoveAt(i); continue; }

                float age = now - t.Born;
                Vector3 pos = t.Caster.transform.position;
                float frame = Mathf.Max(Time.deltaTime, 0.001f);
                // Speed is smoothed by halving the gap each frame. From 0, moving 0.2 m in a 0.02
                // s frame (10 m/s) reads as 5 m/s.
                t.Speed = Mathf.Lerp(t.Speed, (pos - t.LastPos).magnitude / frame, 0.5f);
                t.LastPos = pos;

                bool fin = t.Kind == "blink" ? TickBlink(t, age) : TickBody(t, age);
                if (fin) { EndMove(t); Moves.RemoveAt(i); }
            }
            TickGhosts();
            TickStreaks();
            TickRings();
        }

        /// <summary>
        /// A teleport: squeeze and hide the body, wait while it moves, then
        /// show it again at the new point. Returns true when finished.
        /// </summary>
        static bool TickBlink(MoveTask t, float age)
        {
            // A blink runs in phases: squeeze over 0.05 s, hide the enabled renderers, wait while
            // the body flies, then unhide, play the arrival and grow back over 0.09 s. Gone and
            // Back mark the phase.
            Msg m = t.Msg;
            bool hide = m.Visuals && t.S.Hide == true;

            if (!t.Gone)
            {
                if (hide && age < 0.05f)
                {
                    Pose(t, 0f, 0f, Vector3.Lerp(Vector3.one, Squeezed, age / 0.05f));
                    return false;
                }
                t.Gone = true;
                if (hide)
                {
                    Pose(t, 0f, 0f, Squeezed);
                    // Only renderers enabled at this moment are recorded and hidden, so Unhide
                    // restores exactly those.
                    t.Hidden = t.Visual.GetComponentsInChildren<Renderer>()
                        .Where(r => r.enabled).ToList();
                    foreach (var r in t.Hidden) r.enabled = false;
                }
            }
            if (!t.Back)
            {
                // The streak's head follows the caster until arrival.
                if (t.Streak != null) t.Streak.To = t.Caster.GetCenterPoint();
                // Held while still moving fast, within the move's own window.
                bool fly = age < 0.6f && (age < 0.12f || t.Speed >= 9f);
                if (fly && age < t.Length) return false;

                t.Back = true;
                t.BackAt = Time.time;
                Unhide(t);

                Vector3 center = t.Caster.GetCenterPoint();
                PlayArrive(t, center);
                if (t.Streak != null)
                {
                    t.Streak.To = center;
                    t.Streak.FadeFrom = Time.time;
                }
                if (m.Visuals)
                {
                    LightSlot l = HandLight(t.Caster.transform, m.Tint);
                    // A brief 0.3 s flash at base 2.4, placed 1.1 m above the caster's feet.
                    if (l != null) { l.Until = Time.time + 0.3f; l.Base = 2.4f;
                        l.Light.transform.localPosition = Vector3.up * 1.1f; }

                    if (t.Ghost != null) Snapshot(t, 1f, true);
                }
            }
            // BackAt was set when the body reappeared. Until 0.09 s later the body grows back from
            // the squeeze, and the move then finishes.
            float back = (Time.time - t.BackAt) / 0.09f;
            if (back < 1f)
            {
                if (hide) Pose(t, 0f, 0f, Vector3.Lerp(Squeezed, Vector3.one, back));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Re-enables the hidden renderers that still exist and forgets them, so a second call does
        /// nothing.
        /// </summary>
        static void Unhide(MoveTask t)
        {
            if (t.Hidden != null)
                foreach (var r in t.Hidden) if (r != null) r.enabled = true;
            t.Hidden = null;
        }

        /// <summary>
        /// A dash or leap: lean and hop the body, drop afterimages and a ground
        /// trail along the way. Returns true when finished.
        /// </summary>
        static bool TickBody(MoveTask t, float age)
        {
            Msg m = t.Msg;
            // k is the 0–1 progress through the move.
            float k = Mathf.Clamp01(age / t.Length);
            if (m.Visuals)
            {
                // Lean rises over the first 15% of the move and eases out over the last 35%,
                // taking the smaller of the two smooth steps.
                float lean = (t.S.Lean ?? 0f) * Mathf.Min(Mathf.SmoothStep(0f, 1f, k / 0.15f),
                    Mathf.SmoothStep(0f, 1f, (1f - k) / 0.35f));
                // The hop height is the parabola 4k(1−k): zero at the ends and the full Hop at k =
                // 0.5.
                float hop = (t.S.Hop ?? 0f) * 4f * k * (1f - k);
                Pose(t, lean, hop, Vector3.one);
                bool reduced = SpellFx.Current == SpellFx.Level.Reduced;

                if (t.Ghost != null && Time.time >= t.NextGhost && k < 0.95f)
                {
                    // The afterimage interval is clamped to 0.03–0.2 s and doubled at Reduced. The
                    // maximum count is clamped to 1–12 and halved at Reduced.
                    float every = Mathf.Clamp(t.Ghost.Every ?? 0.04f, 0.03f, 0.2f) * (reduced ? 2f : 1f);
                    t.NextGhost = Time.time + every;
                    int max = Mathf.Clamp(t.Ghost.Max ?? 8, 1, SkinCap);
                    if (reduced) max = Mathf.Max(1, max / 2);
                    // A dash drops afterimages only above 2.5 m/s or in its first 0.1 s. A leap
                    // drops them regardless of speed.
                    if (t.Ghosts < max && (t.Kind == "leap" || t.Speed > 2.5f || age < 0.1f))
                        Snapshot(t, 1f, false);
                }

                if (t.S.Trail != null && Time.time >= t.NextTrail)
                {
                    t.NextTrail = Time.time
                        + Mathf.Clamp(t.S.TrailEvery ?? 0.08f, 0.04f, 0.5f) * (reduced ? 2f : 1f);
                    // A leap's trail follows the body's centre lifted by the same hop curve. A
                    // dash's trail sits 0.08 m above the ground.
                    Vector3 at = t.Kind == "leap"
                        ? t.Caster.GetCenterPoint() + Vector3.up * (t.S.Hop ?? 0f) * 4f * k * (1f - k)
                        : Ground(t.Caster.transform.position) + Vector3.up * 0.08f;
                    foreach (string reference in t.S.Trail)
                        foreach (GameObject prefab in Resolve(reference, m.Weapon))
                            Spawn(m, prefab, at, t.Caster.transform.rotation, null, 0f, false);
                }
            }
            if (k < 1f) return false;
            // A body move ends when k reaches 1 and plays its arrival at the ground under the
            // caster.
            PlayArrive(t, Ground(t.Caster.transform.position) + Vector3.up * 0.1f);
            return true;
        }

        /// <summary>
        /// Plays the arrival FX and sounds at a point, and draws the landing ring when visuals are
        /// on and the stage sets one.
        /// </summary>
        static void PlayArrive(MoveTask t, Vector3 at)
        {
            Msg m = t.Msg;
            Quaternion rot = t.Caster.transform.rotation;
            if (t.S.Arrive != null)
                foreach (string reference in t.S.Arrive)
                    foreach (GameObject prefab in Resolve(reference, m.Weapon))
                        Spawn(m, prefab, at, rot, null, 0f, true);
            if (t.S.ArriveSfx != null)
                foreach (string reference in t.S.ArriveSfx)
                    foreach (GameObject prefab in Resolve(reference, m.Weapon))
                        Spawn(m, prefab, at, rot, null, 0f, true);
            if (m.Visuals && t.S.Ring > 0f)
                Ring(Ground(t.Caster.transform.position), t.S.Ring.Value, m.Tint);
        }

        /// <summary>
        /// Applies a pose relative to the saved base: lean as a pitch around x, hop as a lift, and
        /// scale as a multiplier of the base scale.
        /// </summary>
        static void Pose(MoveTask t, float lean, float hop, Vector3 scale)
        {
            if (t.Visual == null) return;
            t.Visual.localRotation = t.BaseRot * Quaternion.Euler(lean, 0f, 0f);
            t.Visual.localPosition = t.BasePos + Vector3.up * hop;
            t.Visual.localScale = Vector3.Scale(t.BaseScale, scale);
        }

        /// <summary>
        /// Restores the renderers and the base pose exactly and releases the PoseGuard claim. A
        /// streak that was not already fading starts its fade.
        /// </summary>
        static void EndMove(MoveTask t)
        {
            Unhide(t);
            if (t.Visual != null)
            {
                t.Visual.localRotation = t.BaseRot;
                t.Visual.localPosition = t.BasePos;
                t.Visual.localScale = t.BaseScale;
                PoseGuard.Released(t.Visual);
            }
            if (t.Streak != null && t.Streak.FadeFrom < 0f)
                t.Streak.FadeFrom = Time.time;
        }

        /// <summary>
        /// Diagnostic helpers for one player: whether a move is running, ending all of a player's
        /// moves, and reporting each move's phase.
        /// </summary>
        internal static bool MovingOn(Player p)
        {
            foreach (MoveTask t in Moves) if (t.Caster == p) return true;
            return false;
        }

        internal static int EndMovesOn(Player p)
        {
            int ended = 0;
            for (int i = Moves.Count - 1; i >= 0; i--)
            {
                if (Moves[i].Caster != p) continue;
                EndMove(Moves[i]);
                Moves.RemoveAt(i);
                ended++;
            }
            return ended;
        }

        internal static List<object> MovesOn(Player p)
        {
            var list = new List<object>();
            foreach (MoveTask t in Moves)
                if (t.Caster == p)
                    list.Add(new
                    {
                        kind = t.Kind,
                        age = Math.Round(Time.time - t.Born, 2),
                        length = t.Length,
                        hidden = t.Hidden?.Count ?? 0,
                        gone = t.Gone,
                        back = t.Back,
                    });
            return list;
        }

        /// <summary>
        /// Ends every move with its pose restored, then deactivates pooled ghosts, streaks and
        /// rings and resets the FOV punch.
        /// </summary>
        static void ClearMoves()
        {
            foreach (MoveTask t in Moves) EndMove(t);
            Moves.Clear();
            PoseGuard.ClearBases();
            foreach (var g in GhostPool) { g.Busy = false; if (g.Root != null) g.Root.SetActive(false); }
            foreach (var s in Streaks) { s.Busy = false; if (s.Line != null) s.Line.gameObject.SetActive(false); }
            foreach (var r in Rings) { r.Busy = false; if (r.Line != null) r.Line.gameObject.SetActive(false); }
            Fov.Reset();
        }

        // MARK: motion afterimages

        static readonly List<GhostSlot> GhostPool = new List<GhostSlot>();
        /// <summary>
        /// Shader property ids for afterimage colours, looked up once.
        /// </summary>
        static readonly int GhostTint = Shader.PropertyToID("_TintColor");
        static readonly int GhostColorId = Shader.PropertyToID("_Color");

        static Shader _ghostAdd;
        static Shader _ghostBlend;
        static bool _ghostShadersTried;

        /// <summary>
        /// The lookup runs once. The first additive particle shader found is used for additive
        /// ghosts, and Sprites/Default serves translucent ghosts and any miss.
        /// </summary>
        static Shader GhostShader(bool additive)
        {
            if (!_ghostShadersTried)
            {
                _ghostShadersTried = true;
                foreach (string name in new[] { "Legacy Shaders/Particles/Additive",
                    "Particles/Additive", "Mobile/Particles/Additive" })
                    if (_ghostAdd == null) _ghostAdd = Shader.Find(name);
                _ghostBlend = Shader.Find("Sprites/Default");
                if (_ghostAdd == null)
                    Plugin.Log.LogInfo("SpellFx: no additive particle shader; afterimages are translucent");
            }
            return additive && _ghostAdd != null ? _ghostAdd : _ghostBlend;
        }

        /// <summary>Bake the caster's skinned pose into a fading afterimage.</summary>
        static void Snapshot(MoveTask t, float strength, bool grow)
        {
            // Afterimages are skipped beyond 45 m of the view point.
            if (t.Visual == null
                || Vector3.Distance(t.Caster.transform.position, ViewPoint()) > GhostRange)
                return;
            // The skinned meshes are collected once per move, taking at most 12 enabled, active
            // ones that have a mesh. If none qualify, no afterimages are made.
            if (t.Skins == null)
                t.Skins = t.Visual.GetComponentsInChildren<SkinnedMeshRenderer>()
                    .Where(r => r.enabled && r.gameObject.activeInHierarchy && r.sharedMesh != null)
                    .Take(SkinCap).ToArray();
            if (t.Skins.Length == 0) return;

            Shader shader = GhostShader(t.Ghost?.Additive ?? true);
            if (shader == null) return;

            // Slots whose root was destroyed are pruned only when no idle slot exists, before the
            // cap test.
            GhostSlot slot = GhostPool.FirstOrDefault(x => !x.Busy && x.Root != null);
            if (slot == null)
            {
                GhostPool.RemoveAll(x => x.Root == null);
                if (GhostPool.Count >= GhostCap) { Capped++; return; }
                slot = new GhostSlot { Root = new GameObject("ValheimMMO_SpellGhost") };
                slot.Root.transform.SetParent(PoolRoot, false);
                GhostPool.Add(slot);
            }
            // Each slot keeps its own material, rebuilt only when the wanted shader changes. The
            // render queue of 3100 draws ghosts after most transparent geometry.
            if (slot.Mat == null || slot.Mat.shader != shader)
            {
                if (slot.Mat != null) UnityEngine.Object.Destroy(slot.Mat);
                slot.Mat = new Material(shader) { name = "ValheimMMO_SpellGhost", renderQueue = 3100 };
            }

            slot.Root.SetActive(true);
            slot.Root.transform.SetPositionAndRotation(t.Caster.transform.position,
                t.Caster.transform.rotation);
            slot.Root.transform.localScale = Vector3.one;

            int used = 0;
            foreach (SkinnedMeshRenderer skin in t.Skins)
            {
                if (skin == null) continue;
                if (used >= slot.Parts.Count) slot.Parts.Add(NewPart(slot.Root));
                GhostPart part = slot.Parts[used++];
                // BakeMesh with scale applied freezes the current skinned pose into the part's
                // mesh, and the part is placed at the skin's transform so the copy lines up.
                skin.BakeMesh(part.Mesh, true);
                part.Go.transform.SetPositionAndRotation(skin.transform.position, skin.transform.rotation);
                part.Go.transform.localScale = Vector3.one;
                int subs = Mathf.Max(1, part.Mesh.subMeshCount);
                // Every submesh gets the ghost material. The array is rebuilt only when the
                // submesh count or material changes.
                if (part.Mats.Length != subs || part.Mats[0] != slot.Mat)
                {
                    part.Mats = Enumerable.Repeat(slot.Mat, subs).ToArray();
                    part.Renderer.sharedMaterials = part.Mats;
                }
                part.Go.SetActive(true);
            }
            // Parts left over from a caster with more meshes are hidden.
            for (int i = used; i < slot.Parts.Count; i++) slot.Parts[i].Go.SetActive(false);

            slot.Busy = true;
            slot.Born = Time.time;
            // Life is clamped to 0.1–0.6 s and stretched by 1.2 for a growing ghost: a 0.3 s ghost
            // becomes 0.36 s.
            slot.Life = Mathf.Clamp(t.Ghost?.Life ?? 0.3f, 0.1f, 0.6f) * (grow ? 1.2f : 1f);
            slot.Alpha = Mathf.Clamp01((t.Ghost?.Alpha ?? 0.45f) * strength);
            slot.Grow = grow ? 0.08f : 0f;
            slot.Color = t.GhostColor;
            SetGhostColor(slot, slot.Alpha);
            t.Ghosts++;
            GhostsMade++;
        }

        /// <summary>
        /// Creates one afterimage part with its own dynamic mesh and no shadows, probes or motion
        /// vectors.
        /// </summary>
        static GhostPart NewPart(GameObject root)
        {
            var go = new GameObject("part");
            go.transform.SetParent(root.transform, false);
            var part = new GhostPart
            {
                Go = go,
                Filter = go.AddComponent<MeshFilter>(),
                Renderer = go.AddComponent<MeshRenderer>(),
                Mesh = new Mesh { name = "ValheimMMO_SpellGhostMesh" },
            };
            part.Mesh.MarkDynamic();
            part.Filter.sharedMesh = part.Mesh;
            part.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            part.Renderer.receiveShadows = false;
            part.Renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            part.Renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            part.Renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            return part;
        }

        static void SetGhostColor(GhostSlot g, float alpha)
        {
            Color color = WithAlpha(g.Color, alpha);
            // The additive tint property gets half colour and half alpha, and the plain colour
            // property gets the full values.
            if (g.Mat.HasProperty(GhostTint))
                g.Mat.SetColor(GhostTint, WithAlpha(g.Color * 0.5f, alpha * 0.5f));
            if (g.Mat.HasProperty(GhostColorId))
                g.Mat.SetColor(GhostColorId, color);
        }

        static void TickGhosts()
        {
            foreach (var g in GhostPool)
            {
                if (!g.Busy || g.Root == null) continue;
                float f = (Time.time - g.Born) / g.Life;
                if (f >= 1f)
                {
                    g.Busy = false;
                    g.Root.SetActive(false);
                    continue;
                }
                // Alpha decays as (1−f)^1.5, so halfway through a ghost shows about 35% of its
                // starting alpha. A growing ghost swells by up to 8%.
                SetGhostColor(g, g.Alpha * Mathf.Pow(1f - f, 1.5f));
                if (g.Grow > 0f) g.Root.transform.localScale = Vector3.one * (1f + g.Grow * f);
            }
        }

        // MARK: streaks and landing rings

        static readonly List<StreakSlot> Streaks = new List<StreakSlot>();

        /// <summary>
        /// Starts a 10-point streak whose head is moved by TickBlink. The width curve is thin at
        /// the start, widest at 85% along, and narrower at the head. The pool holds up to 6.
        /// </summary>
        static StreakSlot Streak(Vector3 from, Color color)
        {
            if (LineMat() == null) return null;
            StreakSlot s = Streaks.FirstOrDefault(x => !x.Busy);
            if (s == null)
            {
                if (Streaks.Count >= 6) { Capped++; return null; }
                var go = new GameObject("ValheimMMO_SpellStreak");
                go.transform.SetParent(PoolRoot, false);
                s = new StreakSlot { Line = Line(go, "line") };
                s.Line.positionCount = 10;
                Streaks.Add(s);
            }
            s.Busy = true;
            s.From = s.To = from;
            s.Born = Time.time;
            s.FadeFrom = -1f;
            s.Color = color;
            s.Line.widthCurve = new AnimationCurve(new Keyframe(0f, 0.05f),
                new Keyframe(0.85f, 0.26f), new Keyframe(1f, 0.1f));
            s.Line.widthMultiplier = 1f;
            s.Line.gameObject.SetActive(true);
            return s;
        }

        static void TickStreaks()
        {
            foreach (var s in Streaks)
            {
                if (!s.Busy) continue;
                // Before FadeFrom is set the streak is fully opaque. After it, the streak fades
                // over 0.2 s, and any streak is dropped 1.5 s after its birth.
                float f = s.FadeFrom < 0f ? 1f : 1f - (Time.time - s.FadeFrom) / 0.2f;
                if (f <= 0f || Time.time - s.Born > 1.5f)
                {
                    s.Busy = false;
                    s.Line.gameObject.SetActive(false);
                    continue;
                }
                // The tail is faint in the plain colour; the head is near-opaque and mixed halfway
                // to white.
                s.Line.startColor = WithAlpha(s.Color, 0.25f * f);
                s.Line.endColor = WithAlpha(Color.Lerp(s.Color, Color.white, 0.5f), 0.95f * f);
                int n = s.Line.positionCount;
                for (int i = 0; i < n; i++)
                {
                    float t = i / (float)(n - 1);
                    Vector3 p = Vector3.Lerp(s.From, s.To, t);
                    if (i > 0 && i < n - 1)
                        p += UnityEngine.Random.insideUnitSphere * 0.07f;
                    s.Line.SetPosition(i, p);
                }
            }
        }

        const int RingSegments = 40;
        const float RingLife = 0.45f;

        static readonly List<RingSlot> Rings = new List<RingSlot>();

        /// <summary>
        /// Starts a 0.45 s expanding ring on the ground. The edge heights are sampled once at the
        /// full radius, clamped to 0.5–6 m. The pool holds up to 6.
        /// </summary>
        static void Ring(Vector3 center, float radius, Color color)
        {
            if (LineMat() == null) return;
            RingSlot r = Rings.FirstOrDefault(x => !x.Busy);
            if (r == null)
            {
                if (Rings.Count >= 6) { Capped++; return; }
                var go = new GameObject("ValheimMMO_SpellRing");
                go.transform.SetParent(PoolRoot, false);
                r = new RingSlot { Line = Line(go, "line"), Heights = new float[RingSegments + 1] };
                r.Line.positionCount = RingSegments + 1;
                Rings.Add(r);
            }
            r.Busy = true;
            r.Center = center;
            r.Radius = Mathf.Clamp(radius, 0.5f, 6f);
            r.Born = Time.time;
            r.Color = color;
            for (int i = 0; i <= RingSegments; i++)
            {
                float a = 2f * Mathf.PI * i / RingSegments;
                r.Heights[i] = Ground(center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r.Radius).y;
            }
            r.Line.gameObject.SetActive(true);
        }

        static void TickRings()
        {
            foreach (var r in Rings)
            {
                if (!r.Busy) continue;
                float f = (Time.time - r.Born) / RingLife;
                if (f >= 1f)
                {
                    r.Busy = false;
                    r.Line.gameObject.SetActive(false);
                    continue;
                }
                // Ease-out: the ring covers 75% of its growth by the halfway point.
                float ease = 1f - (1f - f) * (1f - f);
                float radius = Mathf.Lerp(0.3f, r.Radius, ease);
                r.Line.widthMultiplier = Mathf.Lerp(0.22f, 0.04f, f);
                r.Line.startColor = r.Line.endColor = WithAlpha(r.Color, 0.75f * (1f - f));
                for (int i = 0; i <= RingSegments; i++)
                {
                    float a = 2f * Mathf.PI * i / RingSegments;
                    // Heights blend from the centre's height to the sampled edge height as the
                    // ring grows, so a small early ring is not drawn at the far edge's height.
                    float y = Mathf.Lerp(r.Center.y, r.Heights[i], radius / r.Radius) + 0.06f;
                    r.Line.SetPosition(i, new Vector3(r.Center.x + Mathf.Cos(a) * radius, y,
                        r.Center.z + Mathf.Sin(a) * radius));
                }
            }
        }

        static object MoveState()
        {
            // hung counts renderers currently hidden by blinks in progress.
            int hung = Moves.Sum(m => m.Hidden == null ? 0 : m.Hidden.Count);
            return new {
                moving = Moves.Count,
                started = MovesStarted,
                hung,
                reposing = Moves.Count(m => m.Visual != null),
                ghosts = GhostPool.Count(g => g.Busy),
                pool = GhostPool.Count, cap = GhostCap, made = GhostsMade,
                streaks = Streaks.Count(s => s.Busy),
                rings = Rings.Count(r => r.Busy),
                fov = Fov.Active, punches = Fov.Punches,
                additive = _ghostAdd != null,
            };
        }

        // MARK: data

        class Msg
        {
            /// <summary>
            /// Decoded message plus state resolved on receipt: caster, target, whether the caster
            /// is the local player, whether visuals show, the chosen stage and the tint.
            /// </summary>
            public string Ability;
            public string Weapon;
            public SpellFx.Kind Kind;
            public ZDOID CasterId;
            public ZDOID TargetId;
            public Vector3 Point;
            public Vector3 From;
            public float Seconds;
            public float Radius;
            public Player Caster;
            public Character Target;
            public bool Mine;
            public bool Visuals;
            public SpellFxData.Stage Stage;
            public Color Tint;
            public bool HasTint;
        }

        /// <summary>
        /// One spawned instance and the time Tick fades it.
        /// </summary>
        class Live
        {
            public GameObject Go;
            public float Until;
            public bool Mine;
        }

        /// <summary>
        /// A cast hold per caster id. Objects holds the emitted pieces to fade when the hold ends.
        /// </summary>
        class CastTask
        {
            public ZDOID Caster;
            public Msg Msg;
            public float Until;
            public float Next;
            public LightSlot Light;
            public SigilSlot Sigil;
            public List<GameObject> Objects = new List<GameObject>();
        }

        /// <summary>
        /// A lasting effect keyed by caster, ability and target. Until may be extended by a
        /// re-application.
        /// </summary>
        class PersistTask
        {
            public string Key;
            public Msg Msg;
            public float Until;
            public float Next;
            public SigilSlot Sigil;
            public List<GameObject> Objects = new List<GameObject>();
        }

        /// <summary>
        /// A ground area. Follow carries it with a target, and Point is updated each tick.
        /// </summary>
        class GroundTask
        {
            public Msg Msg;
            public Vector3 Point;
            public float Until;
            public float Next;
            public SigilSlot Sigil;
            public Character Follow;
            public List<GameObject> Objects = new List<GameObject>();
        }

        /// <summary>
        /// Waits for a projectile's instance until Until.
        /// </summary>
        class TravelTask
        {
            public ZDOID Id;
            public Msg Msg;
            public float Until;
        }

        class BeamSlot
        {
            public LineRenderer Line;
            public Vector3 From;
            public Vector3 To;
            public float Born;
            public float Until;
            public Color Color;
            public bool Busy;
        }

        /// <summary>
        /// A pooled point light. Base is the intensity around which TickLights flickers.
        /// </summary>
        internal class LightSlot
        {
            public Light Light;
            public float Until;
            public float Born;
            public float Base;
            public bool Busy;

            /// <summary>Switch the light off and park it under the pool root.</summary>
            public void Release()
            {
                Busy = false;
                if (Light != null)
                {
                    Light.enabled = false;
                    Light.transform.SetParent(PoolRoot, false);
                }
            }
        }

        class FlashTask
        {
            public GameObject Go;
            public float Until;
        }

        class Pending
        {
            public float At;
            public Action Run;
        }

        /// <summary>
        /// A running movement, with the saved base pose, phase flags, afterimage pacing and count,
        /// and the cached skinned meshes.
        /// </summary>
        class MoveTask
        {
            public string Kind;
            public Msg Msg;
            public Player Caster;
            public SpellFxData.Stage S;
            public SpellFxData.Stage Ghost;
            public Color GhostColor;
            public float Born;
            public float Length;
            public float NextGhost;
            public float NextTrail;
            public float Speed;
            public int Ghosts;
            public Vector3 Start;
            public Vector3 LastPos;
            public Transform Visual;
            public Vector3 BasePos;
            public Vector3 BaseScale;
            public Quaternion BaseRot;
            public List<Renderer> Hidden;
            public bool Gone;
            public bool Back;
            public StreakSlot Streak;
            public SkinnedMeshRenderer[] Skins;
            public float BackAt = -1f;
        }

        class GhostPart
        {
            public GameObject Go;
            public MeshFilter Filter;
            public MeshRenderer Renderer;
            public Mesh Mesh;
            public Material[] Mats = new Material[0];
        }

        /// <summary>
        /// An afterimage slot. Parts grows to the most meshes any caster has needed, and its parts
        /// are reused.
        /// </summary>
        class GhostSlot
        {
            public GameObject Root;
            public Material Mat;
            public float Born;
            public float Life;
            public float Alpha;
            public float Grow;
            public Color Color;
            public bool Busy;
            public readonly List<GhostPart> Parts = new List<GhostPart>();
        }

        class StreakSlot
        {
            public LineRenderer Line;
            public Vector3 From;
            public Vector3 To;
            public float Born;
            public Color Color;
            public bool Busy;
            public float FadeFrom = -1f;
        }

        class RingSlot
        {
            public LineRenderer Line;
            public Vector3 Center;
            public float Radius;
            public float Born;
            public float[] Heights;
            public Color Color;
            public bool Busy;
        }

        /// <summary>A short field-of-view punch on the local camera.</summary>
        [HarmonyPatch]
        internal static class Fov
        {
            static float _amount;
            static float _length;
            static float _from = -1f;
            public static int Punches;

            static readonly AccessTools.FieldRef<GameCamera, Camera> Cam
                = AccessTools.FieldRefAccess<GameCamera, Camera>("m_camera");
            static readonly AccessTools.FieldRef<GameCamera, Camera> Sky
                = AccessTools.FieldRefAccess<GameCamera, Camera>("m_skyCamera");

            public static bool Active => _from >= 0f;

            public static void Punch(float degrees, float seconds)
            {
                _from = Time.time;
                // Amount is clamped to 0–10 degrees and length to 0.1–0.5 s.
                _amount = Mathf.Clamp(degrees, 0f, 10f);
                _length = Mathf.Clamp(seconds, 0.1f, 0.5f);
                Punches++;
            }

            public static void Reset()
            {
                _from = -1f;
            }

            /// <summary>
            /// Runs after the game's camera update each frame, so the widened view overrides that
            /// frame's field of view and is recomputed from m_fov the next time.
            /// </summary>
            [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
            [HarmonyPostfix]
            static void GameCamera_UpdateCamera(GameCamera __instance)
            {
                if (_from < 0f) return;
                float age = Time.time - _from;
                // The punch ends at its length, or immediately if camera shake is turned off.
                if (age >= _length || !SpellFx.CameraShake)
                {
                    _from = -1f;
                    return;
                }
                // Quick rise, smooth fall back.
                float k = age < 0.04f ? age / 0.04f
                    : 1f - Mathf.SmoothStep(0f, 1f, (age - 0.04f) / (_length - 0.04f));
                float fov = __instance.m_fov + _amount * k;
                Camera cam = Cam(__instance);
                Camera sky = Sky(__instance);
                // Both the main and sky cameras get the same value, so the sky stays aligned with
                // the view.
                if (cam != null) cam.fieldOfView = fov;
                if (sky != null) sky.fieldOfView = fov;
            }
        }
    }
}
