/*
 * Runs the map and data engine against a temporary cache folder: route files, UTM and oblique grid
 * conversions, terrain and contours, terrain and trail routing, map drawing, the file cache and
 * PNG decoding. The static constructor writes one elevation tile before any test runs. Each test
 * instance then points FileCache at that folder and at a loopback port where nothing listens, so
 * any fetch fails unless a test starts its own listener. Terrain results can therefore be checked
 * against the Height formula, which built the tile. RecordingSurface stands in for a real drawing
 * target and records only what the map test checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using App.Images;
using Xunit;

namespace App.Tests
{
  // The map and data engine: route files, grid conversions, terrain, routing and map drawing,
  // all over a temporary cache folder whose elevation tile is a 100 m plain with a cone at its centre.
  public class EngineTests
  {
    /// <summary>
    /// A GUID in the folder name keeps each run's cache apart from earlier runs and from other test
    /// classes.
    /// </summary>
    static readonly string Dir = Path.Combine(Path.GetTempPath(), "engine-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// FreePort reserves a port and releases it at once, so nothing listens at this address and
    /// every fetch sent to it fails.
    /// </summary>
    static readonly string Closed = $"http://127.0.0.1:{FreePort()}/";
    /// <summary>
    /// Zoom 13 has 8192 tiles on a side, so index 4096 is the first tile past the equator and the
    /// prime meridian.
    /// </summary>
    const int Tile = 4096; // zoom-13 tile just south-east of 0°N 0°E

    static EngineTests()
    {
      Directory.CreateDirectory(Dir);
      // Every tile's cache file is named by the format string, so this one tile serves them all.
      using (var png = new Bitmap(256, 256, PixelFormat.Format24bppRgb))
      {
        for (int y = 0; y < 256; y++)
          for (int x = 0; x < 256; x++)
          {
            // The height plus 32768 is split into red (high byte) and green (low byte). The
            // plain's 100 m gives 32868 = 128 × 256 + 100, so red 128 and green 100; the peak's
            // 2100 m gives 34868, so red 136 and green 52.
            int v = (int)(Height(x, y) + 32768);
            png.SetPixel(x, y, Color.FromArgb(v >> 8, v & 0xFF, 0));
          }
        png.Save(Path.Combine(Dir, string.Format(Localization.Strings.OD(), 13, Tile, Tile)), ImageFormat.Png);
      }
    }

    /// <summary>
    /// FileCache's settings are static and other test classes change them, so every test instance
    /// sets them again.
    /// </summary>
    public EngineTests() { FileCache.CacheDirectory = Dir; FileCache.SourceUrl = Closed; }

    /// <summary>
    /// A 100 m plain with a cone whose peak is 2100 m at pixel (128, 128). The cone falls about
    /// 66.7 m per pixel and meets the plain at radius 30: at distance 15 the height is 100 + 1000 =
    /// 1100.
    /// </summary>
    static double Height(double x, double y) => 100 + Math.Max(0, 2000 - Math.Sqrt((x - 128) * (x - 128) + (y - 128) * (y - 128)) * 2000 / 30);

    static int FreePort()
    {
      // Binding to port 0 lets the system pick a free port, which is read back before the listener
      // is stopped.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>
    /// Turns a pixel inside the test tile into a map position at zoom 13; the global pixel is the
    /// tile's start, Tile × 256, plus the offset.
    /// </summary>
    static LatLon2 TilePoint(double x, double y) => ElevationService.PixelToLatLon(Tile * 256 + x, Tile * 256 + y, 13);

    [Fact]
    public void RouteFileLoadsSamplesTotalsAndMarkers()
    {
      string file = Path.Combine(Dir, "walk.xml");
      // The file has a named LineString, four coordinates each with an elevation, and two named
      // Points. "Far" at latitude 47 lies well away from the route.
      File.WriteAllText(file, "<r><LineString><name>Ridge walk</name></LineString>" +
        "<coordinates lat='46' lon='7'><elev>1000</elev></coordinates><coordinates lat='46.001' lon='7.001'><elev>1010</elev></coordinates>" +
        "<coordinates lat='46' lon='7.002'><elev>1001</elev></coordinates><coordinates lat='46.001' lon='7.003'><elev>1002</elev></coordinates>" +
        "<Point lat='46.0001' lon='7.002'><name>Hut</name></Point><Point lat='47' lon='7'><name>Far</name></Point></r>");
      // LoadFile also hands back the file's raw text through raw, checked against the file itself
      // below.
      GpxTrack2 track = GpxTrack2.LoadFile(file, out string raw);

      Assert.Equal(File.ReadAllText(file), raw);
      Assert.Equal("Ridge walk", track.Name);
      Assert.Equal(4, track.Points.Count);
      double distance = 0;
      // Adds up the three segment lengths with the same distance function, so TotalDistance must
      // match this sum.
      for (int i = 1; i < 4; i++)
        distance += CoordinateConverter.Distance(new LatLon2(track.Points[i - 1].Latitude, track.Points[i - 1].Longitude), new LatLon2(track.Points[i].Latitude, track.Points[i].Longitude));
      Assert.Equal(distance, track.TotalDistance, 6);
      // A 3 m rule: +10 counts, −9 counts, the last +1 is noise.
      Assert.Equal((10.0, 9.0), (track.TotalAscent, track.TotalDescent));
      // The last point carries the running totals: the whole distance in Speed, the ascent in
      // Course and the descent in Pace.
      Assert.Equal((distance, 10.0, 9.0), (track.Points[3].Speed, track.Points[3].Course, track.Points[3].Pace));
      // Four points encode to 72 bytes after Base64 decoding, 18 bytes for each point.
      Assert.Equal(72, Convert.FromBase64String(track.EncodePoints()).Length);
      // The far point is over 300 m from the route and is dropped.
      Waypoint hut = Assert.Single(track.Markers);
      // The marker keeps its latitude in X and is given kind 2 along with its name.
      Assert.Equal((46.0001, 2, "Hut"), (hut.X, hut.Kind, hut.Label));

      // A non-numeric latitude makes the load fail with InvalidDataException and not return a
      // partial track.
      File.WriteAllText(file, "<r><coordinates lat='46' lon='7'/><coordinates lat='x' lon='7'/></r>");
      Assert.Throws<InvalidDataException>(() => GpxTrack2.LoadFile(file, out raw));
    }

    [Fact]
    public void GridConversionsRoundTrip()
    {
      foreach (var (lat, lon) in new[] { (48.85, 2.35), (-33.9, 18.4) })
      {
        int zone = CoordinateConverter.LongitudeToZone(lat, lon);
        CoordinateConverter.ToUtm(lat, lon, zone, out double easting, out double northing);
        // The last argument marks southern latitudes, so the second point, at -33.9, is converted
        // back from the southern form.
        LatLon2 back = CoordinateConverter.FromUtm(easting, northing, zone, lat < 0);
        Assert.Equal(lat, back.Latitude, 6);
        Assert.Equal(lon, back.Longitude, 6);
      }
      // Longitude 3 is the middle of zone 31, which spans 0 to 6 degrees, so a point on the
      // equator there has the grid's base easting of 500000 and northing 0.
      CoordinateConverter.ToUtm(0, 3, 31, out double centreEasting, out double centreNorthing);
      Assert.Equal((500000.0, 0.0), (centreEasting, centreNorthing));

      // One point in each oblique window; seeds are the grids' origins.
      foreach (var (point, isEast) in new[] { (new LatLon2(3, 101.5), false), (new LatLon2(5, 116), true) })
      {
        double[] grid = CoordinateConverter.ToRso(point, out bool east);
        Assert.Equal(isEast, east);
        // FromRso is given a starting guess at the origin of the grid that ToRso chose, and
        // returns a nullable position.
        LatLon2 back = CoordinateConverter.FromRso(grid[0], grid[1], east, new LatLon2(4, east ? 115 : 102)).Value;
        Assert.Equal(point.Latitude, back.Latitude, 6);
        Assert.Equal(point.Longitude, back.Longitude, 6);
      }
      // A point in neither window gets no grid values, only null.
      Assert.Null(CoordinateConverter.ToRso(new LatLon2(10, 10), out _));
    }

    [Fact]
    public async Task TerrainTileRendersFromTheCachedElevationTile()
    {
      ElevationService.TerrainStyle mil = ElevationService.BaseLayers[(int)PathRangerInstaller.Field.BaseLayer.Mil];
      int[] pixels = await ElevationService.RenderTileAsync(13, Tile, Tile, true, true, mil);
      // Pixel (5, 5) lies on the flat plain, far from the cone, so it is painted the style's
      // background colour.
      Assert.Equal(unchecked((int)mil.Background), pixels[5 * 256 + 5]);
      // Pixel (140, 128) is 12 pixels from the peak, on the slope, so it must differ from the
      // plain.
      Assert.NotEqual(pixels[5 * 256 + 5], pixels[128 * 256 + 140]);
      // The sun stands in the north-west: the cone's north-west face is lighter than its south-east one.
      int[] shaded = await ElevationService.RenderTileAsync(13, Tile, Tile, true, false, mil);
      Func<int, int, int> light = (x, y) => { Color c = Color.FromArgb(shaded[y * 256 + x]); return c.R + c.G + c.B; };
      // The colours are summed to compare brightness; the message gives both sums if the check
      // fails.
      Assert.True(light(116, 116) > light(140, 140) + 30, light(116, 116) + " " + light(140, 140));
      // A raster layer's terrain leaves flat ground transparent.
      int[] overlay = await ElevationService.RenderTileAsync(13, Tile, Tile, true, true, ElevationService.BaseLayers[(int)PathRangerInstaller.Field.BaseLayer.Sat]);
      // With the satellite style the flat corner comes out as 0, a fully transparent pixel.
      Assert.Equal(0, overlay[5 * 256 + 5]);

      // The sample at the tile's centre pixel is the cone's peak, 100 + 2000 = 2100.
      Assert.Equal(2100, ElevationService.GetSample(13, Tile * 256 + 128, Tile * 256 + 128), 0);
      List<ElevationService.VectorLine> lines = await ElevationService.GetContoursAsync(13, Tile, Tile);
      // A ring round the cone every 50 m up the slope; every fifth level is major.
      Assert.All(lines, l => Assert.Equal(l.Points[0], l.Points[l.Points.Length - 1]));
      // Every contour must close on itself, its first point equal to its last, because each ring
      // goes fully round the cone.
      Assert.Equal((38, 8), (lines.Count, lines.Count(l => l.IsMajor)));
    }

    [Fact]
    public async Task TerrainRoutingGoesRoundTheCone()
    {
      // Both ends lie on row 128, 68 pixels either side of the peak, so the straight line crosses
      // the summit.
      LatLon2 start = TilePoint(60, 128), end = TilePoint(196, 128);
      RouteLeg leg = RouteGraph.MakeStraightSegment(start, end);
      double straight = leg.Length;

      Assert.True(await RouteGraph.RefineWithTerrainAsync(leg));
      Assert.Equal(PathRangerInstaller.Field.SegKind.Terrain, leg.Kind);
      Assert.Equal((start, end), (leg.Vertices[0], leg.Vertices[leg.Vertices.Count - 1]));
      // The route round the cone must be longer than the straight line, yet at most 1.6 times as
      // long.
      Assert.InRange(leg.Length, straight * 1.1, straight * 1.6);
      // A height under 1000 m means more than 16.5 pixels from the peak, since 2000 − 66.7 × d <
      // 900 needs d > 16.5; so no vertex climbs the upper cone.
      Assert.All(leg.Vertices, p => Assert.True(Height(ElevationService.LongitudeToPixelX(p.Longitude, 13) - Tile * 256, ElevationService.LatitudeToPixelY(p.Latitude, 13) - Tile * 256) < 1000));
      // Short legs stay as they are.
      Assert.False(await RouteGraph.RefineWithTerrainAsync(RouteGraph.MakeStraightSegment(start, TilePoint(62, 128))));
    }

    [Fact]
    public async Task WayRoutingRefusesLargeAreasAndMissingTrailData()
    {
      // A span of 1.5 degrees of latitude is refused before any fetch, with the too-large message.
      var wide = await Assert.ThrowsAsync<InvalidOperationException>(() => RouteGraph.BuildGraphAsync(new[] { new LatLon2(46, 7), new LatLon2(47.5, 7) }, PathRangerInstaller.Field.Prefer.Trails));
      Assert.Equal(Localization.Strings.AreaTooLarge(), wide.Message);
      // The trail index can't be fetched from the closed port.
      var none = await Assert.ThrowsAsync<InvalidOperationException>(() => RouteGraph.BuildGraphAsync(new[] { new LatLon2(46, 7), new LatLon2(46.1, 7) }, PathRangerInstaller.Field.Prefer.Trails));
      Assert.Equal(Localization.Strings.TrailDataUnavailable(), none.Message);
    }

    [Fact]
    public void MapDrawsTerrainRoutesAndChrome()
    {
      var map = new Images.MapControl();
      var route = new Polyline { Points = new List<LatLon2> { TilePoint(20, 20), TilePoint(200, 200) }, StrokeColor = 0xFF123456 };
      map.Routes.Add(route);
      map.SetCenterZoom(TilePoint(128, 128), 13);
      var surface = new RecordingSurface();
      // Terrain arrives from a background fetch; each Draw after it can use it.
      for (int i = 0; i < 200 && surface.Tiles.Count == 0; i++) { Thread.Sleep(50); map.Draw(surface); }

      // Clear is called with the background of the first base layer, the one a new map control
      // draws.
      Assert.Equal(ElevationService.BaseLayers[0].Background, surface.Cleared);
      // A terrain tile arrives as 65536 pixels, 256 × 256.
      Assert.Contains(surface.Tiles, t => t.Length == 65536);
      Assert.Contains(route.StrokeColor, surface.Lines);
      Assert.Contains(Localization.Strings.VectorAttributionShort(), surface.Texts);
    }

    [Fact]
    public async Task CacheReadsFreshFilesRefetchesStaleOnesAndFailsToNull()
    {
      string stale = Path.Combine(Dir, "stale");
      File.WriteAllBytes(stale, new byte[] { 1 });
      File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-10));
      // The file is ten days old and the allowed age is 30 days, so it is read from the folder
      // without a fetch.
      Assert.Equal(new byte[] { 1 }, await FileCache.GetCachedAsync(Closed + "stale", "stale", 30));
      // With an allowed age of 7 days the file is stale, the fetch to the closed port fails, and
      // the result is null, not the stale bytes.
      Assert.Null(await FileCache.GetCachedAsync(Closed + "stale", "stale", 7));

      string url = $"http://127.0.0.1:{FreePort()}/";
      var listener = new HttpListener();
      listener.Prefixes.Add(url);
      listener.Start();
      // The listener answers one request with two bytes and then closes the response.
      var served = Task.Run(() => { var context = listener.GetContext(); context.Response.OutputStream.Write(new byte[] { 7, 8 }, 0, 2); context.Response.Close(); });
      Assert.Equal(new byte[] { 7, 8 }, await FileCache.GetCachedAsync(url + "cell", "cells/cell", 7));
      listener.Stop();
      // The fetched bytes are also saved under the cache path, creating the "cells" subfolder.
      Assert.Equal(new byte[] { 7, 8 }, File.ReadAllBytes(Path.Combine(Dir, "cells", "cell")));

      var packed = new MemoryStream();
      using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(new byte[] { 80, 82, 82, 49 }, 0, 4);
      // Gzip data written here must come back as the same four bytes.
      Assert.Equal(new byte[] { 80, 82, 82, 49 }, FileCache.Decompress(packed.ToArray()));
      // Null input gives null, not an exception.
      Assert.Null(FileCache.Decompress(null));
    }

    [Fact]
    public void BadPngDecodesToNull()
    {
      // Bytes that are cut short decode to null, with width and height set to 0.
      Assert.Null(PngDecoder.DecodePixels(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 }, out int width, out int height));
      Assert.Equal((0, 0), (width, height));
      Assert.Null(PngDecoder.DecodePixels(null, out width, out height));
    }

    /// <summary>
    /// A drawing surface that keeps only what the map test checks: the clear colour, tile pixel
    /// arrays, line colours and texts.
    /// </summary>
    sealed class RecordingSurface : IRenderSurface
    {
      public uint Cleared;
      public readonly List<int[]> Tiles = new List<int[]>();
      public readonly List<uint> Lines = new List<uint>();
      public readonly List<string> Texts = new List<string>();
      public float Width => 256;
      public float Height => 256;
      /// <summary>
      /// Clear empties every list, so after each Draw they hold that frame alone; the wait loop
      /// above depends on this to see whether a tile arrived in the latest frame.
      /// </summary>
      public void Clear(uint color) { Cleared = color; Tiles.Clear(); Lines.Clear(); Texts.Clear(); }
      public void DrawTile(string name, int[] glyphs, float x, float y, float size) => Tiles.Add(glyphs);
      public void DrawTile(string name, byte[] data, float x, float y, float scale) { }
      public void DrawLine(IList<FloatPoint> points, uint color, float width, float[] dashPattern) => Lines.Add(color);
      public void DrawPolygon(IList<FloatPoint> points, uint fillColor, uint strokeColor, float strokeWidth) { }
      public void DrawCircle(float x, float y, float radius, uint fillColor, uint strokeColor, float strokeWidth) { }
      public void DrawRect(float x, float y, float width, float height, uint fillColor, uint strokeColor, float strokeWidth, float cornerRadius) { }
      public void DrawText(string text, float x, float y, float size, uint color, bool bold, bool centered) => Texts.Add(text);
      /// <summary>
      /// Gives a rough size, 0.6 × size per character wide and 1.2 × size tall, enough for the map
      /// to lay out its text.
      /// </summary>
      public FloatPoint MeasureText(string text, float size, bool bold, bool centered) => new FloatPoint(text.Length * size * 0.6f, size * 1.2f);
    }
  }
}
