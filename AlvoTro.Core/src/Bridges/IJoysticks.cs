/*
 * Supplies joystick snapshots each time Read is called.
 */
namespace AlvoTro.Core.Bridges;

public interface IJoysticks
{
    IReadOnlyList<JoystickSnapshot> Read();
}
