using System;
using System.Collections.Generic;
using ValheimMMO.Core;
using ValheimMMO.Progression;

namespace ValheimMMO.Server;

/// <summary>
/// Night bed rest (progression.bedRest), server side. A client's beat names
/// only the fact that they stand in a bed; whether rest pays is decided here,
/// from the authoritative ZDO: a network bed, near the feet of the account's
/// alive character, at night, and already lied down. Credit accrues as
/// fractional XP; each whole point lands in the account's rested ledger entry
/// up to its cap. The roster is re-read every tick: logout, waking up,
/// daybreak or the bed leaving reach silently ends the night.
/// </summary>
public static class BedRestServer
{
    /// <summary>
    /// Radius in world units around the character's ZDO position within which one of the account's
    /// own network beds must lie.
    /// </summary>
    private const float BedReach = 3f;
    /// <summary>Silence this long reads as a closed game: the night simply ends.</summary>
    private const float BeatFresh = 15f;

    private class State
    {
        public float Since;             // when this account last lay down
        public float LastBeat;
        public float NextPush;          // next bank push to its client
        public double Carry;            // fractional XP not yet banked
        /// <summary>
        /// Lives only as long as this State does, so leaving the bed via a false beat or going
        /// silent starts the next night at zero.
        /// </summary>
        public long Earned;             // this night, shown in the web UI
        /// <summary>
        /// Starts at -1 so the first push goes out for any bank of zero or more.
        /// </summary>
        public long PushedBank = -1;
        public string Why = "";         // why it isn't paying, for the web UI
    }

    /// <summary>
    /// Keyed by peer id. An entry is created only by a beat saying "lying", and removed by a "not
    /// lying" beat or by beat silence.
    /// </summary>
    private static readonly Dictionary<long, State> States = new Dictionary<long, State>();
    /// <summary>
    /// Collects keys to drop after the loop, since States can't be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<long> Gone = new List<long>();
    private static ZRoutedRpc _registeredOn;

    private static float _last;
    private static float _nextSave;
    private static bool _dirty;

    public static void Tick()
    {
        if (ZRoutedRpc.instance == null)
        {
            States.Clear(); // a world turned off between nights: nothing counts
            _registeredOn  = null;
            return;
        }
        // Handlers are tied to one ZRoutedRpc instance, so a new instance after a world restart
        // needs registering again.
        if (_registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZPackage>("ValheimMMO_BedRest", RPC_Beat);
        }

        // While nobody rests, _last follows the clock, so the first paying tick doesn't count the
        // idle gap.
        if (States.Count == 0)
        {
            _last = UnityEngine.Time.time;
            if (_dirty) { _dirty = false; _nextSave = UnityEngine.Time.time + 30f; RestedServer.SaveLedger(); }
            return;
        }
        float dt = UnityEngine.Time.time - _last;
        if (dt < 1f) return;
        _last = UnityEngine.Time.time;
        // A hitch credits at most 3 seconds. A 10-second stall still pays for 3.
        dt = UnityEngine.Mathf.Min(dt, 3f);

        Gone.Clear();
        foreach (var kv in States)
        {
            State st = kv.Value;
            if (UnityEngine.Time.time - st.LastBeat > BeatFresh)
            {
                Gone.Add(kv.Key); // beat silence: they logged off or tabbed away
                continue;
            }

            if (!Lying(kv.Key, out string who, out UnityEngine.Vector3 pos, out int level, out string why))
            {
                st.Why = why;
                // Resetting Since makes the BedRest.MinSeconds wait start over once they lie down
                // again.
                st.Since = UnityEngine.Time.time; // they left the bed: the night resets
                continue;
            }
            st.Why = "";
            if (UnityEngine.Time.time - st.Since < BedRest.MinSeconds)
            {
                st.Why = "just lay down";
                continue;
            }

            RestedServer.Entry e = RestedServer.Get(who, true);
            if (e == null) continue;

            // Fractions accumulate across ticks. At 0.4 XP/s and 1 s ticks, the third tick reaches
            // 1.2, banks 1 and keeps 0.2.
            st.Carry += BedRest.XpPerSecond(level) * dt;
            if (st.Carry >= 1)
            {
                long xp = (long)st.Carry;
                // Whole XP leaves Carry even when the bank is full, so anything past the cap is
                // dropped, not held back.
                st.Carry -= xp;
                long cap = RestedXp.Cap(level, Saga.RestedCapFactor(CharacterServer.AccountOf(kv.Key)));
                if (e.Bank < cap) // banked only up to the cap
                {
                    // Cap 500, bank 490 and 15 earned: 10 are banked.
                    long add = Math.Min(cap - e.Bank, xp);
                    e.Bank += add;
                    st.Earned += add;
                    _dirty = true;
                }
            }
            // Pushes at most every 5 s, and only when the bank differs from what this client was
            // last sent.
            if (UnityEngine.Time.time >= st.NextPush && e.Bank != st.PushedBank)
            {
                st.NextPush = UnityEngine.Time.time + 5f;
                st.PushedBank = e.Bank;
                ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, "ValheimMMO_BedRestBank", e.Bank);
            }
        }
        foreach (long id in Gone) States.Remove(id);

        // Saves at most every 30 s, but at once when the last rester has gone, so a finished night
        // isn't left unsaved.
        if (_dirty && (States.Count == 0 || UnityEngine.Time.time >= _nextSave))
        {
            _dirty = false;
            _nextSave = UnityEngine.Time.time + 30f;
            RestedServer.SaveLedger();
        }
    }

    /// <summary>
    /// Whether this peer's account is lying abed tonight near their own bed:
    /// the account's alive character's network bed, within reach. The position
    /// comes from the ZDO - the server has no player object to measure with.
    /// </summary>
    private static bool Lying(long peerId, out string name, out UnityEngine.Vector3 pos, out int level, out string why)
    {
        name = CharacterServer.CharacterOf(peerId);
        pos = UnityEngine.Vector3.zero;
        level = 1;
        why = "";
        ZNetPeer n = ZNet.instance?.GetPeer(peerId);
        CharacterServer.Record rec = name != null ? CharacterServer.ByName(name) : null;
        if (n == null || rec == null) { why = "no character"; return false; }
        // The live row gives the level; the character record is the fallback.
        level = CharacterServer.LastGoodOf(peerId)?.Level ?? rec.Level;

        ZDO zdo = n.m_characterID.IsNone() ? null : ZDOMan.instance?.GetZDO(n.m_characterID);
        if (zdo == null || !zdo.GetBool(ZDOVars.s_inBed, false)) { why = "not in bed"; return false; }
        pos = zdo.GetPosition();
        if (!BedRest.NightNow()) { why = "not night"; return false; }

        // Own bed: their account bound a network bed of theirs near this spot,
        // so squatting on someone else's bed stops here.
        if (!RestedServer.OwnBedNear(rec.PlayerId, pos, BedReach)) { why = "not your bed"; return false; }
        return true;
    }

    private static void RPC_Beat(long sender, ZPackage pkg)
    {
        bool lying = pkg.ReadBool();
        if (CharacterServer.CharacterOf(sender) == null) return;
        // A "not lying" beat ends the night at once rather than waiting for BeatFresh.
        if (!lying) { States.Remove(sender); return; }
        if (!States.TryGetValue(sender, out State st))
            States[sender] = st = new State { Since = UnityEngine.Time.time };
        st.LastBeat = UnityEngine.Time.time;
    }

    /// <summary>Night-bed state for one player, exposed on their web UI row.</summary>
    public static object Snapshot(string name)
    {
        // First case-insensitive character-name match wins. This is a linear scan over resting
        // peers.
        foreach (var kv in States)
            if (string.Equals(CharacterServer.CharacterOf(kv.Key), name, StringComparison.OrdinalIgnoreCase))
                return new
                {
                    resting = true,
                    seconds = UnityEngine.Time.time - kv.Value.Since,
                    why = kv.Value.Why,
                    earned = kv.Value.Earned,
                    bank = RestedServer.Get(name, false)?.Bank ?? 0L
                };
        return new
        {
            resting = false, seconds = 0f, why = "", earned = 0L,
            bank = RestedServer.Get(name, false)?.Bank ?? 0L
        };
    }
}
