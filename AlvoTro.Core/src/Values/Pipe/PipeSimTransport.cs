using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;

namespace AlvoTro.Core.Values.Pipe;

/// <summary>Reads and writes the simulator through its pipe; only answers the simulator spoke on Windows.</summary>
public sealed class PipeSimTransport : ISimTransport
{
    public event EventHandler? Opened;
    public const int TextSize = 0x400;
    public event EventHandler? Dropped;
    public event EventHandler? Quit;
    public event EventHandler<FlightDataEventArgs>? FlightDataReceived;
    public event EventHandler<TextReceivedEventArgs>? TextReceived;
    public event EventHandler<FloatReceivedEventArgs>? FloatReceived;
    const uint TextDefinition = 0x0;
    const uint FlightDefinition = 0x1a90;
    const uint FlightRequest = 0x1a90;
    readonly Func<Stream?> _connect;
    Stream? _stream;
    SimConnectClient? _client;
    /// <summary>
    /// Forget advances this number, and each reading task carries the number it started under.
    /// </summary>
    int _link; // One per connection, so a reading task left behind by one connection cannot answer for a later one.
    readonly object _gate = new();
    // Shared SimConnect client data areas and the definitions mapped to them.
    readonly List<string> _areas = [];
    readonly HashSet<uint> _definitions = [];
    // What each request asked for; its position is the id it was sent as.
    readonly List<(string Area, int Index)> _requests = [];

    /// <summary>
    /// A connect function can be passed in to stand in for the pipe; by default the real pipe is
    /// tried.
    /// </summary>
    public PipeSimTransport(Func<Stream?>? connect = null) => _connect = connect ?? SimConnectClient.Connect;

    /// <summary>Connects to the simulator, and reports whether it answered.</summary>
    /// <remarks><see cref="Opened"/> only follows once the simulator has answered the greeting.</remarks>
    public bool TryOpen()
    {
        // Any earlier connection is dropped first, so its reading task stops answering and its
        // areas and requests are forgotten.
        Close();
        Stream? stream = _connect();
        if (stream is null) return false;
        SimConnectClient client;
        int link;
        lock (_gate)
        {
            _stream = stream;
            client = _client = new SimConnectClient(stream);
            // The reading task is handed this number so that, once another connection replaces
            // this one, its messages are ignored.
            link = _link;
            try
            {
                client.Send(Send.Open("AlvoTro"));
            }
            catch (IOException)
            {
                // A greeting that cannot be written leaves nothing worth keeping, so the stream is
                // closed and no reading task is started.
                Forget();
                return false;
            }
        }
        // Reading runs outside the lock, since it waits on the pipe for as long as the connection
        // lasts.
        _ = Task.Run(() => Read(client, link));
        return true;
    }
    public void Close()
    {
        lock (_gate) Forget();
    }
    public void SendText(string area, string text)
    {
        Call(client =>
        {
            ArgumentNullException.ThrowIfNull(text);

            // The last byte always stays zero, ending the text.
            byte[] data = new byte[TextSize];
            // Characters outside ASCII are written as a substitute byte; text longer than TextSize
            // - 1 characters is cut.
            Encoding.ASCII.GetBytes(text, 0, Math.Min(text.Length, TextSize - 1), data, 0);
            // The area is named and the text definition declared on first use, before the data
            // that relies on them is sent.
            client.Send(Send.SetClientData(Area(client, area), Definition(client, TextDefinition, 0, TextSize), data));
        });
    }

    /// <summary>
    /// Text listens under index -1, which cannot clash with a float index.
    /// </summary>
    public void ListenText(string area) => Listen(area, -1);
    public void ListenFloat(string area, int index) => Listen(area, index);

    /// <summary>Listens to the whole area when <paramref name="index"/> is negative, and to a single float otherwise.</summary>
    void Listen(string area, int index)
    {
        Call(client =>
        {
            if (_requests.Contains((area, index))) return; // Already listening to this: asked for twice, it would get the data twice.

            // A float is alone in its own definition, so the simulator sends back four bytes rather than the whole area.
            uint definition = index < 0 ? Definition(client, TextDefinition, 0, TextSize) : Definition(client, (uint)(index + 1), (uint)(index * 4), 4);
            // The request's id is its position in this list, so entries are only ever added until
            // Forget clears them.
            _requests.Add((area, index));
            // Floats are sent only when they change; text is sent on every set, so the same text
            // sent twice is still heard.
            client.Send(Send.RequestClientData(Area(client, area), (uint)_requests.Count - 1, definition, Send.PeriodOnSet, index >= 0 ? Send.FlagChanged : Send.FlagDefault));
        });
    }

    /// <summary>Numbers an area of shared client data.</summary>
    /// <remarks>Each area is numbered by the position it was first named at.</remarks>
    uint Area(SimConnectClient client, string name)
    {
        int index = _areas.IndexOf(name);
        if (index < 0)
        {
            index = _areas.Count;
            _areas.Add(name);
            // The area is mapped before its number is returned, so no later packet uses a number
            // the simulator does not know yet.
            client.Send(Send.MapClientDataNameToId(name, (uint)index));
        }
        return (uint)index;
    }

    /// <summary>Declares how a part of an area is to be sent, and numbers it.</summary>
    uint Definition(SimConnectClient client, uint id, uint offset, uint size)
    {
        // A definition is declared once per connection; later uses with another offset or size
        // keep the first declaration.
        if (_definitions.Add(id)) client.Send(Send.AddToClientDataDefinition(id, offset, size));
        return id;
    }

    /// <summary>Sends to the simulator, if there is one, ignoring a broken link.</summary>
    void Call(Action<SimConnectClient> call)
    {
        // The lock keeps sends in step with Forget, so nothing is written to a client that has
        // just been dropped.
        lock (_gate)
        {
            SimConnectClient? client = _client;
            if (client is null) return;
            try
            {
                call(client);
            }
            catch (Exception exception) when (exception is IOException or ObjectDisposedException)
            { }
        }
    }

    /// <summary>Closes the connection in hand and forgets what was set up on it.</summary>
    void Forget()
    {
        _link++; // The one in hand no longer answers for anything.
        _stream?.Dispose();
        _stream = null;
        _client = null;
        _areas.Clear();
        _definitions.Clear();
        _requests.Clear();
    }

    /// <summary>Whether <paramref name="link"/> is still the connection in hand.</summary>
    bool Current(int link)
    {
        lock (_gate) return link == _link;
    }

    /// <summary>Receives what the simulator sends, until it closes or the pipe breaks.</summary>
    async Task Read(SimConnectClient client, int link)
    {
        try
        {
            while (await client.ReceiveAsync(CancellationToken.None).ConfigureAwait(false) is { } message)
            {
                // A reading task left behind by an earlier connection stops at its next message
                // without raising anything.
                if (!Current(link)) return;
                switch (message.Kind)
                {
                    case 2: // Open
                        // Flight data is asked for only after the simulator has answered the
                        // greeting.
                        RequestFlightData(client);
                        Opened?.Invoke(this, EventArgs.Empty);
                        break;
                    case 3: // Quit
                        Quit?.Invoke(this, EventArgs.Empty);
                        return; // Nothing more will ever be sent.
                    case 8: // Data received
                        // The body must hold the 12-byte header, 16 more bytes, the 256-byte title
                        // and the 4-byte camera state before either is read.
                        if (message.Body.Length >= 12 + 16 + 256 + 4 && message.U32(0) == FlightDefinition)
                            FlightDataReceived?.Invoke(this, new FlightDataEventArgs(Text(message.Body.AsSpan(12 + 16, 256)), BinaryPrimitives.ReadInt32LittleEndian(message.Body.AsSpan(12 + 16 + 256))));
                        break;
                    case 0x10: // Client data received
                        // Client data starts 28 bytes into the body, after the same header as
                        // flight data.
                        if (message.Body.Length >= 12 + 16) Receive(message.U32(0), message.Body.AsSpan(12 + 16));
                        break;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidDataException) { }
        // Dropped is not raised after Quit, nor for a connection already replaced.
        if (Current(link)) Dropped?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Asks, once the simulator has answered the greeting, for the aircraft's title and camera state.</summary>
    /// <remarks>They are sent at most once a second, and only when they change.</remarks>
    void RequestFlightData(SimConnectClient client)
    {
        Call(_ =>
        {
            client.Send(Send.AddToDataDefinition(FlightDefinition, "TITLE", "", Send.String256));
            client.Send(Send.AddToDataDefinition(FlightDefinition, "CAMERA STATE", "Enum", Send.Whole32));
            client.Send(Send.RequestDataOnSimObject(FlightRequest, FlightDefinition, Send.PeriodSecond, Send.FlagChanged));
        });
    }

    /// <summary>Hands on what a request asked for.</summary>
    void Receive(uint id, ReadOnlySpan<byte> data)
    {
        (string Area, int Index) request;
        lock (_gate)
        {
            // An id left from a cleared list, or one never sent, is ignored.
            if (id >= _requests.Count) return;        // A request no longer in hand.
            request = _requests[(int)id];
        }
        // Events are raised outside the lock, so a handler may send or listen without blocking the
        // reading task.
        if (request.Index < 0) TextReceived?.Invoke(this, new TextReceivedEventArgs(request.Area, Text(data)));
        else if(data.Length >=4) FloatReceived?.Invoke(this, new FloatReceivedEventArgs(request.Area, request.Index, BinaryPrimitives.ReadSingleLittleEndian(data)));
    }

    static string Text(ReadOnlySpan<byte> bytes)
    {
        // Text ends at the first zero byte, or at the end of the data when it has none.
        int terminator = bytes.IndexOf((byte)0);
        return Encoding.Latin1.GetString(terminator < 0 ? bytes : bytes[..terminator]);
    }
}
