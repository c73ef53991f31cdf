// Stand-in for the desktop's tray host (a panel that shows tray icons): a StatusNotifierWatcher on
// the session bus that says a host is registered and takes the items that register, so that the
// program finds a tray here. It shows no icon. Run it inside dbus-run-session, before the program.
using Tmds.DBus.Protocol;

const string WatcherName = "org.kde.StatusNotifierWatcher";
using var connection = new Connection(Address.Session ?? throw new InvalidOperationException("No session bus: run under dbus-run-session."));
await connection.ConnectAsync();
connection.AddMethodHandler(new Watcher());
await connection.CallMethodAsync(RequestName(connection, WatcherName));
Console.WriteLine($"TrayHost: {WatcherName} is on the session bus");
await Task.Delay(Timeout.Infinite);

static MessageBuffer RequestName(Connection connection, string name)
{
    using var writer = connection.GetMessageWriter();
    writer.WriteMethodCallHeader("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus", "RequestName", "su");
    writer.WriteString(name);
    writer.WriteUInt32(0);
    return writer.CreateMessage();
}

/// <summary>The watcher's object: registrations are taken and printed, and a host is always there.</summary>
sealed class Watcher : IMethodHandler
{
    public string Path => "/StatusNotifierWatcher";

    public bool RunMethodHandlerSynchronously(Message message) => true;

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var request = context.Request;
        var reader = request.GetBodyReader();
        switch (request.InterfaceAsString, request.MemberAsString)
        {
            case ("org.kde.StatusNotifierWatcher", "RegisterStatusNotifierItem"):
                Console.WriteLine($"TrayHost: {request.MemberAsString} {reader.ReadString()} from {request.SenderAsString}");
                using (var writer = context.CreateReplyWriter(null)) context.Reply(writer.CreateMessage());
                break;
            case ("org.freedesktop.DBus.Properties", "Get"):
                reader.ReadString();
                var property = reader.ReadString();
                using (var writer = context.CreateReplyWriter("v"))
                {
                    if (property == "IsStatusNotifierHostRegistered") writer.WriteVariantBool(true);
                    else { context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", property); break; }
                    context.Reply(writer.CreateMessage());
                }
                break;
            default:
                context.ReplyError("org.freedesktop.DBus.Error.UnknownMethod", request.MemberAsString);
                break;
        }
        return ValueTask.CompletedTask;
    }
}
