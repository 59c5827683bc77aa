using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Dungeons;

/// <summary>Mantém a criatura do mod congelada até um jogador se aproximar, para ela esperar na sala do chefe.</summary>
internal sealed class SpawnFreeze : MonoBehaviour
{
    private Character _c;
    private BaseAI _ai;
    private bool _frozen;
    private float _t;
    private RigidbodyConstraints _restore = RigidbodyConstraints.FreezeRotation;
    internal bool Frozen => _frozen;

    private void Awake() { _c = GetComponent<Character>(); _ai = GetComponent<BaseAI>(); }

    private void FixedUpdate()
    {
        if (_c == null || _c.m_nview == null || !_c.m_nview.IsValid()) return;
        // Only the owner drives the physics; a remote copy would be overwritten by the owner's
        // state.
        if (!_c.m_nview.IsOwner()) return; // criatura remota; o dono faz o congelamento
        bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
        // Em servidor dedicado a criatura fica congelada enquanto o servidor for o dono.
        if (dedicated) { if (!_frozen) Freeze(true); return; }
        // Damage beyond half a point of health, or an alert, releases it at once in combat mode so
        // a hit creature does not stay pinned in place.
        if (_frozen && (_c.GetHealth() < _c.GetMaxHealth() - 0.5f || (_ai != null && _ai.IsAlerted()))) { Release(true); return; }
        _t += Time.fixedDeltaTime;
        // Proximity is checked only every 0.25 s while frozen; an unfrozen creature checks every
        // step and freezes again as soon as no player is near.
        if (_t < 0.25f && _frozen) return;
        _t = 0f;
        bool near = PlayerNear();
        if (!near && !_frozen) Freeze(true);
        else if (near && _frozen) Release(false); // aproximou: o chefe é liberado e espera na sala
    }

    private void Release(bool combat)
    {
        Freeze(false);
        if (_c.m_boss)
        {
            if (combat)
            {
                MonsterAI m = GetComponent<MonsterAI>();
                if (m != null) { m.Alert(); m.SetHuntPlayer(true); }
            }
            Plugin.Log.LogInfo($"[Boss] '{_c.m_name}' liberado ({(combat ? "combate" : "aproximacao; esperando na sala")}).");
        }
        // The component removes itself after release, so a creature freezes only once per load.
        Destroy(this);
    }

    // Jogador a até 80 m no plano e até 120 m na vertical.
    private bool PlayerNear()
    {
        Vector3 pos = transform.position;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null) continue;
            Vector3 pp = p.transform.position;
            // Vertical and flat distance are checked apart, so a player on a floor above or below
            // within 120 m still counts.
            if (Mathf.Abs(pp.y - pos.y) > 120f) continue;
            if (Vector2.Distance(new Vector2(pp.x, pp.z), new Vector2(pos.x, pos.z)) > 80f) continue;
            return true;
        }
        return false;
    }

    private void Freeze(bool on)
    {
        _frozen = on;
        Rigidbody body = _c.m_body;
        if (body == null) return;
        if (on)
        {
            // Saves the current constraints so release puts back whatever the body had before, not
            // a fixed value.
            _restore = body.constraints;
            body.useGravity = false;
            body.linearVelocity = Vector3.zero;
            // Locking position on all three axes with gravity off keeps it hanging in place, even
            // if the floor under it has not loaded yet.
            body.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ | RigidbodyConstraints.FreezeRotation;
        }
        else
        {
            body.constraints = _restore;
            body.useGravity = true;
        }
    }
}

// Aplica o congelamento após a criatura inicializar seus próprios componentes no Awake.
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class Character_Awake_SpawnFreezePatch
{
    // Criaturas do mod: chefes de dungeon, bots e guardas.
    internal static bool IsModCreature(ZDO zdo) => zdo.GetInt("mmo_dboss", 0) > 0 || zdo.GetBool("mmo_bot", false) || zdo.GetInt("mmo_guard", 0) > 0;

    private static void Postfix(Character __instance)
    {
        ZNetView nview = __instance != null ? __instance.m_nview : null;
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        // Checking for an existing component keeps a second Awake from adding a second freezer.
        if (zdo == null || !IsModCreature(zdo) || __instance.GetComponent<SpawnFreeze>() != null) return;
        __instance.gameObject.AddComponent<SpawnFreeze>();
    }
}

// Criaturas do mod não sofrem dano de queda.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class Character_Damage_NoFallPatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        if (hit == null || hit.m_hitType != HitData.HitType.Fall) return true;
        ZNetView nview = __instance != null ? __instance.m_nview : null;
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        // Returning false skips the game's damage method, so fall hits on mod creatures are
        // dropped before any health change.
        return zdo == null || !Character_Awake_SpawnFreezePatch.IsModCreature(zdo);
    }
}
