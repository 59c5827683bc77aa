using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace ValheimMMO.World
{
    /// <summary>
    /// Whether a copy of a zone's terrain data may be deleted or overwritten, and reading the
    /// edit count they are compared by out of the data.
    /// </summary>
    public static class TerrainGuardRules
    {
        /// <summary>The edit count stored in a compiler's data, or -1 when it cannot be read.</summary>
        /// <param name="tcData">the compiler's data off a ZDO; can be null.</param>
        public static int Operations(byte[] tcData)
        {
            // Null or fewer than 8 bytes cannot hold the header and counts as unreadable.
            if (tcData == null || tcData.Length < 8)
            {
                return -1;
            }

            try
            {
                using (var ms = new MemoryStream(tcData))
                using (var gz = new GZipStream(ms, CompressionMode.Decompress))
                {
                    var head = new byte[8];
                    int got = 0;
                    // GZipStream may return fewer bytes per Read than asked for. A stream that
                    // ends early gives -1.
                    while (got < 8)
                    {
                        int read = gz.Read(head, got, 8 - got);
                        if (read <= 0)
                        {
                            return -1;
                        }

                        got += read;
                    }

                    // Little-endian int in bytes 4 to 7, after the version, e.g. 2A 00 00 00 gives
                    // 42.
                    return head[4] | (head[5] << 8) | (head[6] << 16) | (head[7] << 24);
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <returns>whether the server's copy is kept over an incoming one with fewer or
        /// unreadable edits.</returns>
        public static bool KeepServerCopy(int serverOps, int incomingOps)
        {
            // Server 30 and incoming 29 or -1: kept. Incoming 30: the incoming copy is taken. A
            // server copy of 0 or -1 is never kept.
            return (serverOps > 0 && incomingOps >= 0 && incomingOps < serverOps)
                   || (serverOps > 0 && incomingOps < 0);
        }

        /// <returns>whether a compiler may be removed: it has no edits, or another compiler in
        /// the zone has at least as many.</returns>
        public static bool MayRemove(int ops, IEnumerable<int> otherCompilersInZone)
        {
            // A compiler with no edits, or with unreadable data (-1), may always be removed.
            if (ops <= 0)
            {
                return true;
            }

            foreach (int other in otherCompilersInZone)
            {
                // A tie allows removal, so another compiler with equally many edits lets this one
                // go.
                if (other >= ops)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
