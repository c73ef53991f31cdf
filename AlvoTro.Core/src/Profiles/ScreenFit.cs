namespace AlvoTro.Core.Profiles;

/// <summary>Keeps a panel on the screens there are, so none is left where it cannot be reached.</summary>
public static class ScreenFit
{
    /// <summary>
    /// The bounds moved, and shrunk where larger, to lie wholly on the screen they overlap most, or
    /// on the first screen when they overlap none or are not finite; unchanged when no screen is known.
    /// </summary>
    public static PanelBounds Onto(PanelBounds bounds, IReadOnlyList<PanelBounds> screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        if (screens.Count == 0) return bounds;
        // MaxBy keeps the first of equals, so bounds that overlap no screen go to the first one.
        var screen = bounds.IsFinite ? screens.MaxBy(s => Overlap(bounds, s))! : screens[0];
        // A coordinate that is not finite takes the screen's own.
        var width = Math.Min(double.IsFinite(bounds.Width) ? bounds.Width : screen.Width, screen.Width);
        var height = Math.Min(double.IsFinite(bounds.Height) ? bounds.Height : screen.Height, screen.Height);
        var left = double.IsFinite(bounds.Left) ? bounds.Left : screen.Left;
        var top = double.IsFinite(bounds.Top) ? bounds.Top : screen.Top;
        return new PanelBounds(
            Math.Clamp(top, screen.Top, screen.Top + screen.Height - height),
            Math.Clamp(left, screen.Left, screen.Left + screen.Width - width),
            width,
            height);
    }

    private static double Overlap(PanelBounds a, PanelBounds b) =>
        Math.Max(0, Math.Min(a.Left + a.Width, b.Left + b.Width) - Math.Max(a.Left, b.Left))
        * Math.Max(0, Math.Min(a.Top + a.Height, b.Top + b.Height) - Math.Max(a.Top, b.Top));
}
