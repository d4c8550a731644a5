// Stand-in for the Muck game: the network packet, a byte buffer written and read in order.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

public class Packet : IDisposable
{
    List<byte> buffer = new List<byte>();
    int readPos;

    public Packet() { }
    public Packet(int id) { Write(id); }
    public Packet(byte[] data) { buffer.AddRange(data); }

    public void WriteLength() => buffer.InsertRange(0, BitConverter.GetBytes(buffer.Count));
    public byte[] ToArray() => buffer.ToArray();
    public byte[] CloneBytes() => buffer.ToArray();
    public int UnreadLength() => buffer.Count - readPos;
    public void Reset(bool shouldReset = true)
    {
        if (shouldReset) { buffer.Clear(); readPos = 0; }
        else readPos -= 4;
    }
    public void Dispose() { buffer.Clear(); readPos = 0; }

    public void Write(byte value) => buffer.Add(value);
    public void Write(int value) => buffer.AddRange(BitConverter.GetBytes(value));
    public void Write(long value) => buffer.AddRange(BitConverter.GetBytes(value));
    public void Write(float value) => buffer.AddRange(BitConverter.GetBytes(value));
    public void Write(bool value) => buffer.AddRange(BitConverter.GetBytes(value));
    public void Write(string value) { byte[] b = Encoding.UTF8.GetBytes(value); Write(b.Length); buffer.AddRange(b); }
    public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }

    ReadOnlySpan<byte> Take(int n, bool move, string type)
    {
        if (n < 0 || readPos < 0 || readPos + n > buffer.Count) throw new Exception($"Could not read value of type '{type}'!");
        var span = CollectionsMarshal.AsSpan(buffer).Slice(readPos, n);
        if (move) readPos += n;
        return span;
    }
    public byte ReadByte(bool moveReadPos = true) => Take(1, moveReadPos, "byte")[0];
    public byte[] ReadBytes(int length, bool moveReadPos = true) => Take(length, moveReadPos, "byte[]").ToArray();
    public int ReadInt(bool moveReadPos = true) => BitConverter.ToInt32(Take(4, moveReadPos, "int"));
    public long ReadLong(bool moveReadPos = true) => BitConverter.ToInt64(Take(8, moveReadPos, "long"));
    public float ReadFloat(bool moveReadPos = true) => BitConverter.ToSingle(Take(4, moveReadPos, "float"));
    public bool ReadBool(bool moveReadPos = true) => BitConverter.ToBoolean(Take(1, moveReadPos, "bool"));
    public string ReadString(bool moveReadPos = true)
    {
        int start = readPos, length = ReadInt();
        string value = Encoding.UTF8.GetString(Take(length, true, "string"));
        if (!moveReadPos) readPos = start;
        return value;
    }
    public Vector3 ReadVector3(bool moveReadPos = true)
    {
        int start = readPos;
        var value = new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        if (!moveReadPos) readPos = start;
        return value;
    }
}
