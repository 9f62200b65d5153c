/*
 * Holds fixed integer layout sizes as compile-time constants that are copied into each use.
 */
namespace App;

internal static class LayoutMetrics
{
	/// <summary>
	/// HeaderLength, BlockSize and Margin are all 16 but are separate constants, so changing one
	/// leaves the others unchanged.
	/// </summary>
	public const int HeaderLength = 16;
	public const int ShortPad = 8;
	public const int FooterLength = 24;
	public const int BlockSize = 16;
	public const int IndentWidth = 20;
	public const int RowHeight = 40;
	public const int ColumnWidth = 34;
	public const int CellHeight = 40;
	public const int ThumbnailSize = 64;
	public const int IconSize = 56;
	public const int Margin = 16;
	public const int BorderGap = 12;
	public const int Spacing = 8;
}
