/*
 * Joystick state snapshots, and bindings that match a snapshot by vendor and product only,
 * ignoring its name and buttons.
 */
namespace AlvoTro.Core.Bridges;

public sealed record JoystickSnapshot(int Vendor, int Product, string Name, uint Buttons);

/// <summary>
/// Raw (vendor, product, button) binding.
/// </summary>
public sealed record TriggerBinding(int Vendor, int Product, int Button, string Name = "")
{
    public bool IsOf(JoystickSnapshot joystick) => joystick.Vendor == Vendor && joystick.Product == Product;

    /// <summary>
    /// Unnamed bindings show hex IDs with a one-based button, so vendor 1, product 2, button 0
    /// prints "0001:0002, button 1".
    /// </summary>
    public override string ToString() =>
        $"{(Name.Length > 0 ? Name : $"{Vendor:X4}:{Product:X4}")}, button {Button + 1}";
}
