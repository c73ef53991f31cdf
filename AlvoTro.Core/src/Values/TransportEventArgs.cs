namespace AlvoTro.Core.Values;

/// <summary>The aircraft's title and the camera state, as the simulator reports them.</summary>
public sealed class FlightDataEventArgs(string title, int cameraState) : EventArgs
{
    public string Title { get; } = title;
    public int CameraState { get; } = cameraState;
}

/// <summary>Text that arrived in a client data area.</summary>
public sealed class TextReceivedEventArgs(string area, string text) : EventArgs
{
    public string Area { get; } = area;
    public string Text { get; } = text;
}

/// <summary>One float of a client data area, named by the index it was listened to under.</summary>
public sealed class FloatReceivedEventArgs(string area, int index, float value) : EventArgs
{
    public string Area { get; } = area;
    public int Index { get; } = index;
    public float Value { get; } = value;
}
