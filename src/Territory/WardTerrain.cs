using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Territory
{
    public static class WardTerrain
    {
        /// <summary>How often the list of wards is rebuilt, in seconds</summary>
        public const float Refresh = 2f;

        /// <summary>A test seam: when set, <see cref="Areas"/> lists these</summary>
        public static Func<IEnumerable<Area>> TestAreas;

        /// <summary>••  A ward's ground, as the guard measures it  ••</summary>
        public struct Area
        {
            /// <summary>
            /// Centre of the ward in world metres. Holds leaves the edge out, so with X = 0 and
            /// Half = 32 the point x = 32 lies outside.
            /// </summary>
            public float X;
            public float Z;

            /// <summary>Half the side of the ward, in metres: 32, or the portal ward's radius for a mini-ward</summary>
            public float Half;

            /// <summary>True where the ward is a circle rather than a square</summary>
            public bool Circle;

            /// <summary>The ward's ZDO</summary>
            public ZDOID Id;

            /// <summary>True where the ward is a mini-ward around a portal</summary>
            public bool Mini;

            /// <summary>True where this point lies inside the ward</summary>
            public bool Holds(float x, float z)
                => this.Circle
                    ? (x - this.X) * (x - this.X) + (z - this.Z) * (z - this.Z) < this.Half * this.Half
                    : Mathf.Abs(x - this.X) < this.Half && Mathf.Abs(z - this.Z) < this.Half;

            /// <summary>True where this ward's square reaches into the box</summary>
            public bool Touches(float minX, float minZ, float maxX, float maxZ)
                => maxX > this.X - this.Half && minX < this.X + this.Half && maxZ > this.Z - this.Half && minZ < this.Z + this.Half;
        }

        static readonly List<Area> Areas = new List<Area>();
        static float _builtAt = -100f;
        static int _builtFor = -1;

        /// <summary>Forget the list, so the next call reads the wards afresh</summary>
        public static void Invalidate()
        {
            _builtAt = -100f;
        }

        static List<Area> Current()
        {
            var now = Time.realtimeSinceStartup;
            var run = ZNet.instance != null ? ZNet.instance.GetHashCode() : 0;
            // The list is reused for up to Refresh seconds and only while the same ZNet instance
            // runs, so a new session rebuilds at once. The test seam rebuilds on every call.
            if (now - _builtAt < Refresh && _builtFor == run && TestAreas == null) return Areas;
            _builtAt = now;
            _builtFor = run;

            // The list is emptied before it is filled. Where listing throws, the wards added so
            // far are all that is returned until the next rebuild.
            Areas.Clear();
            try
            {
                if (TestAreas != null)
                {
                    Areas.AddRange(TestAreas());
                    return Areas;
                }

                if (TerritoryServer.Registered)
                {
                    foreach (var z in TerritoryServer.RegisteredWards()) AddWard(z);
                    foreach (var z in TerritoryServer.RegisteredPortals()) AddMini(z, PortalWard.IsMini(z));
                    return Areas;
                }

                // Without the registry: the player wards loaded in this world, and the portals' mini-wards
                foreach (var prefab in Access.Wards())
                {
                    if (prefab == null || !Access.IsPlayerWard(prefab)) continue;
                    var znet = prefab.GetComponent<ZNetView>();
                    var z = znet != null ? znet.GetZDO() : null;
                    if (z != null) AddWard(z);
                }
                foreach (var z in PortalWard.Portals())
                    AddMini(z, z != null && z.GetBool("mmo_miniward", false));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Ward terrain: could not list the wards: " + e.Message);
            }
            return Areas;
        }

        static void AddWard(ZDO z)
        {
            if (z == null || !z.IsValid()) return;
            var p = z.GetPosition();
            Areas.Add(new Area { X = p.x, Z = p.z, Half = 32f, Id = z.m_uid });
        }

        static void AddMini(ZDO z, bool mini)
        {
            // A portal counts only where it is marked a mini-ward and the portal radius is above
            // zero; a radius of zero or less turns mini-wards off.
            if (z == null || !mini || !z.IsValid() || PortalWard.Radius <= 0f) return;
            var p = z.GetPosition();
            Areas.Add(new Area { X = p.x, Z = p.z, Half = PortalWard.Radius, Circle = true, Mini = true, Id = z.m_uid });
        }

        /// <summary>••  Every ward and mini-ward, as of the last rebuild  ••</summary>
        public static List<Area> All() => new List<Area>(Current());

        /// <summary>True where a point lies inside a ward</summary>
        public static bool ProtectedXZ(float x, float z)
        {
            var areas = Current();
            for (var i = 0; i < areas.Count; i++) if (areas[i].Holds(x, z)) return true;
            return false;
        }

        /// <summary>True where a point lies inside a ward</summary>
        public static bool Protected(Vector3 p) => ProtectedXZ(p.x, p.z);

        /// <summary>True where any ward reaches into the given box</summary>
        public static bool AnyProtected(float minX, float minZ, float maxX, float maxZ)
        {
            var areas = Current();
            // Touches compares the box with each ward's square, even for a circular ward.
            for (var i = 0; i < areas.Count; i++) if (areas[i].Touches(minX, minZ, maxX, maxZ)) return true;
            return false;
        }

        /// <summary>True where any ward comes within a radius of the point</summary>
        public static bool AnyProtectedCircle(Vector3 centre, float radius)
        {
            var areas = Current();
            for (var i = 0; i < areas.Count; i++)
            {
                var a = areas[i];
                // The distance from the centre to the ward's square, zero inside it. Centre 40 m
                // east of a ward of half 32 gives dx = 8, so a radius of 10 reaches it, as 64 <
                // 100.
                var dx = Mathf.Max(Mathf.Abs(centre.x - a.X) - a.Half, 0f);
                var dz = Mathf.Max(Mathf.Abs(centre.z - a.Z) - a.Half, 0f);
                if (dx * dx + dz * dz < radius * radius) return true;
            }
            return false;
        }

        /// <summary>The wards a box of ground touches, where there are any</summary>
        public static List<Area> Touching(float minX, float minZ, float maxX, float maxZ)
        {
            var found = new List<Area>();
            var areas = Current();
            for (var i = 0; i < areas.Count; i++)
                if (areas[i].Touches(minX, minZ, maxX, maxZ)) found.Add(areas[i]);
            return found;
        }

        /// <summary>True where a point lies in any of the given wards</summary>
        public static bool Holds(List<Area> areas, float x, float z)
        {
            for (var i = 0; i < areas.Count; i++) if (areas[i].Holds(x, z)) return true;
            return false;
        }

        /// <summary>
        /// A test whether vertex k of a heightmap centred at (cx, cz) lies in
        /// a ward; null where no ward comes near the heightmap's zone
        /// </summary>
        public static Func<int, bool> CellTest(float cx, float cz, int pitch)
        {
            // Half a zone, and a little
            var reach = 32.01f;
            // Touching tests each ward's square, so a circular mini-ward is found wherever its
            // bounding square reaches the zone.
            var near = Touching(cx - reach, cz - reach, cx + reach, cz + reach);
            if (near.Count == 0) return null;
            // A worked case with pitch 65 and ZoneSize 64: (65 - 1) / 2 = 32 and the spacing is 64
            // / 64 = 1 m, so column j = 0 lies at cx - 32 and j = 64 at cx + 32. The division is
            // by integers, so an even pitch puts the centre half a step off.
            return k => Holds(near,
                WardTerrainRules.CellX(cx, pitch, k % pitch),
                WardTerrainRules.CellZ(cz, pitch, k / pitch));
        }

        /// <summary>A test whether vertex k of a heightmap centred at (cx, cz) lies in the one given ward</summary>
        public static Func<int, bool> CellTestIn(Area ward, float cx, float cz, int pitch)
            => k => ward.Holds(
                WardTerrainRules.CellX(cx, pitch, k % pitch),
                WardTerrainRules.CellZ(cz, pitch, k / pitch));
    }

    /// <summary>■  GUARD · THE HEIGHTMAP A CLIENT MAY NOT EDIT  ■•──</summary>
    /// <summary>
    /// The heightmap and the paint are plain ZDO bytes of the terrain
    /// compiler, so the server holds the line itself. Before a client's
    /// ZDO data is applied the guard notes the heightmaps it carries and
    /// the server's copies of them; after, each new copy is judged vertex
    /// by vertex inside the wards. Vertices changed by a player with no
    /// right to build there, or whose edits were dropped, are put back
    /// from the server's copy; an older copy, or one that drops the edits
    /// of several protected vertices, is refused whole. The revision of a
    /// restored heightmap is moved ahead so the peers take it, and each
    /// refusal is logged and recorded as an incident.
    /// </summary>
    [HarmonyPatch]
    public static class WardTerrainGuard
    {
        /// <summary>Whether the guard judges terrain edits inside wards</summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>How far a restored heightmap's revision is moved ahead</summary>
        const uint Ahead = 200u;

        static readonly int CompilerHash = "_TerrainCompiler".GetStableHashCode();
        static readonly List<ZDOID> Entries = new List<ZDOID>();
        static readonly Dictionary<ZDOID, byte[]> Olds = new Dictionary<ZDOID, byte[]>();
        static readonly Dictionary<ZDOID, float> LoggedAt = new Dictionary<ZDOID, float>();

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Territory", "WardTerrainGuard", true,
                "The server refuses terrain changes inside a ward from a game whose player has no right to build there, and old copies of a ward's terrain that would undo edits (it puts its own copy back)");
        }

        /// <summary>
        /// Judging runs only on a dedicated server with the territory registry up, whatever the
        /// setting says.
        /// </summary>
        static bool Active
            => Enabled != null && Enabled.Value
               && ZNet.instance != null && ZNet.instance.IsServer()
               && ZNet.instance.IsDedicated()
               && TerritoryServer.Registered;

        static long PeerOf(ZRpc rpc)
        {
            // Zero stands for no known peer, and the prefix then judges nothing.
            if (rpc == null || ZNet.instance == null) return 0L;
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer.m_rpc == rpc) return peer.m_uid;
            return 0L;
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPrefix]
        static void ZDOMan_RPC_ZDOData_Note(ZRpc rpc, ZPackage pkg, out long __state)
        {
            __state = 0L;
            Entries.Clear();
            Olds.Clear();
            // A box of a billion metres each way only asks whether any ward exists at all; with
            // none, or no known peer, the state stays zero and the postfix judges nothing.
            if (pkg == null || !Active || !WardTerrain.AnyProtected(-1e9f, -1e9f, 1e9f, 1e9f)) return;
            var sender = PeerOf(rpc);
            if (sender == 0L) return;

            // The package is read ahead here and its position is put back in the finally, so the
            // patched method reads the same bytes from the same start.
            int pos = pkg.GetPos();
            try
            {
                // The leading count and its ZDOIDs are skipped; only the entries after them are
                // noted.
                int n = pkg.ReadInt();
                for (var i = 0; i < n; i++) pkg.ReadZDOID();
                while (pkg.GetPos() < pkg.Size())
                {
                    ZDOID id = pkg.ReadZDOID();
                    // A none ZDOID ends the entries, as does reaching the package's size.
                    if (id.IsNone()) break;
                    pkg.ReadUShort();
                    pkg.ReadUInt();
                    pkg.ReadLong();
                    pkg.ReadVector3();
                    int size = pkg.ReadInt();
                    if (size < 0) throw new InvalidDataException("negative entry size");
                    // Each entry's data is skipped by its stated size, so the next entry's id is
                    // read from the right place.
                    pkg.SetPos(pkg.GetPos() + size);
                    ZDO z = ZDOMan.instance.GetZDO(id);
                    // An id the server does not know yet is noted apart. The postfix judges it
                    // with no older copy, against a heightmap nobody has edited.
                    if (z == null) Entries.Add(id);
                    else if (z.GetPrefab() == CompilerHash)
                        Olds[id] = z.GetByteArray(ZDOVars.s_TCData, null);
                }
                // The state is set only once every entry has been read. A failed read leaves it at
                // zero, and the postfix then judges nothing.
                __state = sender;
            }
            catch (System.Exception)
            {
            }
            finally { pkg.SetPos(pos); }
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPostfix]
        static void ZDOMan_RPC_ZDOData_Judge(long __state)
        {
            if (__state == 0L) return;
            try
            {
                // New ids get a null older copy, unless they were already noted with one.
                foreach (var id in Entries)
                    if (!Olds.ContainsKey(id)) Olds[id] = null;
                foreach (var p in Olds)
                    Judge(__state, p.Key, p.Value);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Ward terrain guard: " + e);
            }
            finally
            {
                // Both lists are emptied even when judging throws, so one package's notes never
                // reach the next.
                Entries.Clear();
                Olds.Clear();
            }
        }

        static void Judge(long sender, ZDOID id, byte[] oldBytes)
        {
            ZDO z = ZDOMan.instance.GetZDO(id);
            if (z == null || z.GetPrefab() != CompilerHash) return;
            var bytes = z.GetByteArray(ZDOVars.s_TCData, null);
            // This comparison is by reference, not by content.
            if (bytes == null || bytes == oldBytes) return;

            var pos = z.GetPosition();
            TerrainCells next;
            try { next = TerrainCodec.Decode(bytes); }
            catch (System.Exception)
            {
                // An unreadable copy near a ward gives way to the server's own
                var reach = 32.01f;
                // An unreadable copy is left alone where the server had no copy of its own or no
                // ward lies within half a zone and a little of it.
                if (oldBytes == null || !WardTerrain.AnyProtected(pos.x - reach, pos.z - reach, pos.x + reach, pos.z + reach)) return;
                z.Set(ZDOVars.s_TCData, oldBytes);
                z.DataRevision += Ahead;
                Refused++;
                WardJournal.NoteTerrainRefused(pos);
                var unreadable = "refused an unreadable terrain copy from " + (ValheimMMO.Server.CharacterServer.CharacterOf(sender) ?? "?")
                    + " at " + pos.x.ToString("0") + "," + pos.z.ToString("0");
                LastRefusal = unreadable;
                float when = Time.realtimeSinceStartup;
                // A warning is logged at most once per 10 seconds per ZDO. Past 256 entries the
                // map is emptied whole, which keeps it small at the cost of an early repeat.
                if (!LoggedAt.TryGetValue(id, out var seen) || when - seen > 10f)
                {
                    LoggedAt[id] = when;
                    if (LoggedAt.Count > 256) LoggedAt.Clear();
                    Plugin.Log.LogWarning("Ward terrain: " + unreadable);
                }
                return;
            }

            // A null test means no ward comes near this heightmap, so the copy passes unjudged.
            var test = WardTerrain.CellTest(pos.x, pos.z, next.Pitch);
            if (test == null) return;

            TerrainCells old = null;
            if (oldBytes != null)
            {
                // An old copy that cannot be read counts as none, and the new copy is then judged
                // against untouched ground.
                try { old = TerrainCodec.Decode(oldBytes); }
                catch (System.Exception) { }
            }

            Judged++;
            var pitch = next.Pitch;
            // Every vertex is asked about at the heightmap's own height, pos.y, since the cells
            // hold no world height of their own.
            var verdict = WardTerrainRules.Judge(old, next, test,
                k => TerritoryServer.MayEditTerrain(sender, new Vector3(
                    WardTerrainRules.CellX(pos.x, pitch, k % pitch),
                    pos.y,
                    WardTerrainRules.CellZ(pos.z, pitch, k / pitch))));

            if (verdict.Action == TerrainAction.Accept)
            {
                WardJournal.Touched(pos);
                return;
            }
            // A merge sends back the client's copy with the protected vertices taken from the
            // server's. A refusal sends back the server's bytes, or where there are none an
            // untouched heightmap of the same pitch.
            var restored = verdict.Action == TerrainAction.Merge
                ? TerrainCodec.Encode(verdict.Result)
                : (oldBytes ?? TerrainCodec.Encode(TerrainCells.Empty(pitch)));
            // The revision moves ahead so the peers take the server's copy over their own
            z.Set(ZDOVars.s_TCData, restored);
            z.DataRevision += Ahead;
            if (verdict.Action == TerrainAction.Merge) Merged++;
            else Refused++;
            VerticesPutBack += verdict.Unauthorized + verdict.Reverted;
            WardJournal.NoteTerrainRefused(pos);

            var who = ValheimMMO.Server.CharacterServer.CharacterOf(sender) ?? "?";
            var did = verdict.Action == TerrainAction.Merge ? "put back protected ground" : "refused a terrain copy";
            var line = did + " from " + who + " at " + pos.x.ToString("0") + "," + pos.z.ToString("0") + ": " + verdict.Why;
            LastRefusal = line;
            float now = Time.realtimeSinceStartup;
            if (!LoggedAt.TryGetValue(id, out var at) || now - at > 10f)
            {
                LoggedAt[id] = now;
                if (LoggedAt.Count > 256) LoggedAt.Clear();
                Plugin.Log.LogWarning("Ward terrain: " + line);
                var data = new Dictionary<string, double>
                {
                    ["changed"] = verdict.Changed,
                    ["unauthorized"] = verdict.Unauthorized,
                    ["reverted"] = verdict.Reverted,
                    ["older"] = verdict.Older ? 1 : 0,
                };
                // Strong where a vertex was changed without the right to build there; a hint where
                // edits were only lost or the copy was older.
                AntiCheatIncidents.Record("terrain",
                    verdict.Unauthorized > 0 ? AcSeverity.Strong : AcSeverity.Hint,
                    sender, line, data, pos, false);
            }
        }

        /// <summary>A test seam: judge one prepared terrain commit</summary>
        public static void TestJudge(long sender, ZDOID id, byte[] oldBytes)
            => Judge(sender, id, oldBytes);

        public static object Status() => new
        {
            enabled = Enabled?.Value ?? false,
            judged = Judged,
            refused = Refused,
            merged = Merged,
            vertices = VerticesPutBack,
            lastRefusal = LastRefusal,
        };

        public static long Judged, Refused, Merged, VerticesPutBack;
        public static string LastRefusal = "";
    }

    /// <summary>
    /// ••  A HEIGHTMAP'S EDITS  ••
    /// One copy of a terrain compiler's edits, vertex by vertex: whether
    /// the height and the paint were edited, the level and smooth heights,
    /// and four paint channels per vertex
    /// </summary>
    public sealed class TerrainCells
    {
        /// <summary>The layout version of the copy</summary>
        public int Version = 1;

        /// <summary>How many ground operations put the ground as it is now</summary>
        public int Operations;

        /// <summary>Vertices along one side of a copy</summary>
        public int Pitch;

        /// <summary>The last operation's position, as the copy records it</summary>
        public float LastX, LastY, LastZ;

        /// <summary>The last operation's radius, as the copy records it</summary>
        public float LastRadius;

        public bool[] ModH;   // vertex carries a height edit
        public bool[] ModP;   // vertex carries paint
        public float[] Level; // a level edit's height
        public float[] Smooth;// a smooth edit's height
        /// <summary>
        /// The paint of vertex i sits at i * 4 through i * 4 + 3.
        /// </summary>
        public float[] Paint; // the four paint levels, four per vertex

        /// <summary>
        /// Count reads ModH only. Empty and Clone size the other arrays to match: pitch squared,
        /// and four times that for the paint.
        /// </summary>
        public int Count => this.ModH.Length;

        /// <summary>••  GROUND NOBODY HAS EDITED  ••</summary>
        /// <summary>A copy of a pitch, every vertex of it untouched</summary>
        public static TerrainCells Empty(int pitch)
        {
            // Pitch 65 gives 4225 vertices and 16900 paint values.
            var n = pitch * pitch;
            return new TerrainCells
            {
                Pitch = pitch,
                ModH = new bool[n], ModP = new bool[n],
                Level = new float[n], Smooth = new float[n], Paint = new float[n * 4],
            };
        }

        public TerrainCells Clone() => new TerrainCells
        {
            Version = Version,
            Operations = this.Operations,
            Pitch = this.Pitch,
            LastX = this.LastX, LastY = this.LastY, LastZ = this.LastZ, LastRadius = this.LastRadius,
            ModH = (bool[])this.ModH.Clone(), ModP = (bool[])this.ModP.Clone(),
            Level = (float[])this.Level.Clone(), Smooth = (float[])this.Smooth.Clone(), Paint = (float[])this.Paint.Clone(),
        };

        /// <summary>True where the game edited the vertex at all, whichever manner of edit</summary>
        public bool Edited(int i) => ModH[i] || ModP[i];

        /// <summary>True where this copy and another hold the vertex in different ways</summary>
        public bool Differs(TerrainCells o, int i)
        {
            // Heights are compared only where a height edit is set and paint only where paint is
            // set, so values under a cleared flag never count as a difference.
            if (this.ModH[i] != o.ModH[i] || this.ModP[i] != o.ModP[i]) return true;
            if (this.ModH[i])
            {
                if (this.Level[i] != o.Level[i] || this.Smooth[i] != o.Smooth[i]) return true;
            }
            if (this.ModP[i])
            {
                for (var c = 0; c < 4; c++)
                    if (this.Paint[i * 4 + c] != o.Paint[i * 4 + c]) return true;
            }
            return false;
        }

        /// <summary>Copies the vertex's edits from another copy</summary>
        public void CopyCell(TerrainCells from, int i)
        {
            this.ModH[i] = from.ModH[i];
            this.Level[i] = from.Level[i];
            this.Smooth[i] = from.Smooth[i];
            this.ModP[i] = from.ModP[i];
            for (var c = 0; c < 4; c++) this.Paint[i * 4 + c] = from.Paint[i * 4 + c];
        }

        /// <summary>The vertex forgotten: no height edit and no paint</summary>
        public void ClearCell(int i)
        {
            this.ModH[i] = false;
            this.Level[i] = 0f;
            this.Smooth[i] = 0f;
            this.ModP[i] = false;
            for (var c = 0; c < 4; c++) this.Paint[i * 4 + c] = 0f;
        }
    }

    public enum TerrainAction
    {
        /// <summary>No protected vertex needs putting back: client data stays</summary>
        Accept,
        /// <summary>The edit is kept except the ground the server's copy protects</summary>
        Merge,
        /// <summary>The edit is refused whole, the server's copy stands</summary>
        Reject,
    }

    public sealed class TerrainJudgement
    {
        public TerrainAction Action;
        public TerrainCells Result;
        public int Changed, Unauthorized, Reverted;
        public bool Older;
        public string Why = "";
    }

    /// <summary>
    /// ••  WARD TERRAIN RULES  ••
    /// A heightmap covers a zone of ground; its vertices are judged
    /// against the server's older copy wherever they lie in a ward
    /// </summary>
    public static class WardTerrainRules
    {
        /// <summary>The side of a TerrainCompiler copy's ground, in metres</summary>
        public const float ZoneSize = 64f;

        /// <summary>How many protected vertices losing their edits refuse a copy whole</summary>
        public const int RevertCells = 4;

        /// <summary>World x of a cell's grid point given the cell's centre and pitch</summary>
        public static float CellX(float cx, int pitch, int j) => cx + (j - (pitch - 1) / 2) * (ZoneSize / (pitch - 1));

        /// <summary>World z of a cell's grid point given the cell's centre and pitch</summary>
        public static float CellZ(float cz, int pitch, int i) => cz + (i - (pitch - 1) / 2) * (ZoneSize / (pitch - 1));

        /// <summary>Index of cell (i, j) in a copy of the given pitch</summary>
        public static int Index(int pitch, int i, int j) => i * pitch + j;

        /// <summary>Protected vertices that held an edit in the old copy and lost it in the new</summary>
        public static int CountReverted(TerrainCells old, TerrainCells next, Func<int, bool> isProtected)
        {
            // Copies of different sizes give zero, never a partial count.
            if (old == null || next == null || old.Count != next.Count) return 0;
            var n = 0;
            for (var k = 0; k < old.Count; k++)
                if (isProtected(k) && IsReverted(old, next, k)) n++;
            return n;
        }

        static bool IsReverted(TerrainCells old, TerrainCells next, int i)
            => old.ModH[i] && !next.ModH[i] || old.ModP[i] && !next.ModP[i];

        /// <summary>
        /// The judgement, each protected vertex the new copy changes judged
        /// against the server's copy: one whose edits were lost, or that a
        /// game changed without the right to build there, is put back. An
        /// older copy, or one losing the edits of four protected vertices
        /// or more, is refused whole
        /// </summary>
        public static TerrainJudgement Judge(TerrainCells old, TerrainCells next, Func<int, bool> isProtected, Func<int, bool> mayEdit)
        {
            var v = new TerrainJudgement { Action = TerrainAction.Accept, Result = next };
            if (next == null) return v;
            var n = next.Count;
            // With no server copy the baseline is untouched ground. It holds no edits to lose and
            // Older stays false, so such a copy can be merged but never refused whole.
            var lost = old == null;
            var baseline = lost ? TerrainCells.Empty(next.Pitch) : old;
            // A copy of another size or pitch is passed with a reason and is not judged vertex by
            // vertex, since the indices would not line up.
            if (baseline.Count != n || baseline.Pitch != next.Pitch)
            {
                v.Why = "layout differs";
                return v;
            }

            List<int> back = null;
            for (var i = 0; i < n; i++)
            {
                // Only protected vertices that differ from the baseline count, and Changed counts
                // them.
                if (!isProtected(i) || !next.Differs(baseline, i)) continue;
                v.Changed++;
                var reverted = IsReverted(baseline, next, i);
                // With no right-to-build test, every vertex counts as allowed.
                var authorized = mayEdit == null || mayEdit(i);
                if (reverted) v.Reverted++;
                if (!authorized) v.Unauthorized++;
                if (reverted || !authorized)
                {
                    back ??= new List<int>();
                    back.Add(i);
                }
            }

            // A copy counts as older only where it both changes protected ground and records fewer
            // operations. An older copy that changes nothing inside a ward passes.
            v.Older = !lost && v.Changed > 0 && next.Operations < baseline.Operations;
            // Four is the threshold, matching RevertCells: three lost vertices are put back one by
            // one, four refuse the copy whole.
            if (v.Older || v.Reverted >= RevertCells)
            {
                v.Action = TerrainAction.Reject;
                v.Result = old;
                v.Why = v.Older
                    ? "older data (" + next.Operations + " operations, the server has " + baseline.Operations + ")"
                    : v.Reverted + " protected vertices lose their edits";
                return v;
            }

            // Nothing to put back means the client's copy stands as sent.
            if (back == null) return v;
            var merged = next.Clone();
            foreach (var i in back) merged.CopyCell(baseline, i);
            if (!lost && merged.Operations < baseline.Operations) merged.Operations = baseline.Operations;
            v.Action = TerrainAction.Merge;
            v.Result = merged;
            v.Why = v.Unauthorized > 0
                ? v.Unauthorized + " protected vertices changed without the right to build there"
                : v.Reverted + " protected vertices lose their edits";
            return v;
        }
    }

    /// <summary>
    /// ••  WARD SNAPSHOT STORE  ••
    /// One box of a ward's ground: the edited cells of one heightmap copy
    /// that lie in the ward
    /// </summary>
    public sealed class SnapshotZone
    {
        /// <summary>Centre of the box, in world metres</summary>
        public float CX, CZ;

        /// <summary>Vertices along a side</summary>
        public int Pitch;

        public int Operations;

        /// <summary>How many edited cells the box holds</summary>
        public int Count;

        /// <summary>Base64 of the packed edited cells</summary>
        public string Cells = "";
    }

    public sealed class WardSnapshot
    {
        public string Key = "";
        public string Owner = "";
        public string Account = "";
        public float X, Z;

        /// <summary>The ground the ward leaves, box by box</summary>
        public List<SnapshotZone> Zones = new List<SnapshotZone>();
        public long At;

        /// <summary>When the ward's ground was last seen</summary>
        public long LastSeen;

        /// <summary>True where the snapshot is in doubt, and since when</summary>
        public bool Suspect;
        public long SuspectAt;

        /// <summary>How many pieces were recorded, and when</summary>
        public int PieceCount;
        public long PiecesAt;

        /// <summary>The ward's recorded pieces, packed</summary>
        public string Pieces = "";
        public List<LostPiece> Lost = new List<LostPiece>();
    }

    /// <summary>••  A PIECE'S RECORD  ••</summary>
    /// <summary>One building piece: where it was, who placed it, and its data</summary>
    public sealed class PieceRecord
    {
        public string Prefab = "";
        public float X, Y, Z;
        public long Creator;

        /// <summary>The piece's ZDO data, base64</summary>
        public string Data = "";

        /// <summary>The piece's place, as PieceBook keys it</summary>
        public string Key => PieceBook.KeyOf(this.Prefab, this.X, this.Y, this.Z);
    }

    /// <summary>••  A PIECE THAT LEFT A WARD  ••</summary>
    public sealed class LostPiece
    {
        public string Prefab = "";
        public float X, Y, Z;
        public long At;

        /// <summary>What took it</summary>
        public string Cause = "";
    }

    /// <summary>The standing pieces against the recorded ones</summary>
    public sealed class PieceDiff
    {
        public List<string> Added = new List<string>();
        public List<string> Removed = new List<string>();   // taken down by a player
        public List<string> Lost = new List<string>();      // missing, nobody took it
    }

    public static class PieceBook
    {
        /// <summary>
        /// Positions are rounded to centimetres, so 12.3456 becomes 1235. Pieces of one prefab less
        /// than half a centimetre apart share a key.
        /// </summary>
        public static string KeyOf(string prefab, float x, float y, float z)
            => prefab + "|" + Math.Round(x * 100f) + "|" + Math.Round(y * 100f) + "|" + Math.Round(z * 100f);

        public static string Pack(IEnumerable<PieceRecord> pieces)
        {
            // The gzip stream is disposed before ToArray, so its last block is written. leaveOpen
            // keeps the memory stream readable afterwards.
            var ms = new MemoryStream();
            using (var z = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            using (var w = new BinaryWriter(z))
            {
                var list = pieces.ToList();
                // The layout is a count, then per piece the prefab, x, y, z, creator and data.
                // Unpack reads them back in this same order, with length-prefixed strings.
                w.Write(list.Count);
                foreach (var p in list)
                {
                    w.Write(p.Prefab ?? "");
                    w.Write(p.X); w.Write(p.Y); w.Write(p.Z);
                    w.Write(p.Creator);
                    w.Write(p.Data ?? "");
                }
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        public static List<PieceRecord> Unpack(string packed)
        {
            var list = new List<PieceRecord>();
            if (string.IsNullOrEmpty(packed)) return list;
            using (var z = new GZipStream(new MemoryStream(Convert.FromBase64String(packed)), CompressionMode.Decompress))
            using (var rd = new BinaryReader(z))
            {
                var n = rd.ReadInt32();
                for (var i = 0; i < n; i++)
                    list.Add(new PieceRecord
                    {
                        Prefab = rd.ReadString(),
                        X = rd.ReadSingle(), Y = rd.ReadSingle(), Z = rd.ReadSingle(),
                        Creator = rd.ReadInt64(),
                        Data = rd.ReadString(),
                    });
            }
            return list;
        }

        /// <summary>
        /// The standing pieces next to the recorded ones: the ones added,
        /// the ones a player took down, and the ones lost otherwise
        /// </summary>
        public static PieceDiff Diff(IEnumerable<string> journal, IEnumerable<string> standing, Func<string, bool> removedByPlayer)
        {
            var d = new PieceDiff();
            // Sets are used, so a key recorded or standing twice counts once.
            var journalSet = new HashSet<string>(journal);
            var standingSet = new HashSet<string>(standing);
            foreach (var k in standingSet)
                if (!journalSet.Contains(k)) d.Added.Add(k);
            foreach (var k in journalSet)
            {
                if (standingSet.Contains(k)) continue;
                // Without a removal test every missing piece counts as lost.
                if (removedByPlayer != null && removedByPlayer(k)) d.Removed.Add(k);
                else d.Lost.Add(k);
            }
            return d;
        }

        /// <summary>The pieces of a recorded build no longer standing, whole with their data</summary>
        public static List<PieceRecord> Missing(IEnumerable<PieceRecord> journal, ISet<string> standing)
            => journal.Where(p => !standing.Contains(p.Key)).ToList();
    }

    public sealed class WardTerrainStore
    {
        public int Version = 1;
        public Dictionary<string, WardSnapshot> Wards = new Dictionary<string, WardSnapshot>();

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

        public static WardTerrainStore FromJson(string json)
        {
            // Empty or blank text gives a new store, and a missing ward map is replaced by an
            // empty one, so Wards is never null.
            var s = string.IsNullOrWhiteSpace(json) ? null : JsonConvert.DeserializeObject<WardTerrainStore>(json);
            s ??= new WardTerrainStore();
            s.Wards ??= new Dictionary<string, WardSnapshot>();
            return s;
        }
    }

    public static class TerrainSnapshot
    {
        /// <summary>
        /// Packs the edited cells of one heightmap copy that lie in the ward:
        /// each cell's index, which manners of edit it carries, its heights
        /// and its paint
        /// </summary>
        public static SnapshotZone Pack(TerrainCells cells, float cx, float cz, Func<int, bool> inWard)
        {
            var ms = new MemoryStream();
            var edited = 0;
            using (var zw = new BinaryWriter(ms))
            {
                // The body is written apart so that the count of edited cells can come before it.
                var body = new MemoryStream();
                using (var w = new BinaryWriter(body))
                {
                    for (var i = 0; i < cells.Count; i++)
                    {
                        if (!cells.Edited(i) || !inWard(i)) continue;
                        edited++;
                        w.Write(i);
                        // Flag bit 1 marks a height edit, followed by level and smooth; bit 2
                        // marks paint, followed by four values.
                        w.Write((byte)((cells.ModH[i] ? 1 : 0) | (cells.ModP[i] ? 2 : 0)));
                        if (cells.ModH[i]) { w.Write(cells.Level[i]); w.Write(cells.Smooth[i]); }
                        if (cells.ModP[i]) for (var c = 0; c < 4; c++) w.Write(cells.Paint[i * 4 + c]);
                    }
                }
                zw.Write(edited);
                // A byte array is written raw, with no length prefix, so Unpack reads the cells
                // straight after the count.
                zw.Write(body.ToArray());
            }
            return new SnapshotZone
            {
                CX = cx, CZ = cz, Pitch = cells.Pitch, Operations = cells.Operations,
                Count = edited,
                Cells = Convert.ToBase64String(ms.ToArray()),
            };
        }

        public static TerrainCells Unpack(SnapshotZone z)
        {
            var cells = TerrainCells.Empty(z.Pitch);
            cells.Operations = z.Operations;
            if (string.IsNullOrEmpty(z.Cells)) return cells;
            using (var rd = new BinaryReader(new MemoryStream(Convert.FromBase64String(z.Cells))))
            {
                var n = rd.ReadInt32();
                for (var i = 0; i < n; i++)
                {
                    var k = rd.ReadInt32();
                    var meta = rd.ReadByte();
                    var mh = (meta & 1) != 0;
                    var mp = (meta & 2) != 0;
                    float lv = 0f, sm = 0f;
                    if (mh) { lv = rd.ReadSingle(); sm = rd.ReadSingle(); }
                    var tints = new float[4];
                    if (mp) for (var c = 0; c < 4; c++) tints[c] = rd.ReadSingle();
                    // An index outside the copy is skipped only after its fields are read, so the
                    // reader stays aligned for the cells after it.
                    if (k < 0 || k >= cells.Count) continue;
                    cells.ModH[k] = mh; cells.Level[k] = lv; cells.Smooth[k] = sm;
                    cells.ModP[k] = mp;
                    for (var c = 0; c < 4; c++) cells.Paint[k * 4 + c] = tints[c];
                }
            }
            return cells;
        }

        /// <summary>Puts the snapshot's cells back wherever they lie in the ward and differ; returns how many. Nothing outside the ward is touched</summary>
        public static int Restore(TerrainCells target, TerrainCells snap, Func<int, bool> inWard)
        {
            // Copies of different sizes are left alone and zero is returned.
            if (target.Count != snap.Count) return 0;
            var n = 0;
            for (var i = 0; i < target.Count; i++)
            {
                if (!inWard(i) || !target.Differs(snap, i)) continue;
                target.CopyCell(snap, i);
                n++;
            }
            return n;
        }

        /// <summary>
        /// True where the ward's ground looks reset against the snapshot:
        /// four or more of its vertices lost their edits, or the copy has
        /// fewer operations than the snapshot and differs in the ward
        /// </summary>
        public static bool LooksReset(TerrainCells snapshot, TerrainCells now, Func<int, bool> inWard)
        {
            if (snapshot == null || now == null || snapshot.Count != now.Count) return false;
            // The same four-vertex threshold as the guard's refusal.
            if (WardTerrainRules.CountReverted(snapshot, now, inWard) >= WardTerrainRules.RevertCells) return true;
            // With no lost edits, a copy that records at least the snapshot's operations never
            // looks reset.
            if (now.Operations >= snapshot.Operations) return false;
            for (var i = 0; i < now.Count; i++)
                if (inWard(i) && now.Differs(snapshot, i)) return true;
            return false;
        }
    }
}
