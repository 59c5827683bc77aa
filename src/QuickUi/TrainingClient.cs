/*
 * A Harmony postfix gives each spawned dummy a TrainingDummyTarget, which registers itself in
 * Dummies so direct hits and area damage can find it. Direct hits come in through the component's
 * Damage method, and area damage through the Combat.Area postfix. Both reach OnHit, which scales
 * the amount, shows it and sends it as a "ValheimMMO_TrainHit" RPC with kind 0. Heals near a dummy
 * are sent unscaled with kind 1. Tick must run each frame: it registers the state handler, expires
 * stale totals and builds or refreshes the meter from the shared static fields.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Progression;
using ValheimMMO.Stats;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.QuickUi;

// The client half of the training feature.
//
// Hits by the local player on a training dummy, and heals the local player casts near one, are scaled the same way
// as in combat, shown as damage text and reported to the server. The server answers with the running totals, which
// are shown in a small meter while a fight is active.

[HarmonyPatch]
public static class TrainingClient
{
    public const string DummyPrefab = "piece_TrainingDummy";

    public const float HealRange = 15f;

    static ZRoutedRpc _registeredOn;

    public static readonly List<TrainingDummyTarget> Dummies = new();

    /// <summary>
    /// These totals are overwritten by each server state message and cleared locally by Tick after
    /// five quiet seconds.
    /// </summary>
    public static float Total, Length, Dps;
    public static float Heal, HealLength, Hps;
    public static int Hits, Refused, States;
    public static float LastSent, LastState = -100f, LastLocalHit = -100f;

    static RectTransform _root;
    static Text _dps, _total, _time, _hps;

    [HarmonyPatch(typeof(LocalPrefab), nameof(LocalPrefab.Spawn))]
    [HarmonyPostfix]
    static void LocalPrefab_Spawn(string prefabName, GameObject __result)
    {
        // The component check stops a second TrainingDummyTarget being added; the component's
        // Awake puts it into Dummies.
        if (__result != null && prefabName == DummyPrefab && __result.GetComponent<TrainingDummyTarget>() == null)
            __result.AddComponent<TrainingDummyTarget>();
    }

    [HarmonyPatch(typeof(Combat), nameof(Combat.Area))]
    [HarmonyPostfix]
    static void Combat_Area(Player p, Vector3 center, float radius, float damage, Combat.Dmg kind, Skills.SkillType skill)
    {
        // Only the local player's area effects are mirrored, and nothing is done while no dummy
        // exists.
        if (p == null || p != Player.m_localPlayer || Dummies.Count == 0) return;

        // The loop runs over a copy, so a change to Dummies while hits are handled cannot break
        // it. The extra 0.5 lets a dummy 4.3 units away count for a radius of 4.
        foreach (var d in Dummies.ToList())
            if (d != null && Vector3.Distance(d.transform.position, center) <= radius + 0.5f)
            {
                // The damage is carried as slash, so GetTotalDamage in OnHit returns it. The
                // attacker is set to p, so OnHit's local-attacker check passes.
                var hit = new HitData { m_point = d.transform.position + Vector3.up, m_skill = skill };

                hit.m_damage.m_slash = damage;
                hit.SetAttacker(p);
                OnHit(d, hit);
            }
    }

    [HarmonyPatch(typeof(Combat), nameof(Combat.NoteHeal))]
    [HarmonyPostfix]
    static void Combat_NoteHeal(Player target, float amount)
    {
        var me = Player.m_localPlayer;

        if (!TrainingServer.Enabled || me == null || target == null || amount <= 0) return;
        // Heals on the local player or on a friendly target are counted; heals on anyone else are
        // ignored.
        if (target != me && !Combat.Friendly(me, target)) return;

        var dummy = Nearest(me.transform.position, HealRange);

        if (dummy == null) return;

        Send(dummy.transform.position, amount, 1);
    }

    public static TrainingDummyTarget Nearest(Vector3 pos, float within)
    {
        TrainingDummyTarget best = null;

        // The search radius shrinks to each closer match, so the nearest dummy wins. With <=, a
        // later dummy at an equal distance replaces an earlier one. The result is null when none
        // is within range.
        var distance = within;

        foreach (var d in Dummies)
        {
            if (d == null) continue;

            var dist = Vector3.Distance(d.transform.position, pos);

            if (dist <= distance)
            {
                best = d;
                distance = dist;
            }
        }

        return best;
    }

    public static void OnHit(TrainingDummyTarget dummy, HitData hit)
    {
        var me = Player.m_localPlayer;

        // Only hits made by the local player are counted, so hits by other attackers on the same
        // dummy are dropped.
        if (!TrainingServer.Enabled || me == null || hit == null || hit.GetAttacker() != me) return;

        var amount = hit.GetTotalDamage();
        var crit = false;

        if (!Combat.RawDamage)
        {
            var sheet = StatCalculator.Get(me);
            var mult = StatCalculator.DamageMultiplier(sheet, hit.m_skill);
            var def = ClassRegistry.Of(me);

            // The roll is a percentage from 0 to 100 against the crit chance.
            if (UnityEngine.Random.value * 100f < StatCalculator.CritChance(sheet))
            {
                mult *= 1.5f;
                crit = true;
            }

            // Example: 50 damage with mult 1.2, a crit (1.8), class factor 1.1 and spec factor 1
            // gives 50 × 1.8 × 1.1 = 99. When no class is found, its factor is 1.
            amount *= mult * (def?.DamageAt(LevelSync.CombatLevel(me)) ?? 1f) * MasteryTrees.SpecDamage(me);
        }

        // A zero or negative amount shows no text and sends nothing.
        if (amount <= 0) return;

        // An unset hit point falls back to one unit above the dummy.
        var point = hit.m_point != Vector3.zero ? hit.m_point : dummy.transform.position + Vector3.up;

        if (DamageText.instance != null)
            DamageText.instance.ShowText(crit ? DamageText.TextType.Weak : DamageText.TextType.Normal, point, amount, false);

        LastLocalHit = Time.time;

        Send(dummy.transform.position, amount, 0);
    }

    static void Send(Vector3 dummyPos, float amount, int kind)
    {
        // Without an RPC instance nothing is sent, and LastSent keeps its old value.
        if (ZRoutedRpc.instance == null) return;

        LastSent = amount;
        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_TrainHit", dummyPos, amount, kind);
    }

    /// <summary>
    /// Sends the amount as given, without the scaling or checks in OnHit.
    /// </summary>
    public static void SendRaw(Vector3 at, float amount, int kind) { Send(at, amount, kind); }

    public static void Reset()
    {
        if (ZRoutedRpc.instance == null) return;

        ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_TrainReset");
    }

    static void RPC_State(long sender, string state)
    {
        // The state holds eight pipe-separated invariant-culture numbers: total, length, dps,
        // hits, heal, heal length, hps, refused. F is used only after the length check, and a
        // malformed number makes float.Parse throw.
        var p = state.Split('|');

        float F(int i) => float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture);

        if (p.Length < 8) return;

        Total = F(0);
        Length = F(1);
        Dps = F(2);
        Hits = (int)F(3);
        Heal = F(4);
        HealLength = F(5);
        Hps = F(6);
        Refused = (int)F(7);
        States++;

        // The expiry timer is refreshed only when the state holds a hit or some healing.
        if (Hits > 0 || Heals() > 0) LastState = Time.time;
    }

    static int Heals() { return Heal > 0 ? 1 : 0; }

    public static bool Showing => _root != null && _root.gameObject.activeSelf;

    public static void Tick()
    {
        // Clearing the record makes the handler register again on the next RPC instance.
        if (ZRoutedRpc.instance == null) { _registeredOn = null; return; }

        if (_registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string>("ValheimMMO_TrainState", RPC_State);
        }

        // Destroyed Unity objects compare equal to null, so this drops dummies that are gone.
        Dummies.RemoveAll(d => d == null);

        // Five seconds after the last active state, the shown totals are cleared. Refused and
        // States are kept.
        if (LastState > 0 && Time.time - LastState > 5f)
        {
            Hits = 0;
            Dps = Length = Total = 0;
            Heal = HealLength = Hps = 0;
            LastState = -100f;
        }

        var show = TrainingServer.Enabled && LastState > 0 && Hud.instance != null && !Hud.IsUserHidden()
                   && UiKit.Canvas != null && Player.m_localPlayer != null;

        if (!show)
        {
            if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);

            return;
        }

        // The meter is built once, on the first frame it must show.
        if (_root == null) Build();

        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);

        _dps.text = $"Damage per second   {Dps:0.0}";
        _total.text = $"Total damage   {Total:0}";
        _time.text = $"Fight length   {Length:0.0} s";
        // The healing line stays empty until some healing is recorded.
        _hps.text = Heal > 0 ? $"Healing per second   {Hps:0.0}   ({Heal:0} in {HealLength:0.0} s)" : "";
    }

    // The exact text on screen.
    public static string ReadoutText => _root == null ? null : string.Join(" / ", _dps.text, _total.text, _time.text, _hps.text);

    static void Build()
    {
        // The meter sits on the left edge, 24 px in and 120 px above centre, at 300 by 150.
        _root = UiKit.Rect("ValheimMMO_TrainingMeter", UiKit.Canvas, new Vector2(0f, 0.5f), new Vector2(24f, 120f), new Vector2(300f, 150f), new Vector2(0f, 0.5f));

        UiKit.Img(UiKit.Stretch("Backdrop", _root, -6f), KitSprites.Shadow, new Color(0f, 0f, 0f, 0.45f), true);

        UiKit.Label(_root, "Training", TextStyle.Header, Theme.GoldBright, TextAnchor.UpperLeft, new Vector2(0f, 1f), new Vector2(12f, -8f), new Vector2(200f, 26f)).rectTransform.pivot = new Vector2(0f, 1f);

        // The rows sit 22 px apart, below the header.
        _dps = Line(-38f);
        _total = Line(-60f);
        _time = Line(-82f);
        _hps = Line(-104f);

        // The button asks the server to reset through the "ValheimMMO_TrainReset" RPC.
        UiKit.Button(_root, "Reset", ButtonKind.Secondary, new Vector2(1f, 1f), new Vector2(-50f, -20f), 80f, Reset, true, true);
    }

    static Text Line(float y)
    {
        var t = UiKit.Label(_root, "", TextStyle.Hud, Theme.Text, TextAnchor.MiddleLeft, new Vector2(0f, 1f), new Vector2(12f, y), new Vector2(280f, 22f));

        t.rectTransform.pivot = new Vector2(0f, 1f);
        t.font = Theme.Body;
        t.fontSize = 17;

        return t;
    }
}

// Attached to every locally spawned training dummy, so hits on it reach the meter.
public class TrainingDummyTarget : MonoBehaviour, IDestructible
{
    /// <summary>
    /// Awake and OnDestroy keep TrainingClient.Dummies matched to the live dummies.
    /// </summary>
    void Awake() { TrainingClient.Dummies.Add(this); }

    void OnDestroy() { TrainingClient.Dummies.Remove(this); }

    public DestructibleType GetDestructibleType() { return DestructibleType.Default; }

    /// <summary>
    /// Every hit is passed on, and OnHit ignores those not made by the local player.
    /// </summary>
    public void Damage(HitData hit) { TrainingClient.OnHit(this, hit); }
}
