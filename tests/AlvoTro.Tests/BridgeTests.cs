/*
 * Runs the bridge host against a simulated source and test-set joysticks, covering the Fenix ACP
 * script's commands and vJoy button, the learning of a trigger button, and the fallback to default
 * settings. Each test calls Tick by hand.
 */
using Avalonia.Headless.XUnit;
using AlvoTro.App.Bridges;
using AlvoTro.Core;
using AlvoTro.Core.Bridges;
using AlvoTro.Core.Values;

namespace AlvoTro.Tests;

public class BridgeTests
{
    /// <summary>Joysticks whose buttons a test sets.</summary>
    private sealed class Joysticks : IJoysticks
    {
        /// <summary>
        /// Read hands back whatever list the test last assigned, so a test changes button states by
        /// replacing Attached.
        /// </summary>
        public List<JoystickSnapshot> Attached { get; set; } = [];
        public IReadOnlyList<JoystickSnapshot> Read() => Attached;
    }

    [AvaloniaFact]
    public void TheAcpScriptGangsTheVolumesAndHoldsTheLitKeysButton()
    {
        using var folder = new TempFolder();
        var source = new SimulatedValueSource { Aircraft = "Fenix A320" };
        var settings = new Settings();
        settings.FenixAcp.Enabled = true;
        var host = BridgeHost.Create(source, settings, folder.File("settings.json"));
        var joystick = Assert.IsType<SimulatedJoystick>(host.Joystick);

        // VHF1's receive key and VHF2's send key are lit before the first Tick, while the trigger
        // is still up.
        source.SetValue("I_ASP_VHF_1_REC", 1);
        source.SetValue("I_ASP_VHF_2_SEND", 1);
        host.Tick();
        ((SimulatedTrigger)host.Trigger).Pressed = true;
        host.Tick();

        // The lit receive key sets COM1's volume to 100 and the lit send key selects COM2 for
        // transmit; with the trigger held, vJoy button 2 is down.
        Assert.Equal(["100 (>K:COM1_VOLUME_SET)", "1 (>K:COM2_TRANSMIT_SELECT)"], source.Sent);
        Assert.Equal([2], joystick.PressedButtons);

        ((SimulatedTrigger)host.Trigger).Pressed = false;
        // Releasing the trigger releases the vJoy button on the next Tick.
        host.Tick();
        Assert.Empty(joystick.PressedButtons);

        host.Save();
        // Saving and reloading keeps the enabled flag, the aircraft match, the five transmit keys
        // in their order and vJoy device 1.
        var again = Settings.Load(folder.File("settings.json"));
        Assert.True(again.FenixAcp.Enabled);
        Assert.True(again.FenixAcp.RunsFor("Fenix A320"));
        Assert.Equal(["VHF1", "VHF2", "VHF3", "CAB", "INT"], again.FenixAcp.TransmitKeys.Select(FenixAcpConfig.KeyName));
        Assert.Equal(1, again.FenixAcp.VJoyDevice);

        // With no aircraft given, the script runs for none, and the tab says it is not running.
        settings.FenixAcp.Aircraft = null;
        host.Tick();
        Assert.Null(host.Bridge);
        var view = new BridgeView();
        view.Show(host);
        Assert.StartsWith("Not running", view.Status.Text);
    }

    [Fact]
    public void TheFirstNewPressOfARealJoystickIsLearnedAndThenReadAsTheTrigger()
    {
        using var folder = new TempFolder();
        var joysticks = new Joysticks();
        var settings = new Settings();
        var host = new BridgeHost(new SimulatedValueSource(), settings, folder.File("settings.json"), joysticks, trigger: null, new SimulatedJoystick());
        // The vJoy device is listed under its own vendor and product, and the stick's bit 0 is
        // already held before learning starts.
        joysticks.Attached = [new(TriggerLearner.VJoyVendor, TriggerLearner.VJoyProduct, "vJoy", 0), new(0x044F, 0xB10A, "Stick", 0b1)];

        host.Learn(true);
        // This first Tick after Learn(true) sees the buttons already down.
        host.Tick();
        // The vJoy device's own button and a button held from the start are not taken.
        joysticks.Attached = [new(TriggerLearner.VJoyVendor, TriggerLearner.VJoyProduct, "vJoy", 0b1), new(0x044F, 0xB10A, "Stick", 0b1)];
        host.Tick();
        Assert.Null(settings.Trigger);
        Assert.False(host.Trigger.Pressed);

        // Against the earlier mask 0b1, the mask 0b1101 adds bits 2 and 3, and the test expects
        // bit 2, the lower one, as the learned button.
        joysticks.Attached = [new(TriggerLearner.VJoyVendor, TriggerLearner.VJoyProduct, "vJoy", 0b1), new(0x044F, 0xB10A, "Stick", 0b1101)];
        host.Tick();

        Assert.Equal(new TriggerBinding(0x044F, 0xB10A, 2, "Stick"), settings.Trigger);
        Assert.Null(host.Learner);
        // The learned binding is already in the settings file, with no call to Save.
        Assert.Equal(settings.Trigger, Settings.Load(folder.File("settings.json")).Trigger);
        Assert.True(host.Trigger.Pressed);
        // Trigger.Pressed reflects the new list without a Tick: bit 2 is clear in 0b1001, so the
        // trigger is up.
        joysticks.Attached = [new(0x044F, 0xB10A, "Stick", 0b1001)];
        Assert.False(host.Trigger.Pressed);
    }

    [Fact]
    public void SettingsThatCannotBeReadAreTheDefaults()
    {
        using var folder = new TempFolder();
        // Unparsable JSON gives the default settings rather than an error.
        File.WriteAllText(folder.File("settings.json"), "{ broken");
        var settings = Settings.Load(folder.File("settings.json"));
        Assert.False(settings.FenixAcp.Enabled);
        Assert.Equal("Fenix", settings.FenixAcp.Aircraft);
        Assert.Equal(2, settings.FenixAcp.Volumes.Count);
    }
}
