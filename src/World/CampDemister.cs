using System.Linq;
using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World
{
    /// <summary>
    /// Clears the mist around the Mistlands camp: while the local player is
    /// near it and the switch is on, a demister field sits over the camp. The
    /// FIELD is borrowed from Valheim's own pieces and set to the camp's size;
    /// the MEANING is this file's.
    /// </summary>
    public static class CampDemister
    {
        /// <summary>Source first, fallbacks after: try the other pieces.</summary>
        private static readonly string[] SourcePrefabs =
            { "dverger_demister_large", "dverger_demister", "piece_wisplure" };

        /// <summary>
        /// Camp id looked up in Camps and in CampBuilder plans.
        /// </summary>
        public const string CampId = "mistlands";
        public const float Margin = 15f;
        /// <summary>
        /// Measured on the ground plane between the local player and the camp position.
        /// </summary>
        private const float NearDistance = 600f;

        private static GameObject _field;
        private static float _next;
        /// <summary>
        /// Keeps the missing-source warning to once per run.
        /// </summary>
        private static bool _warned;

        public static float Radius { get; private set; }
        public static bool Active => _field != null;

        /// <summary>Client heartbeat, checked every two seconds.</summary>
        public static void Tick()
        {
            if (Time.time < _next) return;
            _next = Time.time + 2f;
            Player me = Player.m_localPlayer;
            Camps.Camp camp = me != null && ZNetScene.instance != null ? Camps.Get(CampId) : null;
            // Any failed condition removes the field; it is rebuilt once all hold again.
            if (camp == null || !WorldSwitches.DemisterOn || Utils.DistanceXZ(me.transform.position, camp.Position) > NearDistance)
            {
                Drop();
                return;
            }
            if (_field == null) Build(camp);
        }

        private static ParticleSystemForceField FieldOf(Demister d) =>
            d.GetComponent<ParticleSystemForceField>() ?? d.GetComponentInChildren<ParticleSystemForceField>(true);

        private static void Build(Camps.Camp camp)
        {
            // Try the canonical source first, then fall back to any other
            // demister-shaped prefab. The pieces only look different.
            Demister d = null;
            foreach (string name in SourcePrefabs)
            {
                GameObject g = ZNetScene.instance.GetPrefab(name);
                var p = g != null ? g.GetComponentInChildren<Demister>(true) : null;
                if (p != null && FieldOf(p) != null) { d = p; break; }
            }
            if (d == null)
            {
                if (!_warned) { Plugin.Log.LogWarning("Mistgate: no demister on " + string.Join(", ", SourcePrefabs) + "; the camp stays misty"); }
                _warned = true;
                // Overrides the 2 s heartbeat, so a failed build is retried only after 60 s.
                _next = Time.time + 60f;
                return;
            }
            // Placed 2 m above the camp position.
            _field = Object.Instantiate(d.gameObject, camp.Position + Vector3.up * 2f, Quaternion.identity);
            _field.name = "ValheimMMO_MistgateDemister";
            // The piece is the model; the field is the meaning. Switch the
            // model off entirely and keep only the particle field ticking.
            foreach (Renderer r in _field.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (Light l in _field.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (AudioSource a in _field.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
            // Stop(true) also stops child particle systems.
            foreach (ParticleSystem p in _field.GetComponentsInChildren<ParticleSystem>(true)) p.Stop(true);

            var plan = CampBuilder.Plan(camp.Id);
            // The camp HAS a size: borrow it from the plan's own radius, plus a
            // margin past the footprint. If someone shrinks the camp, the
            // field shrinks with it rather than over-reaching.
            float campSize = plan != null ? plan.radius : 30f;
            Radius = campSize + Margin;

            var field = _field.GetComponent<Demister>() ?? _field.GetComponentInChildren<Demister>(true);
            // Borrow the 'ParticleSystemForceField' when the Demister does not carry one.
            var ff = field.m_forceField != null ? field.m_forceField : FieldOf(field);
            // Stored back so the Demister works on the same field whose range is set next.
            if (field.m_forceField == null) field.m_forceField = ff;
            ff.endRange = Radius;
            // Ditch the timed shutoff for this copy; we own the state.
            field.CancelInvoke();
            field.m_disableForcefieldDelay = 0;
            ff.enabled = true;
            // Makes sure the copy is active whatever state it was cloned in.
            _field.SetActive(true);
        }

        private static void Drop()
        {
            if (_field == null) return;
            Object.Destroy(_field);
            _field = null;
        }
    }
}
