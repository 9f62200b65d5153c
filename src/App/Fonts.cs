/*
 * The theme's shared fonts, one per text role, made once from UiTheme's font helpers and kept for
 * the life of the process. Sizes are in pixels, as CreateFontFromFamily takes them.
 */
using System.Drawing;

namespace App
{
    internal static class Fonts
    {
        public static readonly Font Body = UiTheme.CreateFontFromFamily(14f);
        public static readonly Font BodyBold = UiTheme.CreateFontFromFamily(14f, true);
        public static readonly Font Emphasis = UiTheme.CreateFontFromFamily(13f, true);
        public static readonly Font Subheading = UiTheme.CreateFontFromFamily(15f, true);
        public static readonly Font Note = UiTheme.CreateFontFromFamily(12.5f, true);
        public static readonly Font Small = UiTheme.CreateFontFromFamily(12.5f);
        public static readonly Font Footnote = UiTheme.CreateFontFromFamily(11.5f);
        public static readonly Font Tiny = UiTheme.CreateFontFromFamily(11f);
        public static readonly Font TinyBold = UiTheme.CreateFontFromFamily(11f, true);
    }
}
