/*
 * Builds the program's icons and small glyphs at run time by drawing them with GDI+. Shared
 * private Draw methods paint artwork laid out on a 32-unit grid. The 32x32 Create...Icon methods
 * draw that artwork at full size and convert it through CreateIcon. The 16x16 glyph methods draw
 * the same artwork under a 0.5 scale. EnsureShellIconFiles writes four of these icons as .ico
 * files under the user's local application data folder, so the paths from GetShellIconPath and
 * GetTeleporterIconPath point at real files. One glyph is taken from the Windows shell's stock
 * icons through P/Invoke instead of being drawn.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;

namespace Toolbox
{
    /// <summary>
    /// Holds no state apart from read-only constants; each Create method returns a new object,
    /// which the caller owns and must dispose.
    /// </summary>
    internal static class ToolboxIcons
    {
        /// <summary>
        /// Purple page fill shared by the 16-pixel Jotpad glyph and the 32-pixel Jotpad icon, so
        /// both sizes match.
        /// </summary>
        private static readonly Color JotpadColor = Color.FromArgb(139, 92, 246);
        /// <summary>
        /// Arguments for SHGetStockIconInfo; the two flag values are OR'd together in
        /// CreateThisPcGlyph to request an icon handle at small size.
        /// </summary>
        private const uint StockIconComputer = 94;
        private const uint StockIconInfoIcon = 256;
        private const uint StockIconInfoSmallIcon = 1;

        /// <summary>
        /// Frees icon handles made by Bitmap.GetHicon or returned by SHGetStockIconInfo;
        /// Icon.FromHandle does not take ownership of them, so each handle is destroyed here once
        /// its data has been copied.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Returns an HRESULT, zero on success; the struct's cbSize must be filled in before the
        /// call.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetStockIconInfo(uint stockIconId, uint flags, ref SHSTOCKICONINFO stockIconInfo);

        /// <summary>
        /// Recomputed on each access and resolves to Toolbox\Icons under the current user's local
        /// application data; only EnsureShellIconFiles creates the folder.
        /// </summary>
        private static string ShellIconDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toolbox", "Icons");

        /// <summary>
        /// Only builds the path; the file exists only after EnsureShellIconFiles has run. true
        /// selects the encrypt file, false the decrypt one.
        /// </summary>
        internal static string GetShellIconPath(bool encrypt)
        {
            return Path.Combine(ShellIconDirectory, encrypt ? "Toolbox-Encrypt.ico" : "Toolbox-Decrypt.ico");
        }

        internal static string GetTeleporterIconPath()
        {
            return Path.Combine(ShellIconDirectory, "Toolbox-Teleport.ico");
        }

        /// <summary>
        /// Regenerates all four .ico files on each call, overwriting existing copies. Files are
        /// written one after another, so an I/O failure partway leaves the earlier files updated
        /// and the exception reaches the caller.
        /// </summary>
        internal static void EnsureShellIconFiles()
        {
            // Does nothing when the folder already exists; needed because the FileStream in
            // SaveIcon does not create missing directories.
            Directory.CreateDirectory(ShellIconDirectory);

            // SaveIcon disposes each icon after writing, so the icons are created inline and never
            // reused.
            SaveIcon(CreateToolboxIcon(), Path.Combine(ShellIconDirectory, "Toolbox.ico"));
            SaveIcon(CreateAgeActionIcon(true), GetShellIconPath(true));
            SaveIcon(CreateAgeActionIcon(false), GetShellIconPath(false));
            SaveIcon(CreateTeleporterActionIcon(), GetTeleporterIconPath());
        }

        /// <summary>
        /// Draws on a transparent, antialiased 32x32 canvas; the returned Icon is a copy that stays
        /// valid after the bitmap is disposed at the end of the using block.
        /// </summary>
        internal static Icon CreateToolboxIcon()
        {
            using (var bitmap = new Bitmap(32, 32))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                DrawToolbox(graphics);
                return CreateIcon(bitmap);
            }
        }

        /// <summary>
        /// The bitmap is returned, so only the Graphics is disposed here. The 0.5 scale maps
        /// DrawToolbox's 32-unit coordinates onto 16 pixels; for example, the body at x 4..28 lands
        /// at 2..14.
        /// </summary>
        internal static Bitmap CreateToolboxGlyph()
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                graphics.ScaleTransform(0.5f, 0.5f);
                DrawToolbox(graphics);
            }
            return bitmap;
        }

        /// <summary>
        /// Same 32x32 pipeline as CreateToolboxIcon, using the teleporter artwork.
        /// </summary>
        internal static Icon CreateTeleporterIcon()
        {
            using (var bitmap = new Bitmap(32, 32))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                DrawTeleporter(graphics);
                return CreateIcon(bitmap);
            }
        }

        /// <summary>
        /// Same 32x32 pipeline as CreateToolboxIcon, using the backuper artwork.
        /// </summary>
        internal static Icon CreateBackuperIcon()
        {
            using (var bitmap = new Bitmap(32, 32))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                DrawBackuper(graphics);
                return CreateIcon(bitmap);
            }
        }

        /// <summary>
        /// Half-scale backuper artwork, built the same way as CreateToolboxGlyph.
        /// </summary>
        internal static Bitmap CreateBackuperGlyph()
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                graphics.ScaleTransform(0.5f, 0.5f);
                DrawBackuper(graphics);
            }
            return bitmap;
        }

        /// <summary>
        /// Half-scale teleporter artwork, built the same way as CreateToolboxGlyph.
        /// </summary>
        internal static Bitmap CreateTeleporterGlyph()
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);
                graphics.ScaleTransform(0.5f, 0.5f);
                DrawTeleporter(graphics);
            }
            return bitmap;
        }

        /// <summary>
        /// Returns the plain teleporter icon with no badge, unlike the age action icons;
        /// EnsureShellIconFiles writes this icon to the teleport file.
        /// </summary>
        internal static Icon CreateTeleporterActionIcon()
        {
            return CreateTeleporterIcon();
        }

        /// <summary>
        /// Each of these teleporter wrappers picks one shape and colour in
        /// CreateTeleporterActionGlyph and returns a new 16x16 bitmap.
        /// </summary>
        internal static Bitmap CreateTeleporterStartGlyph()
        {
            return CreateTeleporterActionGlyph(TeleporterActionGlyph.Start);
        }

        internal static Bitmap CreateTeleporterStopGlyph()
        {
            return CreateTeleporterActionGlyph(TeleporterActionGlyph.Stop);
        }

        internal static Bitmap CreateTeleporterSendGlyph()
        {
            return CreateTeleporterActionGlyph(TeleporterActionGlyph.Send);
        }

        internal static Bitmap CreateTeleporterCancelGlyph()
        {
            return CreateTeleporterActionGlyph(TeleporterActionGlyph.Cancel);
        }

        /// <summary>
        /// Draws the toolbox artwork with a round badge over its bottom-right corner: amber for
        /// encrypt, green for decrypt. The badge carries a white diagonal arrow. The encrypt arrow
        /// runs from (21,25) up to a head at (28,18). The decrypt arrow runs the other way, with
        /// its head at (21,25). The two icons therefore differ in both badge colour and arrow
        /// direction.
        /// </summary>
        internal static Icon CreateAgeActionIcon(bool encrypt)
        {
            using (var bitmap = new Bitmap(32, 32))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var background = new SolidBrush(encrypt ? Color.FromArgb(245, 158, 11) : Color.FromArgb(16, 185, 129)))
            using (var whitePen = new Pen(Color.White, 1.4f))
            using (var arrowPen = new Pen(Color.White, 1.7f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);

                DrawToolbox(graphics);
                // The badge spans x 18..31 and y 16..29, so it overlaps the toolbox body's
                // lower-right corner yet stays inside the 32-pixel canvas.
                graphics.FillEllipse(background, new RectangleF(18f, 16f, 13f, 13f));
                graphics.DrawEllipse(whitePen, new RectangleF(18f, 16f, 13f, 13f));

                if (encrypt)
                {
                    // The shaft is drawn first; the two 4.5-unit strokes from the tip, one
                    // horizontal and one vertical, form the arrowhead.
                    graphics.DrawLine(arrowPen, 21, 25, 28, 18);
                    graphics.DrawLine(arrowPen, 28f, 18f, 23.5f, 18f);
                    graphics.DrawLine(arrowPen, 28f, 18f, 28f, 22.5f);
                }
                else
                {
                    graphics.DrawLine(arrowPen, 28, 18, 21, 25);
                    graphics.DrawLine(arrowPen, 21f, 25f, 21f, 20.5f);
                    graphics.DrawLine(arrowPen, 21f, 25f, 25.5f, 25f);
                }

                return CreateIcon(bitmap);
            }
        }

        /// <summary>
        /// Full-opacity overload.
        /// </summary>
        internal static Bitmap CreateSettingsGlyph()
        {
            return CreateSettingsGlyph(1f);
        }

        /// <summary>
        /// Draws a 20x20 gear: eight white teeth around a white wheel with a purple hub, all
        /// sharing one alpha.
        /// </summary>
        internal static Bitmap CreateSettingsGlyph(float opacity)
        {
            var bitmap = new Bitmap(20, 20);
            // Opacity is clamped to 0..1 before conversion, so Color.FromArgb always gets a valid
            // alpha. For example, 0.5 gives Math.Round(127.5) = 128, 1.7 gives 255 and -0.2 gives
            // 0.
            var alpha = (int)Math.Round(Math.Max(0f, Math.Min(1f, opacity)) * 255f);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var toothBrush = new SolidBrush(Color.FromArgb(alpha, Color.White)))
            using (var centerBrush = new SolidBrush(Color.FromArgb(alpha, Color.FromArgb(124, 58, 237))))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);

                const float centerX = 10f;
                const float centerY = 10f;
                const float teethWidth = 3.2f;
                const float teethHeight = 5f;
                const float teethTop = -9f;
                const float wheelSize = 12f;
                const float centerSize = 5f;

                // Eight teeth at 45-degree steps. Each tooth is defined relative to the centre,
                // spanning x -1.6..1.6 and y -9..-4. Before rotation the first tooth stands
                // straight up at absolute y 1..6. Its inner end is hidden under the wheel (radius
                // 6), and its tip lies 9 pixels from the centre.
                for (var i = 0; i < 8; i++)
                {
                    // Save/Restore resets the transform on each pass; without it the translations
                    // and rotations would accumulate and the teeth would drift off centre.
                    var state = graphics.Save();
                    graphics.TranslateTransform(centerX, centerY);
                    graphics.RotateTransform(i * 45f);
                    graphics.FillRectangle(toothBrush, new RectangleF(-teethWidth / 2f, teethTop, teethWidth, teethHeight));
                    graphics.Restore(state);
                }

                // The wheel from 4 to 16 is centred on (10,10) with radius 6; the hub at 7.5..12.5
                // sits in its middle.
                graphics.FillEllipse(toothBrush, new RectangleF(4f, 4f, wheelSize, wheelSize));
                graphics.FillEllipse(centerBrush, new RectangleF(7.5f, 7.5f, centerSize, centerSize));
            }

            return bitmap;
        }

        /// <summary>
        /// Each of these cleaner wrappers forwards its value to CreateCleanerActionGlyph and
        /// returns a new 16x16 bitmap owned by the caller.
        /// </summary>
        internal static Bitmap CreateCleanerStartGlyph()
        {
            return CreateCleanerActionGlyph(CleanerActionGlyph.Start);
        }

        internal static Bitmap CreateCleanerStopGlyph()
        {
            return CreateCleanerActionGlyph(CleanerActionGlyph.Stop);
        }

        internal static Bitmap CreateCleanerCleanGlyph()
        {
            return CreateCleanerActionGlyph(CleanerActionGlyph.Clean);
        }

        internal static Bitmap CreateCleanerCancelGlyph()
        {
            return CreateCleanerActionGlyph(CleanerActionGlyph.Cancel);
        }

        internal static Bitmap CreateCleanerSelectAllGlyph()
        {
            return CreateCleanerActionGlyph(CleanerActionGlyph.SelectAll);
        }

        /// <summary>
        /// Draws one 16x16 teleporter action glyph with a dark blue outline and a fill colour from
        /// GetTeleporterActionColor. Start is a play triangle, Stop a rounded square, and Send a
        /// dot with a right-pointing arrow. Cancel, and any value not matched earlier, falls to the
        /// last branch and draws an X.
        /// </summary>
        private static Bitmap CreateTeleporterActionGlyph(TeleporterActionGlyph action)
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var outline = new Pen(Color.FromArgb(30, 64, 175), 1.2f))
            using (var fill = new SolidBrush(GetTeleporterActionColor(action)))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);

                if (action == TeleporterActionGlyph.Start)
                {
                    // The path is filled before it is outlined, so the outline stays visible on
                    // top of the fill.
                    using (var path = new GraphicsPath())
                    {
                        path.AddPolygon(new[]
                        {
                            new PointF(4f, 2f),
                            new PointF(13f, 8f),
                            new PointF(4f, 14f)
                        });
                        graphics.FillPath(fill, path);
                        graphics.DrawPath(outline, path);
                    }
                }
                else if (action == TeleporterActionGlyph.Stop)
                {
                    GraphicsExtensions.FillRoundedRectangle(graphics, fill, new RectangleF(3f, 3f, 10f, 10f), 1.5f);
                    GraphicsExtensions.DrawRoundedRectangle(graphics, outline, new RectangleF(3f, 3f, 10f, 10f), 1.5f);
                }
                else if (action == TeleporterActionGlyph.Send)
                {
                    // Send uses the outline pen for the arrow's shaft and head (tip at (12,8)) and
                    // uses the fill brush only for the small dot at its tail.
                    graphics.DrawLine(outline, 2, 8, 12, 8);
                    graphics.DrawLine(outline, 8, 4, 12, 8);
                    graphics.DrawLine(outline, 8, 12, 12, 8);
                    graphics.FillEllipse(fill, 2, 6, 4, 4);
                }
                else
                {
                    graphics.DrawLine(outline, 4, 4, 12, 12);
                    graphics.DrawLine(outline, 12, 4, 4, 12);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Cancel and any unmatched value fall to the slate default; Stop's red matches the
        /// cleaner's Stop colour.
        /// </summary>
        private static Color GetTeleporterActionColor(TeleporterActionGlyph action)
        {
            switch (action)
            {
                case TeleporterActionGlyph.Start:
                    return Color.FromArgb(37, 99, 235);
                case TeleporterActionGlyph.Stop:
                    return Color.FromArgb(220, 38, 38);
                case TeleporterActionGlyph.Send:
                    return Color.FromArgb(96, 165, 250);
                default:
                    return Color.FromArgb(71, 85, 105);
            }
        }

        /// <summary>
        /// Cleaner counterpart of CreateTeleporterActionGlyph, drawn with a slate outline. Start
        /// and Stop repeat the teleporter shapes, Clean draws a bin, SelectAll a checked box, and
        /// Cancel or any unmatched value an X. GetCleanerActionColor is called twice, so the same
        /// colour feeds both the fill brush and the 1.4-wide accent pen.
        /// </summary>
        private static Bitmap CreateCleanerActionGlyph(CleanerActionGlyph action)
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var outline = new Pen(Color.FromArgb(51, 65, 85), 1.2f))
            using (var fill = new SolidBrush(GetCleanerActionColor(action)))
            using (var accentPen = new Pen(GetCleanerActionColor(action), 1.4f))
            using (var whitePen = new Pen(Color.White, 1.1f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);

                if (action == CleanerActionGlyph.Start)
                {
                    using (var path = new GraphicsPath())
                    {
                        path.AddPolygon(new[]
                        {
                            new PointF(4f, 2f),
                            new PointF(13f, 8f),
                            new PointF(4f, 14f)
                        });
                        graphics.FillPath(fill, path);
                        graphics.DrawPath(outline, path);
                    }
                }
                else if (action == CleanerActionGlyph.Stop)
                {
                    GraphicsExtensions.FillRoundedRectangle(graphics, fill, new RectangleF(3f, 3f, 10f, 10f), 1.5f);
                    GraphicsExtensions.DrawRoundedRectangle(graphics, outline, new RectangleF(3f, 3f, 10f, 10f), 1.5f);
                }
                else if (action == CleanerActionGlyph.Clean)
                {
                    // Draws the bin body from y 5 to 15, then the rim line at y 4 and the handle
                    // at y 2. The two white grooves come last so they sit on top of the fill.
                    GraphicsExtensions.FillRoundedRectangle(graphics, fill, new RectangleF(4f, 5f, 9f, 10f), 1.5f);
                    GraphicsExtensions.DrawRoundedRectangle(graphics, outline, new RectangleF(4f, 5f, 9f, 10f), 1.5f);
                    graphics.DrawLine(outline, 3, 4, 14, 4);
                    graphics.DrawLine(outline, 7, 2, 11, 2);
                    graphics.DrawLine(whitePen, 7, 7, 7, 13);
                    graphics.DrawLine(whitePen, 10, 7, 10, 13);
                }
                else if (action == CleanerActionGlyph.SelectAll)
                {
                    // Draws an outlined box from 3 to 12 with a checkmark in the accent colour.
                    // The lines at x 13 and y 13 sit one pixel past the box's right and bottom
                    // edges, giving it a second, offset edge.
                    graphics.DrawRectangle(outline, 3, 3, 9, 9);
                    graphics.DrawLine(accentPen, 5, 8, 7, 10);
                    graphics.DrawLine(accentPen, 7, 10, 11, 5);
                    graphics.DrawLine(outline, 6, 13, 13, 13);
                    graphics.DrawLine(outline, 13, 6, 13, 13);
                }
                else
                {
                    graphics.DrawLine(outline, 4, 4, 12, 12);
                    graphics.DrawLine(outline, 12, 4, 4, 12);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// Cancel and any unmatched value get the same slate default as the teleporter glyphs.
        /// </summary>
        private static Color GetCleanerActionColor(CleanerActionGlyph action)
        {
            switch (action)
            {
                case CleanerActionGlyph.Start:
                    return Color.FromArgb(2, 132, 199);
                case CleanerActionGlyph.Stop:
                    return Color.FromArgb(220, 38, 38);
                case CleanerActionGlyph.Clean:
                    return Color.FromArgb(13, 148, 136);
                case CleanerActionGlyph.SelectAll:
                    return Color.FromArgb(124, 58, 237);
                default:
                    return Color.FromArgb(71, 85, 105);
            }
        }

        /// <summary>
        /// Draws the Jotpad artwork at scale 1 with thin pens; unlike the other glyphs, it draws
        /// directly in 16-pixel coordinates instead of using ScaleTransform.
        /// </summary>
        public static Bitmap CreateJotpadGlyph()
        {
            var bitmap = new Bitmap(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var outline = new Pen(Color.FromArgb(51, 65, 85), 1.1f))
            using (var pageBrush = new SolidBrush(JotpadColor))
            using (var linePen = new Pen(Color.White, 1f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);

                // The pens and brush belong to this method and are disposed here; DrawJotpad only
                // uses them.
                DrawJotpad(graphics, 1f, outline, pageBrush, linePen);
            }

            return bitmap;
        }

        /// <summary>
        /// Asks the shell for a small stock icon and copies it into a bitmap. If the call fails or
        /// returns no handle, a blank 16x16 bitmap is returned, so the caller always gets a bitmap
        /// to dispose.
        /// </summary>
        internal static Bitmap CreateThisPcGlyph()
        {
            // SHGetStockIconInfo requires cbSize to hold the struct's marshalled size, including
            // the 260-character path buffer, before the call.
            var info = new SHSTOCKICONINFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(SHSTOCKICONINFO))
            };

            // Zero is S_OK; the handle is checked as well, since only a non-zero hIcon can be
            // wrapped and destroyed.
            if (SHGetStockIconInfo(StockIconComputer, StockIconInfoSmallIcon | StockIconInfoIcon, ref info) == 0 &&
                info.hIcon != IntPtr.Zero)
            {
                try
                {
                    // ToBitmap copies the pixels, so the handle can be destroyed in finally even
                    // though the bitmap is returned; the finally also runs if ToBitmap throws.
                    using (var icon = Icon.FromHandle(info.hIcon))
                        return icon.ToBitmap();
                }
                finally
                {
                    DestroyIcon(info.hIcon);
                }
            }

            return new Bitmap(16, 16);
        }

        /// <summary>
        /// Uses the same handle-clone-destroy sequence as CreateIcon on the Jotpad artwork, drawn
        /// at scale 2 with pens twice as wide.
        /// </summary>
        public static Icon CreateJotpadIcon()
        {
            using (var bitmap = new Bitmap(32, 32))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var outline = new Pen(Color.FromArgb(51, 65, 85), 2.2f))
            using (var pageBrush = new SolidBrush(JotpadColor))
            using (var linePen = new Pen(Color.White, 2f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.Clear(Color.Transparent);

                DrawJotpad(graphics, 2f, outline, pageBrush, linePen);

                // GetHicon allocates an unmanaged handle; Clone must copy it into a managed Icon
                // before finally destroys the handle.
                var iconHandle = bitmap.GetHicon();
                try
                {
                    using (var icon = Icon.FromHandle(iconHandle))
                        return (Icon)icon.Clone();
                }
                finally
                {
                    DestroyIcon(iconHandle);
                }
            }
        }

        /// <summary>
        /// Toolbox artwork on the 32-unit grid: a rounded sky-blue body at x 4..28, y 9..27 with
        /// corner radius 4. Two white handle posts rise from its top edge to y 6, and a white band
        /// crosses it at y 14..17. Brushes and pens are created and disposed on each call, so
        /// callers supply only the Graphics and its transform.
        /// </summary>
        private static void DrawToolbox(Graphics graphics)
        {
            using (var shellBrush = new SolidBrush(Color.FromArgb(14, 165, 233)))
            using (var shellBorder = new Pen(Color.FromArgb(7, 89, 133), 1.5f))
            using (var handle = new Pen(Color.White, 3.2f))
            using (var accentBrush = new SolidBrush(Color.White))
            {
                var toolboxRect = new RectangleF(4f, 9f, 24f, 18f);
                GraphicsExtensions.FillRoundedRectangle(graphics, shellBrush, toolboxRect, 4f);
                GraphicsExtensions.DrawRoundedRectangle(graphics, shellBorder, toolboxRect, 4f);
                graphics.DrawLine(handle, 10, 9, 10, 6);
                graphics.DrawLine(handle, 22, 9, 22, 6);
                graphics.FillRectangle(accentBrush, 4, 14, 24, 3);
                graphics.FillRectangle(shellBrush, 14, 19, 4, 3);
            }
        }

        /// <summary>
        /// Backuper artwork: a blue rounded body at x 3..27, y 8..27 with a light band and two
        /// white lines. A green badge sits in the same 13-pixel slot as the age action badge. The
        /// arc starts at -55 degrees and sweeps 230 degrees clockwise. The two strokes meeting at
        /// (27.5,19) form an arrowhead near the point where the arc begins.
        /// </summary>
        private static void DrawBackuper(Graphics graphics)
        {
            using (var shellBrush = new SolidBrush(Color.FromArgb(37, 99, 235)))
            using (var shellAccent = new SolidBrush(Color.FromArgb(147, 197, 253)))
            using (var shellBorder = new Pen(Color.FromArgb(30, 64, 175), 1.5f))
            using (var dataPen = new Pen(Color.White, 1.6f))
            using (var badgeBrush = new SolidBrush(Color.FromArgb(22, 163, 74)))
            using (var badgeBorder = new Pen(Color.White, 1.2f))
            using (var syncPen = new Pen(Color.White, 1.5f))
            {
                var hardDiskRect = new RectangleF(3f, 8f, 24f, 19f);
                GraphicsExtensions.FillRoundedRectangle(graphics, shellBrush, hardDiskRect, 3f);
                GraphicsExtensions.DrawRoundedRectangle(graphics, shellBorder, hardDiskRect, 3f);
                graphics.FillRectangle(shellAccent, 3, 12, 24, 3);
                graphics.DrawLine(dataPen, 8, 18, 21, 18);
                graphics.DrawLine(dataPen, 8, 22, 17, 22);

                var badgeRect = new RectangleF(18f, 16f, 13f, 13f);
                graphics.FillEllipse(badgeBrush, badgeRect);
                graphics.DrawEllipse(badgeBorder, badgeRect);
                graphics.DrawArc(syncPen, 21, 19, 7, 7, -55, 230);
                graphics.DrawLine(syncPen, 27.5f, 19f, 27.5f, 22.5f);
                graphics.DrawLine(syncPen, 27.5f, 19f, 24.5f, 19f);
            }
        }

        /// <summary>
        /// Teleporter artwork: two pads at x 2..12 and 20..30 (y 8..22), each with a white screen
        /// and a small base strip. They are joined by two green arrows pointing opposite ways: the
        /// upper arrow's head is at (21,11), pointing right, and the lower arrow's head is at
        /// (11,19), pointing left.
        /// </summary>
        private static void DrawTeleporter(Graphics graphics)
        {
            using (var leftPadBrush = new SolidBrush(Color.FromArgb(186, 230, 253)))
            using (var rightPadBrush = new SolidBrush(Color.FromArgb(191, 219, 254)))
            using (var padBorder = new Pen(Color.FromArgb(30, 64, 175), 1.5f))
            using (var screenBrush = new SolidBrush(Color.White))
            using (var beamPen = new Pen(Color.FromArgb(22, 163, 74), 2.2f))
            {
                var leftPad = new RectangleF(2f, 8f, 10f, 14f);
                var rightPad = new RectangleF(20f, 8f, 10f, 14f);
                GraphicsExtensions.FillRoundedRectangle(graphics, leftPadBrush, leftPad, 2.5f);
                GraphicsExtensions.DrawRoundedRectangle(graphics, padBorder, leftPad, 2.5f);
                GraphicsExtensions.FillRoundedRectangle(graphics, rightPadBrush, rightPad, 2.5f);
                GraphicsExtensions.DrawRoundedRectangle(graphics, padBorder, rightPad, 2.5f);
                graphics.FillRectangle(screenBrush, 4, 11, 6, 4);
                graphics.FillRectangle(screenBrush, 22, 11, 6, 4);
                graphics.FillRectangle(leftPadBrush, 5, 17, 4, 2);
                graphics.FillRectangle(rightPadBrush, 23, 17, 4, 2);
                graphics.DrawLine(beamPen, 11, 11, 21, 11);
                graphics.DrawLine(beamPen, 21f, 11f, 18f, 8.5f);
                graphics.DrawLine(beamPen, 21f, 11f, 18f, 13.5f);
                graphics.DrawLine(beamPen, 21, 19, 11, 19);
                graphics.DrawLine(beamPen, 11f, 19f, 14f, 16.5f);
                graphics.DrawLine(beamPen, 11f, 19f, 14f, 21.5f);
            }
        }

        /// <summary>
        /// Turns a drawn bitmap into an Icon the caller owns. GetHicon creates an unmanaged handle
        /// that Icon.FromHandle only wraps. Clone therefore makes an independent copy before the
        /// finally block destroys the handle. Returning the wrapper instead would leave it
        /// referring to a destroyed handle.
        /// </summary>
        private static Icon CreateIcon(Bitmap bitmap)
        {
            var iconHandle = bitmap.GetHicon();
            try
            {
                using (var icon = Icon.FromHandle(iconHandle))
                    return (Icon)icon.Clone();
            }
            finally
            {
                DestroyIcon(iconHandle);
            }
        }

        /// <summary>
        /// Takes ownership of icon and disposes it after writing, even when the file cannot be
        /// opened. FileMode.Create truncates any existing file, and FileShare.Read lets others read
        /// the file while it is being written.
        /// </summary>
        private static void SaveIcon(Icon icon, string path)
        {
            using (icon)
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                icon.Save(stream);
            }
        }

        /// <summary>
        /// Draws the Jotpad page on a 16-unit layout multiplied by scale, so 1 fills a 16x16 glyph
        /// and 2 a 32x32 icon. Only coordinates are scaled; pen widths come from the caller. The
        /// page is a pentagon with its top-right corner cut from (10,2) to (13,5). Three white
        /// lines sit at y 8, 10 and 12, the last one shorter.
        /// </summary>
        private static void DrawJotpad(Graphics graphics, float scale, Pen outline, Brush pageBrush, Pen linePen)
        {
            using (var path = new GraphicsPath())
            {
                path.AddPolygon(new[]
                {
                    new PointF(4f * scale, 2f * scale),
                    new PointF(10f * scale, 2f * scale),
                    new PointF(13f * scale, 5f * scale),
                    new PointF(13f * scale, 14f * scale),
                    new PointF(4f * scale, 14f * scale)
                });
                graphics.FillPath(pageBrush, path);
                graphics.DrawPath(outline, path);
            }

            graphics.DrawLine(linePen, 6f * scale, 8f * scale, 11f * scale, 8f * scale);
            graphics.DrawLine(linePen, 6f * scale, 10f * scale, 11f * scale, 10f * scale);
            graphics.DrawLine(linePen, 6f * scale, 12f * scale, 10f * scale, 12f * scale);
        }

        /// <summary>
        /// Picks the shape and colour in CreateTeleporterActionGlyph; Cancel has no branch of its
        /// own and takes the fallback X.
        /// </summary>
        private enum TeleporterActionGlyph
        {
            Start,
            Stop,
            Send,
            Cancel
        }

        /// <summary>
        /// Plays the same role for the cleaner glyphs; the branches compare by name, so declaring
        /// SelectAll after Cancel does not change drawing.
        /// </summary>
        private enum CleanerActionGlyph
        {
            Start,
            Stop,
            Clean,
            Cancel,
            SelectAll
        }

        /// <summary>
        /// Managed layout of the shell's stock icon info struct. Sequential layout with Unicode
        /// strings lets it marshal field by field. szPath is a fixed 260-character inline buffer
        /// and is counted in the size stored in cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHSTOCKICONINFO
        {
            public uint cbSize;
            /// <summary>
            /// Filled by a successful call; CreateThisPcGlyph destroys it with DestroyIcon after
            /// copying the pixels.
            /// </summary>
            public IntPtr hIcon;
            public int iSysImageIndex;
            public int iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szPath;
        }
    }
}
