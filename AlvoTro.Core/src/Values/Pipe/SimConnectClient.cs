using System.Buffers.Binary;
using System.IO.Pipes;

namespace AlvoTro.Core.Values.Pipe;

/// <summary>Connects SimConnect, and writes and reads what is said over it.</summary>
public sealed class SimConnectClient(Stream stream)
{
    public const string Pipe = @"Microsoft Flight Simulator\SimConnect";

    /// <summary>Connects to the simulator, instant once it is running, reporting when it is not.</summary>
    public static Stream? Connect()
    {
        NamedPipeClientStream pipe = new(".", Pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // The 200 ms wait is only felt when the simulator is not running.
            pipe.Connect(200); // Instant once the simulator is running, so how long it gives up is felt when it is not.
            return pipe;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            pipe.Dispose();
            return null;
        }
    }

    /// <summary>How many packets have been sent, which numbers the next one.</summary>
    uint _sent;

    /// <summary>Sends packets one at a time, so that two are never written at the same time.</summary>
    readonly object _sending = new();

    /// <summary>Sends a packet and expects no reply.</summary>
    public void Send(Packet packet)
    {
        lock (_sending)
        {
            // Numbering happens under the same lock as the write, so packets go out in the order
            // of their numbers.
            stream.Write(packet.Build(_sent++));
            stream.Flush();
        }
    }

    /// <summary>Reads the next message, reporting <c>null</c> once the simulator has closed the pipe.</summary>
    public async Task<Message?> ReceiveAsync(CancellationToken cancel)
    {
        byte[] header = new byte[12];
        if (!await Fill(header, cancel)) return null;
        int size = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A size smaller than the header or over 16 MiB is taken as a broken stream rather than
        // trusted for an allocation.
        if (size < header.Length || size > 16 * 1024 * 1024) throw new InvalidDataException($"SimConnect message of {size} bytes");
        byte[] body = new byte[size - header.Length];
        if (!await Fill(body, cancel)) return null;
        // The message kind is read from offset 8 of the header.
        return new Message(BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(8)), body);
    }
    async Task<bool> Fill(byte[] buffer, CancellationToken cancel)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = await stream.ReadAsync(buffer.AsMemory(read), cancel);
            // Zero bytes read means the pipe closed, even partway through a message.
            if (count == 0) return false;
            read += count;
        }
        return true;
    }
}
