/*
 * Turns deaths near the boss into timed bodies that either rise as adds or are cancelled. Each
 * Tick records every alive unit in _seen with position, look, max health and whether it was within
 * bodyRange. A unit later missing from the alive set, last seen near and confirmed by Died,
 * becomes a Body via Fall. Bodies count down in the same Tick. A revival, a completed hold in
 * OnPropUse or End removes them, and Rise spawns the add, capped by the live entries in _risen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Dungeons;
using ValheimMMO.World;

namespace ValheimMMO.World
{
    /// <summary>
    /// When a player falls near the boss, their body stays where it dropped
    /// for a countdown; if nobody lays it to rest before the howe claims it,
    /// it rises as a Haugbui of that player - same name and look, a share of
    /// their max health - and goes for the nearest fighter. Laying the body
    /// to rest or the player getting back up cancels the claim.
    /// </summary>
    public sealed class HaugbuiRun : MechRun
    {
        /// <summary>
        /// Last sighting of an alive unit, refreshed every Tick, so a Body can be built from data
        /// captured while the unit was still alive.
        /// </summary>
        private sealed class Seen
        {
            public BossMechanics.Unit Unit; public Vector3 Pos; public string Look;
            public float MaxHealth; public bool Near; public float At;
        }
        /// <summary>
        /// A fallen fighter's countdown; Holding maps each user's peer to the time they began
        /// holding on the prop, and Prop is the spawned body's ZDO.
        /// </summary>
        private sealed class Body
        {
            public string Name; public long Peer; public bool StandIn;
            public Vector3 At; public float RiseAt, NextTick;
            public string Look; public float MaxHealth;
            public ZDOID Prop = ZDOID.None;
            public readonly Dictionary<long, float> Holding = new Dictionary<long, float>();
        }

        /// <summary>
        /// Keyed by unit name ignoring case, so there is one sighting per name; aliveNames and the
        /// body lookups use the same comparison.
        /// </summary>
        private readonly Dictionary<string, Seen> _seen = new Dictionary<string, Seen>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Body> _bodies = new List<Body>();
        /// <summary>
        /// ZDO ids of risen adds; entries whose ZDO is gone or whose character died are pruned
        /// before the cap check in Rise.
        /// </summary>
        private readonly List<ZDOID> _risen = new List<ZDOID>();

        public int Fallen, LaidToRest, Revived, Risen, Capped;

        /// <summary>
        /// Only sightings are reset; bodies and risen adds persist until End.
        /// </summary>
        public override void Begin(float now) { base.Begin(now); _seen.Clear(); }

        public override void Tick(float now, float hp)
        {
            // Share of the fallen player's max health the add receives; at zero or below, deaths
            // still consume sightings but no body is made.
            float share = Def.health != null ? Def.health.At(N) : 0f;
            // sightings decide who "fell": alive units seen near, then gone
            var aliveNames = new HashSet<string>(S.Units.Where(u => u.Alive).Select(u => u.Name), StringComparer.OrdinalIgnoreCase);
            // Iterates a copy because the loop removes from _seen.
            foreach (var s in _seen.Values.ToList())
            {
                if (aliveNames.Contains(s.Unit.Name)) continue;
                // A name that already has a body is skipped, so one death makes one body.
                if (s.Near && !_bodies.Any(b => string.Equals(b.Name, s.Unit.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // A confirmed death consumes the sighting; a near unit that is missing but not
                    // confirmed dead, such as a player who went offline, is dropped after 30 s
                    // without a sighting.
                    if (Died(s.Unit)) { _seen.Remove(s.Unit.Name); if (share > 0) Fall(s, now); continue; }
                    if (now - s.At > 30f) _seen.Remove(s.Unit.Name);
                }
            }
            // fresh sightings
            foreach (var u in S.Units.Where(u => u.Alive))
            {
                var z = DungeonMobs.Zdo(u.Body);
                // Sightings are refreshed after the fall checks, so a unit killed since the
                // previous Tick is judged by its last live position. For players, max health comes
                // from the ZDO's s_maxHealth, defaulting to the body's max health and floored at
                // 1.
                _seen[u.Name] = new Seen
                {
                    Unit = u, Pos = u.Pos, At = now, Near = Vector3.Distance(u.Pos, BossPos) <= Def.bodyRange,
                    Look = u.Player != null ? BossMechanics.LookOf(z, Def.riseSkin) : BossMechanics.StandInLook(u.Name, Def.riseSkin),
                    MaxHealth = u.Player != null ? Mathf.Max(1f, z != null ? z.GetFloat(ZDOVars.s_maxHealth, u.Body.GetMaxHealth()) : u.Body.GetMaxHealth()) : u.Body.GetMaxHealth()
                };
            }
            // bodies: countdown ticks, resurrections cancel, the claim finishes
            foreach (var b in _bodies.ToList())
            {
                // Revival is checked before the countdown, so a player back up in the same Tick as
                // RiseAt still cancels the claim.
                if (IsBack(b)) { Remove(b); Revived++; BossMechanics.Banner(S, $"{b.Name} is back on their feet: the howe's claim fails.", new Color(0.6f, 1f, 0.7f), ""); continue; }
                if (now >= b.RiseAt) { Rise(b, share, now); continue; }
                if (now >= b.NextTick)
                {
                    float left = b.RiseAt - now;
                    // Pacing example with countdown 10: ticks fire at 3 s (7 left, next in 3),
                    // then at 6 s (4 left, next in 1), then at 7, 8 and 9 s, and the body rises at
                    // 10 s. The tick sound plays from 4 s left.
                    b.NextTick = now + (left > 6f ? 3f : 1f);
                    BossMechanics.Effect(S, "fx", b.At, 0, 0, Def.Col, "", left <= 4f ? Def.tickSfx : "");
                    if (left > 0.5f) BossMechanics.Send(new BossMechanics.FxMsg
                    { Kind = "note", At = b.At, Text = $"{b.Name}'s body: {Mathf.CeilToInt(left)} s until the howe claims it (hold E to lay to rest)", Color = Def.Col }, b.At, 0);
                }
            }
        }

        private static bool Died(BossMechanics.Unit u)
        {
            if (u.StandIn) return BossMechanics.StandInDead(u.Name) || u.Body == null || u.Body.IsDead();
            var o = DungeonServer.OnlinePlayers().FirstOrDefault(p => p.Peer == u.Peer);
            if (o == null) return false;                       // left: default stays "alive"
            // An online player with no body counts as dead.
            if (o.Body == null) return true;
            var z = DungeonMobs.Zdo(o.Body);
            return o.Body.IsDead() || DeathSystem.GhostOn(z);
        }
        private static bool IsBack(Body b)
        {
            if (b.StandIn) return !BossMechanics.StandInDead(b.Name) && BossMechanics.StandIn(b.Name) != null;
            var o = DungeonServer.OnlinePlayers().FirstOrDefault(p => p.Peer == b.Peer);
            if (o == null || o.Body == null) return false;
            var z = DungeonMobs.Zdo(o.Body);
            // A player is back only when online, alive, not marked as a ghost on the ZDO, and not
            // in ghost mode.
            return !o.Body.IsDead() && !DeathSystem.GhostOn(z) && !o.Body.InGhostMode();
        }

        private void Fall(Seen s, float now)
        {
            var at = BossMechanics.Ground(s.Pos, s.Pos);
            var b = new Body { Name = s.Unit.Name, Peer = s.Unit.Peer, StandIn = s.Unit.StandIn, At = at,
                Look = s.Look, MaxHealth = s.MaxHealth, RiseAt = now + Mathf.Max(1f, Def.countdown), NextTick = now + 3f };
            // The body prop gets a random yaw.
            b.Prop = BossMechanics.SpawnProp(S, "MMO_FallenBody", at, "body", b.Name + "'s body", Def.holdSeconds, Def.Col, UnityEngine.Random.Range(0f, 360f));
            _bodies.Add(b); Fallen++;
            BossMechanics.Banner(S, Text(b.Name), Def.Col, Def.tickSfx);
            BossMechanics.Effect(S, "glow", at, 3f, Def.countdown, Def.Col);
            BossMechanics.Effect(S, "ring", at, Def.restRange, Def.countdown, Def.Col);
        }

        private void Remove(Body b) { BossMechanics.DestroyZdo(b.Prop); _bodies.Remove(b); }

        private void Rise(Body b, float share, float now)
        {
            Remove(b);
            // Only live adds count against maxAlive, which is treated as at least 1.
            _risen.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null || Dead(id));
            // Over the cap the body is still consumed, and nothing rises.
            if (_risen.Count >= Mathf.Max(1, Def.maxAlive)) { Capped++; BossMechanics.Banner(S, $"The howe reaches for {b.Name}, but can hold no more of the dead.", Def.Col, ""); return; }
            string as_ = Def.riseAs ?? "Draugr";
            // The encounter's spawn hook is used when one is set; otherwise
            // BossController.SpawnAdd is called.
            var c = S.Ctx?.SpawnAdd != null ? S.Ctx.SpawnAdd(as_, b.At) : BossController.SpawnAdd(as_, b.At, 0.2f, 0.5f);
            // A failed spawn leaves nothing behind, because the body was already removed.
            if (c == null) return;
            var z = DungeonMobs.Zdo(c);
            z.Set("ValheimMMO.D5.Name", (Def.riseName ?? "Haugbui of {target}").Replace("{target}", b.Name));
            // Health is the fallen player's max health times share, with share floored at 0.05 and
            // the result at 50. For example, 200 × 0.5 gives 100, while 200 × 0.1 gives 20, which
            // is raised to 50.
            z.Set("ValheimMMO.MechHealth", Mathf.Max(50f, b.MaxHealth * Mathf.Max(0.05f, share)));
            // Without a captured look, a tint from the first three riseSkin values is joined with
            // '|' to fixed remaining fields.
            if (!string.IsNullOrEmpty(b.Look)) z.Set("ValheimMMO.MechLook", b.Look);
            else if (Def.riseSkin != null && Def.riseSkin.Length >= 3)
                z.Set("ValheimMMO.MechLook", string.Join("|", new[] { "0", string.Join(",", Def.riseSkin.Take(3).Select(f => f.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).ToArray()), "0.5,0.5,0.5", "", "", "", "", "", "" }));
            c.SetLevel(c.GetLevel());
            c.SetHealth(c.GetMaxHealth());                     // scale to the new maximum
            // The add targets the alive fighter nearest the body, if there is one.
            var tgt = AliveUnits.OrderBy(u => Vector3.Distance(u.Pos, b.At)).FirstOrDefault();
            if (tgt != null) DungeonMobs.SetTarget(c, tgt.Body);
            _risen.Add(z.m_uid); Risen++;
            BossMechanics.Banner(S, $"The howe claims {b.Name}! The Haugbui of {b.Name} rises!", Def.Col, Def.sfx);
            BossMechanics.Effect(S, "fx", b.At, 0, 0, Def.Col, Def.fx, Def.sfx);
            S.Log($"haugbui|{b.Name}|rose|{c.GetMaxHealth():0}");
        }

        /// <summary>
        /// True only when a loaded instance exists and its Character is dead; an instance that
        /// isn't loaded counts as not dead.
        /// </summary>
        private static bool Dead(ZDOID id) { var go = ZNetScene.instance.FindInstance(id); var ch = go != null ? go.GetComponent<Character>() : null; return ch != null && ch.IsDead(); }

        public override bool Owns(ZDOID prop) => _bodies.Any(b => b.Prop == prop);

        public override string OnPropUse(BossMechanics.Unit user, ZDO prop, int phase, float now)
        {
            var b = _bodies.FirstOrDefault(x => x.Prop == prop.m_uid);
            if (b == null) return "no body";
            if (user.Body == null || !user.Alive) return "the dead can't lay the dead to rest";
            if (Vector3.Distance(user.Pos, b.At) > Def.restRange)
            { BossMechanics.Note(S, user, $"Get closer to {b.Name}'s body to lay it to rest.", Def.Col); return "too far"; }
            // Phase 0 stamps the start time per peer. Phase 1 accepts only after holdSeconds minus
            // 0.3 s, so holdSeconds 2 needs a 1.7 s hold.
            if (phase == 0) { b.Holding[user.Peer] = now; return "holding"; }
            if (!b.Holding.TryGetValue(user.Peer, out var at) || now - at < Def.holdSeconds - 0.3f) return "hold E longer";
            Remove(b); LaidToRest++;
            BossMechanics.Banner(S, $"{user.Name} lays {b.Name} to rest. The howe goes hungry.", new Color(0.7f, 0.9f, 1f), Def.restSfx);
            BossMechanics.Effect(S, "fx", b.At, 0, 0, Def.Col, Def.restFx, Def.restSfx);
            return null;
        }

        public override void End()
        {
            // Iterates a copy because Remove edits _bodies.
            foreach (var b in _bodies.ToList()) Remove(b);
            // Risen adds are destroyed along with the encounter.
            foreach (var id in _risen) BossMechanics.DestroyZdo(id);
            _risen.Clear(); _seen.Clear();
        }

        public override string Force(float now)
        {
            var u = S.Units.FirstOrDefault(x => x.StandIn) ?? S.Units.FirstOrDefault();
            if (u == null) return "nobody engaged";
            // Without a body, the last sighting gives the spot and the health.
            _seen.TryGetValue(u.Name, out var last);
            Fall(new Seen { Unit = u, Pos = u.Body == null && last != null ? last.Pos : u.Pos, Look = u.Player != null ? BossMechanics.LookOf(DungeonMobs.Zdo(u.Body), Def.riseSkin) : "", MaxHealth = u.Body != null ? u.Body.GetMaxHealth() : last?.MaxHealth ?? 0f, Near = true, At = now }, now);
            return $"a body for {u.Name}";
        }
        public override object Counts(int n) =>
            new { type = Def.type, name = Def.name, n, health = (Def.health?.At(n) ?? 0f) > 0f, share = Def.health?.At(n) ?? 0f,
                  countdown = Def.countdown, hold = Def.holdSeconds, cap = Def.maxAlive };
        /// <summary>
        /// Here phase carries the health share; risen2 is the running count, while risen lists the
        /// ids currently tracked.
        /// </summary>
        public override object Describe(float now) => new { type = Def.type, name = Def.name,
            health = (Def.health?.At(N) ?? 0f) > 0f, phase = Def.health?.At(N) ?? 0f,
            bodies = _bodies.Select(b => new { name = b.Name, prop = b.Prop.ToString(), left = Math.Round(b.RiseAt - now, 1), at = new double[] { Math.Round(b.At.x, 1), Math.Round(b.At.y, 1), Math.Round(b.At.z, 1) } }).ToArray(),
            risen = _risen.Select(id => id.ToString()).ToArray(),
            riseSkins = _risen.Select(id => { var o = ZDOMan.instance.GetZDO(id); return o != null ? o.GetString("ValheimMMO.MechLook", "") : ""; }).ToArray(),
            fallen = Fallen, laidToRest = LaidToRest, revived = Revived, risen2 = Risen, capped = Capped,
            seen = _seen.Keys.ToArray() };
    }
}
