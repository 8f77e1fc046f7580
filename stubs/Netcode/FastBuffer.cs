// Stand-in for Unity Netcode for GameObjects' FastBufferWriter and FastBufferReader: real bytes in
// a managed array, values in the machine's own byte order (host and clients share the machine).
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;

namespace Unity.Netcode
{
    /// <summary>Starts at its size and grows up to its max size; writing past that throws.</summary>
    public sealed class FastBufferWriter : IDisposable
    {
        private byte[] _data;
        private readonly int _maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            _data = new byte[size];
            _maxSize = Math.Max(size, maxSize);
        }

        public int Length { get; private set; }

        public void Dispose() => _data = null;

        public byte[] ToArray()
        {
            if (_data == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            return _data.AsSpan(0, Length).ToArray();
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged => MemoryMarshal.Write(Reserve(Unsafe.SizeOf<T>()), in value);

        /// <summary>The length in characters, then two bytes a character (or one, cut to 8 bits).</summary>
        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            WriteValueSafe(s.Length);
            if (!oneByteChars)
            {
                MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(Reserve(s.Length * 2));
                return;
            }
            Span<byte> dest = Reserve(s.Length);
            for (int i = 0; i < s.Length; i++)
                dest[i] = (byte)s[i];
        }

        /// <summary>Raw bytes, no length: the reader must know how many to take.</summary>
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            ReadOnlySpan<byte> source = value.AsSpan(offset, size);
            source.CopyTo(Reserve(size));
        }

        private Span<byte> Reserve(int count)
        {
            if (_data == null) throw new ObjectDisposedException(nameof(FastBufferWriter));
            if (count > _maxSize - Length)
                throw new OverflowException($"Writing {count} bytes at {Length} goes past the buffer's max size of {_maxSize}");
            if (Length + count > _data.Length)
                Array.Resize(ref _data, (int)Math.Min(_maxSize, Math.Max(Length + count, 2L * _data.Length)));
            Span<byte> span = _data.AsSpan(Length, count);
            Length += count;
            return span;
        }
    }

    /// <summary>Reads back what a FastBufferWriter wrote, in the same order; reading past the end throws.</summary>
    public sealed class FastBufferReader : IDisposable
    {
        private readonly byte[] _data;

        internal FastBufferReader(byte[] data) => _data = data ?? throw new ArgumentNullException(nameof(data));

        public int Length => _data.Length;
        internal int Position { get; private set; }

        public void Dispose() { }

        public void ReadValueSafe<T>(out T value) where T : unmanaged => value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out int length);
            int charSize = oneByteChars ? 1 : 2;
            // The length comes off the wire, so it is checked before anything is allocated.
            if (length < 0 || length > (_data.Length - Position) / charSize)
                throw new OverflowException($"A string of {length} characters runs past the end of the buffer");
            ReadOnlySpan<byte> bytes = Take(length * charSize);
            // Latin-1 turns each byte into the character of the same code.
            s = oneByteChars ? Encoding.Latin1.GetString(bytes) : new string(MemoryMarshal.Cast<byte, char>(bytes));
        }

        /// <summary>Copies the next size bytes into value, starting at offset.</summary>
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Span<byte> dest = value.AsSpan(offset, size);
            Take(size).CopyTo(dest);
        }

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > _data.Length - Position)
                throw new OverflowException($"Reading {count} bytes at {Position} goes past the end of a {_data.Length}-byte buffer");
            ReadOnlySpan<byte> span = _data.AsSpan(Position, count);
            Position += count;
            return span;
        }
    }
}
