// Stand-in for the game's main assembly: its network objects. There is no network here: ZDOs keep
// their values in memory, a view owns its ZDO, and ZPackage reads and writes the game's binary
// layout (little-endian numbers, length-prefixed strings, gzip-compressed sub-packages).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

public partial class ZPackage
{
    private MemoryStream m_stream = new();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }
    public void Write(Vector3 data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
    }

    public void WriteCompressed(ZPackage package)
    {
        using MemoryStream output = new();
        using (GZipStream zip = new(output, CompressionLevel.Fastest)) zip.Write(package.GetArray());
        Write(output.ToArray());
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public byte[] ReadByteArray(int num)
    {
        byte[] data = m_reader.ReadBytes(num);
        if (data.Length != num) throw new EndOfStreamException();
        return data;
    }

    public ZPackage ReadCompressedPackage()
    {
        using GZipStream zip = new(new MemoryStream(ReadByteArray()), CompressionMode.Decompress);
        using MemoryStream output = new();
        zip.CopyTo(output);
        return new ZPackage(output.ToArray());
    }
}

public partial class ZDO
{
    private readonly Dictionary<int, object> values = new();
    public Vector3 m_position;
    public int m_prefab;
    public long m_owner;
    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;
    public void Set(string name, byte[] value) => values[name.GetStableHashCode()] = value;
    public void Set(int hash, byte[] value) => values[hash] = value;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => values.TryGetValue(hash, out object value) ? (byte[])value : defaultValue;
}

public partial class ZNetView : MonoBehaviour
{
    public static long m_localID = 1;
    private ZDO m_zdo = new();
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == m_localID;
    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.m_owner = m_localID;
    }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    public int m_sessionID;
    public int m_sent;
    public ZDOMan(int width)
    {
        instance = this;
        // This stub keeps the width as the session ID, unlike the game, which uses it as the zone
        // grid width and gives the session a generated ID.
        m_sessionID = width;
    }
    /// <summary>One pass of the send loop; counts the passes that ran.</summary>
    private void SendZDOToPeers2(float dt) => m_sent++;
}

public partial class ZSyncTransform : MonoBehaviour
{
    public ZNetView m_nview;
}
