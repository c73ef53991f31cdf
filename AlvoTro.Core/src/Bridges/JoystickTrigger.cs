/*
 * Polls joystick snapshots on every read of Pressed. The binding is fetched again through the
 * delegate each time, so a changed binding applies on the next poll.
 */
namespace AlvoTro.Core.Bridges;

public sealed class JoystickTrigger : IButtonSource
{
    IJoysticks joysticks;
    Func<TriggerBinding?> binding;

    public JoystickTrigger(IJoysticks joysticks, Func<TriggerBinding?> binding)
    {
        this.joysticks = joysticks;
        this.binding = binding;
    }

    public bool Pressed
    {
        get
        {
            var trigger = binding();
            if (trigger is null)
            {
                return false;
            }

            foreach (var joystick in joysticks.Read())
            {
                // Button is a bit index into the button mask, so button 3 tests 0b1000. Any
                // matching device holding that button counts as pressed.
                if (trigger.IsOf(joystick) && (joystick.Buttons & (1u << trigger.Button)) != 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
