/*
 * A button that can be polled for whether it is pressed.
 */
namespace AlvoTro.Core.Bridges;

public interface IButtonSource
{
    bool Pressed { get; }
}
