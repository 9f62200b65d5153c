/*
 * Sets the installer's shared look: a fixed dark palette, a tiled background texture, fonts loaded
 * from embedded resources, and helpers that draw and measure text, rounded shapes and line icons.
 * The static constructor runs once before any member is used. It fills the palette, loads the
 * texture and logo, and registers up to three embedded fonts, first from memory and, when that
 * adds no family, from a file written under the temp folder. The font creators map requested sizes
 * to pixel sizes and fall back to named system fonts when a family is missing. Text metrics come
 * from drawing into bitmaps and scanning pixels, with results cached in lock-guarded dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace App
{
    /// <summary>
    /// All state is static and set by the static constructor, so the palette, texture, logo and
    /// font families are shared by every form and control that uses them.
    /// </summary>
    internal static class UiTheme
    {
        /// <summary>
        /// Base window colour. FillBackground uses it when there is no texture, and
        /// PaintParentBackground and MakeLabelsTransparent compare colours against it exactly to
        /// decide which areas show the texture.
        /// </summary>
        public static readonly Color DarkBack;

        public static readonly Color DarkSurface;

        public static readonly Color DeepBack;

        public static readonly Color SurfaceAlt;

        public static readonly Color Surface;

        public static readonly Color SurfaceRaised;

        public static readonly Color TextPrimary;

        public static readonly Color TextSecondary;

        public static readonly Color TextMuted;

        public static readonly Color AccentCyan;

        public static readonly Color CyanShade;

        public static readonly Color TealShade;

        public static readonly Color AccentGreen;

        public static readonly Color AccentYellow;

        public static readonly Color AccentRed;

        public static readonly Color AccentOrange;

        public static readonly Color AccentSand;

        public static readonly Color OutlineGreen;

        /// <summary>
        /// Null when the embedded texture is missing or unreadable, in which case FillBackground
        /// paints solid DarkBack instead.
        /// </summary>
        private static readonly Bitmap backgroundTexture;

        /// <summary>
        /// Created on the first textured FillBackground call and then shared by every later call,
        /// which is why its transform is reset before each use.
        /// </summary>
        private static TextureBrush backgroundBrush;

        /// <summary>
        /// Null when the named resource is not in the assembly.
        /// </summary>
        public static readonly Image LogoImage;

        /// <summary>
        /// Kept for the life of the process, because the families taken from it back every font
        /// created by CreateFontFromFamily and CreateSymbolFont.
        /// </summary>
        private static readonly System.Drawing.Text.PrivateFontCollection fontCollection;

        /// <summary>
        /// Null when no loaded family has the expected name; font creation then falls back to a
        /// system font name.
        /// </summary>
        private static readonly FontFamily regularFamily;

        private static readonly FontFamily boldFamily;

        private static readonly FontFamily symbolFamily;

        /// <summary>
        /// Starts from a localized string, and the static constructor appends each loaded family
        /// name followed by a separator.
        /// </summary>
        public static string FontReport;

        /// <summary>
        /// Keyed by the first visible glyph, font name, size, unit and the noPadding flag, joined
        /// with a separator, so each combination is rendered and scanned only once.
        /// </summary>
        private static readonly Dictionary<string, int> leftBearingCache;

        /// <summary>
        /// Keyed by the whole text plus font name, size and unit.
        /// </summary>
        private static readonly Dictionary<string, (int top, int bottom)> inkBoundsCache;

        /// <summary>
        /// Registers the same font bytes with GDI, so that TextRenderer, which draws through GDI,
        /// can use fonts that PrivateFontCollection alone makes visible only to GDI+.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "AddFontMemResourceEx")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr fontData, uint length, IntPtr reserved, ref uint fontCount);

        /// <summary>
        /// Used only for the file fallback in the static constructor.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "AddFontResourceEx", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int AddFontResourceEx(string fileName, uint flags, IntPtr reserved);

        [System.Runtime.InteropServices.DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr handle, int attribute, ref int value, int size);

        /// <summary>
        /// Copies the decoded image into a new Bitmap so the result no longer depends on the
        /// resource stream, which is disposed on return. A missing resource or a decode error makes
        /// construction throw, and any such failure returns null.
        /// </summary>
        private static Bitmap LoadBackgroundTexture()
        {
            try
            {
                using (System.IO.Stream stream = typeof(UiTheme).Assembly.GetManifestResourceStream(Localization.Strings.JP()))
                {
                    using (Bitmap source = new Bitmap(stream))
                    {
                        return new Bitmap(source);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fills bounds with the texture aligned to the form's client origin rather than the
        /// control's, so neighbouring and nested controls line up into one seamless background. A
        /// control with no form yet, or a missing texture, gets solid DarkBack instead.
        /// </summary>
        public static void FillBackground(Control control, Graphics graphics, Rectangle bounds)
        {
            Form form = control.FindForm();
            Point origin;
            if (backgroundTexture == null || form == null)
            {
                using (SolidBrush brush = new SolidBrush(DarkBack))
                {
                    graphics.FillRectangle(brush, bounds);
                }

                return;
            }

            if (backgroundBrush == null)
            {
                backgroundBrush = new TextureBrush(backgroundTexture, System.Drawing.Drawing2D.WrapMode.Tile);
            }

            // Converts the control's origin to form client coordinates through screen coordinates,
            // which works at any nesting depth. Example: a control whose origin sits at (40, 100)
            // in the form gets the brush shifted by (-40, -100), so its own pixel (0, 0) shows
            // texture pixel (40, 100).
            origin = form.PointToClient(control.PointToScreen(Point.Empty));
            // The brush is shared, so without the reset each call's translation would add to the
            // previous one.
            backgroundBrush.ResetTransform();
            backgroundBrush.TranslateTransform(-origin.X, -origin.Y);
            graphics.FillRectangle(backgroundBrush, bounds);
        }

        /// <summary>
        /// Walks up past ancestors whose BackColor is not fully opaque, such as Transparent, to
        /// find the first opaque one. If none is found, or that ancestor uses DarkBack, the target
        /// gets the form-aligned texture so it matches its surroundings. Otherwise it is cleared to
        /// that ancestor's solid colour.
        /// </summary>
        public static void PaintParentBackground(Control target, Graphics graphics)
        {
            Control ancestor = target.Parent;
            while (ancestor != null && ancestor.BackColor.A < 255)
            {
                ancestor = ancestor.Parent;
            }

            if (ancestor == null || ancestor.BackColor == DarkBack)
            {
                FillBackground(target, graphics, target.ClientRectangle);
                return;
            }

            graphics.Clear(ancestor.BackColor);
        }

        /// <summary>
        /// Recursively makes matching controls transparent so the textured background shows through
        /// them. Only controls whose BackColor is exactly DarkBack change, and the search continues
        /// into every child, whether or not its parent changed.
        /// </summary>
        public static void MakeLabelsTransparent(Control parent)
        {
            foreach (Control item in parent.Controls)
            {
                // Panel is matched by exact type, so classes derived from Panel are left alone,
                // while FlowLayoutPanel and TableLayoutPanel are matched explicitly.
                if (item is Label || item is CheckBox || item is RadioButton || item.GetType() == typeof(Panel) || item is FlowLayoutPanel || item is TableLayoutPanel)
                {
                    if (item.BackColor == DarkBack)
                    {
                        // Controls that do not support a transparent back colour throw here, and
                        // such a control is simply left with its current colour.
                        try
                        {
                            item.BackColor = Color.Transparent;
                        }
                        catch
                        {
                        }
                    }
                }

                if (item.HasChildren)
                {
                    MakeLabelsTransparent(item);
                }
            }
        }

        /// <summary>
        /// Runs once before the first use of any member. The palette is set first because the other
        /// members compare against or paint with these colours.
        /// </summary>
        static UiTheme()
        {
            DarkBack = Color.FromArgb(6, 18, 9);
            DarkSurface = Color.FromArgb(10, 26, 15);
            DeepBack = Color.FromArgb(3, 11, 6);
            SurfaceAlt = Color.FromArgb(11, 29, 18);
            Surface = Color.FromArgb(17, 42, 27);
            SurfaceRaised = Color.FromArgb(31, 64, 41);
            TextPrimary = Color.FromArgb(232, 242, 234);
            TextSecondary = Color.FromArgb(162, 189, 168);
            TextMuted = Color.FromArgb(109, 140, 117);
            AccentCyan = Color.FromArgb(34, 211, 238);
            CyanShade = Color.FromArgb(2, 42, 49);
            TealShade = Color.FromArgb(14, 56, 52);
            AccentGreen = Color.FromArgb(57, 210, 106);
            AccentYellow = Color.FromArgb(255, 201, 74);
            AccentRed = Color.FromArgb(255, 77, 61);
            AccentOrange = Color.FromArgb(248, 116, 0);
            AccentSand = Color.FromArgb(232, 208, 168);
            OutlineGreen = Color.FromArgb(16, 40, 26);
            backgroundTexture = LoadBackgroundTexture();
            LogoImage = LoadImageResource(Localization.Strings.Jp());
            fontCollection = new System.Drawing.Text.PrivateFontCollection();
            FontReport = Localization.Strings.J();
            leftBearingCache = new Dictionary<string, int>();
            inkBoundsCache = new Dictionary<string, (int, int)>();
            // Resource names of the embedded fonts. Each is loaded on its own, so a failure skips
            // only that font.
            string[] fontResources = new string[3]
            {
            Localization.Strings.JQ(),
            Localization.Strings.Jq(),
            Localization.Strings.JR()
            };
            foreach (string resourceName in fontResources)
            {
                try
                {
                    // A missing resource yields a null stream, and CopyTo then throws into the
                    // outer catch, which skips that font.
                    using (System.IO.Stream stream = typeof(UiTheme).Assembly.GetManifestResourceStream(resourceName))
                    {
                        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            byte[] fontBytes = memoryStream.ToArray();
                            // Family count before loading, used to tell whether the memory load
                            // below added anything.
                            int familyCount = fontCollection.Families.Length;
                            try
                            {
                                // AddMemoryFont and AddFontMemResourceEx both take a pointer, so
                                // the bytes are copied into unmanaged memory first.
                                IntPtr buffer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(fontBytes.Length);
                                System.Runtime.InteropServices.Marshal.Copy(fontBytes, 0, buffer, fontBytes.Length);
                                fontCollection.AddMemoryFont(buffer, fontBytes.Length);
                                uint pdwFonts = 0u;
                                AddFontMemResourceEx(buffer, (uint)fontBytes.Length, IntPtr.Zero, ref pdwFonts);
                            }
                            catch
                            {
                            }

                            // The memory load added no family, so the bytes are written to a
                            // subfolder of the temp path and loaded from that file instead.
                            if (fontCollection.Families.Length == familyCount)
                            {
                                string fontFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Localization.Strings.A(), Localization.Strings.Jr());
                                System.IO.Directory.CreateDirectory(fontFolder);
                                string fontPath = System.IO.Path.Combine(fontFolder, resourceName);
                                // The file is rewritten only when it is missing or its length
                                // differs from the resource, so later runs reuse the existing
                                // copy.
                                if (!System.IO.File.Exists(fontPath) || new System.IO.FileInfo(fontPath).Length != fontBytes.Length)
                                {
                                    System.IO.File.WriteAllBytes(fontPath, fontBytes);
                                }

                                fontCollection.AddFontFile(fontPath);
                                // Flag 16 is FR_PRIVATE, which registers the file for this process
                                // only rather than system-wide.
                                AddFontResourceEx(fontPath, 16u, IntPtr.Zero);
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Families are assigned by exact name match. Families that match no expected name are
            // only listed in FontReport.
            FontFamily[] families = fontCollection.Families;
            foreach (FontFamily fontFamily in families)
            {
                FontReport = FontReport + fontFamily.Name + Localization.Strings.JS();
                if (fontFamily.Name == Localization.Strings.Js())
                {
                    regularFamily = fontFamily;
                }
                else if (fontFamily.Name == Localization.Strings.JT())
                {
                    boldFamily = fontFamily;
                }
                else if (fontFamily.Name == Localization.Strings.Jt())
                {
                    symbolFamily = fontFamily;
                }
            }
        }

        /// <summary>
        /// Separates the Bold bit to choose between the regular and bold family and passes the
        /// remaining style bits, such as Italic or Underline, through. The size is mapped by
        /// ScaleFontSize and used as pixels.
        /// </summary>
        public static Font CreateFont(float size, FontStyle style = FontStyle.Regular)
        {
            return CreateFontFromFamily(ScaleFontSize(size), (style & FontStyle.Bold) != 0, style & ~FontStyle.Bold);
        }

        /// <summary>
        /// Maps a requested size to a pixel size in fixed bands below 14, then multiplies by 1.33
        /// and rounds. Example: 7 gives 11.5, 9.5 gives 14, 10.25 gives 15, 13.9 gives 18, 14 gives
        /// round(18.62) = 19, and 20 gives round(26.6) = 27.
        /// </summary>
        private static float ScaleFontSize(float size)
        {
            if (size < 8f)
            {
                return 11.5f;
            }

            if (size < 9f)
            {
                return 13f;
            }

            if (size < 10.25f)
            {
                return 14f;
            }

            if (size < 11f)
            {
                return 15f;
            }

            if (size < 12.5f)
            {
                return 16f;
            }

            if (size < 14f)
            {
                return 18f;
            }

            return (float)Math.Round(size * 1.33f);
        }

        /// <summary>
        /// The factor is applied before banding. Example: 16 becomes 14.4, and ScaleFontSize
        /// returns round(19.15) = 19 pixels.
        /// </summary>
        public static Font CreateTitleFont(float size)
        {
            return CreateFont(size * 0.9f, FontStyle.Bold);
        }

        /// <summary>
        /// Example: 16 becomes 14.08, and ScaleFontSize returns round(18.73) = 19 pixels.
        /// </summary>
        public static Font CreateSubtitleFont(float size)
        {
            return CreateFont(size * 0.88f, FontStyle.Bold);
        }

        /// <summary>
        /// Unlike CreateFont, the size is not banded and is used directly as pixels. The fallback
        /// system font is shrunk to 80% of the size.
        /// </summary>
        public static Font CreateSymbolFont(float size)
        {
            if (symbolFamily == null)
            {
                return new Font(Localization.Strings.JU(), size * 0.8f, FontStyle.Regular, GraphicsUnit.Pixel);
            }

            return new Font(symbolFamily, size, FontStyle.Regular, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Size is taken as pixels exactly as given. Callers wanting the themed size mapping go
        /// through CreateFont.
        /// </summary>
        public static Font CreateFontFromFamily(float size, bool bold = false, FontStyle style = FontStyle.Regular)
        {
            FontFamily fontFamily = ((!bold) ? regularFamily : boldFamily);
            if (fontFamily == null)
            {
                return new Font(bold ? Localization.Strings.JV() : Localization.Strings.Ju(), size, style, GraphicsUnit.Pixel);
            }

            return new Font(fontFamily, size, style, GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Draws one character at a time, moving right by each character's measured width plus the
        /// spacing truncated to an int, plus 2 more pixels after a space. Returns the total
        /// advance, including the spacing after the last character. Example: "AB" with widths 9 and
        /// 8 and spacing 1.6 gives 9 + 1 + 8 + 1 = 19. MeasureSpacedWidth uses the same arithmetic,
        /// so the two agree for the same graphics and font.
        /// </summary>
        public static int DrawSpacedText(Graphics graphics, string value, Font font, Color color, int x, int y, float spacing)
        {
            int startX = x;
            // Null is replaced by a localized default string, so the loop always has a string to
            // walk.
            string text = ((value != null) ? value : Localization.Strings.J());
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                string glyph = c.ToString();
                TextRenderer.DrawText(graphics, glyph, font, new Point(x, y), color, TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                x += TextRenderer.MeasureText(graphics, glyph, font, Size.Empty, TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding).Width + (int)spacing;
                if (c == ' ')
                {
                    x += 2;
                }
            }

            return x - startX;
        }

        /// <summary>
        /// Finds how many pixel columns of blank space sit before the ink of the first
        /// non-whitespace character, so callers can align text flush to an edge. Null, empty or
        /// blank input measures a fixed localized glyph. The lock is held only around cache reads
        /// and writes, so rendering happens outside it.
        /// </summary>
        public static int MeasureLeftBearing(string value, Font font, bool noPadding = false)
        {
            string glyph = (string.IsNullOrWhiteSpace(value) ? Localization.Strings.Jv() : value.TrimStart().Substring(0, 1));
            string key = glyph + Localization.Strings.dT() + font.Name + Localization.Strings.dT() + font.Size + Localization.Strings.dT() + font.Unit + Localization.Strings.dT() + noPadding;
            lock (leftBearingCache)
            {
                if (leftBearingCache.TryGetValue(key, out var cached))
                {
                    return cached;
                }
            }

            int bearing = 0;
            try
            {
                // The bitmap is one line height plus 8 pixels tall and twice that wide, which
                // leaves room for a single glyph drawn at the origin.
                int height = (int)Math.Ceiling(font.GetHeight()) + 8;
                using (Bitmap bitmap = new Bitmap(height * 2, height))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.Black);
                        // Draws white on black, so a pixel's green channel shows how much ink it
                        // holds.
                        TextRenderer.DrawText(graphics, glyph, font, new Point(0, 0), Color.White, Color.Black, noPadding ? TextFormatFlags.NoPadding : TextFormatFlags.Default);
                    }

                    bearing = bitmap.Width;
                    // Scans columns from left to right and stops at the first column with any
                    // pixel whose green is above 110. Fainter anti-aliased edge pixels are not
                    // counted as ink.
                    for (int i = 0; i < bitmap.Width; i++)
                    {
                        if (bearing != bitmap.Width)
                        {
                            break;
                        }

                        for (int j = 0; j < bitmap.Height; j++)
                        {
                            if (bitmap.GetPixel(i, j).G <= 110)
                            {
                                continue;
                            }

                            bearing = i;
                            break;
                        }
                    }

                    // No inked column was found, so the bearing is 0. Exceptions also give 0, and
                    // either result is cached like any other.
                    if (bearing == bitmap.Width)
                    {
                        bearing = 0;
                    }
                }
            }
            catch
            {
                bearing = 0;
            }

            lock (leftBearingCache)
            {
                leftBearingCache[key] = bearing;
            }

            return bearing;
        }

        /// <summary>
        /// Returns the first and last pixel rows containing ink when the text is drawn at the
        /// origin with NoPadding, for vertical centring on the visible glyphs. Example: ink found
        /// on rows 3 through 14 gives (3, 14). Text with no ink, or a rendering failure, gives (0,
        /// 0), which is cached too.
        /// </summary>
        public static (int top, int bottom) MeasureInkBounds(string value, Font font)
        {
            string key = value + Localization.Strings.dT() + font.Name + Localization.Strings.dT() + font.Size + Localization.Strings.dT() + font.Unit;
            lock (inkBoundsCache)
            {
                if (inkBoundsCache.TryGetValue(key, out var cached))
                {
                    return cached;
                }
            }

            (int, int) result = (top: 0, bottom: 0);
            try
            {
                Size size = TextRenderer.MeasureText(value, font, Size.Empty, TextFormatFlags.NoPadding);
                // Adds 4 pixels of width and 8 of height to the measured size so ink that
                // overhangs the measured box is still captured. Math.Max keeps both sides at least
                // 1.
                using (Bitmap bitmap = new Bitmap(Math.Max(1, size.Width + 4), Math.Max(1, size.Height + 8)))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        graphics.Clear(Color.Black);
                        TextRenderer.DrawText(graphics, value, font, new Point(0, 0), Color.White, Color.Black, TextFormatFlags.NoPadding);
                    }

                    int firstRow = -1;
                    int lastRow = -1;
                    for (int i = 0; i < bitmap.Height; i++)
                    {
                        bool hasInk = false;
                        // Stops scanning a row at its first inked pixel, because only whether the
                        // row has ink matters.
                        for (int j = 0; j < bitmap.Width && !hasInk; j++)
                        {
                            hasInk = bitmap.GetPixel(j, i).G > 110;
                        }

                        if (hasInk)
                        {
                            if (firstRow < 0)
                            {
                                firstRow = i;
                            }

                            lastRow = i;
                        }
                    }

                    // Math.Max turns the -1 markers of a blank bitmap into 0.
                    result = (top: Math.Max(0, firstRow), bottom: Math.Max(0, lastRow));
                }
            }
            catch
            {
            }

            lock (inkBoundsCache)
            {
                inkBoundsCache[key] = result;
                return result;
            }
        }

        /// <summary>
        /// Same per-character arithmetic as DrawSpacedText, without drawing, so a layout can
        /// reserve exactly the width that DrawSpacedText will use.
        /// </summary>
        public static int MeasureSpacedWidth(Graphics graphics, string value, Font font, float spacing)
        {
            int width = 0;
            string text = ((value != null) ? value : Localization.Strings.J());
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                width += TextRenderer.MeasureText(graphics, c.ToString(), font, Size.Empty, TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding).Width + (int)spacing;
                if (c == ' ')
                {
                    width += 2;
                }
            }

            return width;
        }

        /// <summary>
        /// Returns null when no resource has that name. The stream stays open, as the image reads
        /// from it for as long as it lives.
        /// </summary>
        public static Image LoadImageResource(string resourceName)
        {
            System.IO.Stream stream = typeof(UiTheme).Assembly.GetManifestResourceStream(resourceName);
            return (stream != null) ? Image.FromStream(stream) : null;
        }

        /// <summary>
        /// Builds a closed path of four quarter-circle arcs, clockwise from the top-left corner.
        /// Each corner uses a square twice the radius wide. Example: bounds (0, 0, 100, 40) with
        /// radius 8 puts 16-pixel corner squares at x 0 and 84 and y 0 and 24. A radius of zero or
        /// less gives a plain rectangle.
        /// </summary>
        public static System.Drawing.Drawing2D.GraphicsPath CreateRoundedRectPath(RectangleF bounds, float radius)
        {
            System.Drawing.Drawing2D.GraphicsPath graphicsPath = new System.Drawing.Drawing2D.GraphicsPath();
            float diameter = radius * 2f;
            if (diameter <= 0f)
            {
                graphicsPath.AddRectangle(bounds);
                return graphicsPath;
            }

            graphicsPath.AddArc(bounds.X, bounds.Y, diameter, diameter, 180f, 90f);
            graphicsPath.AddArc(bounds.Right - diameter, bounds.Y, diameter, diameter, 270f, 90f);
            graphicsPath.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
            graphicsPath.AddArc(bounds.X, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
            graphicsPath.CloseFigure();
            return graphicsPath;
        }

        /// <summary>
        /// Sets anti-aliased shapes, half-pixel offset sampling and ClearType grid-fitted text on
        /// the given Graphics. Nothing is restored, so the settings last for the rest of that
        /// Graphics' use.
        /// </summary>
        public static void ApplyHighQualityRendering(Graphics graphics)
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        }

        /// <summary>
        /// Asks DWM for a dark title bar using attribute 20, the immersive dark mode attribute, and
        /// tries 19 only if 20 returns a failure code. Any exception, such as DWM being
        /// unavailable, is swallowed and the title bar keeps its default look.
        /// </summary>
        public static void EnableDarkTitleBar(IntPtr handle)
        {
            try
            {
                int pvAttribute = 1;
                if (DwmSetWindowAttribute(handle, 20, ref pvAttribute, 4) != 0)
                {
                    DwmSetWindowAttribute(handle, 19, ref pvAttribute, 4);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Icons are drawn on a 24 by 24 grid that is scaled to fit bounds. Pen width is in grid
        /// units and scales as well. Example: 48 by 48 bounds give a scale of 2, so the default 1.8
        /// width draws 3.6 pixels wide. The caller's transform is saved and restored, and a value
        /// with no case draws nothing.
        /// </summary>
        public static void DrawIcon(Graphics graphics, Ico icon, RectangleF bounds, Color color, float width = 1.8f)
        {
            System.Drawing.Drawing2D.GraphicsState gstate = graphics.Save();
            graphics.TranslateTransform(bounds.X, bounds.Y);
            graphics.ScaleTransform(bounds.Width / 24f, bounds.Height / 24f);
            using (Pen pen = new Pen(color, width)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            })
            {
                switch (icon)
                {
                    case Ico.Watch:
                        // Round face with straps above and below, and two hands from the centre.
                        graphics.DrawEllipse(pen, 5, 5, 14, 14);
                        graphics.DrawLine(pen, 9f, 5.5f, 9.8f, 2f);
                        graphics.DrawLine(pen, 15f, 5.5f, 14.2f, 2f);
                        graphics.DrawLine(pen, 9.8f, 2f, 14.2f, 2f);
                        graphics.DrawLine(pen, 9f, 18.5f, 9.8f, 22f);
                        graphics.DrawLine(pen, 15f, 18.5f, 14.2f, 22f);
                        graphics.DrawLine(pen, 9.8f, 22f, 14.2f, 22f);
                        graphics.DrawLine(pen, 12f, 12f, 12f, 8.5f);
                        graphics.DrawLine(pen, 12f, 12f, 14.5f, 13.5f);
                        break;
                    case Ico.Map:
                        // Closed outline folded into three panels by the two vertical lines after
                        // it.
                        graphics.DrawLines(pen, new PointF[9]
                        {
                        new PointF(3f, 6f),
                        new PointF(9f, 3.5f),
                        new PointF(15f, 6f),
                        new PointF(21f, 3.5f),
                        new PointF(21f, 18f),
                        new PointF(15f, 20.5f),
                        new PointF(9f, 18f),
                        new PointF(3f, 20.5f),
                        new PointF(3f, 6f)
                        });
                        graphics.DrawLine(pen, 9f, 3.5f, 9f, 18f);
                        graphics.DrawLine(pen, 15f, 6f, 15f, 20.5f);
                        break;
                    case Ico.Track:
                        // Small circle at the start, a zigzag path, and a pole with a triangular
                        // flag at its end.
                        graphics.DrawEllipse(pen, 2.5f, 17.5f, 4f, 4f);
                        graphics.DrawLines(pen, new PointF[4]
                        {
                        new PointF(6.5f, 18f),
                        new PointF(10f, 12.5f),
                        new PointF(13.5f, 15.5f),
                        new PointF(17.5f, 8.5f)
                        });
                        graphics.DrawLine(pen, 17.5f, 8.5f, 17.5f, 2.5f);
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(17.5f, 2.5f),
                        new PointF(22f, 4.25f),
                        new PointF(17.5f, 6f)
                        });
                        break;
                    case Ico.Route:
                        graphics.DrawEllipse(pen, 3, 16, 4, 4);
                        graphics.DrawEllipse(pen, 17, 4, 4, 4);
                        // Curve from the top of the lower-left circle to the bottom of the
                        // upper-right circle.
                        graphics.DrawBezier(pen, 5f, 16f, 5f, 9f, 19f, 15f, 19f, 8f);
                        break;
                    case Ico.Log:
                        // Page outline whose top-right corner is cut off, with three text lines
                        // inside.
                        graphics.DrawLines(pen, new PointF[6]
                        {
                        new PointF(6f, 3f),
                        new PointF(15f, 3f),
                        new PointF(19f, 7f),
                        new PointF(19f, 21f),
                        new PointF(6f, 21f),
                        new PointF(6f, 3f)
                        });
                        graphics.DrawLine(pen, 9, 11, 16, 11);
                        graphics.DrawLine(pen, 9f, 14.5f, 16f, 14.5f);
                        graphics.DrawLine(pen, 9, 18, 13, 18);
                        break;
                    case Ico.Check:
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(5f, 12.5f),
                        new PointF(10f, 17.5f),
                        new PointF(19f, 7f)
                        });
                        break;
                    case Ico.Cross:
                        graphics.DrawLine(pen, 6, 6, 18, 18);
                        graphics.DrawLine(pen, 18, 6, 6, 18);
                        break;
                    case Ico.Usb:
                        graphics.DrawLine(pen, 12, 3, 12, 19);
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(9.5f, 6f),
                        new PointF(12f, 3f),
                        new PointF(14.5f, 6f)
                        });
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(12f, 15f),
                        new PointF(7f, 11f),
                        new PointF(7f, 8f)
                        });
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(12f, 13f),
                        new PointF(17f, 10f),
                        new PointF(17f, 7.5f)
                        });
                        graphics.DrawEllipse(pen, 10.5f, 19f, 3f, 3f);
                        break;
                    case Ico.Download:
                        graphics.DrawLine(pen, 12, 3, 12, 15);
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(7f, 10.5f),
                        new PointF(12f, 15.5f),
                        new PointF(17f, 10.5f)
                        });
                        graphics.DrawLine(pen, 4, 20, 20, 20);
                        break;
                    case Ico.Shield:
                        graphics.DrawLines(pen, new PointF[7]
                        {
                        new PointF(12f, 2.5f),
                        new PointF(20f, 5.5f),
                        new PointF(20f, 11f),
                        new PointF(12f, 21.5f),
                        new PointF(4f, 11f),
                        new PointF(4f, 5.5f),
                        new PointF(12f, 2.5f)
                        });
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(8.5f, 11.5f),
                        new PointF(11f, 14f),
                        new PointF(15.5f, 9f)
                        });
                        break;
                    case Ico.Pin:
                        graphics.DrawLines(pen, new PointF[2]
                        {
                        new PointF(12f, 21.5f),
                        new PointF(6.2f, 13.5f)
                        });
                        // The arc runs from 140 to 400 degrees, leaving a gap at the bottom. The
                        // two straight lines meet at the tip (12, 21.5) to close the pin shape.
                        graphics.DrawArc(pen, 5, 3, 14, 14, 140, 260);
                        graphics.DrawLines(pen, new PointF[2]
                        {
                        new PointF(17.8f, 13.5f),
                        new PointF(12f, 21.5f)
                        });
                        graphics.DrawEllipse(pen, 9.5f, 7.5f, 5f, 5f);
                        break;
                    case Ico.Beacon:
                        graphics.DrawEllipse(pen, 10, 10, 4, 4);
                        // Arcs of 100 degrees centred on the right and left of the centre dot, at
                        // two radii, give waves spreading outward.
                        graphics.DrawArc(pen, 6, 6, 12, 12, -50, 100);
                        graphics.DrawArc(pen, 6, 6, 12, 12, 130, 100);
                        graphics.DrawArc(pen, 2, 2, 20, 20, -50, 100);
                        graphics.DrawArc(pen, 2, 2, 20, 20, 130, 100);
                        break;
                    case Ico.Upgrade:
                        graphics.DrawLine(pen, 12, 21, 12, 7);
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(6f, 12.5f),
                        new PointF(12f, 6.5f),
                        new PointF(18f, 12.5f)
                        });
                        graphics.DrawLine(pen, 5, 3, 19, 3);
                        break;
                    case Ico.Arrow:
                        graphics.DrawLine(pen, 5, 12, 19, 12);
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(13f, 6f),
                        new PointF(19f, 12f),
                        new PointF(13f, 18f)
                        });
                        break;
                    case Ico.Book:
                        graphics.DrawLine(pen, 12f, 6.5f, 12f, 20f);
                        graphics.DrawLines(pen, new PointF[6]
                        {
                        new PointF(12f, 6.5f),
                        new PointF(8f, 4.5f),
                        new PointF(3f, 4.5f),
                        new PointF(3f, 18f),
                        new PointF(8f, 18f),
                        new PointF(12f, 20f)
                        });
                        graphics.DrawLines(pen, new PointF[6]
                        {
                        new PointF(12f, 6.5f),
                        new PointF(16f, 4.5f),
                        new PointF(21f, 4.5f),
                        new PointF(21f, 18f),
                        new PointF(16f, 18f),
                        new PointF(12f, 20f)
                        });
                        break;
                    case Ico.Layers:
                        // Top layer is a closed diamond, and the two layers below it are open
                        // chevrons offset 4 units down each.
                        graphics.DrawPolygon(pen, new PointF[4]
                        {
                        new PointF(12f, 3f),
                        new PointF(21f, 8f),
                        new PointF(12f, 13f),
                        new PointF(3f, 8f)
                        });
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(3f, 12f),
                        new PointF(12f, 17f),
                        new PointF(21f, 12f)
                        });
                        graphics.DrawLines(pen, new PointF[3]
                        {
                        new PointF(3f, 16f),
                        new PointF(12f, 21f),
                        new PointF(21f, 16f)
                        });
                        break;
                }
            }

            graphics.Restore(gstate);
        }

        /// <summary>
        /// Member order does not follow DrawIcon's case order. A new member draws nothing until
        /// DrawIcon gets a matching case.
        /// </summary>
        public enum Ico
        {
            Watch,
            Map,
            Route,
            Log,
            Check,
            Usb,
            Download,
            Shield,
            Cross,
            Arrow,
            Pin,
            Beacon,
            Upgrade,
            Track,
            Layers,
            Book
        }
    }
}
