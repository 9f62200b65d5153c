/*
 * Describes a float-sized drawing surface that callers clear to one colour and then draw glyphs,
 * images, lines, shapes and text onto at float positions.
 */
using System.Collections.Generic;

namespace App.Images;

public interface IRenderSurface
{
	float Width { get; }
	float Height { get; }

	void Clear(uint color);

	void DrawTile(string name, int[] pixels, float x, float y, float size);

	void DrawTile(string name, byte[] data, float x, float y, float scale);

	void DrawLine(IList<App.FloatPoint> points, uint color, float width, float[] dashPattern);

	void DrawPolygon(IList<App.FloatPoint> points, uint fillColor, uint strokeColor, float strokeWidth);

	void DrawCircle(float x, float y, float radius, uint fillColor, uint strokeColor, float strokeWidth);

	void DrawRect(float x, float y, float width, float height, uint fillColor, uint strokeColor, float strokeWidth, float cornerRadius);

	void DrawText(string text, float x, float y, float size, uint color, bool bold, bool centered);

	/// <summary>
	/// Takes the same size, bold and centered arguments as DrawText, so text can be measured with
	/// the settings it will be drawn with.
	/// </summary>
	App.FloatPoint MeasureText(string text, float size, bool bold, bool centered);
}
