// Stand-in for the game's ZPackage (binary message buffer used by RPCs and saves).
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    public MemoryStream m_stream = new MemoryStream();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(string base64data) : this()
    {
        if (!string.IsNullOrEmpty(base64data)) Load(Convert.FromBase64String(base64data));
    }

    public ZPackage(byte[] data) : this()
    {
        if (data != null) Load(data);
    }

    public ZPackage(byte[] data, int dataSize) : this()
    {
        if (data != null) { m_writer.Write(data, 0, dataSize); m_stream.Position = 0; }
    }

    public void Load(byte[] data)
    {
        Clear();
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(ZPackage pkg)
    {
        byte[] array = pkg.GetArray();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void WriteCompressed(ZPackage pkg)
    {
        byte[] array = Utils.Compress(pkg.GetArray());
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(byte[] array)
    {
        if (array == null) array = Array.Empty<byte>();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(byte data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(sbyte data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(char data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(bool data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(int data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(uint data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(short data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(ushort data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(long data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(ulong data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(float data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(double data) => m_writer.Write(data);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(string data) => m_writer.Write(data ?? "");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(Vector2s v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void WriteNumItems(int numItems) => m_writer.Write(numItems);

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public bool ReadBool() => m_reader.ReadBoolean();
    public char ReadChar() => m_reader.ReadChar();
    public byte ReadByte() => m_reader.ReadByte();
    public sbyte ReadSByte() => m_reader.ReadSByte();
    public short ReadShort() => m_reader.ReadInt16();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public string ReadString() => m_reader.ReadString();
    public int ReadNumItems() => m_reader.ReadInt32();

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        int y = m_reader.ReadInt32();
        return new Vector2i(x, y);
    }

    public Vector2s ReadVector2s()
    {
        short x = m_reader.ReadInt16();
        short y = m_reader.ReadInt16();
        return new Vector2s(x, y);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZPackage ReadPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(m_reader.ReadBytes(count));
    }

    public void ReadPackage(ref ZPackage pkg)
    {
        int count = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(count);
        if (pkg == null) pkg = new ZPackage();
        pkg.Load(data);
    }

    public ZPackage ReadCompressedPackage()
    {
        int count = m_reader.ReadInt32();
        return new ZPackage(Utils.Decompress(m_reader.ReadBytes(count)));
    }

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public byte[] ReadByteArray(int num) => m_reader.ReadBytes(num);

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public byte[] GetCompressed() => Utils.Compress(GetArray());

    /// <summary>Replaces the contents with their decompressed bytes (read position at the start).</summary>
    public void Decompress() => Load(Utils.Decompress(GetArray()));

    public void SetReader(BinaryReader reader) => m_reader = reader;

    public void SetWriter(BinaryWriter writer) => m_writer = writer;

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public int GetPos() => (int)m_stream.Position;

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public byte[] GenerateHash()
    {
        using var sha = System.Security.Cryptography.SHA512.Create();
        return sha.ComputeHash(GetArray());
    }
}
