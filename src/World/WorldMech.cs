/*
 * Plain data types for boss mechanics: MechDef holds one mechanic's settings with built-in
 * defaults, MechFile groups lists of mechanics under boss keys, and BossContext bundles what a
 * mechanic handler is handed. Scale and Col are the only computed members; everything else is
 * stored as given.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.World
{
    // One parsed mechanic, whatever its `type`. Fields are the union across types; each handler reads
    // only what it needs.
    public class MechDef
    {
        public string type, name, text;
        public float damage, push;
        public Curve damageScale;
        public float[] color;                // r,g,b in 0..1
        public string fx, sfx;

        /// <summary>
        /// With no damageScale curve every n yields 1, so damage stays unscaled; otherwise the
        /// factor comes from damageScale.At(n).
        /// </summary>
        public float Scale(int n) => damageScale == null ? 1f : damageScale.At(n);

        /// <summary>
        /// A missing array or one with fewer than three entries falls back to white; entries past
        /// the third are ignored, and the three-argument Color constructor leaves alpha at 1, so
        /// {1, 0.5, 0} becomes an opaque colour.
        /// </summary>
        public Color Col => color == null || color.Length < 3 ? Color.white : new Color(color[0], color[1], color[2]);

        /// <summary>
        /// These initialisers are the values a mechanic keeps for any field that nothing
        /// overwrites.
        /// </summary>
        public float first = 10f, every = 20f, below = 1f, radius = 30f;
        public string element = "blunt";
        public float frontArc = 150f, frontTaken = 0.1f;
        public float wheelSeconds = 3f, wheelTurn = 540f;
        public float bodyRange = 35f;
        public string dropSfx; public Curve wardDrop;
        public string riseAs, riseName; public float[] riseSkin;

        public float countdown = 12f, holdSeconds = 2f, restRange = 3.5f;
        public int maxAlive = 2;
        public Curve health;
        public string restFx, restSfx, tickSfx;

        public float castSeconds = 8f, bluntBonus = 1.5f;
        public float range = 6f;
        public Curve breakAt;
        public string chantSfx, startSfx, breakSfx;

        public float blowDamage, crushDamage, blowEvery = 0.5f, guardBreakAt = 1f;
        public Curve duration, blowStamina;
        public float crushDelay = 0.6f;
        public string blowSfx, guardSfx;

        public float strikeEvery = 5f, strikeWindup = 1.5f, fireRange = 6f;
        public string env;

        public float pairWindow = 1.2f;
        public float showEvery = 1.1f;
        public float touchRange = 4f;
        public float wardTaken = 0.1f;
        public float retryAfter = 8f;

        public float brazierRing = 11f;
        public string brazierPrefab = "fire_pit";
        /// <summary>
        /// The lists start empty rather than null, so a mechanic that never fills them can still be
        /// iterated.
        /// </summary>
        public List<string> fires = new List<string>();
        public Curve braziers;
        public Curve fireDecay;

        public List<string> animals = new List<string>();
        public Curve lit, stones;

        public Curve window, pairs;
        public float ring = 13f;
        public string failFx, failSfx;

        public Curve rods;

        public Curve chain;
        public System.Collections.Generic.List<string> colorNames = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<float[]> colors = new System.Collections.Generic.List<float[]>();
        public float strikeDelay = 2f, hitRadius = 3.5f;
        public string markSfx, chainFx;

        public float chainRange = 6f, chainShare = 0.75f;
        public float wetBonus = 0.5f, wetLinger = 30f;

        public List<string> metalChests = new List<string>();
    }

    public class MechFile
    {
        public string _doc;
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so boss keys that differ only in letter case
        /// share one entry, and each entry can hold several mechanics.
        /// </summary>
        public Dictionary<string, List<MechDef>> bosses = new Dictionary<string, List<MechDef>>(StringComparer.OrdinalIgnoreCase);
    }

    // What a mechanic's handler is handed.
    public sealed class BossContext
    {
        public string Key;
        public Character Boss;
        public IList<Player> Engaged;
        public Vector3 Home;
        public Func<string, Vector3, Character> SpawnAdd;
        public int FixedN;
    }
}
