/*
 * Learns a trigger by comparing successive polls. Feed must be called repeatedly, and it returns
 * the first button that is pressed now but was not held by its vendor and product pair on the
 * previous call.
 */
namespace AlvoTro.Core.Bridges;

public sealed class TriggerLearner
{
    public const int VJoyVendor = 0x1234;
    public const int VJoyProduct = 0xBEAD;

    /// <summary>
    /// Holds the previous poll's masks, OR-ed across devices that share a vendor and product pair;
    /// it is null before the first Feed.
    /// </summary>
    Dictionary<(int, int), uint>? _before;

    public TriggerBinding? Feed(IReadOnlyList<JoystickSnapshot> joysticks)
    {
        var before = _before;
        _before = joysticks
            .GroupBy(joystick => (joystick.Vendor, joystick.Product))
            .ToDictionary(group => group.Key, group => group.Aggregate(0u, (buttons, joystick) => buttons | joystick.Buttons));

        // The first call only records a baseline, so buttons already held are not learned.
        if (before is null)
        {
            return null;
        }

        foreach (var joystick in joysticks)
        {
            // Devices with the VJoy vendor and product ids are never learned.
            if (joystick?.Vendor == VJoyVendor && joystick.Product == VJoyProduct)
            {
                continue;
            }
            var fresh = joystick!.Buttons & ~before.GetValueOrDefault((joystick.Vendor, joystick.Product));
            if (fresh == 0)
            {
                continue;
            }

            // The lowest new bit wins, so a fresh mask of 0b0110 gives button 1.
            return new TriggerBinding(joystick.Vendor, joystick.Product, (int)uint.TrailingZeroCount(fresh), joystick.Name);
        }

        return null;
    }
}
