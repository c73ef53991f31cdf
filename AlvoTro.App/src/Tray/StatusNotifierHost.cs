using Tmds.DBus.Protocol;

namespace AlvoTro.App.Tray;

/// <summary>
/// Whether a tray icon can be shown on this desktop: asks the StatusNotifierWatcher on the session
/// bus whether a StatusNotifierHost is registered, giving up after a timeout.
/// </summary>
public static class StatusNotifierHost
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);
    private const string Watcher = "org.kde.StatusNotifierWatcher";
    private const string WatcherPath = "/StatusNotifierWatcher";

    /// <summary>
    /// Address.Session may be null or empty when no session bus is configured, which the overload
    /// treats as no host.
    /// </summary>
    public static bool IsRegistered() => IsRegistered(Address.Session, DefaultTimeout);

    public static bool IsRegistered(string busAddress, TimeSpan timeout)
    {
        if (string.IsNullOrEmpty(busAddress))
        {
            return false;
        }
        try
        {
            // Run on the thread pool so the blocking Wait cannot deadlock on a caller's
            // synchronization context.
            var query = Task.Run(() => QueryAsync(busAddress));
            // On timeout the query keeps running in the background; its result is ignored.
            return query.Wait(timeout) && query.Result;
        }
        catch (Exception)
        {
            // An unanswered or failed bus counts as no host.
            return false;
        }
    }

    private static async Task<bool> QueryAsync(string busAddress)
    {
        // Disposing the connection ends it once the single property read returns or throws.
        using var connection = new Connection(busAddress);
        await connection.ConnectAsync().ConfigureAwait(false);
        return await connection.CallMethodAsync(
            CreateMessage(connection),
            static (Message message, object _) => message.GetBodyReader().ReadVariantValue().GetBool(),
            null).ConfigureAwait(false);
    }

    private static MessageBuffer CreateMessage(Connection connection)
    {
        using var writer = connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Watcher,
            path: WatcherPath,
            @interface: "org.freedesktop.DBus.Properties",
            member: "Get",
            signature: "ss",
            flags: MessageFlags.NoAutoStart);
        writer.WriteString(Watcher);
        writer.WriteString("IsStatusNotifierHostRegistered");
        return writer.CreateMessage();
    }
}
