/*
 * Checks a feed, reports a downloaded update as a string, then installs it.
 */
namespace AlvoTro.Core.Updates;

public interface IUpdateEngine
{
    event Action<string>? Downloaded;
    Task CheckAsync(string feed, CancellationToken cancel = default);
    void Install(bool relaunch);
}
