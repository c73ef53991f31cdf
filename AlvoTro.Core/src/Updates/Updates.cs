namespace AlvoTro.Core.Updates;

/// <summary>The update state the pane shows, and the checks behind it.</summary>
/// <remarks>
/// A downloaded update is only installed when the user restarts or quits, and never
/// while a flight is active.
/// </remarks>
public sealed class Updates
{
    /// <summary>How often the feed is meant to be checked.</summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(5);

    /// <summary>How long further checks are skipped once an update is waiting.</summary>
    public static readonly TimeSpan RecheckEvery = TimeSpan.FromHours(1);

    private readonly IUpdateEngine _engine;
    private readonly string _current;
    private readonly Action<UpdateState> _onChange;
    private readonly Func<DateTimeOffset> _now;

    private string? _ready;
    private bool _flying;
    private DateTimeOffset? _checkedAt;

    public Updates(
        IUpdateEngine engine,
        string current,
        Action<UpdateState>? onChange = null,
        Func<DateTimeOffset>? now = null)
    {
        _engine = engine;
        _current = current;
        _onChange = onChange ?? (_ => { });
        _now = now ?? (() => DateTimeOffset.UtcNow);
        // The engine reports a finished download here; from then on the update waits for restart
        // or quit.
        engine.Downloaded += version =>
        {
            _ready = version;
            _onChange(State());
        };
    }

    /// <summary>Check the feed, unless an update is already waiting and a check went not long ago.</summary>
    public Task Check(string feed)
    {
        // Only skips while an update is waiting; with none waiting every call checks, however
        // recent the last one.
        if (_ready is not null && _checkedAt is { } at && _now() - at < RecheckEvery)
            return Task.CompletedTask;
        // Stamped before the check runs, so a failed check still counts as recent.
        _checkedAt = _now();
        return Quietly(feed);
    }

    /// <summary>
    /// The last flag is true only when an update waits and a flight blocks installing it.
    /// </summary>
    public UpdateState State() => new(_current, _ready, _ready is not null && _flying);

    /// <summary>Whether a sim session is running; installing then would end it.</summary>
    public void SetFlightActive(bool flying)
    {
        // Unchanged values raise no change notice.
        if (_flying == flying)
            return;
        _flying = flying;
        _onChange(State());
    }

    /// <summary>True when there is a downloaded update and no flight is active.</summary>
    public bool InstallOnQuit => _ready is not null && !_flying;

    /// <summary>
    /// The user asked: install the update and start again. False when there is nothing
    /// to install.
    /// </summary>
    public bool Restart()
    {
        if (!InstallOnQuit)
            return false;
        // Install is reached only through InstallOnQuit, so it never runs during a flight.
        _engine.Install(relaunch: true);
        return true;
    }

    /// <summary>Install the downloaded update without starting again — called on exit.</summary>
    public bool Quit()
    {
        if (!InstallOnQuit)
            return false;
        _engine.Install(relaunch: false);
        return true;
    }

    // A failed check is swallowed; the next check tries again.
    private async Task Quietly(string feed)
    {
        // CancellationToken.None: a check started is not cut short.
        try { await _engine.CheckAsync(feed, CancellationToken.None); }
        catch { }
    }
}
