/*
 * Wraps a simulator link. ListenText and ListenFloat subscribe to named areas whose updates arrive
 * through the received events, and Opened, Dropped and Quit track the link's lifetime.
 */
namespace AlvoTro.Core.Values;

public interface ISimTransport
{
    event EventHandler Opened;
    event EventHandler Dropped;
    event EventHandler Quit;
    event EventHandler<FlightDataEventArgs> FlightDataReceived;
    event EventHandler<TextReceivedEventArgs> TextReceived;
    event EventHandler<FloatReceivedEventArgs> FloatReceived;
    bool TryOpen();
    void SendText(string area, string text);
    void ListenText(string area);
    void ListenFloat(string area, int index);
    void Close();
}
