namespace AlvoTro.Core.Profiles;

/// <summary>
/// Collects changes to panel settings and saves them together once they stop coming.
/// </summary>
/// <remarks>
/// Each change restarts the quiet time, so a drag makes one write rather than one at
/// every step. A write can fail, and then the changes are kept for the next one.
/// </remarks>
public sealed class LayoutSaver
{
    private readonly ProfileStore _store;
    private readonly Func<Action, IDisposable> _delay;
    private IDisposable? _waiting;

    // The latest settings per panel, until they are written.
    private readonly Dictionary<Guid, PanelSettings> _pending = [];

    /// <param name="delay">Waits, calls back once, and stops waiting when disposed.</param>
    public LayoutSaver(ProfileStore store, Func<Action, IDisposable> delay)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(delay);
        _store = store;
        _delay = delay;
    }

    /// <summary>The changes could not be written; they are tried again on the next flush.</summary>
    public event EventHandler<string>? Failed;

    /// <summary>The pending changes were written.</summary>
    public event EventHandler? Saved;

    /// <summary>Whether there is a change that has not been recorded yet.</summary>
    public bool HasPending => _pending.Count > 0;

    /// <summary>Note the new settings of one panel, to be saved after a quiet time.</summary>
    public void Record(Guid panelId, PanelSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only the newest settings per panel are kept; earlier ones for the same panel are
        // replaced.
        _pending[panelId] = settings;
        // Cancelling the previous wait is what restarts the quiet time.
        _waiting?.Dispose();
        _waiting = _delay(Flush);
    }

    /// <summary>Writes pending changes now, rather than when the quiet time passes.</summary>
    public void Flush()
    {
        // Cancels a pending timed flush so a manual flush is not followed by an empty second one.
        _waiting?.Dispose();
        _waiting = null;
        if (_pending.Count == 0)
            return;
        try
        {
            // The pending set is copied and cleared before writing, so changes recorded during the
            // write are kept apart.
            var geometry = new Dictionary<Guid, PanelSettings>(_pending);
            _pending.Clear();
            try { _store.UpdatePanels(geometry); }
            catch
            {
                // The write failed: keep what was noted, unless a newer change came in,
                // so the next flush tries again.
                foreach (var (panelId, settings) in geometry)
                    _pending.TryAdd(panelId, settings);
                throw;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Failed?.Invoke(this, ex.Message);
            return;
        }
        Saved?.Invoke(this, EventArgs.Empty);
    }
}
