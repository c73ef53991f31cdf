using System.Globalization;
using AlvoTro.Core.Gauges;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AlvoTro.App.Gauges;

/// <summary>
/// The hydraulic pressure indicator as a single instrument: the accumulator on top and the two
/// brake accumulators beneath, each with its own scale and hand.
///
/// The hands are drawn as filled polygons tapering from the pivot. A pressure with no reading
/// drops the hand that would carry it, rather than showing a last value as if it were current.
/// </summary>
public class TriplePressureIndicator : Control {
  /// <summary>The designed extent of the instrument, in the units of the drawing.</summary>
  public const double DesignSize = 136;

  /// <summary>Where the drawing's own axis falls, in drawing units.</summary>
  public static readonly Point DesignOrigin = new Point(32, 42);

  #region The instrument

  /// <summary>The machined face the numerals sit on.</summary>
  public static readonly Color FaceColor = Color.FromRgb(16, 17, 18);

  /// <summary>Scale, numerals and divider.</summary>
  public static readonly Color MarkingColor = Color.FromRgb(232, 232, 224);

  /// <summary>The operating band.</summary>
  public static readonly Color GreenBandColor = Color.FromRgb(92, 224, 140);

  /// <summary>The hands.</summary>
  public static readonly Color NeedleColor = Color.FromRgb(255, 255, 255);

  /// <summary>The accumulator's pivot, and the axis its scale and hand are drawn about. The brake
  /// dials are a mirror of each other about this line.</summary>
  public static readonly Point AccumulatorPivot = new Point(Centre, 47);

  /// <summary>The left brake pivot, mirrored about <see cref="AccumulatorPivot"/>.</summary>
  public static readonly Point LeftBrakePivot = new Point(Centre - 43, 135);

  /// <summary>The right brake pivot, mirrored about <see cref="AccumulatorPivot"/>.</summary>
  public static readonly Point RightBrakePivot = new Point(Centre + 43, 135);

  private static readonly IBrush FaceBrush = new SolidColorBrush(FaceColor).ToImmutable();
  private static readonly IBrush MarkingBrush = new SolidColorBrush(MarkingColor).ToImmutable();
  private static readonly IBrush NeedleBrush = new SolidColorBrush(NeedleColor).ToImmutable();

  private static readonly IPen ScalePen = new Pen(MarkingBrush, 1.4, lineJoin: PenLineJoin.Miter).ToImmutable();
  private static readonly IPen TickPen = new Pen(MarkingBrush, 1.6, lineJoin: PenLineJoin.Miter).ToImmutable();
  private static readonly IPen GreenBandPen = new Pen(new SolidColorBrush(GreenBandColor).ToImmutable(), GreenBandWidth,
    lineJoin: PenLineJoin.Miter).ToImmutable();

  /// <summary>Numerals are built with the platform default rather than by name: the instrument
  /// promises a shape, not a face.</summary>
  private static readonly Typeface NumeralTypeface = new Typeface(FontFamily.Default, weight: FontWeight.Bold);

  #endregion

  /// <summary>The three dials - accumulator above what it serves. A hand is a polygon from a base
  /// either side of the pivot out to a point at its length.</summary>
  private static readonly Dial AccumulatorDial = new Dial(TriplePressureScale.Accumulator, AccumulatorPivot,
    ScaleRadius: 45, CoverRadius: 25, Needle: BuildNeedle(length: 44, baseHalfWidth: 14));

  private static readonly Dial LeftBrakeDial = new Dial(TriplePressureScale.LeftBrake, LeftBrakePivot,
    ScaleRadius: 38.5, CoverRadius: 16, Needle: BuildNeedle(length: 35.5, baseHalfWidth: 9));

  private static readonly Dial RightBrakeDial = new Dial(TriplePressureScale.RightBrake, RightBrakePivot,
    ScaleRadius: 38.5, CoverRadius: 16, Needle: BuildNeedle(length: 35.5, baseHalfWidth: 9));

  private static readonly Dial[] Dials = { AccumulatorDial, LeftBrakeDial, RightBrakeDial };

  private static readonly Dial[] BrakeDials = { LeftBrakeDial, RightBrakeDial };

  public static readonly StyledProperty<double?> AccumulatorPsiProperty =
    AvaloniaProperty.Register<TriplePressureIndicator, double?>(nameof(AccumulatorPsi));

  public static readonly StyledProperty<double?> LeftBrakePsiProperty =
    AvaloniaProperty.Register<TriplePressureIndicator, double?>(nameof(LeftBrakePsi));

  public static readonly StyledProperty<double?> RightBrakePsiProperty =
    AvaloniaProperty.Register<TriplePressureIndicator, double?>(nameof(RightBrakePsi));

  /// <summary>The accumulator's axis in design units, about which the brake dials are mirrored.</summary>
  private const double Centre = 100;

  /// <summary>The stroke width of the green operating bands.</summary>
  private const double GreenBandWidth = 5;

  /// <summary>Accumulator operating range for the green band; the scale itself runs to 4000.</summary>
  private const double AccumulatorGreenStartPsi = 3000;
  /// <summary>
  /// The green band runs from 3000 to 3400 on an accumulator scale that runs 0 to 4000.
  /// </summary>
  private const double AccumulatorGreenEndPsi = 3400;

  /// <summary>
  /// These three are built in the type initializer, after the dials and the green band constants
  /// above them, because static fields start in text order; moved above the dials, they would see
  /// null dials and throw.
  /// </summary>
  private static readonly StreamGeometry ScaleGeometry = BuildScales();
  private static readonly StreamGeometry GreenBandGeometry = BuildGreenBands();
  private static readonly StreamGeometry TickGeometry = BuildTicks();

  /// <summary>The spacing of the brake scales' ticks.</summary>
  private const double BrakeTickPsi = 500;

  static TriplePressureIndicator() {
    AffectsRender<TriplePressureIndicator>(AccumulatorPsiProperty, LeftBrakePsiProperty,
      RightBrakePsiProperty);
  }

  /// <inheritdoc cref="AccumulatorPsiProperty"/>
  public double? AccumulatorPsi {
    get => GetValue(AccumulatorPsiProperty);
    set => SetValue(AccumulatorPsiProperty, value);
  }

  /// <inheritdoc cref="LeftBrakePsiProperty"/>
  public double? LeftBrakePsi {
    get => GetValue(LeftBrakePsiProperty);
    set => SetValue(LeftBrakePsiProperty, value);
  }

  /// <inheritdoc cref="RightBrakePsiProperty"/>
  public double? RightBrakePsi {
    get => GetValue(RightBrakePsiProperty);
    set => SetValue(RightBrakePsiProperty, value);
  }

  protected override Size MeasureOverride(Size availableSize) {
    // The control is always square. An infinite side takes the finite other, and when both are
    // unbounded it falls back to the 136-unit design size.
    double side = Math.Min(availableSize.Width, availableSize.Height);
    if(double.IsInfinity(side)) {
      side = DesignSize;
    }
    return new Size(side, side);
  }

  /// <summary>The face, scales, bands, ticks and numerals, then the hands, fitted into the control
  /// with the design box's corner at <see cref="DesignOrigin"/>.</summary>
  public override void Render(DrawingContext context) {
    double scale = Math.Min(Bounds.Width, Bounds.Height) / DesignSize;
    Matrix transform = Matrix.CreateTranslation(-DesignOrigin.X, -DesignOrigin.Y) * Matrix.CreateScale(scale, scale);
    using(context.PushTransform(transform)) {
      context.DrawRectangle(FaceBrush, null, new Rect(DesignOrigin, new Size(DesignSize, DesignSize)));
      context.DrawGeometry(null, ScalePen, ScaleGeometry);
      context.DrawGeometry(null, GreenBandPen, GreenBandGeometry);
      context.DrawGeometry(null, TickPen, TickGeometry);
      // Numerals in thousands of psi, inside each scale's ends.
      DrawText(context, "0", PointAt(AccumulatorDial.Pivot, AccumulatorDial.Scale.AngleAt(0), AccumulatorDial.ScaleRadius - 10), 8, NumeralTypeface);
      DrawText(context, "4", PointAt(AccumulatorDial.Pivot, AccumulatorDial.Scale.AngleAt(TriplePressureScale.MaxPsi), AccumulatorDial.ScaleRadius - 10), 8, NumeralTypeface);
      foreach(Dial dial in BrakeDials) {
        for(int thousands = 0; thousands <= 3; thousands++) {
          DrawText(context, thousands.ToString(CultureInfo.InvariantCulture),
            PointAt(dial.Pivot, dial.Scale.AngleAt(thousands * 1000), dial.ScaleRadius - 9), 7, NumeralTypeface);
        }
      }
      DrawNeedle(context, AccumulatorDial, AccumulatorPsi);
      DrawNeedle(context, LeftBrakeDial, LeftBrakePsi);
      DrawNeedle(context, RightBrakeDial, RightBrakePsi);
    }
  }

  /// <summary>Draws one dial's hand about its pivot, or nothing when there is no reading to point
  /// it at.</summary>
  private static void DrawNeedle(DrawingContext context, Dial dial, double? psi) {
    // A null reading draws no hand at all, so no stale value is shown as current.
    if(psi is not { } value) return;

    // AngleAt gives degrees clockwise from straight up, so a rotation by it turns a hand drawn
    // pointing up (negative y) onto the reading; the rotation comes before the translation so the
    // hand turns about its own base and then moves to the pivot.
    double angle = dial.Scale.AngleAt(value) * Math.PI / 180;
    Matrix transform = Matrix.CreateRotation(angle) * Matrix.CreateTranslation(dial.Pivot.X, dial.Pivot.Y);
    using(context.PushTransform(transform)) {
      context.DrawGeometry(NeedleBrush, null, dial.Needle);
    }
  }

  private static void DrawText(DrawingContext context, string text, Point centre, double size, Typeface typeface) {
    var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
      typeface, size, MarkingBrush);
    // The text is centred on the point by moving it back half its measured width and height.
    context.DrawText(formatted, new Point(centre.X - formatted.Width / 2, centre.Y - formatted.Height / 2));
  }

  /// <summary>A point at <paramref name="angle"/> degrees clockwise from straight up, <paramref
  /// name="radius"/> units from the pivot - the convention <see cref="TriplePressureScale"/> uses.</summary>
  private static Point PointAt(Point pivot, double angle, double radius) {
    double radians = angle * Math.PI / 180;
    // Y grows downward on screen, so straight up is minus the cosine. At 90 degrees with radius 45
    // the point is 45 units to the right of the pivot.
    return new Point(pivot.X + radius * Math.Sin(radians), pivot.Y - radius * Math.Cos(radians));
  }

  /// <summary>The three scale arcs as one geometry, so the whole instrument is drawn with one pen
  /// rather than one per dial.</summary>
  private static StreamGeometry BuildScales() {
    var geometry = new StreamGeometry();
    using(StreamGeometryContext context = geometry.Open()) {
      AddArc(context, AccumulatorDial, 0, TriplePressureScale.MaxPsi);
      foreach(Dial dial in BrakeDials) {
        // Brake arcs run from 1000 to 3000, so with the green band from 0 to 1000 the stroked
        // scale runs from zero to the top with no gap.
        AddArc(context, dial, TriplePressureScale.BrakeGreenEndPsi, TriplePressureScale.MaxBrakePsi);
      }
    }
    return geometry;
  }

  /// <summary>The green operating bands as one geometry, stroked at <see cref="GreenBandWidth"/>.</summary>
  private static StreamGeometry BuildGreenBands() {
    var geometry = new StreamGeometry();
    using(StreamGeometryContext context = geometry.Open()) {
      AddArc(context, AccumulatorDial, AccumulatorGreenStartPsi, AccumulatorGreenEndPsi);
      const double brakeGreenStartPsi = 0;
      foreach(Dial dial in BrakeDials) {
        AddArc(context, dial, brakeGreenStartPsi, TriplePressureScale.BrakeGreenEndPsi);
      }
    }
    return geometry;
  }

  /// <summary>Every tick of the three dials in one geometry stroked at one width: the accumulator's
  /// sweep ends, and the brakes' ticks from zero to the top of their scale.</summary>
  private static StreamGeometry BuildTicks() {
    var geometry = new StreamGeometry();
    using(StreamGeometryContext context = geometry.Open()) {
      AddTick(context, AccumulatorDial, 0, -4, 0);
      AddTick(context, AccumulatorDial, TriplePressureScale.MaxPsi, -4, 0);
      foreach(Dial dial in BrakeDials) {
        AddTick(context, dial, 0, -3.5, 2.5);
        AddTick(context, dial, BrakeTickPsi, -3.5, 3.5);
        AddTick(context, dial, TriplePressureScale.BrakeGreenEndPsi, -3.5, 3.5);
        // With 500 psi spacing this adds ticks at 1500, 2000 and 2500; 1000 and 3000 get their
        // own, longer ticks.
        for(double psi = 1500; psi < TriplePressureScale.MaxBrakePsi; psi += BrakeTickPsi) {
          AddTick(context, dial, psi, 0, 4);
        }
        AddTick(context, dial, TriplePressureScale.MaxBrakePsi, 0, 6);
      }
    }
    return geometry;
  }

  /// <summary>One dial's arc between two scale points, swept in the direction the scale runs
  /// between them.</summary>
  private static void AddArc(StreamGeometryContext context, Dial dial, double fromPsi, double toPsi) {
    double fromAngle = dial.Scale.AngleAt(fromPsi);
    double toAngle = dial.Scale.AngleAt(toPsi);
    // The sweep follows the scale's own direction, so a scale whose angles fall as pressure rises
    // still draws the short arc between the two points and does not wrap the other way.
    SweepDirection sweep = toAngle > fromAngle ? SweepDirection.Clockwise : SweepDirection.CounterClockwise;
    Size radius = new Size(dial.ScaleRadius, dial.ScaleRadius);
    context.BeginFigure(PointAt(dial.Pivot, fromAngle, dial.ScaleRadius), false);
    // The large-arc flag is always false, so each arc must span less than 180 degrees or the
    // shorter way round is drawn.
    context.ArcTo(PointAt(dial.Pivot, toAngle, dial.ScaleRadius), radius, 0, false, sweep);
    context.EndFigure(false);
  }

  /// <summary>One tick between two offsets from the scale radius.</summary>
  private static void AddTick(StreamGeometryContext context, Dial dial, double psi, double from, double to) {
    double angle = dial.Scale.AngleAt(psi);
    context.BeginFigure(PointAt(dial.Pivot, angle, dial.ScaleRadius + from), false);
    context.LineTo(PointAt(dial.Pivot, angle, dial.ScaleRadius + to));
    context.EndFigure(false);
  }

  /// <summary>
  /// A hand: a filled triangle from a base either side of the pivot out to a point at
  /// <paramref name="length"/>.
  /// </summary>
  private static StreamGeometry BuildNeedle(double length, double baseHalfWidth) {
    var geometry = new StreamGeometry();
    using(StreamGeometryContext context = geometry.Open()) {
      // The base sits on the pivot (y = 0) and the tip on negative y, which is straight up before
      // rotation.
      context.BeginFigure(new Point(-baseHalfWidth, 0), true);
      context.LineTo(new Point(0, -length));
      context.LineTo(new Point(baseHalfWidth, 0));
      context.EndFigure(true);
    }
    return geometry;
  }

  /// <summary>
  /// CoverRadius is stored per dial but is not read anywhere in this drawing.
  /// </summary>
  private sealed record Dial(TriplePressureScale.ScaleArc Scale, Point Pivot, double ScaleRadius,
    double CoverRadius, StreamGeometry Needle);
}
