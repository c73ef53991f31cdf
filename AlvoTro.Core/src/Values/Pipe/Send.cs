/*
 * Builds each SimConnect request as a Packet: each factory starts a Packet with its function
 * number, then appends the fields in the fixed order and widths the simulator reads.
 * PipeSimTransport passes these packets to SimConnectClient.Send, which sets each packet's length
 * and number. The constants are the data types, periods, flags and object kinds written into those
 * fields.
 */
namespace AlvoTro.Core.Values.Pipe;

/// <summary>The packets sent to SimConnect.</summary>
public static class Send
{
    /// <summary>
    /// Used for CAMERA STATE, read back as a 32-bit integer.
    /// </summary>
    public const uint Whole32 = 0x1;
    public const uint String256 = 0x9;             // SIMCONNECT_DATATYPE_STRING256
    public const uint PeriodSecond = 0x4;          // SIMCONNECT_PERIOD_SECOND
    /// <summary>
    /// Client data requests use this; flight data uses PeriodSecond instead.
    /// </summary>
    public const uint PeriodOnSet = 0x3;
    public const uint FlagDefault = 0x0;
    /// <summary>
    /// The transport asks with this for single floats and flight data, and with FlagDefault for
    /// whole text areas.
    /// </summary>
    public const uint FlagChanged = 0x1;
    public const uint Unused = 0xFFFFFFFF;
    public const uint UserAircraft = 0x0;          // SIMCONNECT_SIMOBJECT_TYPE_USER

    /// <summary>
    /// Packet.Text cuts the name to 256 bytes or fills the rest with zeros; the transport sends
    /// this first on each connection.
    /// </summary>
    public static Packet Open(string application) =>
        new Packet(1)                                // SimConnectOpen
        .Text(application, 256)
        .U32(0)
        .Byte(0)
        .Text("RS", 3)
        .U32(12)
        .U32(2)
        .U32(282174)
        .U32(999);

    /// <summary>
    /// Name and unit each take a fixed 256 bytes, so longer text is cut off.
    /// </summary>
    public static Packet AddToDataDefinition(uint definition, string name, string unit, uint type) =>
        new Packet(0xC)                             // AddToDataDefinition
        .U32(definition)
        .Text(name, 256)
        .Text(unit, 256)
        .U32(type)
        .F32(0)                                     // epsilon
        .U32(Unused);

    public static Packet RequestDataOnSimObject(uint request, uint definition, uint period, uint flags) =>
        new Packet(0xE)                             // RequestDataOnSimObject
        .U32(request)
        .U32(definition)
        .U32(UserAircraft)
        .U32(period)
        .U32(flags)
        .U32(0)                                     // origin
        .U32(0)                                     // interval
        .U32(0);                                    // limit: until cleared

    /// <summary>
    /// The area number is the position PipeSimTransport first listed the name at.
    /// </summary>
    public static Packet MapClientDataNameToId(string name, uint area) =>
        new Packet(0x37)                             // MapClientDataNameToID
        .Text(name, 256)
        .U32(area);

    public static Packet CreateClientData(uint area, uint size) =>
        new Packet(0x38)                             // CreateClientData
        .U32(area)
        .U32(size)
        .U32(0);                                    // no flags

    public static Packet AddToClientDataDefinition(uint definition, uint offset, uint size) =>
        new Packet(0x39)                             // AddToClientDataDefinition
        .U32(definition)
        .U32(offset)
        .U32(size)
        .F32(0)                                     // epsilon
        .U32(0);

    /// <summary>
    /// The request number is the position in the transport's request list, which is how a reply is
    /// matched back to its area and index.
    /// </summary>
    public static Packet RequestClientData(uint area, uint request, uint definition, uint period, uint flags) =>
        new Packet(0x3B)                             // RequestClientData
        .U32(area)
        .U32(request)
        .U32(definition)
        .U32(period)
        .U32(flags)
        .U32(0)                                     // no origin
        .U32(0)                                     // every cycle
        .U32(0);                                    // until cleared

    /// <summary>
    /// The byte count is written just before the bytes themselves.
    /// </summary>
    public static Packet SetClientData(uint area, uint definition, ReadOnlySpan<byte> data) =>
        new Packet(0x3C)                             // SetClientData
        .U32(area)
        .U32(definition)
        .U32(0)                                     // no flags
        .U32(1)
        .U32((uint)data.Length)
        .Bytes(data);
}
