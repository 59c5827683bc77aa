/*
 * Builds and parses the frames of Discord's local RPC (an 8-byte little-endian header of opcode
 * and body length, then a UTF-8 JSON body) and opens the first discord-ipc-N endpoint that accepts
 * a connection. Open tries numbers 0 to 9 in order. On Windows it opens a kernel32 named-pipe
 * client; elsewhere it uses a Unix-domain stream socket. Both are handed back behind IDiscordPipe
 * with Available, Read, Write and Dispose. The Unix side connects through a small EndPoint that
 * lays the socket path out as an AF_UNIX address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

// A thin client for Discord's local RPC pipe (discord-ipc-N): the frame
// format, and opening the pipe on Windows and on Unix.

namespace ValheimMMO.Social
{
    /// <summary>The pipe and the framing, free of threads and of events, so it can be tested.</summary>
    internal static class DiscordIpc
    {
        /// <summary>
        /// ParseHeader accepts only opcodes in this range, 0 through 4.
        /// </summary>
        public const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;
        /// <summary>
        /// ParseHeader rejects any header whose body length exceeds this, 65536 bytes.
        /// </summary>
        public const int MaxFrame = 64 * 1024;

        public static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>The 8-byte header (opcode, length) plus the body.</summary>
        public static byte[] Frame(int op, string json)
        {
            // A null json becomes an empty body, so Frame(OpClose, null) is just the 8-byte header
            // with length 0.
            byte[] body = Encoding.UTF8.GetBytes(json ?? "");
            var header = new byte[8 + body.Length];
            // Opcode 1 with a 13-byte body gives header bytes 01 00 00 00 0D 00 00 00.
            WriteInt(header, 0, op);
            WriteInt(header, 4, body.Length);
            Buffer.BlockCopy(body, 0, header, 8, body.Length);
            return header;
        }

        /// <summary>Reads the header; false when it is not a plausible frame.</summary>
        public static bool ParseHeader(byte[] header, out int op, out int length)
        {
            op = ReadInt(header, 0);
            length = ReadInt(header, 4);
            // ReadInt assembles a signed int, so a length whose top byte has its high bit set
            // reads as negative and fails here.
            return op >= 0 && op <= 4 && length >= 0 && length <= MaxFrame;
        }

        static void WriteInt(byte[] b, int at, int v)
        {
            // Lowest byte first; each cast to byte keeps only the low 8 bits of that shift.
            b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
        }

        /// <summary>
        /// Mirror of WriteInt, reading 4 bytes from at, lowest first.
        /// </summary>
        static int ReadInt(byte[] b, int at)
            => b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24);

        /// <summary>discord-ipc-0 .. -9, whichever is open. Null plus an error when none is.</summary>
        public static IDiscordPipe Open(out string error)
        {
            error = null;
            // Each number that throws overwrites error, so the message returned comes from the
            // last failure; a plain null return leaves error untouched.
            for (int n = 0; n < 10; n++)
            {
                try
                {
                    var pipe = IsWindows ? WindowsPipe.Open(n) : UnixPipe.Open(n);
                    if (pipe != null) return pipe;
                }
                catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
            }
            // When no attempt threw, every number simply had nothing listening.
            error = error ?? "Discord is not running (no discord-ipc pipe)";
            return null;
        }

        /// <summary>The pipe opened as a file through kernel32.</summary>
        sealed class WindowsPipe : IDiscordPipe
        {
            /// <summary>
            /// Read and write access, no sharing, and open-existing only, so CreateFileW fails
            /// instead of creating anything when no pipe is listening.
            /// </summary>
            const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, OpenExisting = 3;
            readonly SafeFileHandle _handle;
            public string Name { get; }

            WindowsPipe(SafeFileHandle handle, string name) { _handle = handle; Name = name; }

            // Opened as a plain file; this end is only a client.
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool PeekNamedPipe(SafeFileHandle pipe, IntPtr buffer, uint size, IntPtr read, out uint available, IntPtr left);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool ReadFile(SafeFileHandle file, byte[] buffer, uint toRead, out uint read, IntPtr overlapped);
            [DllImport("kernel32.dll", SetLastError = true)] static extern bool WriteFile(SafeFileHandle file, byte[] buffer, uint toWrite, out uint written, IntPtr overlapped);

            public static IDiscordPipe Open(int n)
            {
                string name = @"\\.\pipe\discord-ipc-" + n;
                SafeFileHandle handle = CreateFileW(name, GenericRead | GenericWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
                // An invalid handle means nothing is serving this number, and Open moves on to the
                // next.
                if (handle == null || handle.IsInvalid) { handle?.Dispose(); return null; }
                return new WindowsPipe(handle, name);
            }

            public int Available
            {
                get
                {
                    if (_handle.IsClosed) return -1;
                    // Peeks with no buffer to count waiting bytes without consuming them; -1 means
                    // closed or failed, matching the Unix side.
                    return PeekNamedPipe(_handle, IntPtr.Zero, 0, IntPtr.Zero, out uint n, IntPtr.Zero)
                        ? (int)Math.Min(n, int.MaxValue) : -1;
                }
            }
            public int Read(byte[] buffer, int offset, int count)
            {
                // ReadFile fills from index 0 of the array it is given, so a nonzero offset reads
                // into a temporary array and then copies n bytes to buffer at offset.
                byte[] into = offset == 0 ? buffer : new byte[count];
                if (!ReadFile(_handle, into, (uint)count, out uint n, IntPtr.Zero))
                    throw new IOException("pipe read failed (" + Marshal.GetLastWin32Error() + ")");
                if (into != buffer) Buffer.BlockCopy(into, 0, buffer, offset, (int)n);
                return (int)n;
            }
            public void Write(byte[] buffer)
            {
                // A short write is treated as a failure too, not only a false return.
                if (!WriteFile(_handle, buffer, (uint)buffer.Length, out uint n, IntPtr.Zero) || n != (uint)buffer.Length)
                    throw new IOException("pipe write failed (" + Marshal.GetLastWin32Error() + ")");
            }
            public void Dispose() => _handle.Dispose();
        }

        /// <summary>discord-ipc-N in the directories Discord uses on this platform.</summary>
        sealed class UnixPipe : IDiscordPipe
        {
            readonly Socket _socket;
            public string Name { get; }

            UnixPipe(Socket socket, string name) { _socket = socket; Name = name; }

            public static IDiscordPipe Open(int n)
            {
                // Directories are tried in SocketDirs order; a refused connect closes that socket
                // and the next directory is tried.
                foreach (string dir in SocketDirs())
                {
                    string path = Path.Combine(dir, "discord-ipc-" + n);
                    if (!File.Exists(path)) continue;
                    var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                    try { socket.Connect(new UnixPath(path)); return new UnixPipe(socket, path); }
                    catch (SocketException) { socket.Close(); }
                }
                return null;
            }

            /// <summary>The places to look, in order (XDG_RUNTIME_DIR, TMPDIR, TMP, TEMP, then /tmp).</summary>
            public static IEnumerable<string> SocketDirs()
            {
                // seen drops repeats: TMP and TEMP set to the same path yield it once, and /tmp is
                // skipped if a variable already produced it.
                var seen = new HashSet<string>();
                foreach (string v in new [] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" })
                {
                    string t = Environment.GetEnvironmentVariable(v);
                    if (string.IsNullOrEmpty(t)) continue;
                    foreach (string sub in new [] { "", "app/com.discordapp.Discord", "snap.discord", ".flatpak/com.discordapp.Discord/xdg-run" })
                    {
                        // An empty sub stands for the variable's own directory.
                        string dir = sub.Length == 0 ? t : Path.Combine(t, sub);
                        if (seen.Add(dir)) yield return dir;
                    }
                }
                if (seen.Add("/tmp")) yield return "/tmp";
            }

            /// <summary>
            /// Reports -1 when disconnected or already closed, so callers see a dead pipe instead
            /// of an exception.
            /// </summary>
            public int Available { get { try { return _socket.Connected ? _socket.Available : -1; } catch (ObjectDisposedException) { return -1; } catch (SocketException) { return -1; } } }
            public int Read(byte[] buffer, int offset, int count) => _socket.Receive(buffer, offset, count, SocketFlags.None);
            public void Write(byte[] buffer) => _socket.Send(buffer);
            public void Dispose() => _socket.Close();
        }

        /// <summary>One AF_UNIX address, to connect System.Net.Sockets to a path.</summary>
        sealed class UnixPath : System.Net.EndPoint
        {
            readonly string _path;
            public UnixPath(string path) { _path = path; }
            public override AddressFamily AddressFamily => AddressFamily.Unix;
            public override System.Net.SocketAddress Serialize()
            {
                byte[] utf8 = Encoding.UTF8.GetBytes(_path);
                // Two bytes of family, the path bytes, then a NUL: "/tmp/discord-ipc-0" is 18
                // bytes, giving 21.
                var addr = new System.Net.SocketAddress(AddressFamily.Unix, 2 + utf8.Length + 1); // sun_family, then the path + NUL
                for (int n = 0; n < utf8.Length; n++) addr[2 + n] = utf8[n];
                addr[2 + utf8.Length] = 0;
                return addr;
            }
            /// <summary>
            /// Returns this endpoint whatever address is passed.
            /// </summary>
            public override System.Net.EndPoint Create(System.Net.SocketAddress address) => this;
            public override string ToString() => _path;
        }
    }
}
