using System.Buffers.Binary;

namespace AlvoTro.Core.Values.Pipe;

/// <summary>A message the simulator sent: its kind and the bytes after the 12-byte header.</summary>
public sealed record Message(uint Kind, byte[] Body)
{
    /// <summary>The little-endian unsigned integer at <paramref name="offset"/> of the body.</summary>
    public uint U32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(Body.AsSpan(offset));
}
