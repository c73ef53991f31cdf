/*
 * Sets buttons on a virtual joystick, which may report itself unavailable.
 */
namespace AlvoTro.Core.Bridges;

public interface IVirtualJoystick
{
    bool Available { get; }
    void SetButton(int button, bool pressed);
}
