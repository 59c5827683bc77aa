/*
 * Converts between a terrain compiler's compressed ZPackage bytes and TerrainCells. Decode reads a
 * header (version, edit count, last edit's position and radius), then one height entry per vertex,
 * then the paint entries. A paint array with one entry less per side is spread over the vertex
 * grid. Encode writes the same order from the arrays' current lengths. Operations reads only the
 * header's second integer.
 */
using System;
using UnityEngine;
using ValheimMMO.Territory;

namespace ValheimMMO.World
{
    /// <summary>Reads and writes the data of the game's "_TerrainCompiler" ZDO: a zone's whole
    /// set of terrain edits (heights, smoothing and paint), gzipped.</summary>
    public static class TerrainCodec
    {
        /// <summary>
        /// Other classes hash this name to find compiler ZDOs.
        /// </summary>
        public const string Prefab = "_TerrainCompiler";

        /// <param name="bytes">the compiler's data exactly as in the save.</param>
        /// <exception cref="InvalidOperationException">not the game's format.</exception>
        public static TerrainCells Decode(byte[] bytes)
        {
            // Errors from decompressing or reading past the end are not caught here, so they reach
            // the caller.
            var pg = new ZPackage(Utils.Decompress(bytes));
            var cells = new TerrainCells { Version = pg.ReadInt(), Operations = pg.ReadInt() };
            Vector3 last = pg.ReadVector3();
            cells.LastX = last.x;
            cells.LastY = last.y;
            cells.LastZ = last.z;
            cells.LastRadius = pg.ReadSingle();

            int vertices = pg.ReadInt();
            // 1089 vertices gives Pitch 33; 1090 also rounds to 33, fails the square check and
            // throws.
            cells.Pitch = Mathf.RoundToInt(Mathf.Sqrt(vertices));
            if (cells.Pitch * cells.Pitch != vertices)
            {
                throw new InvalidOperationException($"terrain data: {vertices} vertices is not a square");
            }

            // Level and Smooth are only read for flagged vertices; the rest stay 0.
            cells.ModH = new bool[vertices];
            cells.Level = new float[vertices];
            cells.Smooth = new float[vertices];
            for (int i = 0; i < vertices; i++)
            {
                cells.ModH[i] = pg.ReadBool();
                if (cells.ModH[i])
                {
                    cells.Level[i] = pg.ReadSingle();
                    cells.Smooth[i] = pg.ReadSingle();
                }
            }

            int paints = pg.ReadInt();
            var originalPaint = new bool[paints];
            // Four floats per paint entry; entries without a flag stay all zero.
            var originalTint = new float[paints * 4];
            for (int i = 0; i < paints; i++)
            {
                originalPaint[i] = pg.ReadBool();
                if (originalPaint[i])
                {
                    for (int j = 0; j < 4; j++)
                    {
                        originalTint[i * 4 + j] = pg.ReadSingle();
                    }
                }
            }

            // a paint array with one cell less per side than the heights is spread over the vertices
            int wheat = cells.Pitch - 1;
            // Paint already at vertex size is used as read.
            if (paints == vertices)
            {
                cells.ModP = originalPaint;
                cells.Paint = originalTint;
            }
            else if (paints == wheat * wheat && wheat > 0)
            {
                // For Pitch 3 (four paint cells) the vertices map by row to cells 0,1,1 / 2,3,3 /
                // 2,3,3, so the last column and row repeat their neighbour's cell.
                cells.ModP = new bool[vertices];
                cells.Paint = new float[vertices * 4];
                for (int v = 0; v < vertices; v++)
                {
                    int space = v / cells.Pitch;
                    int y = (v + 1) / cells.Pitch;
                    int cell = v - space;
                    if (space == wheat)
                    {
                        cell -= wheat;
                    }

                    if (v > 0 && (v - space) % wheat == 0 && (v + 1 - y) % wheat == 0)
                    {
                        cell--;
                    }

                    // Any mapped index outside the paint array leaves that vertex unpainted.
                    if (cell >= 0 && cell < paints)
                    {
                        cells.ModP[v] = originalPaint[cell];
                        for (int j = 0; j < 4; j++)
                        {
                            cells.Paint[v * 4 + j] = originalTint[cell * 4 + j];
                        }
                    }
                }
            }
            else
            {
                // Any other paint length is not a layout this reader accepts.
                throw new InvalidOperationException($"terrain data: paint array of {paints} for {vertices} vertices");
            }

            return cells;
        }

        /// <summary>The same layout Valheim's TerrainComp.SaveData writes (gzip'd), with the
        /// array in the length it has (WxW).</summary>
        public static byte[] Encode(TerrainCells cells)
        {
            // Lengths come from ModH and ModP, so Level and Smooth must be at least as long as
            // ModH, and Paint four times ModP. After Decode has spread a smaller paint array,
            // Encode writes it at vertex size.
            var pg = new ZPackage();
            pg.Write(cells.Version);
            pg.Write(cells.Operations);
            pg.Write(new Vector3(cells.LastX, cells.LastY, cells.LastZ));
            pg.Write(cells.LastRadius);
            pg.Write(cells.ModH.Length);
            for (int i = 0; i < cells.ModH.Length; i++)
            {
                pg.Write(cells.ModH[i]);
                if (cells.ModH[i])
                {
                    pg.Write(cells.Level[i]);
                    pg.Write(cells.Smooth[i]);
                }
            }

            pg.Write(cells.ModP.Length);
            for (int i = 0; i < cells.ModP.Length; i++)
            {
                pg.Write(cells.ModP[i]);
                if (cells.ModP[i])
                {
                    for (int j = 0; j < 4; j++)
                    {
                        pg.Write(cells.Paint[i * 4 + j]);
                    }
                }
            }

            return Utils.Compress(pg.GetArray());
        }

        /// <returns>the saved count in the compiler's data, or -1 when there is none.</returns>
        public static int Operations(byte[] bytes)
        {
            // Returns -1 for null bytes or for any failure while decompressing or reading.
            try
            {
                if (bytes == null)
                {
                    return -1;
                }

                var pg = new ZPackage(Utils.Decompress(bytes));
                pg.ReadInt();
                return pg.ReadInt();
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
