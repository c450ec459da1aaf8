// Stand-in for the networking library's serialisation (Unity.Netcode): writers and readers
// that really write and read bytes, so a value sent comes back as it went.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Reimplements the Netcode buffer types over a MemoryStream for writing and a copied byte
    /// array for reading. Unmanaged values are written raw in their memory layout, arrays and
    /// strings after an int length, and INetworkSerializable types through their own
    /// NetworkSerialize, which receives a BufferSerializer around a reader or writer. Copies of a
    /// writer share one stream, and copies of a reader share one position box, so nested calls move
    /// the same cursor as the caller.
    /// </summary>
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface INetworkSerializeByMemcpy { }

    public struct ForceNetworkSerializeByMemcpy<T> : IEquatable<ForceNetworkSerializeByMemcpy<T>> where T : unmanaged, IEquatable<T>
    {
        public T Value;
        public ForceNetworkSerializeByMemcpy(T value) { Value = value; }
        public static implicit operator T(ForceNetworkSerializeByMemcpy<T> c) => c.Value;
        public static implicit operator ForceNetworkSerializeByMemcpy<T>(T v) => new ForceNetworkSerializeByMemcpy<T>(v);
        public bool Equals(ForceNetworkSerializeByMemcpy<T> o) => Value.Equals(o.Value);
        public override bool Equals(object o) => o is ForceNetworkSerializeByMemcpy<T> f && Equals(f);
        public override int GetHashCode() => Value.GetHashCode();
    }

    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        FastBufferReader GetFastBufferReader();
        FastBufferWriter GetFastBufferWriter();
        void SerializeValue(ref string s, bool oneByteChars = false);
        void SerializeValue<T>(ref T value) where T : unmanaged;
        void SerializeValue<T>(ref T[] value) where T : unmanaged;
        void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new();
        bool PreCheck(int amount);
        void SerializeValuePreChecked<T>(ref T value) where T : unmanaged;
    }

    public sealed class BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader m_Reader;
        public BufferSerializerReader(FastBufferReader reader) { m_Reader = reader; }
        public bool IsReader => true;
        public bool IsWriter => false;
        public FastBufferReader GetFastBufferReader() => m_Reader;
        public FastBufferWriter GetFastBufferWriter() => throw new InvalidOperationException();
        public void SerializeValue(ref string s, bool oneByteChars = false) => m_Reader.ReadValueSafe(out s, oneByteChars);
        public void SerializeValue<T>(ref T value) where T : unmanaged => m_Reader.ReadValueSafe(out value);
        public void SerializeValue<T>(ref T[] value) where T : unmanaged => m_Reader.ReadValueSafe(out value);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => m_Reader.ReadNetworkSerializable(out value);
        /// <summary>
        /// This always returns true, unlike Netcode, where PreCheck reports whether the buffer
        /// holds enough bytes for the amount.
        /// </summary>
        public bool PreCheck(int amount) => true;
        public void SerializeValuePreChecked<T>(ref T value) where T : unmanaged => m_Reader.ReadValueSafe(out value);
    }

    public sealed class BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter m_Writer;
        public BufferSerializerWriter(FastBufferWriter writer) { m_Writer = writer; }
        public bool IsReader => false;
        public bool IsWriter => true;
        public FastBufferReader GetFastBufferReader() => throw new InvalidOperationException();
        public FastBufferWriter GetFastBufferWriter() => m_Writer;
        public void SerializeValue(ref string s, bool oneByteChars = false) => m_Writer.WriteValueSafe(s, oneByteChars);
        public void SerializeValue<T>(ref T value) where T : unmanaged => m_Writer.WriteValueSafe(in value);
        public void SerializeValue<T>(ref T[] value) where T : unmanaged => m_Writer.WriteValueSafe(value);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => m_Writer.WriteNetworkSerializable(in value);
        /// <summary>
        /// This always returns true, unlike Netcode, where PreCheck reports whether the writer has
        /// room for the amount.
        /// </summary>
        public bool PreCheck(int amount) => true;
        public void SerializeValuePreChecked<T>(ref T value) where T : unmanaged => m_Writer.WriteValueSafe(in value);
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private readonly TReaderWriter m_Impl;
        public BufferSerializer(TReaderWriter impl) { m_Impl = impl; }
        public bool IsReader => m_Impl.IsReader;
        public bool IsWriter => m_Impl.IsWriter;
        public FastBufferReader GetFastBufferReader() => m_Impl.GetFastBufferReader();
        public FastBufferWriter GetFastBufferWriter() => m_Impl.GetFastBufferWriter();
        public void SerializeValue(ref string s, bool oneByteChars = false) => m_Impl.SerializeValue(ref s, oneByteChars);
        public void SerializeValue<T>(ref T value) where T : unmanaged => m_Impl.SerializeValue(ref value);
        public void SerializeValue<T>(ref T[] value) where T : unmanaged => m_Impl.SerializeValue(ref value);
        public void SerializeNetworkSerializable<T>(ref T value) where T : INetworkSerializable, new() => m_Impl.SerializeNetworkSerializable(ref value);
        public bool PreCheck(int amount) => m_Impl.PreCheck(amount);
        public void SerializeValuePreChecked<T>(ref T value) where T : unmanaged => m_Impl.SerializeValuePreChecked(ref value);
    }

    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream m_Stream;
        /// <summary>
        /// The allocator and maxSize are ignored and the stream grows without limit, unlike
        /// Netcode, where a write past the allowed size throws.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) { m_Stream = new MemoryStream(Math.Max(0, size)); }
        public int Length => (int)(m_Stream?.Length ?? 0);
        public int Position { get => (int)m_Stream.Position; set => m_Stream.Position = value; }
        public int Capacity => m_Stream.Capacity;
        public bool IsInitialized => m_Stream != null;
        public byte[] ToArray() => m_Stream.ToArray();
        public void Dispose() { }
        /// <summary>
        /// This always returns true, unlike Netcode, which returns false when the writer has no
        /// room for the bytes.
        /// </summary>
        public bool TryBeginWrite(int bytes) => true;
        public bool TryBeginWriteValue<T>(in T value) where T : unmanaged => true;

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => m_Stream.Write(value, offset, size < 0 ? value.Length - offset : size);
        public void WriteByteSafe(byte value) => m_Stream.WriteByte(value);
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            m_Stream.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }
        public void WriteValue<T>(in T value) where T : unmanaged => WriteValueSafe(in value);
        public void WriteValueSafe<T>(T[] value) where T : unmanaged
        {
            int n = value?.Length ?? -1;
            WriteValueSafe(in n);
            if (n > 0) m_Stream.Write(MemoryMarshal.AsBytes(value.AsSpan()));
        }
        public void WriteValue<T>(T[] value) where T : unmanaged => WriteValueSafe(value);
        /// <summary>
        /// The oneByteChars flag is ignored and every char takes two bytes, unlike Netcode, which
        /// writes one byte per char when the flag is set.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            int n = s?.Length ?? 0;
            WriteValueSafe(in n);
            if (n > 0) m_Stream.Write(MemoryMarshal.AsBytes(s.AsSpan()));
        }
        public void WriteValue(string s, bool oneByteChars = false) => WriteValueSafe(s, oneByteChars);
        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
        }
        public void WriteValueSafe<T>(in T value, ForNetworkSerializable unused = default) where T : INetworkSerializable => WriteNetworkSerializable(in value);
        public struct ForNetworkSerializable { }
        public void WriteValueSafe<T>(in T value, ForPrimitives unused) where T : unmanaged => WriteValueSafe(in value);
        public struct ForPrimitives { }
        internal MemoryStream Stream => m_Stream;
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] m_Data;
        private int m_Position;
        private readonly Box m_Box;
        private sealed class Box { public int Position; }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0) : this(writer.ToArray(), allocator, length, offset) { }
        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            int n = length < 0 ? buffer.Length - offset : length;
            m_Data = new byte[n];
            Array.Copy(buffer, offset, m_Data, 0, n);
            m_Position = 0;
            m_Box = new Box();
        }
        public FastBufferReader(NativeArray<byte> buffer, Allocator allocator, int length = -1, int offset = 0) : this(buffer.ToArray(), allocator, length, offset) { }
        public int Length => m_Data?.Length ?? 0;
        public int Position { get => m_Box.Position; set => m_Box.Position = value; }
        public bool IsInitialized => m_Data != null;
        public void Dispose() { }
        public bool TryBeginRead(int bytes) => Position + bytes <= Length;
        public bool TryBeginReadValue<T>(in T value) where T : unmanaged => Position + Unsafe.SizeOf<T>() <= Length;
        public byte[] ToArray() => (byte[])m_Data.Clone();

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (Position + size > Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(m_Data.AsSpan(Position, size));
            Position += size;
        }
        public void ReadValue<T>(out T value) where T : unmanaged => ReadValueSafe(out value);
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForPrimitives unused) where T : unmanaged => ReadValueSafe(out value);
        public void ReadValueSafe<T>(out T[] value) where T : unmanaged
        {
            ReadValueSafe(out int n);
            if (n < 0) { value = null; return; }
            value = new T[n];
            int bytes = n * Unsafe.SizeOf<T>();
            m_Data.AsSpan(Position, bytes).CopyTo(MemoryMarshal.AsBytes(value.AsSpan()));
            Position += bytes;
        }
        public void ReadValue<T>(out T[] value) where T : unmanaged => ReadValueSafe(out value);
        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int n);
            s = n == 0 ? string.Empty : new string(MemoryMarshal.Cast<byte, char>(m_Data.AsSpan(Position, n * 2)));
            Position += n * 2;
        }
        public void ReadValue(out string s, bool oneByteChars = false) => ReadValueSafe(out s, oneByteChars);
        /// <summary>
        /// There is no bounds check here, so reading past the end throws an index error rather than
        /// the OverflowException that Netcode gives.
        /// </summary>
        public void ReadByteSafe(out byte value) { value = m_Data[Position]; Position++; }
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) { Array.Copy(m_Data, Position, value, offset, size); Position += size; }
        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }
        public void ReadValueSafe<T>(out T value, FastBufferWriter.ForNetworkSerializable unused = default) where T : INetworkSerializable, new() => ReadNetworkSerializable(out value);
    }

    /// <summary>
    /// These write plain fixed-size values, unlike Netcode, whose BytePacker uses a variable-length
    /// packed encoding.
    /// </summary>
    public static class BytePacker
    {
        public static void WriteValueBitPacked(FastBufferWriter writer, int value) => writer.WriteValueSafe(in value);
        public static void WriteValueBitPacked(FastBufferWriter writer, uint value) => writer.WriteValueSafe(in value);
        public static void WriteValueBitPacked(FastBufferWriter writer, ulong value) => writer.WriteValueSafe(in value);
        public static void WriteValueBitPacked(FastBufferWriter writer, long value) => writer.WriteValueSafe(in value);
        public static void WriteValueBitPacked(FastBufferWriter writer, short value) => writer.WriteValueSafe(in value);
        public static void WriteValueBitPacked(FastBufferWriter writer, ushort value) => writer.WriteValueSafe(in value);
    }

    public static class ByteUnpacker
    {
        public static void ReadValueBitPacked(FastBufferReader reader, out int value) => reader.ReadValueSafe(out value);
        public static void ReadValueBitPacked(FastBufferReader reader, out uint value) => reader.ReadValueSafe(out value);
        public static void ReadValueBitPacked(FastBufferReader reader, out ulong value) => reader.ReadValueSafe(out value);
        public static void ReadValueBitPacked(FastBufferReader reader, out long value) => reader.ReadValueSafe(out value);
        public static void ReadValueBitPacked(FastBufferReader reader, out short value) => reader.ReadValueSafe(out value);
        public static void ReadValueBitPacked(FastBufferReader reader, out ushort value) => reader.ReadValueSafe(out value);
    }
}
