/*
 * Draws the tray icon in code: a black disc ringed in white, an orange hand from the centre and a
 * white hub, on a 64-pixel square bitmap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace AlvoTro.App.Tray;

public static class TrayGlyph
{
    private const int Side = 64;

    public static WindowIcon Create()
    {
        var bitmap = new RenderTargetBitmap(new PixelSize(Side, Side));
        var center = new Point(Side / 2.0, Side / 2.0);
        using (var context = bitmap.CreateDrawingContext())
        {
            context.DrawEllipse(Brushes.Black, new Pen(Brushes.White, 4), center, 28, 28);
            // The end (46, 16) is about 21 pixels from centre (32, 32), so the hand stays inside
            // the 28-pixel ring.
            context.DrawLine(new Pen(Brushes.Orange, 6, lineCap: PenLineCap.Round), center, new Point(46, 16));
            context.DrawEllipse(Brushes.White, null, center, 5, 5);
        }
        return new WindowIcon(bitmap);
    }
}
