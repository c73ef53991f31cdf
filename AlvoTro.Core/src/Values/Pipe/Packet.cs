using System.Buffers.Binary;
using System.Text;

namespace AlvoTro.Core.Values.Pipe;

/// <summary>A SimConnect packet.</summary>
public sealed class Packet
{
    public const uint Protocol = 0x6;
    readonly List<byte> _bytes = [];

    /// <summary>Writes the identity of the packet, whose length is not yet known.</summary>
    /// <param name="function">The function being called.</param>
    public Packet(uint function) => U32(0u).U32(Protocol).U32(0xF0000000u | function).U32(0u);

    /// <summary>Writes an unsigned 32-bit integer.</summary>
    public Packet U32(uint value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(uint)];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
        _bytes.AddRange(buffer);
        return this;
    }

    /// <summary>Writes a 32-bit number.</summary>
    public Packet F32(float value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(float)];
        BinaryPrimitives.WriteSingleLittleEndian(buffer, value);
        _bytes.AddRange(buffer);
        return this;
    }

    /// <summary>Writes a byte.</summary>
    public Packet Byte(byte value)
    {
        _bytes.Add(value);
        return this;
    }

    /// <summary>Writes a string under <paramref name="length"/> bytes, fitted with zeros.</summary>
    public Packet Text(string value, int length)
    {
        // The field is always exactly length bytes: longer text is cut, shorter text is padded
        // with zeros, so a full-length text has no terminating zero.
        byte[] bytes = new byte[length];
        // Latin-1 maps each character to one byte, so characters above 255 become a substitute
        // byte rather than widening the field.
        byte[] encoded = Encoding.Latin1.GetBytes(value);
        encoded.AsSpan(0, Math.Min(encoded.Length, length)).CopyTo(bytes);
        _bytes.AddRange(bytes);
        return this;
    }

    /// <summary>Writes bytes as they are.</summary>
    public Packet Bytes(ReadOnlySpan<byte> value)
    {
        _bytes.AddRange(value);
        return this;
    }

    /// <summary>The packet as bytes, carrying its length and the number it is sent with.</summary>
    public byte[] Build(uint number)
    {
        // Build copies the bytes, so one packet can be built again with another number without the
        // two results sharing storage.
        byte[] result = [.. _bytes];
        BinaryPrimitives.WriteUInt32LittleEndian(result, (uint)result.Length);
        // Offset 12 holds the packet's number.
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(12), number);
        return result;
    }
}
