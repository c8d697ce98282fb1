/*
 * Draws the menu icon at runtime as a new 24x24 bitmap with a transparent background and a white
 * anti-aliased pulse line; the caller owns the returned bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZenlaLor.Datalogger
{
    // Menuens ikon: en hvid pulskurve på en gennemsigtig 24x24-bitmap.
    internal static class IconFactory
    {
        public static Bitmap MenuIcon()
        {
            var bmp = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.White, 2.2f))
                {
                    pen.StartCap = pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    // The points run along a baseline at y 13, spike up to y 5 at x 10, dip to y
                    // 19 at x 14, then return to the baseline.
                    var pts = new[] {
                        new PointF(2, 13), new PointF(7, 13), new PointF(10, 5),
                        new PointF(14, 19), new PointF(17, 13), new PointF(22, 13) };
                    g.DrawLines(pen, pts);
                }
            }
            return bmp;
        }
    }
}
