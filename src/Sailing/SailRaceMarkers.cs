/*
 * Draws the current race's course in the world and recolours it as the race goes on. Tick rebuilds
 * one marker per course point when the race id changes, then every 0.1 s colours them from the
 * race state and the local racer's next buoy. Each marker is a ring at water level with a child
 * beam fading upward. Race data is only read from SailRaceClient.Race. Markers are cleared when
 * there is no race, fewer than two points, or no usable material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMMO.Sailing
{
    /// <summary>
    /// The course on the water: a ring per gate, a beam up each buoy, the one meant
    /// next in gold. Nothing extra is sent over the wire: the course and the next buoy
    /// already come with the race.
    /// </summary>
    public static class SailRaceMarkers
    {
        private class Marker
        {
            public GameObject Root;
            public LineRenderer Ring, Beam;
        }

        /// <summary>
        /// Indexed like the race's Points: index 0 is the start, the rest are buoys in order.
        /// </summary>
        private static readonly List<Marker> Markers = new List<Marker>();
        private static GameObject _root;
        /// <summary>
        /// Race id the markers were built for; 0 after Clear.
        /// </summary>
        private static int _raceId;
        private static Material _mat;
        private static float _next;

        public static int Count { get { return Markers.Count; } }

        private static Material Mat
        {
            get
            {
                // The first shader found is cached. If neither exists, Mat stays null and nothing
                // is drawn.
                if (_mat != null) return _mat;
                var sh = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended Premultiply");
                if (sh != null) _mat = new Material(sh);
                return _mat;
            }
        }

        public static void Clear()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            Markers.Clear();
            _raceId = 0;
        }

        public static void Tick(Player me)
        {
            var r = SailRaceClient.Race;
            if (r == null || r.Points.Count < 2 || Mat == null)
            {
                if (_root != null) Clear();
                return;
            }

            // Rebuilds only when the race id changes, so new points under the same id keep the old
            // markers.
            if (_root == null || _raceId != r.Id) Build(r);

            if (Time.time < _next) return;
            _next = Time.time + 0.1f;

            var mine = SailRaceClient.MeIn(r);
            // The next buoy only matters while racing (state 3); before that it is 0.
            int next = r.State == 3 && mine != null ? mine.Next : 0;
            bool done = mine != null && (mine.Status == 3 || mine.Status == 4);
            // Alpha swings between 0.3 and 1.0.
            float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 4f);

            for (int i = 0; i < Markers.Count; i++)
            {
                Color c;
                // The first match wins. Example: state 3 with next 2 gives marker 1 green, marker
                // 2 pulsing gold, the last marker white and the others blue.
                if (i == 0)                                 c = r.State < 3 ? new Color(0.5f, 0.9f, 1f, 0.9f) : new Color(0.5f, 0.8f, 1f, 0.35f);
                else if (done)                              c = new Color(0.45f, 0.82f, 0.38f, 0.45f);
                else if (r.State < 3)                       c = new Color(0.5f, 0.7f, 1f, 0.5f);
                else if (i < next)                          c = new Color(0.45f, 0.82f, 0.38f, 0.45f);
                else if (i == next)                         c = new Color(1f, 0.84f, 0.3f, pulse);
                else if (i == r.Points.Count - 1)           c = new Color(1f, 1f, 1f, 0.7f);
                else                                        c = new Color(0.5f, 0.7f, 1f, 0.55f);

                Markers[i].Ring.startColor = Markers[i].Ring.endColor = c;
                Markers[i].Beam.startColor = c;
                Markers[i].Beam.endColor = new Color(c.r, c.g, c.b, 0f);
            }
        }

        /// <summary>
        /// Rings sit just above ZoneSystem's water level, or 30 when there is none.
        /// </summary>
        private static void Build(SailRaceClient.RaceView race)
        {
            Clear();
            _raceId = race.Id;
            _root = new GameObject("MMO_RaceMarkers");

            // All rings share one height, so a point's y is ignored.
            float sea = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f);

            for (int i = 0; i < race.Points.Count; i++)
            {
                float rad = i == 0 ? SailRaceCatalog.StartRadius.Value : SailRaceCatalog.BuoyRadius.Value;

                var o = new GameObject("Marker" + i);
                o.transform.SetParent(_root.transform, false);
                o.transform.position = new Vector3(race.Points[i].x, sea + 0.4f, race.Points[i].z);

                var ring = o.AddComponent<LineRenderer>();
                ring.material = Mat;
                ring.useWorldSpace = false;
                ring.loop = true;
                ring.widthMultiplier = i == 0 ? 1.2f : 0.9f;
                ring.positionCount = 48;
                // 48 points in local space around the marker, closed by loop.
                for (int p = 0; p < 48; p++)
                {
                    float a = p * Mathf.PI * 2f / 48f;
                    ring.SetPosition(p, new Vector3(Mathf.Cos(a) * rad, 0f, Mathf.Sin(a) * rad));
                }

                var beamO = new GameObject("Beam");
                beamO.transform.SetParent(o.transform, false);
                var beam = beamO.AddComponent<LineRenderer>();
                beam.material = Mat;
                beam.useWorldSpace = false;
                beam.positionCount = 2;
                beam.SetPosition(0, Vector3.zero);
                // Buoy beams stand at 55, over twice the start's 25, so they read from farther
                // off.
                beam.SetPosition(1, Vector3.up * (i == 0 ? 25f : 55f));
                beam.widthMultiplier = i == 0 ? 1.5f : 2.2f;

                Markers.Add(new Marker { Root = o, Ring = ring, Beam = beam });
            }
        }
    }
}
