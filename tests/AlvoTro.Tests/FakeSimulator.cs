/*
 * Plays the simulator's side of the connection as an in-memory stream. Bytes the program writes
 * are gathered into whole packets and dispatched by function code, while answers are framed and
 * queued on a channel that ReadAsync hands out in whatever sizes the client asks for. The area
 * names and data requests the program registers are kept, so Float and the module's handshake
 * answer can be sent to the request that listens for them. Write and Listens share a lock over
 * these tables.
 */
using System.Buffers.Binary;
using System.Text;
using System.Threading.Channels;

namespace AlvoTro.Tests;

/// <summary>
/// The simulator's end of the pipe, in memory: it reads the packets written to it and answers as
/// the simulator and the MobiFlight module do.
/// </summary>
public sealed class FakeSimulator(bool answersModule = true) : Stream
{
    /// <summary>
    /// Unbounded, so Reply never blocks; each entry is one whole framed message.
    /// </summary>
    private readonly Channel<byte[]> _replies = Channel.CreateUnbounded<byte[]>();
    private readonly Dictionary<uint, string> _areas = [];
    /// <summary>
    /// Keyed by request ID, holding the area name and the definition the program asked for.
    /// </summary>
    private readonly Dictionary<uint, (string Area, uint Definition)> _requests = [];
    private byte[] _pending = [];
    private readonly object _gate = new();

    /// <summary>Each text the program set in a client data area.</summary>
    public List<(string Area, string Text)> Texts { get; } = [];

    /// <summary>
    /// Polls every 10 ms for up to 500 tries, about five seconds, then asserts, so a condition that
    /// never holds fails the test.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var wait = 0; wait < 500 && !condition(); wait++) await Task.Delay(10);
        Assert.True(condition());
    }

    public void Flight(string title, int cameraState)
    {
        // The body has 28 bytes before a 256-byte title field, which is followed by the 4-byte
        // camera state.
        var body = new byte[12 + 16 + 256 + 4];
        BinaryPrimitives.WriteUInt32LittleEndian(body, 0x1a90);
        Encoding.Latin1.GetBytes(title).CopyTo(body, 28);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(28 + 256), cameraState);
        Reply(8, body);
    }

    /// <summary>Sends the float the program listens to under that index of the area.</summary>
    public void Float(string area, int index, float value)
    {
        var data = new byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(data, value);
        // Index i is matched as definition i + 1, so index 0 goes to the request made with
        // definition 1.
        ClientData(_requests.First(request => request.Value == (area, (uint)(index + 1))).Key, data);
    }

    public bool Listens(string area, int index) { lock (_gate) return _requests.ContainsValue((area, (uint)(index + 1))); }

    public void Quit() => Reply(3, new byte[4]);

    private void ClientData(uint request, byte[] data)
    {
        // A client-data body has its request ID at offset 0 and the data from offset 28.
        var body = new byte[28 + data.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(body, request);
        data.CopyTo(body, 28);
        Reply(0x10, body);
    }

    private void Reply(uint kind, byte[] body)
    {
        // Each answer is framed with its total length at offset 0 and its kind at offset 8, and
        // the body starts at offset 12.
        var message = new byte[12 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(8), kind);
        body.CopyTo(message, 12);
        _replies.Writer.TryWrite(message);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        lock (_gate)
        {
            _pending = [.. _pending, .. buffer.AsSpan(offset, count)];
            // A packet is handled only once its 16-byte header and its full declared size have
            // arrived; any remainder waits for the next Write.
            while (_pending.Length >= 16 && BinaryPrimitives.ReadInt32LittleEndian(_pending) is var size && _pending.Length >= size)
            {
                // Only the low 16 bits of the ID field are used as the function code, and the body
                // follows the 16-byte header.
                Receive(BinaryPrimitives.ReadUInt32LittleEndian(_pending.AsSpan(8)) & 0xFFFF, _pending[16..size]);
                _pending = _pending[size..];
            }
        }
    }

    private void Receive(uint function, byte[] body)
    {
        uint U32(int offset) => BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(offset));
        switch (function)
        {
            case 0x1: // Open
                Reply(2, new byte[256]);
                break;
            case 0x37: // MapClientDataNameToID
                // The name fills a 256-byte field padded with nulls, and the area ID comes after
                // it.
                _areas[U32(256)] = Encoding.Latin1.GetString(body, 0, 256).TrimEnd('\0');
                break;
            case 0x3B: // RequestClientData
                // The area ID is read at 0, the request ID at 4 and the definition at 8; the area
                // has to be mapped first, or the lookup throws.
                _requests[U32(4)] = (_areas[U32(0)], U32(8));
                break;
            case 0x3C: // SetClientData
                var text = Encoding.ASCII.GetString(body[20..]).TrimEnd('\0');
                Texts.Add((_areas[U32(0)], text));
                // The handshake answer goes to the request on MobiFlight.Response with definition
                // 0; a FakeSimulator made with false leaves it unanswered.
                if (answersModule && text == "MF.Clients.Add.AlvoTro")
                {
                    var data = new byte[1024];
                    Encoding.ASCII.GetBytes("MF.Clients.Add.AlvoTro.Finished").CopyTo(data, 0);
                    ClientData(_requests.First(request => request.Value == ("MobiFlight.Response", 0u)).Key, data);
                }
                break;
        }
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancel = default)
    {
        // The client asks for a header, then a body: a message is handed out in the pieces asked for.
        if (_leftover.Length == 0)
        {
            // Returns 0, marking the end of the stream, once Dispose has completed the channel and
            // the queue is empty.
            if (!await _replies.Reader.WaitToReadAsync(cancel)) return 0;
            _leftover = await _replies.Reader.ReadAsync(cancel);
        }
        var count = Math.Min(buffer.Length, _leftover.Length);
        _leftover.AsSpan(0, count).CopyTo(buffer.Span);
        _leftover = _leftover[count..];
        return count;
    }

    private byte[] _leftover = [];

    protected override void Dispose(bool disposing)
    {
        // Completing the writer ends any ReadAsync that is still waiting for an answer.
        _replies.Writer.TryComplete();
        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
