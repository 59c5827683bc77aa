using System;

namespace ValheimMMO.Social
{
    /// <summary>
    /// The local connection to the Discord client (DiscordIpc: a named pipe on Windows, a Unix
    /// socket elsewhere) that the rich presence talks over.
    /// </summary>
    public interface IDiscordPipe : IDisposable
    {
        /// <summary>The pipe's path, for the log.</summary>
        string Name { get; }

        /// <summary>Bytes waiting to be read; negative once the pipe has closed.</summary>
        int Available { get; }

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer);
    }
}
