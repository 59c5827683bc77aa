using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;
using ValheimMMO.World.Builds;
using static ValheimMMO.World.Camps;

namespace ValheimMMO.MiniGames
{
    // Placement of the axe-throw board: at a camp's game-target spot, raised to throwing height and facing the
    // spot's compass direction.
    public static class AxeBoard
    {
        /// <summary>
        /// The role a camp spot must carry to receive a board.
        /// </summary>
        public const string SpotRole = "gametarget";
        public const float Height = 1.5f;

        public static Vector3 Center(Vector3 spotPos) { return spotPos + Vector3.up * Height; }
        public static Vector3 Normal(float facing) { return TownBuilder.Compass(facing); }
        /// <summary>
        /// The sideways axis as seen by someone in front of the board and facing it. Example: a
        /// normal of (0,0,1) gives Right (-1,0,0).
        /// </summary>
        public static Vector3 Right(Vector3 normal) { return Vector3.Cross(Vector3.up, -normal).normalized; }
    }

    // The stood board at one camp. It shows the throws of the local player's axe match at that camp.
    public class AxeTarget : MonoBehaviour, Hoverable, Interactable
    {
        private readonly List<GameObject> _axes = new List<GameObject>();

        /// <summary>
        /// 0 while no axe match at this camp is being followed.
        /// </summary>
        private long _matchId;
        private int _shown;   // throws already rendered, so each is played once

        public string CampId;
        public Vector3 Center;
        public Vector3 Normal;
        public Vector3 Right;

        // The board is stood when the local player comes within this distance of its camp.
        public const float SpawnRange = 120f;
        // Gone past this, and we stand it down. The gap is deliberate: stand between them and it does not flap.
        public const float DropRange = 200f;

        private static float _next;
        private static Material _shared;
        private static readonly Dictionary<Color, Material> _byColor = new Dictionary<Color, Material>();

        // Every stood target.
        public static System.Collections.Generic.IEnumerable<AxeTarget> Targets
        {
            // Entries are null where a build failed; they are skipped.
            get { return All.Values.Where(t => t != null); }
        }

        // The stood target for a camp, or null if that camp has none.
        public static AxeTarget At(string campId)
        {
            AxeTarget t;
            return campId != null && All.TryGetValue(campId, out t) && t != null ? t : null;
        }
        private static readonly Dictionary<string, AxeTarget> All = new Dictionary<string, AxeTarget>();

        public string GetHoverName() { return "Axe Toss target"; }
        public float GetHoverOffset() { return 0f; }

        public string GetHoverText()
        {
            Match m = MiniGameClient.Mine;
            string text = "<b>Axe Toss target</b>";
            // Only an axe match in its playing phase counts; otherwise the player is pointed to
            // the Games Warden.
            if (m == null || m.Game != "axe" || m.Phase != "playing")
                text += "\n<color=#c8c8c8>Ask the Games Warden for a game of Axe Toss.</color>";
            else if (m.Camp != CampId)
                text += "\n<color=#c8c8c8>Your game is at another camp's target.</color>";
            else if (MiniGameClient.MyTurn)
                text += string.Format(
                    "\n<color=#c8c8c8>Your turn: step back to the throwing line ({0:0.#}-{1:0.#} m), aim and press</color> <color=yellow><b>$KEY_Use</b></color>",
                    4.5f, 6.5f);
            else text += "\n<color=#c8c8c8>Wait for your turn.</color>";
            // Localize replaces $KEY_Use with the bound key.
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only the local player's plain use counts; on their turn it tells them to step back to the line.
            if (hold || user != Player.m_localPlayer) return false;
            if (MiniGameClient.MyTurn)
                MiniGameClient.Show(string.Format("Too close: throw from the line, {0:0.#}-{1:0.#} m from the board.", 4.5f, 6.5f));
            // The use is consumed even when it is not their turn.
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // Where the camera looks on the board's plane, in board coordinates.
        public bool Aim(out float x, out float y)
        {
            x = y = 0f;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return false;

            Plane plane = new Plane(Normal, Center);
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            float enter;
            // Returns false when the view runs parallel to the board or points away from it.
            if (!plane.Raycast(ray, out enter)) return false;

            Vector3 off = ray.GetPoint(enter) - Center;
            // Board coordinates are in metres from the centre: x along Right, y up.
            x = Vector3.Dot(off, Right);
            y = Vector3.Dot(off, Vector3.up);
            return true;
        }

        /// <summary>
        /// The inverse of Aim for points on the board plane.
        /// </summary>
        public Vector3 PointOf(float x, float y) { return Center + Right * x + Vector3.up * y; }

        // ---- state ------------------------------------------------------------------------------

        // Follows the local axe match at this camp: clears when the match changes and plays each new throw once.
        public void Sync(Match m)
        {
            // Any other match, or none, gives 0.
            long live = m != null && m.Game == "axe" && m.Camp == CampId ? m.Id : 0;
            // A new match clears the previous match's axes and restarts counting from its first
            // throw.
            if (live != _matchId) { Clear(); _matchId = live; }
            if (live == 0 || m.Axe == null) return;

            // Only throws beyond _shown are played, so a list that has not grown adds nothing.
            while (_shown < m.Axe.Throws.Count)
            {
                AxeState.Throw t = m.Axe.Throws[_shown++];
                // Idle throws still advance the count but draw no axe.
                if (!t.Idle) Fly(t, m);
            }
        }

        public void Clear()
        {
            foreach (GameObject g in _axes) { if (g != null) Destroy(g); }
            _axes.Clear();
            _shown = 0;
            _matchId = 0;
        }

        // ---- visuals ----------------------------------------------------------------------------

        private void Fly(AxeState.Throw t, Match m)
        {
            GameObject axe = new GameObject("ValheimMMO_Axe");
            // As a child of the board, the axe goes away when the board is removed.
            axe.transform.SetParent(transform, false);

            // A handle and a head, the head tinted by seat so you can see who threw it.
            Color head = t.Seat == 0 ? new Color(0.25f, 0.55f, 0.95f) : new Color(0.95f, 0.35f, 0.25f);
            Part(axe.transform, PrimitiveType.Cube, new Vector3(0f, 0f, 0.18f),
                new Vector3(0.035f, 0.035f, 0.36f), Quaternion.identity, new Color(0.45f, 0.30f, 0.15f));
            Part(axe.transform, PrimitiveType.Cube, new Vector3(0f, 0.07f, 0.03f),
                new Vector3(0.025f, 0.20f, 0.10f), Quaternion.identity, head);

            Vector3 hit = PointOf(t.X, t.Y);
            Vector3 from = FromOf(m, t.Seat, hit);
            AxeFlight f = axe.AddComponent<AxeFlight>();
            f.From = from; f.To = hit; f.Normal = Normal;
            _axes.Add(axe);
        }

        // The thrower's own position, while their avatar is here, so an axe flies from where somebody stands.
        private Vector3 FromOf(Match m, int seat, Vector3 hit)
        {
            Player local = Player.m_localPlayer;
            if (local != null && seat == MiniGameClient.MySeat) return local.transform.position + Vector3.up * 1.4f;

            string name = seat >= 0 && seat < m.Seats.Count ? m.Seats[seat].Name : null;
            // Other players are matched by name, and the first match is used.
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.GetPlayerName() == name) return p.transform.position + Vector3.up * 1.4f;

            // Thrower not found: the axe comes in from a short way in front of the board.
            return hit + Normal * 4f + Vector3.up * 0.3f;
        }

        private static Material Mat(Color color)
        {
            if (_shared == null)
            {
                // If neither shader exists, the parts keep the primitive's default material.
                Shader s = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (s == null) return null;
                _shared = new Material(s);
            }
            // Each colour gets one copy of the material, shared by every part of that colour.
            Material m;
            if (!_byColor.TryGetValue(color, out m) || m == null) { m = new Material(_shared) { color = color }; _byColor[color] = m; }
            return m;
        }

        private static GameObject Part(Transform parent, PrimitiveType type, Vector3 localPos, Vector3 scale, Quaternion localRot, Color color)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            g.name = "Part";
            Collider c = g.GetComponent<Collider>(); if (c != null) Destroy(c);       // decoration, not in the way
            g.transform.SetParent(parent, false);
            g.transform.localPosition = localPos;
            g.transform.localRotation = localRot;
            g.transform.localScale = scale;

            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            Material m = Mat(color);
            if (m != null) mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return g;
        }

        private static AxeTarget Build(Camp camp, NpcSpot spot)
        {
            GameObject root = new GameObject("ValheimMMO_AxeTarget_" + camp.Id);
            Vector3 normal = AxeBoard.Normal(spot.Facing);

            root.transform.position = AxeBoard.Center(spot.Pos);
            // Local +Z faces the front, so parts with positive local z sit in front.
            root.transform.rotation = Quaternion.LookRotation(normal);

            AxeTarget t = root.AddComponent<AxeTarget>();
            t.CampId = camp.Id;
            t.Center = root.transform.position;
            t.Normal = normal;
            t.Right = AxeBoard.Right(normal);

            // Two wooden posts standing on the ground, and a round wooden backing.
            Quaternion onWall = Quaternion.Euler(90f, 0f, 0f);
            Color wood = new Color(0.4f, 0.27f, 0.14f);
            foreach (float x in new[] { -0.55f, 0.55f })
            {
                float h = 2.05f;
                // Example: the centre y is -1.5 + 1.025 - 0.1 = -0.575, so each 2.05 m post runs
                // from 0.1 m below the spot to 0.45 m above the board centre.
                Part(root.transform, PrimitiveType.Cylinder, new Vector3(x, -AxeBoard.Height + h * 0.5f - 0.1f, -0.10f),
                    new Vector3(0.12f, h * 0.5f, 0.12f), Quaternion.identity, wood);
            }
            Part(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 0f, -0.05f), new Vector3(1.44f, 0.04f, 1.44f), onWall, wood);

            Color[] ringColors =
            {
                new Color(0.80f, 0.74f, 0.58f),   // outer sapwood ring
                new Color(0.70f, 0.18f, 0.14f),   // red
                new Color(0.88f, 0.84f, 0.70f),   // inner sapwood ring
                new Color(0.70f, 0.18f, 0.14f),   // red
                new Color(0.95f, 0.78f, 0.25f),   // gold bullseye
            };
            // Rings holds radii, doubled here to diameters. The loop runs from the last entry
            // down. pip sets both the colour and a 2 mm forward step, so each later ring covers
            // the earlier ones. ringColors needs an entry for every ring.
            for (int i = AxeRules.Rings.Length - 1; i >= 0; i--)
            {
                float d = AxeRules.Rings[i] * 2f;
                int pip = AxeRules.Rings.Length - 1 - i;
                Part(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 0f, 0.002f * (pip + 1)),
                    new Vector3(d, 0.01f, d), onWall, ringColors[pip]);
            }

            // The collider that takes the hits.
            GameObject hitBox = new GameObject("Hit");
            hitBox.transform.SetParent(root.transform, false);
            hitBox.transform.localPosition = new Vector3(0f, 0f, 0.03f);
            // The box is 1.5 m square, a little wider than the 1.44 m backing.
            hitBox.AddComponent<BoxCollider>().size = new Vector3(1.5f, 1.5f, 0.12f);

            // The throwing line on the ground 5 m out in front of the board, with a post at either end.
            Vector3 line = spot.Pos + normal * 5f;
            // Without a ground height, the line keeps the spot's height.
            float ground; if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(line, out ground)) line.y = ground;
            // Parts are placed in the board's local space, so the world point is converted first.
            Vector3 line_local = root.transform.InverseTransformPoint(line);

            Color stone = new Color(0.82f, 0.76f, 0.62f);
            Part(root.transform, PrimitiveType.Cube, line_local + new Vector3(0f, 0.03f, 0f), new Vector3(2.2f, 0.06f, 0.14f), Quaternion.identity, stone);
            // The posts at ±1.15 m stand just past the ends of the 2.2 m bar.
            foreach (float side in new[] { -1.15f, 1.15f })
                Part(root.transform, PrimitiveType.Cylinder, line_local + new Vector3(side, 0.20f, 0f),
                    new Vector3(0.07f, 0.22f, 0.07f), Quaternion.identity, wood);

            return t;
        }

        // Stands a camp's board when the local player comes near it and takes it down once they are far away.
        // Without a local player every board goes.
        public static void Tick()
        {
            if (Player.m_localPlayer == null) { DropAll(); return; }
            if (Time.time < _next) return;
            _next = Time.time + 2f;

            // Iterates a copy of CampBuilder.All.
            foreach (CampBuilder.State s in CampBuilder.All.ToList())
            {
                if (s.Camp == null || s.Build == null) continue;
                AxeTarget t;
                bool have = All.TryGetValue(s.Camp.Id, out t) && t != null;
                // Only the horizontal distance counts.
                float d = Utils.DistanceXZ(Player.m_localPlayer.transform.position, s.Camp.Position);

                // Between 120 m and 200 m nothing changes.
                if (!have && d < SpawnRange)
                {
                    NpcSpot spot = s.Build.Spots.FirstOrDefault(x => x.Role == AxeBoard.SpotRole);
                    // A failed build is logged and stored as null. A null entry counts as no
                    // board, so the next check tries again.
                    if (spot != null) { try { All[s.Camp.Id] = Build(s.Camp, spot); } catch (System.Exception e) { Plugin.Log.LogWarning("MiniGames: target stand at " + s.Camp.Name + " failed: " + e.Message); All[s.Camp.Id] = null; } }
                }
                else if (have && d > DropRange)
                {
                    // The board's thrown axes go with it, being its children.
                    Destroy(t.gameObject);
                    All.Remove(s.Camp.Id);
                }
            }
        }

        public static void DropAll()
        {
            foreach (AxeTarget t in All.Values) if (t != null) Destroy(t.gameObject);
            All.Clear();
        }

        // A thrown axe: flies in a spinning arc to its hit point and stays there.
        private class AxeFlight : MonoBehaviour
        {
            public Vector3 From, To, Normal;
            private float _t;

            private void Update()
            {
                // The flight takes 0.35 s.
                _t += Time.deltaTime / 0.35f;
                float t = Mathf.Clamp01(_t);
                // The arc peaks 0.4 m above the straight line at the halfway point.
                transform.position = Vector3.Lerp(From, To, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.4f;
                // 720° is two turns on the way in. On landing, the handle points
                // straight out from the board's front.
                transform.rotation = t < 1f ? Quaternion.LookRotation(Normal) * Quaternion.Euler(t * 720f, 0f, 0f)
                    : Quaternion.LookRotation(Normal);
                // Stops once it lands.
                if (t >= 1f) enabled = false;
            }
        }
    }
}
