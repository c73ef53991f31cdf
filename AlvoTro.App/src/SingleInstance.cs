using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace AlvoTro.App;

/// One running app per user session. The first instance owns a named mutex and
/// a pipe; a second start signals the first to come forward and then exits.
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(Mutex mutex, string name, Action onSecondStart)
    {
        _mutex = mutex;
        // Fire and forget: the listener lives as long as the process, and its
        // only outcome is reporting a second start.
        _ = Task.Run(() => Listen(name, onSecondStart));
    }

    /// Returns null when another instance is already running (after asking it
    /// to come forward); otherwise this process is the primary and must be
    /// disposed to release the mutex.
    public static SingleInstance? TryStart(string name, Action onSecondStart)
    {
        ArgumentNullException.ThrowIfNull(onSecondStart);
        // initiallyOwned is true, so when owned comes back true this thread holds the mutex and
        // Dispose must release it from the same thread.
        var mutex = new Mutex(true, name, out bool owned);
        if (owned)
        {
            return new SingleInstance(mutex, name, onSecondStart);
        }
        // A second process never holds the mutex, so it only closes its handle.
        mutex.Dispose();
        // Blocks for up to two seconds while it waits for the primary's pipe before this start
        // gives up.
        Notify(name);
        return null;
    }

    public void Dispose()
    {
        // Cancelling ends a pending wait or read in the listener, which then returns through
        // OperationCanceledException.
        _stop.Cancel();
        // Must be the thread that took the mutex: the listener only observes
        // whether a connection arrived, never touches the mutex.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }

    private static void Notify(string name)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", name, PipeDirection.Out);
            client.Connect(timeout: 2000);
            client.WriteByte(1);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The primary is starting or shutting down; nothing to bring forward.
        }
    }

    private async Task Listen(string name, Action onSecondStart)
    {
        // Byte mode: one byte per notification, and the client drops the
        // connection right after it.
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // With a single server instance, a new pipe exists only between notifications; a
                // client that starts during that gap waits inside Connect until its timeout.
                var server = new NamedPipeServerStream(
                    name,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await using (server)
                {
                    await server.WaitForConnectionAsync(_stop.Token);
                    // Reading one byte ensures the client really wrote before the callback runs; a
                    // client that disconnects early raises IOException and triggers no callback.
                    await server.ReadExactlyAsync(new byte[1], _stop.Token);
                    // Runs on a thread-pool thread, so the callback has to marshal any UI work
                    // itself.
                    onSecondStart();
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A client connected and vanished; start listening again.
            }
        }
    }
}
