namespace AlvoTro.Core.Profiles;

/// <summary>An on-screen rectangle a panel is placed in, in device-independent pixels.</summary>
public readonly record struct PanelBounds(double Top, double Left, double Width, double Height)
{
    /// <summary>True when no coordinate is infinite or NaN, so the rectangle has usable bounds.</summary>
    public bool IsFinite
        => double.IsFinite(Top) && double.IsFinite(Left) && double.IsFinite(Width)
           && double.IsFinite(Height);
}
