namespace AlvoTro.App.Gauges;

/// <summary>A gauge a panel can show: the id profiles.json names it by, and the control drawing it.</summary>
public sealed record Gauge(string Id, string Name, Func<TriplePressureIndicator> Create);

/// <summary>The gauges this build knows; a panel naming another is not opened.</summary>
public static class GaugeCatalogue
{
    public static IReadOnlyList<Gauge> All { get; } =
    [
        new Gauge("alvotro-triple-pressure", "Triple pressure indicator", () => new TriplePressureIndicator()),
    ];
}
