using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Raids;

namespace ValheimMMO.World
{
    /// <summary>
    /// Client half of affixes. It plays the effects the server announces and lights up elites.
    ///
    /// What the players get to see and use:
    ///  - a pulsing red light over a spot shows a blast coming,
    ///  - an orange glow marks a frenzied mob and a blue one a shielded mob,
    ///  - a hit from a frostbound mob is felt as a chill that slows jogging and running.
    /// </summary>
    [HarmonyPatch]
    public static class AffixClient
    {
        public const string Chill     = "affixchill";

        static readonly Dictionary<Character, Light> Glows = new Dictionary<Character, Light>();
        public static readonly List<string> FxLog = new List<string>();

        // How far off elites get a glow.
        const float GlowRange = 45f;

        static ZRoutedRpc _registeredOn;
        static float      _nextGlow;

        // ---- per frame ---------------------------------------------------------

        public static void Tick()
        {
            // With no RPC instance, drop the registration and every tracked glow, so the next
            // session registers afresh and holds no lights from the old world.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; Glows.Clear(); return; }
            // Register once per ZRoutedRpc instance. A reconnect brings a new instance that needs
            // its own handler, and the reference check stops registering again on every frame.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>("ValheimMMO_AffixFx", RPC_Fx);
            }

            if (Player.m_localPlayer == null || Time.time < _nextGlow) return;
            // Glows refresh every 0.3 s rather than every frame, since each pass walks all
            // characters.
            _nextGlow = Time.time + 0.3f;
            UpdateGlows(Player.m_localPlayer);
        }

        // ---- the announcements the server sends to everyone near ---------------

        static void RPC_Fx(long sender, ZPackage pkg)
        {
            // The read order must match what the server writes: fx id, position, radius, then
            // seconds.
            string fx = pkg.ReadString();
            var at    = pkg.ReadVector3();
            float radius  = pkg.ReadSingle();
            float seconds = pkg.ReadSingle();
            // The log keeps the last 30 ids, oldest dropped first. It is filled before the server
            // check, so the server records the announcements too.
            FxLog.Add(fx);
            if (FxLog.Count > 30) FxLog.RemoveAt(0);
            // When TestBridge.IsServer is set, only the log is kept and nothing is played.
            if (TestBridge.IsServer) return;

            switch (fx)
            {
                case "warn":   Warning(at, radius, seconds); break;
                case "boom":   RaidClient.PlayFx("vfx_BombBlob_explode_lava", "sfx_blobLava_explosion", at); break;
                case "break":  RaidClient.PlayFx("vfx_ColdBall_Hit", null, at); break;
                case "summon": RaidClient.PlayFx(null, "sfx_fenring_howl", at); break;
            }
        }

        // ---- a short red flare over a spot -------------------------------------

        static void Warning(Vector3 at, float radius, float seconds)
        {
            var go = new GameObject("MMO_AffixWarning");
            go.transform.position = at + Vector3.up * 1.2f;
            var l = go.AddComponent<Light>();
            l.type      = LightType.Point;
            l.color     = new Color(1f, 0.18f, 0.08f);
            // The light reaches 1.8 times the blast radius, so radius 5 gives 9.
            l.range     = radius * 1.8f;
            l.intensity = 3f;
            go.AddComponent<Pulse>().Until = Time.time + seconds;
            // The object outlives the warning by 0.3 s and lasts at least 0.8 s, so zero or
            // negative seconds still show a brief flare.
            UnityEngine.Object.Destroy(go, Mathf.Max(0.5f, seconds) + 0.3f);
        }

        // ---- lights on elites the player can see -------------------------------

        // A glow while a mob is frenzied or shielded, so a big hit can be read.
        static void UpdateGlows(Player me)
        {
            // Destroyed or dead mobs are cleared first. ToList copies the keys, so entries can be
            // removed inside the loop.
            foreach (var c in Glows.Keys.Where(c => c == null || c.IsDead()).ToList())
            { if (Glows[c] != null) UnityEngine.Object.Destroy(Glows[c].gameObject); Glows.Remove(c); }

            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c.IsPlayer()) continue;
                bool near = Vector3.Distance(c.transform.position, me.transform.position) < GlowRange;
                Color? want = null;
                if (near && !c.IsDead())
                {
                    // Frenzy wins when a mob is both frenzied and shielded.
                    if (Affixes.Frenzy(c))        want = new Color(1f, 0.45f, 0.1f);
                    else if (Affixes.Shield(c) > 0f) want = new Color(0.45f, 0.75f, 1f);
                }

                Glows.TryGetValue(c, out var glow);
                // Out of range, dead, or in neither state: the light is removed at once rather
                // than left to linger.
                if (want == null)
                {
                    if (glow != null) UnityEngine.Object.Destroy(glow.gameObject);
                    Glows.Remove(c);
                    continue;
                }
                if (glow == null)
                {
                    var go = new GameObject("MMO_AffixGlow");
                    go.transform.SetParent(c.transform, false);
                    // Sits at least 1 above the mob, or twice its radius when larger. Radius 0.8
                    // gives 1.6 up and, below, a range of 5.6.
                    go.transform.localPosition = Vector3.up * Mathf.Max(1f, c.GetRadius() * 2f);
                    glow = go.AddComponent<Light>();
                    glow.type      = LightType.Point;
                    glow.range     = 4f + c.GetRadius() * 2f;
                    glow.intensity = 2.2f;
                    Glows[c] = glow;
                }
                // The colour is set on every pass, so a mob switching between frenzy and shield
                // recolours its existing light.
                glow.color = want.Value;
            }
        }

        /// <summary>
        /// Counts only entries whose Light still exists.
        /// </summary>
        public static int GlowCount => Glows.Count(kv => kv.Value != null);

        class Pulse : MonoBehaviour
        {
            public float Until;
            Light _light;
            void Awake() { _light = GetComponent<Light>(); }
            void Update()
            {
                if (_light == null) return;
                // Faster as the blast nears.
                float speed = Mathf.Max(0f, Until - Time.time) < 1f ? 14f : 7f;
                // Pulses between 2.5 and 5, overriding the 3 set on creation.
                _light.intensity = 2.5f + 2.5f * Mathf.Abs(Mathf.Sin(Time.time * speed));
            }
        }

        // ---- Frostbound: a player hit by an elite with it is felt as a chill -----

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        static void Character_RPC_Damage(Character __instance, HitData hit)
        {
            var me = Player.m_localPlayer;
            // Runs only for damage to the local player on the client that owns it, so each hit
            // chills one player once.
            if (me == null || hit == null || __instance != me || !me.IsOwner()) return;
            var attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsPlayer()) return;
            var fb = Affixes.Of(attacker).FirstOrDefault(a => a.id == "frostbound");
            if (fb == null) return;
            ApplyChill(me, fb);
        }

        public static void ApplyChill(Player me, AffixDef f)
        {
            // The slow is held between 0 and 0.8, so the speed factor never falls below 0.2. For
            // example, slow 0.3 gives a factor of 0.7 and the label "30% slower".
            _chillSlow = Mathf.Clamp(f.slow, 0f, 0.8f);
            float duration = Mathf.Max(0.5f, f.duration);
            Buffs.Add(Chill, duration);
            AbilityFx.ShowBuffPublic(me, Chill, "Frostbound chill",
                $"{Mathf.RoundToInt(_chillSlow * 100f)}% slower", "FreezeGland", duration);
            Chills++;
        }

        /// <summary>
        /// Holds the slow of the latest chill. A new hit overwrites it even while an earlier chill
        /// is still active.
        /// </summary>
        static float _chillSlow;

        /// <summary>
        /// How much a chill slows you right now. Applied to your own jog and run speed.
        /// </summary>
        public static float ChillFactor =>
            Buffs.IsActive(Chill) ? 1f - _chillSlow : 1f;

        public static int Chills;

        [HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
        [HarmonyPostfix]
        static void Player_GetJogSpeedFactor(Player __instance, ref float __result)
        {
            // Only the local player's factor changes. Other players' results pass through as
            // computed.
            if (__instance == Player.m_localPlayer) __result *= ChillFactor;
        }

        [HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
        [HarmonyPostfix]
        static void Player_GetRunSpeedFactor(Player __instance, ref float __result)
        {
            if (__instance == Player.m_localPlayer) __result *= ChillFactor;
        }
    }
}
