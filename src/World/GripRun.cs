/*
 * Runs a grip channel. When Due fires, Tick seizes the boss's current target if it is an alive
 * unit, otherwise the nearest alive unit, and retries after 3 seconds if that unit is out of
 * range. Frame then pins, turns the boss toward the held player and strikes every blowEvery
 * seconds. It releases when the victim dies or the duration runs out. A blocked blow costs stamina
 * by RPC, and stamina at or below guardBreakAt ends the grip and staggers the player, after which
 * Frame delivers a crush once crushDelay passes.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimMMO.Dungeons;

namespace ValheimMMO.World
{
  using FxMsg = BossMechanics.FxMsg;
  using Unit = BossMechanics.Unit;

  /// <summary>A grip seizes one player: the boss clamps its current target (or the nearest player in range),
  /// faces them and strikes at intervals. Blocked blows drain stamina; once stamina falls to the guard-break
  /// threshold the player is staggered and crushed. Breaking the channel frees the prey.</summary>
  public sealed class GripRun : ChannelRun
  {
    /// <summary>
    /// _crushAt is 0 when no crush is pending; otherwise it is the absolute time of the crush.
    /// </summary>
    Unit _tank; float _nextBlow; float _crushAt;
    public int Blows, BlockedBlows, GuardBreaks, Crushes, Survived;

    public override void Tick(float now, float hp)
    {
      // No new grip starts while one is held or a crush is still waiting.
      if (Active || _crushAt > 0f) return;
      if (!Due(now, hp)) return;
      if (!Seize(now)) NextAt = now + 3f;
    }

    bool Seize(float now)
    {
      Character target = DungeonMobs.TargetOf(Boss);
      var tank = AliveUnits.FirstOrDefault(u => u.Body == target)
                 ?? AliveUnits.OrderBy(u => Vector3.Distance(u.Pos, BossPos)).FirstOrDefault();
      // If the boss's target is alive but beyond range, the attempt fails even when another player
      // stands closer.
      if (tank == null || Vector3.Distance(tank.Pos, BossPos) > Def.range) return false;
      _tank = tank;
      Active = true;
      float dur = Def.duration != null ? Def.duration.At(N) : 6f;
      Until = now + dur;
      StartBar();
      // The first blow lands 0.4 seconds after the seize.
      _nextBlow = now + 0.4f;
      BossMechanics.Banner(S, Text(tank.Name), Def.Col, Def.sfx);
      BossMechanics.Send(new FxMsg { Kind = "mark", At = tank.Pos, Seconds = dur, Radius = 1.4f, Color = Def.Col,
        Target = DungeonMobs.Zdo(tank.Body)?.m_uid ?? ZDOID.None }, BossPos, 0);
      BossMechanics.SetCast(S, Def.name, dur, 0f);
      return true;
    }

    public override void Frame(float now)
    {
      // The crush is checked before Active because GuardBreak has already cleared Active.
      if (_crushAt > 0f && now >= _crushAt) { Crush(); return; }
      if (!Active) return;
      Pin();
      if (_tank == null || !_tank.Alive)
      {
        Release(S.BossName + " drops its prey.");
        return;
      }
      // Face the victim so blows are struck at them.
      Vector3 toT = MechRun.Flat(_tank.Pos - BossPos);
      if (Boss != null && toT.sqrMagnitude > 0.01f) Boss.transform.rotation = Quaternion.LookRotation(toT.normalized);
      // Lasting until Until counts as surviving the grip.
      if (now >= Until) { Survived++; Release(S.BossName + " lets go of " + _tank.Name + "."); return; }
      if (now < _nextBlow) return;
      _nextBlow = now + Mathf.Max(0.2f, Def.blowEvery);
      Blow();
    }

    void Blow()
    {
      Blows++;
      BossMechanics.Hit(S, _tank, "grip", Def.blowDamage * Def.Scale(N), Def.element, 0f, BossPos, true, "");
      BossMechanics.Effect(S, "fx", _tank.Pos, 0f, 0f, Def.Col, "", Def.blowSfx, "");
      var zn = DungeonMobs.Zdo(_tank.Body);
      // Damage and effects hit any unit, but the stamina rules apply only to players that have a
      // ZDO.
      if (_tank.Player == null || zn == null) return;
      // The guard is the player's stamina: a blocked blow spends it; when it runs low the boss crushes.
      if (zn.GetBool(ZDOVars.s_isBlockingHash))
      {
        BlockedBlows++;
        float bc = Def.blowStamina != null ? Def.blowStamina.At(N) : 0f;
        if (bc > 0f) _tank.Player.GetComponent<ZNetView>().InvokeRPC("UseStamina", new object[] { bc });
      }
      // Stamina is read from the ZDO with a default of 100; the check runs even for unblocked
      // blows, so a player who is already low breaks without blocking.
      if (zn.GetFloat(ZDOVars.s_stamina, 100f) <= Def.guardBreakAt) GuardBreak();
    }

    void GuardBreak()
    {
      Active = false; GuardBreaks++;
      BossMechanics.ClearCast(S);
      Vector3 away = MechRun.Flat(_tank.Pos - BossPos);
      _tank.Body.Stagger(away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward);
      BossMechanics.Banner(S, _tank.Name + "'s guard breaks! " + S.BossName + " crushes down!", Def.Col, Def.guardSfx);
      // The crush delay is floored at zero.
      _crushAt = Time.time + Mathf.Max(0f, Def.crushDelay);
    }

    void Crush()
    {
      _crushAt = 0f;
      // No crush happens if the player died or moved farther than range plus 2 from the boss.
      if (_tank == null || !_tank.Alive || Vector3.Distance(_tank.Pos, BossPos) > Def.range + 2f) return;
      Crushes++;
      BossMechanics.Hit(S, _tank, "grip-crush", Def.crushDamage * Def.Scale(N), Def.element, Def.push, BossPos, false, "");
      BossMechanics.Effect(S, "fx", _tank.Pos, 0f, 0f, Def.Col, Def.fx, Def.sfx, "");
    }

    protected override void Broken()
    {
      Breaks++;
      Release(S.BossName + " is staggered: " + (_tank?.Name ?? "its prey") + " tears free!");
      BossMechanics.Effect(S, "fx", BossPos, 0f, 0f, Def.Col, "", Def.breakSfx, "");
      // The boss is staggered backward, opposite its facing.
      if (Boss != null) BossMechanics.StaggerBoss(Boss, -Boss.transform.forward);
    }

    void Release(string text)
    {
      Active = false;
      BossMechanics.ClearCast(S);
      BossMechanics.Banner(S, text, new Color(1f, 0.9f, 0.5f), "");
    }

    /// <summary>
    /// Drops the target and any pending crush without a banner or ClearCast.
    /// </summary>
    public override void End() { Active = false; _crushAt = 0f; _tank = null; }

    public override string Force(float now)
    {
      if (Active) return "already gripping";
      // Force seizes at once, bypassing Due.
      return Seize(now) ? "grips " + _tank.Name : "nobody within reach";
    }

    public override object Counts(int n) => new
    {
      type = Def.type, name = Def.name, level = n, duration = Def.duration?.At(n) ?? 0f,
      maxBlows = Mathf.FloorToInt((Def.duration?.At(n) ?? 0f) / Mathf.Max(0.2f, Def.blowEvery)),
      blowStamina = Def.blowStamina?.At(n) ?? 0f, guardBreakAt = Def.guardBreakAt,
      blowDamage = Def.blowDamage * Def.Scale(n), crushDamage = Def.crushDamage * Def.Scale(n),
    };

    /// <summary>
    /// crushIn is -1 when no crush is pending, and nextAt is -1 when the mechanic is not armed.
    /// </summary>
    public override object Describe(float now) => new
    {
      type = Def.type, name = Def.name, active = Active, tank = _tank?.Name,
      ends = Active ? Math.Round(Until - now, 1) : 0,
      bar = Math.Round(Bar, 1), threshold = Math.Round(Threshold, 1),
      blows = Blows, blockedBlows = BlockedBlows, guardBreaks = GuardBreaks, crushes = Crushes,
      breaks = Breaks, survived = Survived, crushIn = _crushAt > 0f ? Math.Round(_crushAt - now, 1) : -1,
      nextAt = Armed ? Math.Round(NextAt - now, 1) : -1,
    };
  }
}
