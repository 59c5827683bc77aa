// Stand-in for the game's Steam/PlayFab sockets (not rebuilt): a plain TCP connection between two
// processes. Each package goes as its length (4 bytes) and its bytes; the first package each way is
// the side's account id (the Steam id), which GetHostName gives for the other side. A listening
// socket hands out the connections it accepted (Accept).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Steamworks;

public class ZTcpSocket : ISocket
{
    private TcpListener m_listener;
    private TcpClient m_client;
    private NetworkStream m_stream;
    private readonly object m_sendLock = new object();
    private readonly ConcurrentQueue<ZPackage> m_recvQueue = new ConcurrentQueue<ZPackage>();
    private readonly ConcurrentQueue<ZTcpSocket> m_accepted = new ConcurrentQueue<ZTcpSocket>();
    private volatile bool m_connected;
    private volatile bool m_failed;
    private volatile string m_hostName = "";
    private string m_endPoint = "";
    private int m_port;
    private int m_totalSent;
    private int m_totalRecv;

    /// <summary>This process's account id: the Steam id it has.</summary>
    public static string LocalAccount() => SteamUser.GetSteamID().m_SteamID.ToString();

    /// <summary>A socket listening on the port (all addresses); its Accept gives the connections.</summary>
    public static ZTcpSocket Listen(int port)
    {
        var socket = new ZTcpSocket { m_port = port, m_listener = new TcpListener(IPAddress.Any, port) };
        socket.m_listener.Start();
        socket.m_port = ((IPEndPoint)socket.m_listener.LocalEndpoint).Port;
        var thread = new Thread(socket.AcceptLoop) { IsBackground = true, Name = "ZTcpSocket accept" };
        thread.Start();
        return socket;
    }

    /// <summary>Starts connecting to host:port; IsConnected turns true once connected, ConnectFailed when it could not.</summary>
    public static ZTcpSocket Connect(string host, int port)
    {
        var socket = new ZTcpSocket { m_port = port, m_endPoint = host + ":" + port };
        var thread = new Thread(() =>
        {
            try
            {
                var client = new TcpClient { NoDelay = true };
                client.Connect(host, port);
                socket.Start(client);
            }
            catch (Exception e)
            {
                ZLog.LogWarning("Could not connect to " + host + ":" + port + ": " + e.Message);
                socket.m_failed = true;
            }
        }) { IsBackground = true, Name = "ZTcpSocket connect" };
        thread.Start();
        return socket;
    }

    /// <summary>True once a connection attempt failed (never connected).</summary>
    public bool ConnectFailed => m_failed;

    private void AcceptLoop()
    {
        try
        {
            while (true)
            {
                TcpClient client = m_listener.AcceptTcpClient();
                client.NoDelay = true;
                var socket = new ZTcpSocket { m_port = m_port };
                socket.Start(client);
                m_accepted.Enqueue(socket);
            }
        }
        catch (Exception) { }
    }

    private void Start(TcpClient client)
    {
        m_client = client;
        m_stream = client.GetStream();
        m_endPoint = client.Client.RemoteEndPoint?.ToString() ?? m_endPoint;
        // The account id goes first, before anything Send may write.
        WriteFrame(System.Text.Encoding.UTF8.GetBytes(LocalAccount()));
        m_connected = true;
        var thread = new Thread(ReadLoop) { IsBackground = true, Name = "ZTcpSocket read" };
        thread.Start();
    }

    private void ReadLoop()
    {
        try
        {
            bool first = true;
            var header = new byte[4];
            while (m_connected)
            {
                if (!ReadExactly(header)) break;
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0) break;
                var data = new byte[length];
                if (!ReadExactly(data)) break;
                Interlocked.Add(ref m_totalRecv, length + 4);
                if (first)
                {
                    m_hostName = System.Text.Encoding.UTF8.GetString(data);
                    first = false;
                    continue;
                }
                m_recvQueue.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    private bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) return false;
            read += n;
        }
        return true;
    }

    private void WriteFrame(byte[] data)
    {
        lock (m_sendLock)
        {
            try
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
                m_totalSent += data.Length + 4;
            }
            catch (Exception)
            {
                m_connected = false;
            }
        }
    }

    public bool IsConnected() => m_connected || !m_recvQueue.IsEmpty;

    public void Send(ZPackage pkg)
    {
        if (!m_connected || pkg == null) return;
        WriteFrame(pkg.GetArray());
    }

    public ZPackage Recv() => m_recvQueue.TryDequeue(out ZPackage pkg) ? pkg : null;

    public int GetSendQueueSize() => 0;

    public int GetCurrentSendRate() => 0;

    public bool IsHost() => m_listener != null;

    public void Dispose() => Close();

    public bool GotNewData() => !m_recvQueue.IsEmpty;

    public void Close()
    {
        m_connected = false;
        try { m_listener?.Stop(); } catch (Exception) { }
        try { m_client?.Close(); } catch (Exception) { }
    }

    public string GetEndPointString() => m_endPoint;

    public void GetAndResetStats(out int totalSent, out int totalRecv)
    {
        totalSent = Interlocked.Exchange(ref m_totalSent, 0);
        totalRecv = Interlocked.Exchange(ref m_totalRecv, 0);
    }

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = 1f;
        ping = 0;
        outByteSec = inByteSec = 0f;
    }

    public ISocket Accept() => m_accepted.TryDequeue(out ZTcpSocket socket) ? socket : null;

    public int GetHostPort() => m_port;

    public bool Flush() => true;

    public string GetHostName() => m_hostName;

    public void VersionMatch() { }
}
