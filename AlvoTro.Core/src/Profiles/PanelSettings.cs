using System;

namespace AlvoTro.Core.Profiles;

/// <summary>
/// One panel: where it sits on screen, its size, and how its window behaves.
/// </summary>
public sealed record PanelSettings(
    double Top, double Left, double Width, double Height,
    bool HideTitleBar, bool AlwaysOnTop, bool Locked)
{
    /// <summary>The smallest a panel's window may be on either axis, in device-independent pixels.</summary>
    public const double MinimumSide = 50;

    /// <summary>
    /// Where a panel is presented when no placement has been stored for it yet.
    /// </summary>
    public static PanelSettings Default { get; } = new(
        0, 0, 300, 300,
        HideTitleBar: false, AlwaysOnTop: false, Locked: false);

    /// <summary>Where the panel sits and how it is sized, as one rectangle.</summary>
    /// <remarks>
    /// Kept as a named type rather than returned as a tuple so the fields carry names.
    /// </remarks>
    public PanelBounds Bounds => new(Top, Left, Width, Height);

    /// <summary>A copy of these settings placed at <paramref name="bounds"/>.</summary>
    /// <remarks>
    /// Width and height are raised to at least <see cref="MinimumSide"/>. Every other field is kept as it is,
    /// so the panel's chrome, pinning and lock are untouched.
    /// </remarks>
    public PanelSettings WithBounds(PanelBounds bounds)
        => this with
       {
           Top = bounds.Top,
           Left = bounds.Left,
           Width = Math.Max(bounds.Width, MinimumSide),
           Height = Math.Max(bounds.Height, MinimumSide),
       };

    /// <summary>True when the panel has a finite position and a finite, positive size.</summary>
    internal bool HasValidSize
        => double.IsFinite(Top) && double.IsFinite(Left)
                                && double.IsFinite(Width) && Width > 0
                                && double.IsFinite(Height) && Height > 0;
}
