/*
 * Runs a timed eclipse boss mechanic from Tick. While idle it waits for Due and then Start places
 * braziers, lights some of them and announces the eclipse. While active, each tick drains fuel
 * from arena fires, marks uncovered players in waves, and strikes each mark once its windup passes
 * unless the player now stands near a lit fire. SendEnv resends the environment effect every ten
 * seconds, and Stop clears pending marks. Braziers outlive a single eclipse and are destroyed only
 * by End.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Dungeons;

namespace ValheimMMO.World
{
  using FxMsg = BossMechanics.FxMsg;
  using Unit = BossMechanics.Unit;

  /// <summary>Hati's eclipse: while it lasts, every player inside the radius who is not near a lit fire is
  /// marked and struck after a windup. At its start braziers are placed around the arena, some of them lit,
  /// and the fuel of fires in the arena drains over time, so they have to be fed.</summary>
  public sealed class EclipseRun : MechRun
  {
    /// <summary>
    /// Braziers spawned by Start and reused by later eclipses; Start drops ids whose ZDO is gone
    /// and only tops the list up to the wanted count.
    /// </summary>
    readonly List<ZDOID> _braziers = new List<ZDOID>();
    /// <summary>
    /// Players marked but not yet struck; marking skips names already listed, so each unit name
    /// appears at most once.
    /// </summary>
    readonly List<Pending> _pending = new List<Pending>();
    /// <summary>
    /// _lastDecay is when Decay last ran, so fuel drains by elapsed time; Start resets it so the
    /// idle time before an eclipse is not drained at once.
    /// </summary>
    bool _active; float _until; float _nextStrike; float _nextEnv; float _lastDecay;
    public int Strikes, Spared, Eclipses;

    sealed class Pending { public Unit Unit; public float At; }

    HashSet<int> _fireHashes;
    /// <summary>
    /// Built once on first use by hashing Def.fires with GetStableHashCode; a null list gives an
    /// empty set, so no fire counts as cover.
    /// </summary>
    HashSet<int> FireHashes => _fireHashes ?? (_fireHashes =
      new HashSet<int>((Def.fires ?? new List<string>()).Select(f => f.GetStableHashCode())));

    public override void Tick(float now, float hp)
    {
      if (!_active)
      {
        if (Due(now, hp)) Start(now);
        return;
      }
      // Decay runs before the end check, so fuel keeps draining up to the final tick.
      Decay(now);
      if (now >= _until) { Stop(); return; }
      if (now >= _nextEnv) SendEnv(now);
      if (now >= _nextStrike)
      {
        // The wave interval is floored at one second: a strikeEvery of 0.5 still marks only once
        // per second.
        _nextStrike = now + Mathf.Max(1f, Def.strikeEvery);
        foreach (Unit u in AliveUnits)
        {
          // Players outside the radius, already covered by fire, or already marked get no new
          // mark.
          if (Vector3.Distance(u.Pos, BossPos) > Def.radius || LitFireNear(u.Pos)
              || _pending.Any(p => p.Unit.Name == u.Name)) continue;
          _pending.Add(new Pending { Unit = u, At = now + Def.strikeWindup });
          BossMechanics.Send(new FxMsg { Kind = "mark", At = u.Pos, Radius = 1.8f, Seconds = Def.strikeWindup, Color = Def.Col,
            Target = DungeonMobs.Zdo(u.Body)?.m_uid ?? ZDOID.None }, u.Pos, 0);
        }
      }
      // ToList copies the due entries so they can be removed from _pending inside the loop.
      foreach (Pending p in _pending.Where(p => now >= p.At).ToList())
      {
        _pending.Remove(p);
        if (!p.Unit.Alive) continue;
        // Cover is tested again at impact, so a player who reaches a lit fire during the windup is
        // spared.
        if (LitFireNear(p.Unit.Pos)) { Spared++; continue; }
        Strikes++;
        BossMechanics.Hit(S, p.Unit, "eclipse", Def.damage * Def.Scale(N), Def.element, 0f, p.Unit.Pos + Vector3.forward, false, "dark");
        BossMechanics.Effect(S, "fx", p.Unit.Pos, 0f, 0f, Def.Col, Def.fx, Def.sfx, "");
      }
    }

    void Start(float now)
    {
      _active = true; Eclipses++;
      // Without a duration curve an eclipse lasts 30 seconds; the first wave comes 3 seconds after
      // the start.
      float dur = Def.duration != null ? Def.duration.At(N) : 30f;
      _until = now + dur; _nextStrike = now + 3f;
      _lastDecay = now;

      int want = Def.braziers != null ? Def.braziers.Count(N) : 0;
      _braziers.RemoveAll(id => ZDOMan.instance.GetZDO(id) == null);
      // The loop starts at the surviving count: with want 6 and 4 braziers left, only slots 4 and
      // 5 are spawned.
      for (int i = _braziers.Count; i < want; i++)
      {
        List<Vector3> existing = _braziers.Select(b => ZDOMan.instance.GetZDO(b)?.GetPosition() ?? S.Home).ToList();
        Vector3 at;
        // Slot angles are (i + 0.5) * 360 / want, so want 4 gives 45, 135, 225 and 315 degrees; if
        // no spot is found the slot is skipped, leaving fewer braziers than wanted.
        if (!BossMechanics.FindSpot(S.Home, Def.brazierRing, (i + 0.5f) * 360f / Mathf.Max(1, want), 0.8f, existing, 3f, out at)) continue;
        ZDOID id = BossMechanics.SpawnProp(S, Def.brazierPrefab, at, "brazier", "", 0f, Def.Col, 0f);
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        if (zdo == null) continue;
        // New braziers start with zero fuel, that is cold.
        zdo.Set(ZDOVars.s_fuel, 0f);
        _braziers.Add(id);
        BossMechanics.Effect(S, "glow", at + Vector3.up, 2.5f, dur, new Color(1f, 0.6f, 0.25f), "", "", "");
      }

      // Light the first braziers up to the level's count; the rest start cold and have to be fed.
      int lit = Def.lit != null ? Def.lit.Count(N) : 0;
      for (int i = 0; i < lit && i < _braziers.Count; i++)
      {
        ZDO zdo = ZDOMan.instance.GetZDO(_braziers[i]);
        // Fuel is raised to 1 only when it is below 1; a brazier already holding more keeps it.
        if (zdo != null && zdo.GetFloat(ZDOVars.s_fuel, 0f) < 1f) zdo.Set(ZDOVars.s_fuel, 1f);
      }

      // The {range} placeholder becomes fireRange rounded to a whole number.
      BossMechanics.Banner(S, Text(null).Replace("{range}", Def.fireRange.ToString("0")), Def.Col, Def.startSfx);
      SendEnv(now);
    }

    void SendEnv(float now)
    {
      _nextEnv = now + 10f;
      // The effect lasts the remaining time plus one second, at least one, and is resent every ten
      // seconds.
      BossMechanics.Send(new FxMsg { Kind = "env", At = BossPos, Radius = Def.radius,
        Seconds = Mathf.Max(1f, _until - now + 1f), Text = Def.env ?? "", Color = Def.Col }, BossPos, 0);
    }

    void Stop()
    {
      _active = false;
      _pending.Clear();
      // Sent with zero seconds and empty text as the closing counterpart of SendEnv's message.
      BossMechanics.Send(new FxMsg { Kind = "env", At = BossPos, Radius = Def.radius, Seconds = 0f, Text = "" }, BossPos, 0);
      BossMechanics.Banner(S, "The sun returns. Hati lets go of the sky.", new Color(1f, 0.95f, 0.7f), "");
    }

    /// <summary>True when a fire of one of the listed prefabs burns within fireRange of the point
    /// (infinite fuel or fuel left).</summary>
    public bool LitFireNear(Vector3 at)
    {
      foreach (Fireplace f in BossMechanicsClient.Fires)
      {
        if (f == null || Vector3.Distance(f.transform.position, at) > Def.fireRange) continue;
        ZNetView nv = f.GetComponent<ZNetView>();
        ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        // Only fires whose prefab hash appears in FireHashes give cover.
        if (zdo == null || !FireHashes.Contains(zdo.GetPrefab())) continue;
        if (f.m_infiniteFuel || zdo.GetFloat(ZDOVars.s_fuel, 0f) > 0f) return true;
      }
      return false;
    }

    // Fires in the arena that run on fuel lose it while the eclipse lasts, at the level's rate.
    void Decay(float now)
    {
      float dt = now - _lastDecay;
      _lastDecay = now;
      float rate = Def.fireDecay != null ? Def.fireDecay.At(N) : 0f;
      // A rate of zero or less, or no elapsed time, leaves all fuel unchanged.
      if (rate <= 0f || dt <= 0f) return;
      foreach (Fireplace f in BossMechanicsClient.Fires)
      {
        if (f == null || f.m_infiniteFuel || Vector3.Distance(f.transform.position, BossPos) > Def.radius) continue;
        ZNetView nv = f.GetComponent<ZNetView>();
        // Fuel is written only by the instance that owns the fire's ZDO.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
        ZDO zdo = nv.GetZDO();
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        // With fuel 2, rate 0.1 and dt 5, fuel becomes 1.5; it is clamped at 0, and empty fires
        // are left alone.
        if (fuel > 0f) zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - rate * dt));
      }
    }

    public override bool Owns(ZDOID prop) => false;

    public override void End()
    {
      if (_active) Stop();
      // The only place braziers are destroyed.
      foreach (ZDOID id in _braziers) BossMechanics.DestroyZdo(id);
      _braziers.Clear();
    }

    public override string Force(float now)
    {
      // Force starts at once without checking Due; if already active it only reports.
      if (!_active) Start(now);
      return "eclipse, " + _braziers.Count + " braziers";
    }

    /// <summary>The eclipse's values at level n.</summary>
    public override object Counts(int n) => new
    {
      type = Def.type, name = Def.name, level = n,
      duration = Def.duration?.At(n) ?? 0f, braziers = Def.braziers?.Count(n) ?? 0,
      lit = Def.lit?.Count(n) ?? 0, fireDecay = Def.fireDecay?.At(n) ?? 0f,
      damage = Def.damage * Def.Scale(n), strikeEvery = Def.strikeEvery, fireRange = Def.fireRange,
    };

    /// <summary>
    /// A brazier whose ZDO is gone reports fuel -1; cover maps each unit name to the result of
    /// LitFireNear.
    /// </summary>
    public override object Describe(float now) => new
    {
      type = Def.type, name = Def.name, active = _active,
      ends = _active ? Math.Round(_until - now, 1) : 0,
      braziers = _braziers.Select(b => b.ToString()).ToArray(),
      fuel = _braziers.Select(b => Math.Round(ZDOMan.instance.GetZDO(b)?.GetFloat(ZDOVars.s_fuel, -1f) ?? -1f, 2)).ToArray(),
      pending = _pending.Select(p => p.Unit.Name).ToArray(),
      strikes = Strikes, spared = Spared, eclipses = Eclipses,
      // Who is covered by fire.
      cover = S.Units.ToDictionary(u => u.Name, u => LitFireNear(u.Pos)),
      nextAt = Armed ? Math.Round(NextAt - now, 1) : -1,
    };
  }
}
