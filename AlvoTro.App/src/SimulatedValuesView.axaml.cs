using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlvoTro.Core.Mapping;
using AlvoTro.Core.Values;

namespace AlvoTro.App;

/// <summary>
/// The dev-mode panel that raises and lowers the simulated LVar values the way the
/// simulator would.
/// </summary>
public partial class SimulatedValuesView : UserControl
{
    /// <summary>
    /// Holds the same rows as RowsPanel's children, in the same order, so Show can clear their
    /// LVars.
    /// </summary>
    private readonly List<SimulatedValueRow> _rows = [];

    private SimulatedValueSource? _source;

    /// <summary>
    /// Initialises a new instance of the <see cref="SimulatedValuesView"/> class.
    /// </summary>
    public SimulatedValuesView()
    {
        InitializeComponent();

        AircraftBox.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property, so only Text changes reach the source.
            if (e.Property == TextBox.TextProperty && _source is not null)
            {
                _source.Aircraft = AircraftBox.Text;
            }
        };

        FlightActiveSwitch.IsCheckedChanged += (_, _) =>
        {
            if (_source is not null)
            {
                // A null (indeterminate) state counts as no active flight.
                _source.FlightActive = FlightActiveSwitch.IsChecked == true;
            }
        };
    }

    /// <summary>
    /// Gets the rows above, one per LVar of the shown mapping.
    /// </summary>
    public IReadOnlyList<SimulatedValueRow> Rows => _rows;

    /// <summary>
    /// Gets the box the aircraft goes in above the rows.
    /// </summary>
    public TextBox Aircraft => AircraftBox;

    /// <summary>
    /// Gets the switch above the rows that sets whether a flight is active.
    /// </summary>
    public ToggleSwitch FlightActive => FlightActiveSwitch;

    /// <summary>
    /// Shows the rows of the given mapping, writing into the given source.
    /// </summary>
    /// <param name="mapping">The mapping the rows go by, or <see langword="null"/> for none.</param>
    /// <param name="source">The simulated source the sliders write into.</param>
    public void Show(TriplePressureMapping? mapping, SimulatedValueSource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Detaching first also stops the handlers from writing into a previously shown source.
        _source = null;

        // The fields take the source's values before the source is connected to,
        // so filling them does not write back into it.
        AircraftBox.Text = source.Aircraft;
        FlightActiveSwitch.IsChecked = source.FlightActive;

        _source = source;

        // Every LVar of the outgoing rows is cleared in the given source before those rows are
        // dropped.
        foreach (SimulatedValueRow row in _rows)
        {
            source.Clear(row.Lvar);
        }

        _rows.Clear();
        RowsPanel.Children.Clear();

        // With no mapping the panel stays empty; the old rows are already gone.
        if (mapping is null)
        {
            return;
        }

        _rows.AddRange(
            mapping
                .LvarRanges()
                .Select(range => new SimulatedValueRow(range, source)));

        RowsPanel.Children.AddRange(_rows);
    }
}
