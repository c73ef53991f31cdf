/*
 * Builds one grid row that lets the user pin or clear a simulated value for a single L-VAR. The
 * constructor lays out the labels, a slider over the range, a reading and a check box, then wires
 * both controls to Apply. Apply writes to the shared source: it calls Clear while the box is
 * checked and SetValue otherwise.
 */
using System;
using Avalonia.Controls;
using AlvoTro.Core.Mapping;
using AlvoTro.Core.Values;

namespace AlvoTro.App;

/// One row of the simulated-value view, for a single drive range. Moving the
/// slider pins that L-VAR; the check box releases it. Pure UI over the shared
/// `SimulatedValueSource`.
public sealed class SimulatedValueRow : Grid
{
    private readonly SimulatedValueSource _source;

    public SimulatedValueRow(LvarRange range, SimulatedValueSource source)
    {
        ArgumentNullException.ThrowIfNull(range);
        ArgumentNullException.ThrowIfNull(source);
        _source = source;
        Lvar = range.Lvar;
        // Step sizes come from the span, so a range of 0 to 100 gives a SmallChange of 0.25 and a
        // LargeChange of 2.5.
        var span = range.Maximum - range.Minimum;

        Slider = new Slider
        {
            Minimum = range.Minimum,
            Maximum = range.Maximum,
            Value = range.Minimum,
            SmallChange = span / 400,
            LargeChange = span / 40,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        Reading = new TextBlock
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextAlignment = Avalonia.Media.TextAlignment.Right,
        };
        NoValue = new CheckBox
        {
            Content = "No value",
            // Checked means no pinned value.
            IsChecked = true,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };

        Drives.Text = range.Drives;
        LvarName.Text = range.Lvar;

        ColumnDefinitions = new ColumnDefinitions("220,*,90,Auto");
        ColumnSpacing = 12;
        Children.Add(new StackPanel
        {
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Children =
            {
                Drives,
                LvarName,
            },
        });
        Add(Slider, 1);
        Add(Reading, 2);
        Add(NoValue, 3);

        // If the box was checked, unchecking it fires IsCheckedChanged, which calls Apply before
        // this handler's own call, so the source is written twice.
        Slider.ValueChanged += (_, _) =>
        {
            // Moving the slider pins its value.
            NoValue.IsChecked = false;
            Apply();
        };
        NoValue.IsCheckedChanged += (_, _) => Apply();
        // The box starts checked, so this first call clears the L-VAR in the source.
        Apply();
    }

    public string Lvar { get; }

    public TextBlock Drives { get; } = new() { FontWeight = Avalonia.Media.FontWeight.SemiBold };

    public TextBlock LvarName { get; } = new()
    {
        Opacity = 0.6,
        FontSize = 12,
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
    };

    public Slider Slider { get; }

    public TextBlock Reading { get; }

    public CheckBox NoValue { get; }

    private void Add(Control control, int column)
    {
        Grid.SetColumn(control, column);
        Children.Add(control);
    }

    private void Apply()
    {
        // Only true counts as no value; a null (indeterminate) state falls through and pins the
        // slider value.
        if (NoValue.IsChecked == true)
        {
            _source.Clear(Lvar);
            Reading.Text = "no value";
            return;
        }

        _source.SetValue(Lvar, Slider.Value);
        // Shows at most two decimals with invariant formatting, so 12.5 reads "12.5" and 3.0 reads
        // "3".
        Reading.Text = Slider.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
