// Stand-in for the host's logger: each message is a line on the standard output, with its level.
namespace CFIT.AppLogger;

public static class Logger
{
    public static void Information(string message) => Console.Out.WriteLine("[INF] " + message);
    public static void Debug(string message) => Console.Out.WriteLine("[DBG] " + message);
}
