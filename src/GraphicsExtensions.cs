using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Toolbox
{
    /// <summary>
    /// Rounded rectangles for the owner-drawn controls and icons. The radius is clamped to half the
    /// shorter side, so Height / 2 gives a pill; a radius of zero or less draws a plain rectangle.
    /// </summary>
    internal static class GraphicsExtensions
    {
        internal static void FillRoundedRectangle(this Graphics graphics, Brush brush, RectangleF bounds, float radius)
        {
            using (GraphicsPath path = CreateRoundedPath(bounds, radius))
            {
                graphics.FillPath(brush, path);
            }
        }

        internal static void DrawRoundedRectangle(this Graphics graphics, Pen pen, RectangleF bounds, float radius)
        {
            using (GraphicsPath path = CreateRoundedPath(bounds, radius))
            {
                graphics.DrawPath(pen, path);
            }
        }

        private static GraphicsPath CreateRoundedPath(RectangleF bounds, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float clamped = Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2f);
            if (clamped <= 0f)
            {
                path.AddRectangle(bounds);
                return path;
            }

            float diameter = clamped * 2f;
            path.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }
    }
}
