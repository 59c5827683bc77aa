// Stand-in for the game's ChunkSaveMapping (which world-save chunk files exist, by chunk index).
using System.Collections.Generic;

public class ChunkSaveMapping
{
    public class ChunkInfo
    {
        public string m_filename;
        public int m_numObjects;
    }

    public Dictionary<ZoneSystem.ChunkIndex, ChunkInfo> Chunks = new Dictionary<ZoneSystem.ChunkIndex, ChunkInfo>();

    public string GetChunkFilename(ZoneSystem.ChunkIndex index)
        => Chunks.TryGetValue(index, out ChunkInfo info) ? info.m_filename : null;
}
