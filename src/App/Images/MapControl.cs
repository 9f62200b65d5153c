/*
 * Renders and drives an interactive slippy map. The view state is a center in zoom-0 Web Mercator
 * pixel space, where the world spans 0..256, plus a fractional zoom. Draw paints tiles, vector
 * lines, grid, trail segments, group and standalone routes and markers, and then the on-screen
 * controls. Raster tiles, elevation buffers and vector lines are fetched on demand by background
 * tasks into three bounded caches: a miss returns null, and the finished fetch asks for a redraw
 * through TileRequestCompleted and MapChanged. Every Draw rebuilds the list of clickable hotspots
 * that the input methods consult, so hit-testing always matches the last frame drawn. Layer
 * choices are read once in the constructor and written back through StoreSetting whenever the
 * settings panel changes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PathRangerInstaller.Field;

namespace App.Images
{
    //   View state: center stored in 256-pixel world space at zoom 0, fractional zoom.
    //  Rendering pipeline:
    //   1. background + raster tiles OR terrain tiles
    //   2. vector lines
    //   3. coordinate grid (UTM / MGRS / RSO / LatLon)
    //   4. trail segments
    //   5. group polylines and markers
    //   6. routes and markers
    //   7. chrome: zoom buttons, banner, scale bar, coordinate readout, attribution, settings panel
    public sealed class MapControl
    {
        /// <summary>
        /// Center of the view in zoom-0 world pixels. 128,128 is longitude 0 and latitude 0,
        /// because ToPxX(0) and ToPxY(0) both return 128.
        /// </summary>
        private double _cx = 128;
        private double _cy = 128;       // pixel-space coords at z=0
        /// <summary>
        /// Fractional zoom level. Screen pixels per world pixel are 2^_zoom, so each whole step
        /// doubles the on-screen scale.
        /// </summary>
        private double _zoom = 3;
        /// <summary>
        /// ZoomAt clamps to these bounds; SetCenterZoom repeats the same limits as literals, and
        /// FitBounds uses 5 with its own maxZoom.
        /// </summary>
        public const double MinZoom = 5;
        public const double MaxZoom = 18;
        /// <summary>
        /// Used as an index into ElevationService.BaseLayers and into the BaseLayerCodes string, so
        /// it must stay inside both.
        /// </summary>
        public BaseLayer BaseLayer;
        /// <summary>
        /// ShowRoutes gates the vector tile lines. ShowBeacons and ShowLabels gate trail segments,
        /// split by HasAlpha. ShowTerrain only has an effect on non-raster base layers. All four
        /// are persisted, one character each, in the order terrain, routes, beacons, labels.
        /// </summary>
        public bool ShowTerrain = true, ShowRoutes = true, ShowBeacons = true, ShowLabels = true;
        /// <summary>
        /// Value 0 means no grid (see HasGridLayer). Values 0..4 line up with the five grid buttons
        /// in the settings panel and with the grid digit in the stored preference.
        /// </summary>
        public GridKind GridKind = GridKind.Utm;
        /// <summary>
        /// When false, the third button under the zoom pair is not drawn and has no hotspot.
        /// </summary>
        public bool ShowMarkerPanel = true;
        public bool MarkerPanelCollapsed;
        /// <summary>
        /// When true, HandleTap skips marker hit-testing and every tap that misses the controls
        /// goes straight to MapTapped.
        /// </summary>
        public bool DisableTapSelection;
        public bool ShowCursorInfo = true;
        /// <summary>
        /// Standalone markers and routes are drawn above every group. Later markers in the list are
        /// drawn on top and are hit-tested first by HandleTap.
        /// </summary>
        public List<MapMarker> Markers = new List<MapMarker>();
        public List<Polyline> Routes = new List<Polyline>();
        /// <summary>
        /// While non-null, it is drawn across the top with its buttons, it suppresses the MGRS
        /// square label, and, when expanded, it makes HasMarkers return true.
        /// </summary>
        public ContextMenu Banner;
        /// <summary>
        /// A group's polylines and markers are drawn only while its IsEnabled is set. That flag is
        /// stored per group under the group prefix plus the group Name.
        /// </summary>
        public readonly List<MapLayer> Groups = new List<MapLayer>();
        public event Action<MapLayer> GroupTapped;
        /// <summary>
        /// Raised after every change of view or layer state so the host can repaint. Tile
        /// completions also end up here, possibly on a worker thread.
        /// </summary>
        public Action MapChanged = () => { };
        /// <summary>
        /// Receives the redraw action from RedrawOnTile after a background fetch completes. The
        /// default runs it at once on that worker thread; replacing it lets the host choose where
        /// and when the redraw runs.
        /// </summary>
        public Action<Action> TileRequestCompleted = redraw => redraw();
        public event Action<LatLon2> MapTapped;
        public event Action<MapMarker> MarkerTapped;
        public event Action MarkerPanelToggled;
        public event Action ViewMoved;
        /// <summary>
        /// Static settings reader shared by all instances. It is called with a key and returns the
        /// stored text; the default returns null, which makes the constructor and AddGroup keep
        /// their defaults.
        /// </summary>
        public static Func<string, string> GeocodeLookup = key => null;
        /// <summary>
        /// Static settings writer. The default discards every value, so nothing persists unless the
        /// host replaces it.
        /// </summary>
        public static Action<string, string> StoreSetting = (key, value) => { };
        private readonly string _prefsKey;

        // last known geometry
        private float _w = 600, _h = 400;
        /// <summary>
        /// Milliseconds from Environment.TickCount, read as unsigned so that it stays positive
        /// after 24.9 days of uptime. It drives the beacon pulse and the banner blink, which
        /// advance only when Draw is called again.
        /// </summary>
        private long Clock => (uint)Environment.TickCount;

        /// <summary>
        /// Colors are packed 32-bit values with alpha in the top byte, as the beacon ring shows by
        /// building its stroke from alpha &lt;&lt; 24 and the low 24 color bits.
        /// </summary>
        private const uint CursorTextColor = 4294946816u;
        private const float LabelFont = 9.5f;
        private const float SmallFont = 8.5f;
        private const float ButtonFont = 10f;
        private const float TinyFont = 7.6f;
        private const uint PanelFill = 3943374099u;
        private const uint PanelFillHover = 4027854367u;
        private const uint BorderColor = 1084407208u;
        private const uint TextColor = 4293456618u;
        private const uint MutedTextColor = 4288855464u;
        private const uint DisabledTextColor = 4285369461u;
        private const uint AccentColor = 4280472558u;
        private const uint AccentTextColor = 4278331953u;
        private const uint HeaderTextColor = 4293447848u;
        private const uint HoverFill = 352321535u;

        /// <summary>
        /// Rebuilt from empty on every DrawChrome, in drawing order. HandleTap scans it from the
        /// end, so controls registered later, such as settings panel rows, win over earlier ones
        /// they cover.
        /// </summary>
        private readonly List<Hotspot> _hotspots = new List<Hotspot>();
        private bool _settingsOpen;
        /// <summary>
        /// Last pointer position in screen pixels. -1 marks the pointer as outside the map, which
        /// hides the coordinate readout and makes IsHover false.
        /// </summary>
        private float _cursorX = -1, _cursorY = -1;
        /// <summary>
        /// Screen rectangle of the open settings panel, recorded by DrawSettings. _panelW is reset
        /// to 0 while the panel is closed, so InSettingsPanel returns false then.
        /// </summary>
        private float _panelX, _panelY, _panelW, _panelH;
        /// <summary>
        /// _dragging is set by DragStart and cleared by HandleTap. _dragMoved turns true once the
        /// pointer travels past the 4-pixel threshold, and then the release is not treated as a
        /// tap.
        /// </summary>
        private bool _dragging, _dragMoved;
        /// <summary>
        /// Press position and view center at press time. Panning is computed from these fixed
        /// values instead of step by step, so small rounding errors do not accumulate while
        /// dragging.
        /// </summary>
        private float _dragSx, _dragSy;
        private double _dStartPax, _dStartPay;
        /// <summary>
        /// Name of the route under the pointer, set by FindRouteLabel and cleared during a pan or
        /// by ClearCursor.
        /// </summary>
        private string _hoverLabel;

        /// <summary>
        /// Restores layer choices from one stored string. Character 0 is a code looked up in
        /// BaseLayerCodes, whose index becomes BaseLayer. Characters 1..4 are flags, where only '1'
        /// means on. Character 5 is a grid digit. For example, a first character found at index 2
        /// followed by "10113" yields BaseLayer 2, terrain on, routes off, beacons on, labels on
        /// and grid 3.
        /// </summary>
        public MapControl(string prefsKey = "map")
        {
            _prefsKey = prefsKey;
            // A null or shorter-than-six-character value leaves every field at its initializer,
            // because bi stays -1.
            string raw = GeocodeLookup(Localization.Strings.MapPrefsKey());
            // Lenient: a corrupt value must not escape the constructor.
            int bi = raw != null && raw.Length >= 6 ? Localization.Strings.BaseLayerCodes().IndexOf(raw[0]) : -1;
            // Without a recognised first character, the remaining characters are ignored as well.
            if (bi >= 0)
            {
                BaseLayer = (BaseLayer)bi;
                ShowTerrain = raw[1] == '1'; ShowRoutes = raw[2] == '1'; ShowBeacons = raw[3] == '1'; ShowLabels = raw[4] == '1';
                // A character outside '0'..'4' falls back to grid value 1 instead of throwing or
                // casting to an undefined value.
                GridKind = (GridKind)(raw[5] >= '0' && raw[5] <= '4' ? raw[5] - '0' : 1);
            }
        }
        /// <summary>
        /// Writes the same six-character layout that the constructor reads: the base layer code,
        /// the four flags through Flag, and the grid value as a single digit.
        /// </summary>
        private void Persist()
        {
            StoreSetting(Localization.Strings.MapPrefsKey(),
                Localization.Strings.BaseLayerCodes()[(int)BaseLayer].ToString() + Flag(ShowTerrain) + Flag(ShowRoutes) + Flag(ShowBeacons) + Flag(ShowLabels) + ((int)GridKind).ToString());
        }
        /// <summary>
        /// Shared by the map preference and the per-group preferences, so both store the same on
        /// and off texts.
        /// </summary>
        private static string Flag(bool v) => v ? Localization.Strings.FlagOn() : Localization.Strings.FlagOff();

        public double ZoomValue => _zoom;
        /// <summary>
        /// The map point under the pointer or, while none is over the map, the one last pressed (a
        /// touch leaves no pointer behind); null before either.
        /// </summary>
        public LatLon2? HoverPoint => _cursorX < 0 ? _lastPress : ToLatLon(_cursorX, _cursorY);
        private LatLon2? _lastPress;
        /// <summary>
        /// The name of the route at HoverPoint as the map is drawn now, or null.
        /// </summary>
        public string HoverSegment => HoverPoint is LatLon2 point ? FindRouteLabel(ToScreen(point).Horizontal, ToScreen(point).Vertical) : null;

        public bool HasGridLayer => GridKind != 0;

        /// <summary>
        /// Enabling keeps the current kind, or picks Utm if the grid was off; disabling sets 0.
        /// Neither path persists or raises MapChanged, so the caller must request the redraw.
        /// </summary>
        public void SetGridEnabled(bool enabled)
        {
            GridKind = enabled ? (GridKind == 0 ? GridKind.Utm : GridKind) : 0;
        }

        /// <summary>
        /// Throws if BaseLayer is outside the ElevationService.BaseLayers table, and almost every
        /// drawing path reads it.
        /// </summary>
        public ElevationService.TerrainStyle BaseLayerInfo => ElevationService.BaseLayers[(int)BaseLayer];

        public uint BaseLayerFlags => BaseLayerInfo.Flags;

        /// <summary>
        /// The new group starts enabled only if the stored value for the prefix plus name equals
        /// the on flag. A missing value (null) leaves it disabled. The color argument is kept in
        /// Opacity and later used as the group's swatch color in the settings panel.
        /// </summary>
        public MapLayer AddGroup(string name, string description, uint color)
        {
            var group = new MapLayer
            {
                Name = name,
                Description = description,
                Opacity = color,
                IsEnabled = GeocodeLookup(Localization.Strings.GroupPrefPrefix() + name) == Localization.Strings.FlagOn()
            };
            // Groups are drawn and listed in the order they are added. Two groups with the same
            // name share one stored enabled flag.
            Groups.Add(group);
            return group;
        }

        // ---------- view ----------
        public void SetCenterZoom(LatLon2 center, double zoom)
        {
            // Clamps zoom to 5..18 but does not round it the way ZoomAt does, and does not raise
            // ViewMoved.
            _cx = ToPxX(center.Longitude); _cy = ToPxY(center.Latitude); _zoom = Math.Max(5, Math.Min(18, zoom)); MapChanged();
        }
        public void SetCenter(LatLon2 center)
        {
            // Keeps the current zoom unchanged.
            _cx = ToPxX(center.Longitude); _cy = ToPxY(center.Latitude); MapChanged();
        }
        public LatLon2 Center => FromPx(_cx, _cy);
        /// <summary>
        /// Picks the largest zoom at which all points fit inside the map area left over after a
        /// 58-pixel inset at the top and left and 14 and 40 pixels at the right and bottom. It then
        /// centers the points' bounding box in that area. It uses the size from the last Draw, or
        /// 600 by 400 before the first one.
        /// </summary>
        public void FitBounds(IEnumerable<LatLon2> pts, double padding = 0.12, double maxZoom = 16)
        {
            // No points leaves the view unchanged. One point has no span to fit, so it is centered
            // at zoom 15, or at maxZoom if that is lower.
            var list = pts.ToList(); if (list.Count == 0) { return; }
            if (list.Count == 1) { SetCenterZoom(list[0], Math.Min(maxZoom, 15)); return; }
            double minX = list.Min(p => ToPxX(p.Longitude)), maxX = list.Max(p => ToPxX(p.Longitude));
            double minY = list.Min(p => ToPxY(p.Latitude)), maxY = list.Max(p => ToPxY(p.Latitude));
            // At 600 by 400 this gives dw = 528 and dh = 302. Each side is kept at 60 or more for
            // very small controls.
            double dw = Math.Max(60, _w - 58 - 14), dh = Math.Max(60, _h - 58 - 40);
            double spanX = maxX - minX, spanY = maxY - minY;
            // With padding 0.12, 76% of the width is used. For an x span of 1 world pixel, zx =
            // log2(528 × 0.76 / 1) ≈ 8.65. The 1e-9 floor keeps the log finite when every point
            // shares one coordinate; the huge result then loses to the other axis or to maxZoom.
            double zx = Math.Log(dw * (1 - 2 * padding) / Math.Max(1e-9, spanX), 2);
            double zy = Math.Log(dh * (1 - 2 * padding) / Math.Max(1e-9, spanY), 2);
            _zoom = Math.Max(5, Math.Min(maxZoom, Math.Min(zx, zy)));
            double midX = (minX + maxX) / 2, midY = (minY + maxY) / 2;
            double k = Math.Pow(2, _zoom);
            // Moves the box's midpoint from the screen center to the center of the inset area. At
            // 600 by 400 the offset is 58 + 264 − 300 = 22 pixels right and 58 + 151 − 200 = 9
            // pixels down, divided by 2^zoom to get world pixels.
            _cx = midX - (58 + dw / 2 - _w / 2) / k;
            _cy = midY - (58 + dh / 2 - _h / 2) / k;
            MapChanged();
        }

        // ---------- tiles ----------
        private readonly Dictionary<string, int[]> _elevCache = new Dictionary<string, int[]>();
        /// <summary>
        /// Each cache is a dictionary, a queue of keys in insertion order for first-in-first-out
        /// eviction, and a set of keys whose fetch is running. The elevation cache holds at most
        /// 140 entries. Each collection is locked on itself because background tasks write to it
        /// while Draw reads it.
        /// </summary>
        private readonly Queue<string> _elevOrder = new Queue<string>();
        private readonly HashSet<string> _elevPending = new HashSet<string>();
        /// <summary>
        /// Raw raster tile bytes keyed by zoom, x and y, evicted after 160 entries in the same way.
        /// </summary>
        private readonly Dictionary<string, byte[]> _tileCache = new Dictionary<string, byte[]>();
        private readonly Queue<string> _tileOrder = new Queue<string>();
        private readonly HashSet<string> _tilePending = new HashSet<string>();

        // Vector tile cache, bounded to 160 entries.
        private readonly Dictionary<string, List<ElevationService.VectorLine>> _mvtCache = new Dictionary<string, List<ElevationService.VectorLine>>();
        private readonly Queue<string> _mvtOrder = new Queue<string>();
        private readonly HashSet<string> _mvtPending = new HashSet<string>();
        /// <summary>
        /// Shared empty results cached for failed fetches. Draw treats them like a miss, but
        /// because they are cached they are not fetched again until evicted.
        /// </summary>
        private static readonly int[] _noElev = new int[0];
        private static readonly List<ElevationService.VectorLine> _noMvt = new List<ElevationService.VectorLine>();

        /// <summary>
        /// Called from the worker thread that finished a fetch. It hands MapChanged to the host
        /// hook instead of redrawing directly.
        /// </summary>
        private void RedrawOnTile() { TileRequestCompleted(MapChanged); }

        /// <summary>
        /// Returns the cached buffer, or null. The first miss for a key starts a background fetch;
        /// later calls return null until that fetch stores its result, and each completion triggers
        /// a redraw that calls here again.
        /// </summary>
        private int[] GetElev(int z, int x, int y)
        {
            ElevationService.TerrainStyle info = BaseLayerInfo;
            string key = ElevKey(z, x, y);
            lock (_elevCache) { if (_elevCache.TryGetValue(key, out int[] v)) { return v; } }
            // HashSet.Add returns false when a fetch for the key is already running, so at most
            // one task per key is in flight.
            lock (_elevPending) { if (!_elevPending.Add(key)) { return null; } }
            // Captures the terrain flag and layer info at request time, since the task runs after
            // Draw has returned and the fields may change meanwhile.
            bool terrain = ShowTerrain;
            Task.Run(async delegate
            {
                // Any failure is swallowed and leaves buf null, which is then cached as _noElev.
                int[] buf = null; try { buf = await ElevationService.RenderTileAsync(z, x, y, terrain, false, info).ConfigureAwait(false); } catch { }
                // When the cache grows past 140 keys, the oldest inserted keys are removed until
                // it is back at 140.
                lock (_elevCache) { _elevCache[key] = buf ?? _noElev; _elevOrder.Enqueue(key); while (_elevOrder.Count > 140) { _elevCache.Remove(_elevOrder.Dequeue()); } }
                // The key leaves the pending set only after the cache write. A concurrent GetElev
                // therefore always finds either the cached value or the pending entry, and never
                // starts a duplicate fetch.
                lock (_elevPending) { _elevPending.Remove(key); }
                RedrawOnTile();
            });
            return null;
        }

        /// <summary>
        /// The key includes the layer Id and whether terrain shading applies, so a buffer made for
        /// one layer or terrain setting is never reused for another. Draw also passes it to
        /// DrawTile as the tile's identity.
        /// </summary>
        private string ElevKey(int z, int x, int y)
            => string.Format(Localization.Strings.ElevationKeyFormat(), BaseLayerInfo.Id, ShowTerrain && !BaseLayerInfo.IsRaster ? 1 : 0, z, x, y);

        /// <summary>
        /// Same cache-or-fetch protocol as GetElev, but the key holds only zoom, x and y, so vector
        /// lines are shared across all base layers.
        /// </summary>
        private List<ElevationService.VectorLine> GetMvt(int z, int x, int y)
        {
            string key = string.Format(Localization.Strings.VectorKeyFormat(), z, x, y);
            lock (_mvtCache) { if (_mvtCache.TryGetValue(key, out List<ElevationService.VectorLine> v)) { return v; } }
            lock (_mvtPending) { if (!_mvtPending.Add(key)) { return null; } }
            Task.Run(async delegate
            {
                List<ElevationService.VectorLine> lines = null; try { lines = await ElevationService.GetContoursAsync(z, x, y).ConfigureAwait(false); } catch { }
                lock (_mvtCache) { _mvtCache[key] = lines ?? _noMvt; _mvtOrder.Enqueue(key); while (_mvtOrder.Count > 160) { _mvtCache.Remove(_mvtOrder.Dequeue()); } }
                lock (_mvtPending) { _mvtPending.Remove(key); }
                RedrawOnTile();
            });
            return null;
        }

        /// <summary>
        /// Same cache-or-fetch protocol, backed by FileCache.GetCachedAsync. A failed download is
        /// cached as an empty array.
        /// </summary>
        private byte[] GetTile(int z, int x, int y)
        {
            string key = string.Format(Localization.Strings.TileKeyFormat(), z, x, y);
            lock (_tileCache) { if (_tileCache.TryGetValue(key, out byte[] v)) { return v; } }
            lock (_tilePending) { if (!_tilePending.Add(key)) { return null; } }
            Task.Run(async delegate
            {
                byte[] buf = null;
                try
                {
                    // The URL format receives zoom, y, x in that order, while the cache file name
                    // and the dictionary key receive zoom, x, y.
                    buf = await FileCache.GetCachedAsync(
                        string.Format(Localization.Strings.TileUrlFormat(), z, y, x),
                        string.Format(Localization.Strings.TileCacheFileFormat(), z, x, y),
                        30).ConfigureAwait(false);
                }
                catch { }
                lock (_tileCache) { _tileCache[key] = buf ?? new byte[0]; _tileOrder.Enqueue(key); while (_tileOrder.Count > 160) { _tileCache.Remove(_tileOrder.Dequeue()); } }
                lock (_tilePending) { _tilePending.Remove(key); }
                RedrawOnTile();
            });
            return null;
        }

        /// <summary>
        /// Linear in longitude: −180 maps to 0, 0 to 128 and 180 to 256.
        /// </summary>
        private static double ToPxX(double lon) => (lon + 180.0) / 360.0 * 256.0;
        /// <summary>
        /// Spherical Mercator: latitude 0 gives sin 0 and log 1 = 0, so y = 128. North lies toward
        /// smaller y.
        /// </summary>
        private static double ToPxY(double lat)
        {
            double s = Math.Sin(lat * Math.PI / 180.0);
            // Clamping the sine keeps the logarithm finite at the poles. Latitude 90 ends up at
            // about −73.8 world pixels instead of infinity.
            s = Math.Max(-0.9999, Math.Min(0.9999, s));
            return (0.5 - Math.Log((1 + s) / (1 - s)) / (4.0 * Math.PI)) * 256.0;
        }
        private static LatLon2 FromPx(double px, double py) => ElevationService.PixelToLatLon(px, py, 0);
        /// <summary>
        /// Screen position = (world pixel − center) × 2^zoom + half the view size. At zoom 10, a
        /// point 0.1 world pixel east of the center lands 102.4 screen pixels right of the middle.
        /// </summary>
        public FloatPoint ToScreen(LatLon2 p) => new FloatPoint(
            (float)((ToPxX(p.Longitude) - _cx) * Math.Pow(2, _zoom) + _w / 2),
            (float)((ToPxY(p.Latitude) - _cy) * Math.Pow(2, _zoom) + _h / 2));
        /// <summary>
        /// Exact inverse of ToScreen, using the size recorded by the last Draw.
        /// </summary>
        public LatLon2 ToLatLon(float sx, float sy)
            => FromPx(_cx + (sx - _w / 2) / Math.Pow(2, _zoom), _cy + (sy - _h / 2) / Math.Pow(2, _zoom));

        // ---------- drawing ----------
        public void Draw(IRenderSurface g)
        {
            // Records the surface size that every other method relies on, including FitBounds,
            // ZoomAt, hit tests and chrome layout.
            _w = g.Width; _h = g.Height;
            ElevationService.TerrainStyle info = BaseLayerInfo;
            g.Clear(info.Background);
            // Tile level = floor(zoom + 0.3), capped at 19 for raster layers and 17 otherwise. At
            // zoom 12.8 this gives 13, so scale = 2^−0.2 ≈ 0.87 and each tile is drawn about 223
            // pixels wide.
            int tz = Math.Max(0, Math.Min(info.IsRaster ? 19 : 17, (int)Math.Floor(_zoom + 0.3)));
            double scale = Math.Pow(2, _zoom - tz);
            double tileSize = 256 * scale;
            // Top-left corner of the screen in world pixels at the tile level. Tile indices below
            // come from dividing by 256.
            double originX = _cx * (1 << tz) - _w / 2 / scale;
            double originY = _cy * (1 << tz) - _h / 2 / scale;
            int count = 1 << tz;
            var vectorTiles = ShowRoutes ? new List<(List<ElevationService.VectorLine> Lines, float X, float Y, float Scale)>() : null;
            int x0 = (int)Math.Floor(originX / 256);
            int y0 = (int)Math.Floor(originY / 256);
            int x1 = (int)Math.Floor((originX + _w / scale) / 256);
            int y1 = (int)Math.Floor((originY + _h / scale) / 256);
            // Rows are clamped to 0..count−1 because the map does not repeat north to south.
            // Columns are left unclamped and wrapped instead.
            int yStart = Math.Max(0, y0);
            for (int ty = yStart; ty <= Math.Min(count - 1, y1); ty++)
            {
                for (int tx = x0; tx <= x1; tx++)
                {
                    // Wraps the column into 0..count−1, including negatives: tx = −1 with count 8
                    // gives ((−1 % 8) + 8) % 8 = 7.
                    int wx = (tx % count + count) % count;
                    // Uses the unwrapped tx, so copies of the world east or west of the
                    // antimeridian are drawn side by side.
                    float sx = (float)((tx * 256 - originX) * scale);
                    float sy = (float)((ty * 256 - originY) * scale);
                    if (info.IsRaster)
                    {
                        byte[] tile = GetTile(tz, wx, ty);
                        if (tile != null && tile.Length != 0)
                        {
                            // Drawn half a pixel larger than the tile step, so neighbouring tiles
                            // overlap slightly.
                            g.DrawTile(string.Format(Localization.Strings.TileKeyFormat(), tz, wx, ty), tile, sx, sy, (float)tileSize + 0.5f);
                        }
                    }
                    // Reads as (terrain on a non-raster layer) or routes on, since && binds
                    // tighter than ||.
                    if (ShowTerrain && !info.IsRaster || ShowRoutes)
                    {
                        // Elevation and vector data stop at level 17. Above it, one data tile
                        // covers 2^shift display tiles. At tz = 19, shift = 2 and mask = 3, so
                        // display column 13 maps to data column 3.
                        int dz = Math.Min(17, tz);
                        int shift = tz - dz;
                        int mask = (1 << shift) - 1;
                        int dx = wx >> shift;
                        int dy = ty >> shift;
                        // Each data tile is drawn once, from its top-left display tile. On the
                        // first visible column or row it is drawn from there instead, so a data
                        // tile that starts off-screen still appears. With shift 0 the mask is 0
                        // and every tile qualifies.
                        if (((wx & mask) == 0 || tx == x0) && ((ty & mask) == 0 || ty == yStart))
                        {
                            // Steps back to the display tile aligned with the data tile's corner,
                            // so the enlarged tile lands at its true position.
                            float ox = (float)(((tx - (wx & mask)) * 256 - originX) * scale);
                            float oy = (float)(((ty - (ty & mask)) * 256 - originY) * scale);
                            float size = (float)tileSize * (1 << shift);
                            if (ShowTerrain && !info.IsRaster)
                            {
                                int[] elev = GetElev(dz, dx, dy);
                                if (elev != null && elev.Length != 0)
                                {
                                    g.DrawTile(ElevKey(dz, dx, dy), elev, ox, oy, size + 0.5f);
                                }
                            }
                            if (vectorTiles != null)
                            {
                                List<ElevationService.VectorLine> lines = GetMvt(dz, dx, dy);
                                if (lines != null && lines.Count > 0)
                                {
                                    // Line points are scaled by size / 256, so each line's
                                    // coordinates are read as 0..256 within its own data tile.
                                    vectorTiles.Add((lines, ox, oy, size / 256f));
                                }
                            }
                        }
                    }
                }
            }
            // Lines are gathered first and drawn only after every tile, so no tile painted later
            // can cover them.
            if (vectorTiles != null) { DrawVectorTiles(g, vectorTiles, info); }
            if (HasGridLayer) { DrawGrid(g); }
            if (ShowBeacons || ShowLabels) { DrawSegments(g); }
            // Group polylines go under group markers, and both go under the standalone routes and
            // markers drawn next.
            foreach (MapLayer group in Groups)
            {
                if (group.IsEnabled) { foreach (Polyline line in group.Polylines) { DrawRoute(g, line); } }
            }
            foreach (MapLayer group in Groups)
            {
                if (group.IsEnabled) { foreach (MapMarker marker in group.Markers) { DrawMarker(g, marker); } }
            }
            foreach (Polyline route in Routes) { DrawRoute(g, route); }
            foreach (MapMarker marker in Markers) { DrawMarker(g, marker); }
            DrawChrome(g);
        }

        /// <summary>
        /// Draws in two passes, minor lines first and then major lines, so major lines always end
        /// up on top. Widths are 0.7 and 1.4 pixels.
        /// </summary>
        private void DrawVectorTiles(IRenderSurface g, List<(List<ElevationService.VectorLine> Lines, float X, float Y, float Scale)> tiles, ElevationService.TerrainStyle info)
        {
            float w = _w, h = _h;
            for (int pass = 0; pass < 2; pass++)
            {
                bool major = pass == 1;
                foreach (var tile in tiles)
                {
                    foreach (ElevationService.VectorLine line in tile.Lines)
                    {
                        if (line.IsMajor != major) { continue; }
                        var pts = new List<FloatPoint>(line.Points.Length);
                        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                        foreach (FloatPoint p in line.Points)
                        {
                            float px = tile.X + p.Horizontal * tile.Scale;
                            float py = tile.Y + p.Vertical * tile.Scale;
                            pts.Add(new FloatPoint(px, py));
                            if (px < minX) { minX = px; }
                            if (px > maxX) { maxX = px; }
                            if (py < minY) { minY = py; }
                            if (py > maxY) { maxY = py; }
                        }
                        // Skips a line whose bounding box lies more than 2 pixels outside the
                        // screen on any side.
                        if (!(maxX < -2) && !(maxY < -2) && !(minX > w + 2) && !(minY > h + 2))
                        {
                            g.DrawLine(pts, major ? info.Accent1 : info.Accent2, major ? 1.4f : 0.7f, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Linear ramp clamped to the end values outside v0..v1. For example, Ramp(13.5, 10, 0.6,
        /// 17, 3) = 0.6 + 2.4 × 3.5 / 7 = 1.8.
        /// </summary>
        private static float Ramp(double v, double v0, double out0, double v1, double out1)
            => (float)(v <= v0 ? out0 : v >= v1 ? out1 : out0 + (out1 - out0) * (v - v0) / (v1 - v0));

        /// <summary>
        /// Draws trail segments from TileSegments for the visible area, padded by 20 pixels. Widths
        /// and alpha grow with zoom, and nothing is drawn below zoom 11.
        /// </summary>
        private void DrawSegments(IRenderSurface g)
        {
            if (_zoom < 11) { return; }
            LatLon2 sw = ToLatLon(-20f, _h + 20f);
            LatLon2 ne = ToLatLon(_w + 20f, -20f);
            // TileSegments receives RedrawOnTile as its callback, so its drawing can be refreshed
            // the same way tile fetches are.
            List<ImageInfo> segments = TileSegments.GetSegments(sw.Latitude, sw.Longitude, ne.Latitude, ne.Longitude, RedrawOnTile);
            ElevationService.TerrainStyle info = BaseLayerInfo;
            float roadWidth = Ramp(_zoom, 10, 0.6, 17, 3);
            float pathWidth = Ramp(_zoom, 10, 0.5, 17, 2.4);
            float trackWidth = Ramp(_zoom, 12, 0.4, 17, 1.6);
            uint trackColor = ElevationService.WithAlpha(info.Accent5, Ramp(_zoom, 12, 0.45, 15, 1));
            uint pathColor = ElevationService.WithAlpha(info.Accent4, Ramp(_zoom, 11, 0.7, 14, 1));
            float[] trailDash = { 5.2f, 3.25f };
            float[] boundaryDash = { 0.96000004f, 3.5200002f };
            var pts = new List<FloatPoint>(256);
            // Kinds are drawn in this order, so kind 2 (RoadColor) ends up on top and kind 4 (the
            // dotted BoundaryColor style in the default branch) lies beneath everything.
            foreach (int kind in new[] { 4, 3, 0, 1, 2 })
            {
                foreach (ImageInfo seg in segments)
                {
                    if (seg.ColorType != kind) { continue; }
                    // Segments with HasAlpha follow ShowLabels; all others follow ShowBeacons.
                    if (seg.HasAlpha() ? !ShowLabels : !ShowBeacons) { continue; }
                    if (kind == 0 && _zoom < 12.5) { continue; }
                    if (kind == 4 && _zoom < 12) { continue; }
                    pts.Clear();
                    var last = new FloatPoint(-1e6f, -1e6f);
                    // Keeps a point only if it lies more than 1.5 pixels (horizontal plus vertical
                    // distance) from the last kept one. The −1e6 starting value guarantees the
                    // first point is kept, and the last point is always kept.
                    for (int n = 0; n < seg.Values.Length; n++)
                    {
                        FloatPoint p = ToScreen(new LatLon2(seg.Weights[n], seg.Values[n]));
                        if (n == seg.Values.Length - 1 || Math.Abs(p.Horizontal - last.Horizontal) + Math.Abs(p.Vertical - last.Vertical) > 1.5f)
                        {
                            pts.Add(p);
                            last = p;
                        }
                    }
                    if (pts.Count < 2) { continue; }
                    switch (kind)
                    {
                        case 2: g.DrawLine(pts, info.Accent3, roadWidth, null); break;
                        case 1: g.DrawLine(pts, pathColor, pathWidth, null); break;
                        case 0: g.DrawLine(pts, trackColor, trackWidth, null); break;
                        case 3: g.DrawLine(pts, info.Accent6, 1.3f, trailDash); break;
                        default: g.DrawLine(pts, info.Accent7, 1.6f, boundaryDash); break;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the selected coordinate grid. Nothing is drawn below zoom 11.
        /// </summary>
        private void DrawGrid(IRenderSurface g)
        {
            if (_zoom < 11) { return; }
            LatLon2 center = Center;
            switch (GridKind)
            {
                case GridKind.Utm:
                case GridKind.Mgrs:
                    // One zone is taken from the view center and used for the whole screen, so all
                    // lines share one projection even near a zone edge.
                    int zone = CoordinateConverter.LongitudeToZone(center.Latitude, center.Longitude);
                    // Lines every 1000 m from zoom 13 and every 10000 m below that. Labels show
                    // whole kilometres modulo 100, so easting 456000 is labelled from 56. One
                    // segment per line means each line is drawn straight between two projected
                    // ends.
                    DrawGridLines(g,
                        p =>
                        {
                            CoordinateConverter.ToUtm(p.Latitude, p.Longitude, zone, out double easting, out double northing);
                            return new[] { easting, northing };
                        },
                        (easting, northing) => CoordinateConverter.FromUtm(easting, northing, zone, false),
                        _zoom >= 13 ? 1000 : 10000,
                        v => ((int)Math.Floor(v / 1000) % 100).ToString(Localization.Strings.TwoDigitFormat()),
                        1);
                    // The MGRS square label sits under the top edge, so it is only drawn when no
                    // Banner occupies that space.
                    if (GridKind == GridKind.Mgrs && Banner == null)
                    {
                        string mgrs = CoordinateConverter.ToMgrs(center, 2);
                        // Keeps the text before the second-to-last space, dropping the last two
                        // space-separated groups of the MGRS string.
                        string square = mgrs.Substring(0, mgrs.LastIndexOf(' ', mgrs.LastIndexOf(' ') - 1));
                        string text = Localization.Strings.MgrsZonePrefix() + square;
                        FloatPoint size = g.MeasureText(text, SmallFont, true, false);
                        g.DrawRect((_w - size.Horizontal) / 2 - 8, 22, size.Horizontal + 16, size.Vertical + 8, 3355773446u, 0, 0, 6);
                        g.DrawText(text, (_w - size.Horizontal) / 2, 26, SmallFont, BaseLayerInfo.Accent9, true, false);
                    }
                    break;
                case GridKind.Rso:
                    // If the center has no RSO projection, no RSO grid is drawn at all.
                    if (CoordinateConverter.ToRso(center, out bool rsoEast) == null) { return; }
                    // Each line is sampled at 7 points (6 segments) instead of 2, so it follows
                    // the unprojection between its ends.
                    DrawGridLines(g,
                        p => CoordinateConverter.ToRso(p, out _),
                        (easting, northing) => CoordinateConverter.FromRso(easting, northing, rsoEast, center),
                        _zoom >= 13 ? 1000 : 10000,
                        v => ((int)Math.Floor(v / 1000)).ToString(),
                        6);
                    break;
                case GridKind.LatLon:
                    // Steps are 30 seconds from zoom 15, 1 minute from 13, 5 minutes from 12 and
                    // 15 minutes otherwise.
                    double step = _zoom >= 15 ? 1.0 / 120 : _zoom >= 13 ? 1.0 / 60 : _zoom >= 12 ? 1.0 / 12 : 0.25;
                    DrawGridLines(g,
                        p => new[] { p.Longitude, p.Latitude },
                        (lon, lat) => new LatLon2(lat, lon),
                        step,
                        FormatDms,
                        1);
                    break;
            }
        }

        /// <summary>
        /// Text for the pointer readout. RSO falls back to MGRS where ToRsoString returns null.
        /// Mgrs, and also the grid-off setting, use the default MGRS branch.
        /// </summary>
        private string FormatCoordinate(LatLon2 p)
        {
            switch (GridKind)
            {
                case GridKind.Utm:
                    return CoordinateConverter.ToUtmText(p);
                case GridKind.Rso:
                    return CoordinateConverter.ToRsoString(p) ?? CoordinateConverter.ToMgrs(p, 10);
                case GridKind.LatLon:
                    return string.Format(Localization.Strings.LatLonFormat(), p.Latitude, p.Longitude);
                default:
                    return CoordinateConverter.ToMgrs(p, 10);
            }
        }

        /// <summary>
        /// Splits an absolute value into degrees, minutes and rounded seconds. 1.2583333 gives 1,
        /// 15.5, 15 and 30, so the seconds format is used. 0.25 gives 0, 15, 0 and falls back to
        /// degrees and minutes. The sign is dropped. The small epsilons stop accumulated step sums
        /// such as 0.99999999999 from flooring one unit too low.
        /// </summary>
        private static string FormatDms(double value)
        {
            double abs = Math.Abs(value);
            int degrees = (int)Math.Floor(abs + 1e-9);
            double minutesExact = (abs - degrees) * 60;
            int minutes = (int)Math.Floor(minutesExact + 1e-6);
            int seconds = (int)Math.Round((minutesExact - minutes) * 60);
            // Rounding can reach 60 seconds; that is carried into minutes.
            if (seconds == 60) { seconds = 0; minutes++; }
            if (seconds != 0)
            {
                return string.Format(Localization.Strings.DmsFormat(), degrees, minutes, seconds);
            }
            return string.Format(Localization.Strings.DmFormat(), degrees, minutes);
        }

        /// <summary>
        /// Draws lines of constant grid coordinate across the view. The covered range is found by
        /// projecting 5 evenly spaced points on each screen edge; null projections are skipped.
        /// Lines are generated in grid space and unprojected back to the screen.
        /// </summary>
        private void DrawGridLines(IRenderSurface g, Func<LatLon2, double[]> project, Func<double, double, LatLon2?> unproject, double step, Func<double, string> label, int segments)
        {
            double minA = double.MaxValue, maxA = double.MinValue, minB = double.MaxValue, maxB = double.MinValue;
            for (int s = 0; s <= 4; s++)
            {
                foreach (LatLon2 corner in new[] { ToLatLon(_w * s / 4f, 0), ToLatLon(_w * s / 4f, _h), ToLatLon(0, _h * s / 4f), ToLatLon(_w, _h * s / 4f) })
                {
                    double[] projected = project(corner);
                    if (projected == null) { continue; }
                    minA = Math.Min(minA, projected[0]);
                    maxA = Math.Max(maxA, projected[0]);
                    minB = Math.Min(minB, projected[1]);
                    maxB = Math.Max(maxB, projected[1]);
                }
            }
            // Draws nothing if no edge point projected, or if either axis would need more than 60
            // lines.
            if (minA > maxA || (maxA - minA) / step > 60 || (maxB - minB) / step > 60) { return; }
            uint lineColor = ElevationService.WithAlpha(BaseLayerInfo.Accent8, BaseLayerInfo.IsRaster ? 0.55 : 0.75);
            uint textColor = BaseLayerInfo.Accent9;
            bool showLabels = _zoom >= 13 || GridKind == GridKind.LatLon;
            var pts = new List<FloatPoint>(segments + 1);
            for (int axis = 0; axis < 2; axis++)
            {
                // Axis 0 draws lines of constant first coordinate (easting or longitude) spanning
                // the second coordinate's range, and axis 1 does the reverse. The span is widened
                // by 8% at each end so lines reach past the screen edges.
                double from = axis == 0 ? minA : minB;
                double to = axis == 0 ? maxA : maxB;
                double lo = axis == 0 ? minB : minA;
                double hi = axis == 0 ? maxB : maxA;
                double pad = (hi - lo) * 0.08;
                lo -= pad;
                hi += pad;
                // Starts at the first multiple of step at or above the minimum: from 456300 with
                // step 1000, the first line is 457000. The −1e-9 keeps an exact multiple from
                // being skipped.
                for (double line = Math.Ceiling(from / step - 1e-9) * step; line <= to; line += step)
                {
                    pts.Clear();
                    for (int s = 0; s <= segments; s++)
                    {
                        double t = lo + (hi - lo) * s / segments;
                        // Samples that fail to unproject are dropped, and a line with fewer than
                        // two points left is skipped.
                        LatLon2? p = axis == 0 ? unproject(line, t) : unproject(t, line);
                        if (p.HasValue) { pts.Add(ToScreen(p.Value)); }
                    }
                    if (pts.Count < 2) { continue; }
                    g.DrawLine(pts, lineColor, 1, null);
                    if (!showLabels) { continue; }
                    for (int s = 1; s < pts.Count; s++)
                    {
                        FloatPoint a = pts[s - 1];
                        FloatPoint b = pts[s];
                        // A segment crosses the top edge when its screen y values change sign, or
                        // the left edge when its x values do. Only the first crossing is labelled,
                        // because of the break below.
                        bool crosses = axis == 0
                            ? a.Vertical * b.Vertical <= 0 && a.Vertical != b.Vertical
                            : a.Horizontal * b.Horizontal <= 0 && a.Horizontal != b.Horizontal;
                        if (!crosses) { continue; }
                        float f = axis == 0 ? -a.Vertical / (b.Vertical - a.Vertical) : -a.Horizontal / (b.Horizontal - a.Horizontal);
                        float cx = a.Horizontal + (b.Horizontal - a.Horizontal) * f;
                        float cy = a.Vertical + (b.Vertical - a.Vertical) * f;
                        if (axis == 0)
                        {
                            // Axis-0 labels go along the top, only between x = 60 and 40 pixels
                            // from the right. Axis-1 labels go along the left side, only between y
                            // = 60 and 70 pixels above the bottom.
                            if (cx > 60 && cx < _w - 40) { g.DrawText(label(line), cx + 3, 4, SmallFont, textColor, true, false); }
                        }
                        else if (cy > 60 && cy < _h - 70)
                        {
                            g.DrawText(label(line), 4, cy - 15, SmallFont, textColor, true, false);
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Projects to the screen and drops points within 1 pixel (horizontal plus vertical
        /// distance) of the last kept one. The first and last points are always kept, so a route of
        /// two or more points keeps both of its ends.
        /// </summary>
        private List<FloatPoint> Project(List<LatLon2> points)
        {
            var result = new List<FloatPoint>(points.Count);
            var last = new FloatPoint(-1e6f, -1e6f);
            for (int n = 0; n < points.Count; n++)
            {
                FloatPoint p = ToScreen(points[n]);
                if (n == 0 || n == points.Count - 1 || Math.Abs(p.Horizontal - last.Horizontal) + Math.Abs(p.Vertical - last.Vertical) > 1)
                {
                    result.Add(p);
                    last = p;
                }
            }
            return result;
        }

        /// <summary>
        /// Routes with fewer than two points are skipped. A closed line first gets an underlay 3
        /// pixels wider in a fixed color, then its own stroke on top. Widths is passed as
        /// DrawLine's last argument.
        /// </summary>
        private void DrawRoute(IRenderSurface g, Polyline line)
        {
            if (line.Points == null || line.Points.Count < 2) { return; }
            List<FloatPoint> pts = Project(line.Points);
            if (line.IsClosed) { g.DrawLine(pts, 2147483648u, line.StrokeWidth + 3, null); }
            g.DrawLine(pts, line.StrokeColor, line.StrokeWidth, line.Widths);
        }

        /// <summary>
        /// True exactly when something on screen depends on Clock: beacon pulses, or the blinking
        /// expanded banner. These only animate while the host keeps calling Draw.
        /// </summary>
        public bool HasMarkers()
            => Markers.Concat(Groups.Where(group => group.IsEnabled).SelectMany(group => group.Markers)).Any(m => m.Kind == MarkerKind.Beacon || m.Kind == MarkerKind.BeaconSos) || Banner != null && Banner.IsExpanded;

        /// <summary>
        /// Markers more than 80 pixels beyond the sides or 40 pixels beyond the top or bottom are
        /// not drawn.
        /// </summary>
        private void DrawMarker(IRenderSurface g, MapMarker marker)
        {
            FloatPoint p = ToScreen(marker.Location);
            if (p.Horizontal < -80 || p.Vertical < -40 || p.Horizontal > _w + 80 || p.Vertical > _h + 40) { return; }
            float x = p.Horizontal, y = p.Vertical;
            switch (marker.Kind)
            {
                case MarkerKind.Pin:
                case MarkerKind.Dot:
                {
                    float r = marker.Kind == MarkerKind.Dot ? 5 : 8;
                    // IsVisible picks a fixed fill. Otherwise the marker's own Color is used, with
                    // a fixed fallback when Color is 0.
                    uint fill = marker.IsVisible ? 0xFFFF4D3Du : marker.Color != 0 ? marker.Color : 0xFFFFB000u;
                    var diamond = new[] { new FloatPoint(x, y - r), new FloatPoint(x + r, y), new FloatPoint(x, y + r), new FloatPoint(x - r, y) };
                    // Only the marker kind whose value is 0 gets the extra outer circle.
                    if (marker.Kind == 0) { g.DrawCircle(x, y, r + 3, 1442820096u, 0, 0); }
                    g.DrawPolygon(diamond, fill, 0xFF000000u, 2);
                    if (!string.IsNullOrEmpty(marker.Label))
                    {
                        DrawLabel(g, marker.Label, x + r + 8, y, marker.IsVisible ? 0xFFFF6B60u : marker.Color != 0 ? marker.Color : 0xFFFFB000u);
                    }
                    break;
                }
                case MarkerKind.Start:
                case MarkerKind.End:
                {
                    bool start = marker.Kind == MarkerKind.Start;
                    // A null Label falls back to the localized start or end text. An empty Label
                    // is drawn as an empty pill.
                    string text = marker.Label ?? (start ? Localization.Strings.StartLabel() : Localization.Strings.EndLabel());
                    FloatPoint size = g.MeasureText(text, SmallFont, true, false);
                    uint fill = start ? 0xFF39D26Au : 0xFFFF3B30u;
                    uint textColor = start ? 0xFF03140Au : 0xFFFFFFFFu;
                    g.DrawCircle(x, y, 4.5f, fill, 0xFF000000u, 1.5f);
                    g.DrawRect(x + 8, y - size.Vertical / 2 - 4, size.Horizontal + 14, size.Vertical + 8, fill, 0xFF000000u, 1, 6);
                    g.DrawText(text, x + 15, y - size.Vertical / 2, SmallFont, textColor, true, false);
                    break;
                }
                case MarkerKind.Me:
                    g.DrawCircle(x, y, 11, 0x5522D3EEu, 0, 0);
                    g.DrawCircle(x, y, 7, AccentColor, 0xFF000000u, 3);
                    if (!string.IsNullOrEmpty(marker.Label)) { DrawLabel(g, marker.Label, x + 14, y, AccentColor); }
                    break;
                case MarkerKind.DrawPt:
                    g.DrawCircle(x, y, 4, 4292381951u, 0xFF000000u, 1.5f);
                    break;
                default:
                {
                    bool sos = marker.Kind == MarkerKind.BeaconSos;
                    uint color = sos ? 0xFFFF2A1Fu : 0xFFFFB000u;
                    // Phase runs from 0 to 1 over 900 ms for SOS and 2000 ms otherwise. The ring
                    // grows from radius 12 to 31.2 while alpha falls from 230 to 0. At phase 0.5,
                    // the radius is 21.6 and alpha is 115.
                    double phase = Clock % (sos ? 900 : 2000) / (sos ? 900.0 : 2000.0);
                    float radius = (float)(12 * (1 + 1.6 * phase));
                    uint alpha = (uint)(230 * (1 - phase));
                    g.DrawCircle(x, y, radius, 0, alpha << 24 | color & 0xFFFFFFu, 2);
                    g.DrawLine(new[] { new FloatPoint(x - 28, y), new FloatPoint(x + 28, y) }, color, 2, null);
                    g.DrawLine(new[] { new FloatPoint(x, y - 28), new FloatPoint(x, y + 28) }, color, 2, null);
                    g.DrawCircle(x, y, 12, 0, color, 2);
                    g.DrawCircle(x, y, 5, sos ? color : 0xFF050A06u, color, 2);
                    if (!string.IsNullOrEmpty(marker.Label)) { DrawLabel(g, marker.Label, x + 32, y, color); }
                    break;
                }
            }
        }

        /// <summary>
        /// Draws a rounded pill padded 6 pixels horizontally and 4 vertically around the text,
        /// centred vertically on y, with the text starting at x.
        /// </summary>
        private void DrawLabel(IRenderSurface g, string text, float x, float y, uint color)
        {
            FloatPoint size = g.MeasureText(text, LabelFont, true, false);
            g.DrawRect(x - 6, y - size.Vertical / 2 - 4, size.Horizontal + 12, size.Vertical + 8, 3859089926u, 1352842664u, 1, 7);
            g.DrawText(text, x, y - size.Vertical / 2, LabelFont, color, true, false);
        }

        /// <summary>
        /// Inclusive rectangle test against the last pointer position. It is always false after
        /// ClearCursor because the position is then −1.
        /// </summary>
        private bool IsHover(float x, float y, float w, float h)
            => _cursorX >= x && _cursorY >= y && _cursorX <= x + w && _cursorY <= y + h;

        /// <summary>
        /// Registers a hotspot with exactly the drawn rectangle, so the clickable area always
        /// matches what is painted.
        /// </summary>
        private void DrawButton(IRenderSurface g, float x, float y, float w, float h, string text, Action onClick, bool active = false, float fontSize = ButtonFont)
        {
            bool hover = IsHover(x, y, w, h);
            g.DrawRect(x, y, w, h, active ? AccentColor : hover ? PanelFillHover : PanelFill, active ? AccentColor : BorderColor, 1, 8);
            FloatPoint size = g.MeasureText(text, fontSize, true, false);
            g.DrawText(text, x + (w - size.Horizontal) / 2, y + (h - size.Vertical) / 2, fontSize, active ? AccentTextColor : TextColor, true, false);
            _hotspots.Add(new Hotspot { X = x, Y = y, Width = w, Height = h, OnClick = onClick });
        }

        /// <summary>
        /// Draws the zoom pair in a 36 by 72 box at 12,12, and optionally the marker panel toggle
        /// at y 92. Both zoom hotspots zoom one step around the screen center, which ZoomAt then
        /// rounds to a half step.
        /// </summary>
        private void DrawZoomButtons(IRenderSurface g)
        {
            g.DrawRect(12, 12, 36, 72, PanelFill, BorderColor, 1, 10);
            if (IsHover(12, 12, 36, 36)) { g.DrawRect(15, 15, 30, 31, HoverFill, 0, 0, 7); }
            if (IsHover(12, 48, 36, 36)) { g.DrawRect(15, 50, 30, 31, HoverFill, 0, 0, 7); }
            g.DrawLine(new[] { new FloatPoint(20, 48), new FloatPoint(40, 48) }, BorderColor, 1, null);
            float mid = 30f;
            float arm = 6.5f;
            g.DrawLine(new[] { new FloatPoint(mid - arm, 30), new FloatPoint(mid + arm, 30) }, TextColor, 2, null);
            g.DrawLine(new[] { new FloatPoint(mid, 30 - arm), new FloatPoint(mid, 30 + arm) }, TextColor, 2, null);
            g.DrawLine(new[] { new FloatPoint(mid - arm, 66), new FloatPoint(mid + arm, 66) }, TextColor, 2, null);
            _hotspots.Add(new Hotspot { X = 12, Y = 12, Width = 36, Height = 36, OnClick = () => ZoomAt(_w / 2, _h / 2, 1) });
            _hotspots.Add(new Hotspot { X = 12, Y = 48, Width = 36, Height = 36, OnClick = () => ZoomAt(_w / 2, _h / 2, -1) });
            if (!ShowMarkerPanel) { return; }
            float top = 92f;
            g.DrawRect(12, top, 36, 36, MarkerPanelCollapsed ? PanelFillHover : PanelFill, MarkerPanelCollapsed ? AccentColor : BorderColor, 1, 10);
            if (IsHover(12, top, 36, 36)) { g.DrawRect(15, top + 3, 30, 30, HoverFill, 0, 0, 7); }
            float left = 22f;
            float upper = top + 10;
            float right = 38f;
            float lower = top + 36 - 10;
            float len = 5f;
            uint color = MarkerPanelCollapsed ? AccentColor : TextColor;
            // The four corner marks face outward while the panel is expanded and are drawn
            // reversed while it is collapsed.
            if (!MarkerPanelCollapsed)
            {
                g.DrawLine(new[] { new FloatPoint(left, upper + len), new FloatPoint(left, upper), new FloatPoint(left + len, upper) }, color, 2, null);
                g.DrawLine(new[] { new FloatPoint(right - len, upper), new FloatPoint(right, upper), new FloatPoint(right, upper + len) }, color, 2, null);
                g.DrawLine(new[] { new FloatPoint(left, lower - len), new FloatPoint(left, lower), new FloatPoint(left + len, lower) }, color, 2, null);
                g.DrawLine(new[] { new FloatPoint(right - len, lower), new FloatPoint(right, lower), new FloatPoint(right, lower - len) }, color, 2, null);
            }
            else
            {
                g.DrawLine(new[] { new FloatPoint(left, upper + len), new FloatPoint(left + len, upper + len), new FloatPoint(left + len, upper) }, color, 2, null);
                g.DrawLine(new[] { new FloatPoint(right - len, upper), new FloatPoint(right - len, upper + len), new FloatPoint(right, upper + len) }, color, 2, null);
                g.DrawLine(new[] { new FloatPoint(left, lower - len), new FloatPoint(left + len, lower - len), new FloatPoint(left + len, lower) }, color, 2, null);
                g.DrawLine(new[] { new FloatPoint(right - len, lower), new FloatPoint(right - len, lower - len), new FloatPoint(right, lower - len) }, color, 2, null);
            }
            // The toggle flips MarkerPanelCollapsed first and then raises MarkerPanelToggled, so
            // handlers see the new state.
            _hotspots.Add(new Hotspot
            {
                X = 12, Y = top, Width = 36, Height = 36,
                OnClick = () =>
                {
                    MarkerPanelCollapsed = !MarkerPanelCollapsed;
                    MarkerPanelToggled?.Invoke();
                    MapChanged();
                }
            });
        }

        private static void DrawLayersIcon(IRenderSurface g, float x, float y, uint color)
        {
            g.DrawPolygon(new[] { new FloatPoint(x + 9, y + 1.5f), new FloatPoint(x + 17, y + 6), new FloatPoint(x + 9, y + 10.5f), new FloatPoint(x + 1, y + 6) }, 0, color, 1.6f);
            g.DrawLine(new[] { new FloatPoint(x + 1, y + 9.8f), new FloatPoint(x + 9, y + 14.3f), new FloatPoint(x + 17, y + 9.8f) }, color, 1.6f, null);
            g.DrawLine(new[] { new FloatPoint(x + 1, y + 13.5f), new FloatPoint(x + 9, y + 18), new FloatPoint(x + 17, y + 13.5f) }, color, 1.6f, null);
        }

        /// <summary>
        /// A checked box is filled with the accent color. An unchecked one is outlined, muted or
        /// dimmed depending on disabled.
        /// </summary>
        private void DrawCheckbox(IRenderSurface g, float x, float y, bool isChecked, bool disabled)
        {
            g.DrawRect(x, y, 16, 16, isChecked ? AccentColor : 0, isChecked ? AccentColor : disabled ? DisabledTextColor : MutedTextColor, 1.3f, 4);
            if (isChecked)
            {
                g.DrawLine(new[] { new FloatPoint(x + 4, y + 8.5f), new FloatPoint(x + 7, y + 11.5f), new FloatPoint(x + 12.5f, y + 5) }, AccentTextColor, 1.8f, null);
            }
        }

        /// <summary>
        /// Draws the layers button at the top right and, when open, the settings panel below it.
        /// Every row registers a hotspot that changes state, persists it and raises MapChanged. The
        /// button width is the icon area (41), the title, a 10-pixel gap, the layer name chip (name
        /// + 12) and two 12-pixel margins.
        /// </summary>
        private void DrawSettings(IRenderSurface g)
        {
            FloatPoint titleSize = g.MeasureText(Localization.Strings.LayersTitle(), ButtonFont, true, false);
            FloatPoint nameSize = g.MeasureText(BaseLayerInfo.Name, SmallFont, true, false);
            float bh = 36f;
            float bw = 41 + titleSize.Horizontal + 10 + nameSize.Horizontal + 12 + 12;
            float bx = _w - 12 - bw;
            float by = 12f;
            g.DrawRect(bx, by, bw, bh, _settingsOpen || IsHover(bx, by, bw, bh) ? PanelFillHover : PanelFill, _settingsOpen ? AccentColor : BorderColor, 1, 10);
            DrawLayersIcon(g, bx + 14, by + 8.5f, _settingsOpen ? AccentColor : TextColor);
            g.DrawText(Localization.Strings.LayersTitle(), bx + 41, by + (bh - titleSize.Vertical) / 2, ButtonFont, TextColor, true, false);
            float chipX = bx + 41 + titleSize.Horizontal + 10;
            g.DrawRect(chipX, by + 8, nameSize.Horizontal + 12, bh - 16, 486539263u, 0, 0, 5);
            g.DrawText(BaseLayerInfo.Name, chipX + 6, by + (bh - nameSize.Vertical) / 2, SmallFont, MutedTextColor, true, false);
            _hotspots.Add(new Hotspot
            {
                X = bx, Y = by, Width = bw, Height = bh,
                OnClick = () =>
                {
                    _settingsOpen = !_settingsOpen;
                    MapChanged();
                }
            });
            // Cleared on every draw, so a closed panel never blocks taps, wheel input or drag
            // detection.
            _panelW = _panelH = 0;
            if (!_settingsOpen) { return; }

            var toggles = new List<(string Label, bool On, bool Disabled, Action Toggle)>
            {
                (Localization.Strings.RoutesOption(), ShowRoutes, false, () => ShowRoutes = !ShowRoutes),
                (Localization.Strings.BeaconsOption(), ShowBeacons, false, () => ShowBeacons = !ShowBeacons),
                (Localization.Strings.LabelsOption(), ShowLabels, false, () => ShowLabels = !ShowLabels),
                (Localization.Strings.TerrainOption(), ShowTerrain, BaseLayerInfo.IsRaster, () => ShowTerrain = !ShowTerrain),
            };
            // Toggles sit in two columns, so 4 toggles need (4 + 1) / 2 = 2 rows.
            int rows = (toggles.Count + 1) / 2;
            float pw = Math.Min(300f, _w - 24);
            float px = _w - 12 - pw;
            float py = by + bh + 8;
            // Sum of the section heights. With 2 toggle rows and 3 groups this is 376. It is then
            // capped to fit 12 pixels above the bottom, but never below 120: at a height of 400
            // with py = 56 the cap is 332. Group rows that no longer fit are left out.
            float ph = 112f + rows * 30f + 12f + 24f + 32f + (Groups.Count > 0 ? 36f + Groups.Count * 30f : 0f) + 16f - 6f;
            ph = Math.Min(ph, Math.Max(120f, _h - py - 12));
            _panelX = px;
            _panelY = py;
            _panelW = pw;
            _panelH = ph;
            g.DrawRect(px, py, pw, ph, 4111013905u, BorderColor, 1, 12);
            float cy = py + 16;
            float cx = px + 16;
            float cw = pw - 32;

            // Draws a section title, with an optional right-aligned value, and moves cy down by
            // 24.
            void Header(string title, string value)
            {
                g.DrawText(title, cx, cy + 2, TinyFont, HeaderTextColor, true, false);
                if (value != null)
                {
                    FloatPoint valueSize = g.MeasureText(value, SmallFont, false, false);
                    g.DrawText(value, cx + cw - valueSize.Horizontal, cy, SmallFont, MutedTextColor, false, false);
                }
                cy += 24;
            }

            Header(Localization.Strings.BaseMapHeader(), BaseLayerInfo.Description);
            // Sized for five buttons in one row with 6-pixel gaps: four gaps of 6 account for the
            // 24.
            float layerW = (cw - 24) / 5;
            for (int n = 0; n < ElevationService.BaseLayers.Length; n++)
            {
                ElevationService.TerrainStyle layer = ElevationService.BaseLayers[n];
                bool selected = (int)BaseLayer == n;
                float x = cx + n * (layerW + 6);
                g.DrawRect(x, cy, layerW, 32, selected ? AccentColor : IsHover(x, cy, layerW, 32) ? 654311423u : 285212671u, selected ? AccentColor : BorderColor, 1, 8);
                FloatPoint textSize = g.MeasureText(layer.Name, SmallFont, true, false);
                g.DrawText(layer.Name, x + (layerW - textSize.Horizontal) / 2, cy + (32 - textSize.Vertical) / 2, SmallFont, selected ? AccentTextColor : TextColor, true, false);
                // Copied into a per-iteration local because the lambda would otherwise capture the
                // shared loop counter n and see its final value.
                BaseLayer choice = (BaseLayer)n;
                _hotspots.Add(new Hotspot
                {
                    X = x, Y = cy, Width = layerW, Height = 32,
                    OnClick = () =>
                    {
                        BaseLayer = choice;
                        Persist();
                        MapChanged();
                    }
                });
            }
            cy += 48;

            Header(Localization.Strings.OverlaysHeader(), null);
            float colW = cw / 2;
            for (int n = 0; n < toggles.Count; n++)
            {
                var toggle = toggles[n];
                // Index n goes to column n % 2 and row n / 2, so toggles fill left to right, then
                // top to bottom.
                float x = cx + n % 2 * colW;
                float y = cy + n / 2 * 30f;
                if (IsHover(x - 6, y, colW, 30)) { g.DrawRect(x - 6, y + 1, colW - 2, 28, HoverFill, 0, 0, 6); }
                DrawCheckbox(g, x, y + 7, toggle.On, toggle.Disabled);
                g.DrawText(toggle.Label, x + 24, y + 7, LabelFont, toggle.Disabled ? DisabledTextColor : TextColor, false, false);
                Action flip = toggle.Toggle;
                _hotspots.Add(new Hotspot
                {
                    X = x - 6, Y = y, Width = colW, Height = 30,
                    OnClick = () =>
                    {
                        flip();
                        Persist();
                        MapChanged();
                    }
                });
            }
            cy += rows * 30f;
            cy += 12;

            string[] gridShort =
            {
                Localization.Strings.GridOffShort(), Localization.Strings.GridUtmShort(), Localization.Strings.GridMgrsShort(),
                Localization.Strings.GridRsoShort(), Localization.Strings.GridLatLonShort()
            };
            string[] gridLong =
            {
                Localization.Strings.GridOffName(), Localization.Strings.GridUtmName(), Localization.Strings.GridMgrsName(),
                Localization.Strings.GridRsoName(), Localization.Strings.GridLatLonName()
            };
            // The value shown is gridLong indexed by GridKind, which relies on GridKind staying
            // within 0..4.
            Header(Localization.Strings.GridHeader(), gridLong[(int)GridKind]);
            float gridW = (cw - 24) / 5;
            for (int n = 0; n < gridShort.Length; n++)
            {
                bool selected = (int)GridKind == n;
                float x = cx + n * (gridW + 6);
                g.DrawRect(x, cy, gridW, 32, selected ? AccentColor : IsHover(x, cy, gridW, 32) ? 654311423u : 285212671u, selected ? AccentColor : BorderColor, 1, 8);
                FloatPoint textSize = g.MeasureText(gridShort[n], SmallFont, true, false);
                g.DrawText(gridShort[n], x + (gridW - textSize.Horizontal) / 2, cy + (32 - textSize.Vertical) / 2, SmallFont, selected ? AccentTextColor : TextColor, true, false);
                GridKind kind = (GridKind)n;
                _hotspots.Add(new Hotspot
                {
                    X = x, Y = cy, Width = gridW, Height = 32,
                    OnClick = () =>
                    {
                        GridKind = kind;
                        Persist();
                        MapChanged();
                    }
                });
            }
            cy += 32;
            if (Groups.Count == 0) { return; }

            cy += 12;
            Header(Localization.Strings.GroupsHeader(), null);
            foreach (MapLayer group in Groups)
            {
                // Stops adding rows once the next 30-pixel row would pass the panel's capped
                // bottom edge, so hidden rows get no hotspot.
                if (cy + 30 > py + ph) { return; }
                if (IsHover(cx - 6, cy, cw + 12, 30)) { g.DrawRect(cx - 6, cy + 1, cw + 12, 28, HoverFill, 0, 0, 6); }
                DrawCheckbox(g, cx, cy + 7, group.IsEnabled, false);
                // Short swatch in the group's color, which is stored in Opacity.
                g.DrawLine(new[] { new FloatPoint(cx + 27, cy + 15), new FloatPoint(cx + 41, cy + 15) }, group.Opacity, 4, null);
                g.DrawText(group.Description, cx + 50, cy + 7, LabelFont, TextColor, false, false);
                string note = group.IsLocked ? Localization.Strings.LockedLabel() : group.Copyright;
                if (!string.IsNullOrEmpty(note))
                {
                    FloatPoint noteSize = g.MeasureText(note, SmallFont, false, false);
                    g.DrawText(note, cx + cw - noteSize.Horizontal, cy + 8, SmallFont, DisabledTextColor, false, false);
                }
                MapLayer target = group;
                // Tapping the row flips the group, stores its flag under the prefix plus Name,
                // raises GroupTapped with the new state, and then requests a redraw.
                _hotspots.Add(new Hotspot
                {
                    X = cx - 6, Y = cy, Width = cw + 12, Height = 30,
                    OnClick = () =>
                    {
                        target.IsEnabled = !target.IsEnabled;
                        StoreSetting(Localization.Strings.GroupPrefPrefix() + target.Name, Flag(target.IsEnabled));
                        GroupTapped?.Invoke(target);
                        MapChanged();
                    }
                });
                cy += 30;
            }
        }

        public void SetSettingsOpen(bool open)
        {
            _settingsOpen = open;
            MapChanged();
        }

        /// <summary>
        /// Only true while the panel is open and was laid out by the last Draw.
        /// </summary>
        private bool InSettingsPanel(float x, float y)
            => _settingsOpen && _panelW > 0 && x >= _panelX && y >= _panelY && x <= _panelX + _panelW && y <= _panelY + _panelH;

        /// <summary>
        /// Draws the controls in stacking order and re-registers their hotspots. Zoom buttons come
        /// first, then the banner, scale bar, pointer readout, attribution and hover tip, and the
        /// settings panel last so it covers everything else.
        /// </summary>
        private void DrawChrome(IRenderSurface g)
        {
            _hotspots.Clear();
            DrawZoomButtons(g);
            if (Banner != null)
            {
                // An expanded banner alternates every 500 ms between its background color and that
                // color blended 40% toward black. A collapsed banner stays lit.
                bool lit = !Banner.IsExpanded || Clock / 500 % 2 == 0;
                FloatPoint titleSize = g.MeasureText(Banner.Title, ButtonFont, true, false);
                // Width = title + 32, plus 30 per item: each item button is its text + 22 wide,
                // with 8 pixels between buttons. The left edge is kept at 60 or more.
                float bw = titleSize.Horizontal + 32 + Banner.Items.Sum(item => g.MeasureText(item.Item1, ButtonFont, true, false).Horizontal + 30);
                float bh = 40f;
                float bx = Math.Max(60f, (_w - bw) / 2);
                g.DrawRect(bx, 12, bw, bh, lit ? Banner.BackgroundColor : ElevationService.Blend(Banner.BackgroundColor, 0xFF000000u, 0.4), Banner.HoverColor, 1, 10);
                g.DrawText(Banner.Title, bx + 16, 12 + (bh - titleSize.Vertical) / 2, ButtonFont, Banner.BorderColor, true, false);
                float x = bx + 16 + titleSize.Horizontal + 12;
                foreach (var item in Banner.Items)
                {
                    float iw = g.MeasureText(item.Item1, ButtonFont, true, false).Horizontal + 22;
                    // The button whose text equals the primary action string is drawn in the
                    // active accent style.
                    DrawButton(g, x, 18, iw, 28, item.Item1, item.Item2, item.Item1 == Localization.Strings.BannerPrimaryAction(), ButtonFont);
                    x += iw + 8;
                }
            }

            // Ground metres per screen pixel at the view center. The bar uses the first round
            // length that spans at least 70 pixels. At 2.4 m per pixel, 100 m would be 41.7 pixels
            // and 200 m is 83.3, so 200 m is chosen.
            double metersPerPixel = ElevationService.MetersPerPixel(Center.Latitude, 0) / Math.Pow(2, _zoom);
            double[] steps = { 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000, 100000 };
            double meters = steps.FirstOrDefault(d => d / metersPerPixel >= 70);
            // If no step reaches 70 pixels, FirstOrDefault returns 0 and the largest step is used,
            // giving a bar shorter than 70 pixels.
            if (meters == 0) { meters = steps[steps.Length - 1]; }
            float barW = (float)(meters / metersPerPixel);
            float baseY = _h - 12;
            // From 1000 m upward the length is shown in kilometres, so 2000 becomes 2 plus the
            // kilometre suffix and 500 stays in metres.
            string scaleText = meters >= 1000
                ? (meters / 1000).ToString() + Localization.Strings.KilometerSuffix()
                : meters.ToString() + Localization.Strings.MeterSuffix();
            FloatPoint scaleSize = g.MeasureText(scaleText, SmallFont, true, false);
            g.DrawRect(10, baseY - 28, barW + scaleSize.Horizontal + 34, 28, 3355773446u, 0, 0, 8);
            g.DrawLine(new[] { new FloatPoint(19, baseY - 17), new FloatPoint(19, baseY - 10), new FloatPoint(19 + barW, baseY - 10), new FloatPoint(19 + barW, baseY - 17) }, TextColor, 1.5f, null);
            g.DrawText(scaleText, 27 + barW, baseY - 14 - scaleSize.Vertical / 2, SmallFont, TextColor, true, false);

            // Shown only while the pointer is inside the view, formatted in the current grid
            // system.
            if (ShowCursorInfo && _cursorX >= 0 && _cursorY >= 0 && _cursorX < _w && _cursorY < _h)
            {
                string coord = FormatCoordinate(ToLatLon(_cursorX, _cursorY));
                FloatPoint coordSize = g.MeasureText(coord, SmallFont, true, false);
                g.DrawRect(10, baseY - 62, coordSize.Horizontal + 20, 28, 3355773446u, 0, 0, 8);
                g.DrawText(coord, 20, baseY - 48 - coordSize.Vertical / 2, SmallFont, CursorTextColor, true, false);
            }

            string credit = BaseLayerInfo.IsRaster ? Localization.Strings.RasterAttribution() : Localization.Strings.VectorAttribution();
            FloatPoint creditSize = g.MeasureText(credit, TinyFont, false, false);
            float scaleRight = 10 + barW + scaleSize.Horizontal + 34;
            // Falls back to the short attribution when the full one would come within 8 pixels of
            // the scale box.
            if (_w - creditSize.Horizontal - 22 < scaleRight + 8)
            {
                credit = BaseLayerInfo.IsRaster ? Localization.Strings.RasterAttributionShort() : Localization.Strings.VectorAttributionShort();
                creditSize = g.MeasureText(credit, TinyFont, false, false);
            }
            g.DrawRect(_w - creditSize.Horizontal - 22, _h - creditSize.Vertical - 14, creditSize.Horizontal + 12, creditSize.Vertical + 6, 2953120262u, 0, 0, 6);
            g.DrawText(credit, _w - creditSize.Horizontal - 16, _h - creditSize.Vertical - 11, TinyFont, MutedTextColor, false, false);

            if (_hoverLabel != null)
            {
                FloatPoint hoverSize = g.MeasureText(_hoverLabel, LabelFont, false, false);
                // Placed 14 pixels right of the pointer but kept 20 pixels inside the right edge.
                // It sits above the pointer but never higher than y = 4.
                float hx = Math.Min(_cursorX + 14, _w - hoverSize.Horizontal - 20);
                float hy = Math.Max(4f, _cursorY - hoverSize.Vertical - 16);
                g.DrawRect(hx, hy, hoverSize.Horizontal + 16, hoverSize.Vertical + 10, 4027260179u, BorderColor, 1, 7);
                g.DrawText(_hoverLabel, hx + 8, hy + 5, LabelFont, TextColor, false, false);
            }
            DrawSettings(g);
        }

        // ---------- input ----------
        public void ZoomAt(float sx, float sy, double delta)
        {
            LatLon2 anchor = ToLatLon(sx, sy);
            _zoom = Math.Max(MinZoom, Math.Min(MaxZoom, Math.Round((_zoom + delta) * 2) / 2));
            double ax = ToPxX(anchor.Longitude);
            double ay = ToPxY(anchor.Latitude);
            double k = Math.Pow(2, _zoom);
            // Solves ToScreen for the center so the anchor's new screen position equals (sx, sy).
            _cx = ax - (sx - _w / 2) / k;
            _cy = ay - (sy - _h / 2) / k;
            ViewMoved?.Invoke();
            MapChanged();
        }

        /// <summary>
        /// Starts a possible drag or tap. HandleTap acts only after this has been called, and
        /// UpdateCursor pans only while it is in effect.
        /// </summary>
        public void DragStart(float sx, float sy) { _dragging = true; _dragMoved = false; _dragSx = sx; _dragSy = sy; _dStartPax = _cx; _dStartPay = _cy; _lastPress = ToLatLon(sx, sy); }

        /// <summary>
        /// Called on every pointer move. While a drag is pressed, it pans once the threshold is
        /// passed; otherwise it updates the hover label. It always requests a redraw, so hover
        /// effects and the readout follow the pointer.
        /// </summary>
        public void UpdateCursor(float sx, float sy, bool pressed)
        {
            _cursorX = sx;
            _cursorY = sy;
            if (_dragging && pressed)
            {
                // Panning starts only after more than 4 pixels of horizontal plus vertical
                // movement, and never if the press began on a hotspot or inside the settings
                // panel. A drag that starts on a control therefore never pans.
                if (!_dragMoved && Math.Abs(sx - _dragSx) + Math.Abs(sy - _dragSy) > 4 && !_hotspots.Any(h => h.Contains(_dragSx, _dragSy)) && !InSettingsPanel(_dragSx, _dragSy)) { _dragMoved = true; }
                if (_dragMoved)
                {
                    double k = Math.Pow(2, _zoom);
                    // Screen movement is divided by 2^zoom to get world pixels, and subtracted
                    // because dragging right moves the center west.
                    _cx = _dStartPax - (sx - _dragSx) / k; _cy = _dStartPay - (sy - _dragSy) / k;
                    _hoverLabel = null;
                    ViewMoved?.Invoke();
                }
            }
            else
            {
                _hoverLabel = FindRouteLabel(sx, sy);
            }
            MapChanged();
        }

        public void ClearCursor()
        {
            _cursorX = _cursorY = -1;
            _hoverLabel = null;
            MapChanged();
        }

        /// <summary>
        /// Ends the gesture started by DragStart. A release after panning is not a tap. Otherwise
        /// the tap goes, in order, to the topmost hotspot, then to the settings panel (open panel:
        /// swallowed or closes it), then to the topmost tagged marker within 11 pixels, and finally
        /// to MapTapped.
        /// </summary>
        public void HandleTap(float sx, float sy)
        {
            if (!_dragging) { return; }
            _dragging = false;
            if (_dragMoved) { return; }
            // Iterates a snapshot, so the loop is unaffected if a click handler's MapChanged leads
            // to a redraw that clears and rebuilds _hotspots.
            Hotspot[] spots = _hotspots.ToArray();
            for (int n = spots.Length - 1; n >= 0; n--)
            {
                if (spots[n].Contains(sx, sy))
                {
                    spots[n].OnClick();
                    MapChanged();
                    return;
                }
            }
            // Taps on the panel background are swallowed.
            if (InSettingsPanel(sx, sy)) { return; }
            // Any tap outside an open panel only closes it and is not passed on as a map tap.
            if (_settingsOpen)
            {
                _settingsOpen = false;
                MapChanged();
                return;
            }
            if (!DisableTapSelection)
            {
                foreach (MapMarker marker in Enumerable.Reverse(Markers))
                {
                    // Markers without a Tag are never tappable, and the tap passes through them to
                    // the map.
                    if (marker.Tag == null) { continue; }
                    FloatPoint p = ToScreen(marker.Location);
                    if (Math.Abs(p.Horizontal - sx) <= 11 && Math.Abs(p.Vertical - sy) <= 11)
                    {
                        MarkerTapped?.Invoke(marker);
                        return;
                    }
                }
            }
            MapTapped?.Invoke(ToLatLon(sx, sy));
        }

        /// <summary>
        /// Each wheel event zooms half a step toward the pointer, whatever its delta magnitude.
        /// Wheel input over the open settings panel is ignored.
        /// </summary>
        public void Wheel(float sx, float sy, int delta)
        {
            if (!InSettingsPanel(sx, sy)) { ZoomAt(sx, sy, delta > 0 ? 0.5 : -0.5); }
        }

        /// <summary>
        /// A long press zooms in one step around the press point, unless it lands on a control or
        /// the settings panel.
        /// </summary>
        public void HandleLongPress(float sx, float sy)
        {
            if (!_hotspots.Any(h => h.Contains(sx, sy)) && !InSettingsPanel(sx, sy)) { ZoomAt(sx, sy, 1); }
        }

        /// <summary>
        /// Returns the Name of the nearest route within 7 pixels, or null. It searches standalone
        /// routes and the polylines of enabled groups, and returns null over controls. Routes
        /// without a Name or Points are skipped. On equal distance, the first one found is kept.
        /// </summary>
        private string FindRouteLabel(float sx, float sy)
        {
            if (_hotspots.Any(h => h.Contains(sx, sy)) || InSettingsPanel(sx, sy)) { return null; }
            string best = null;
            double bestDistance = 7;
            foreach (Polyline line in Routes.Concat(Groups.Where(group => group.IsEnabled).SelectMany(group => group.Polylines)))
            {
                if (line.Name == null || line.Points == null) { continue; }
                List<FloatPoint> pts = Project(line.Points);
                for (int n = 1; n < pts.Count; n++)
                {
                    double d = DistanceToSegment(sx, sy, pts[n - 1], pts[n]);
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        best = line.Name;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Distance from a point to a segment. The projection parameter t is clamped to 0..1, and a
        /// zero-length segment measures to its start. With a at (0,0) and b at (10,0), the point
        /// (5,3) gives t = 0.5 and distance 3, while (−4,3) clamps to t = 0 and gives 5.
        /// </summary>
        private static double DistanceToSegment(float px, float py, FloatPoint a, FloatPoint b)
        {
            double dx = b.Horizontal - a.Horizontal;
            double dy = b.Vertical - a.Vertical;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, ((px - a.Horizontal) * dx + (py - a.Vertical) * dy) / lengthSquared));
            double ex = a.Horizontal + t * dx - px;
            double ey = a.Vertical + t * dy - py;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Clickable rectangle recorded while drawing, with the action run when HandleTap finds it
        /// topmost.
        /// </summary>
        private struct Hotspot
        {
            public float X;
            public float Y;
            public float Width;
            public float Height;
            public Action OnClick;

            /// <summary>
            /// Edges are inclusive, so a point on the border counts as inside.
            /// </summary>
            public bool Contains(float x, float y) => x >= X && y >= Y && x <= X + Width && y <= Y + Height;
        }
    }
}
