/*
 * Finds which outline shapes overlap a latitude/longitude box. It splits the box into 0.25-degree
 * grid cells and keeps only the cells listed in a name index. Each cell's binary shape list is
 * loaded from FileCache and parsed here. The index is loaded once and shared, and cell lists sit
 * in a small in-memory cache guarded by one lock. Pending loads are tracked so that each cell is
 * fetched only once at a time. GetSegments answers at once from what is already loaded and calls
 * back when more arrives, while QuerySegmentsAsync waits for every needed cell, and both filter
 * shapes by bounding box and drop repeats by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using PathRangerInstaller;
using Localization;

namespace App.Images
{
public static class TileSegments
  {
    public const double CellSize = 0.25;
    public const string AttributionText = "© OpenStreetMap contributors";

    /// <summary>
    /// Maps a cell key to its parsed shapes; this dictionary is also the single lock object for
    /// InflightRequests and _indexTask.
    /// </summary>
    private static readonly Dictionary<string, List<ImageInfo>> CellCache = new Dictionary<string, List<ImageInfo>>();
    /// <summary>
    /// Loads that have started but not finished, so concurrent callers share one task per cell
    /// instead of starting duplicates.
    /// </summary>
    private static readonly Dictionary<string, Task<List<ImageInfo>>> InflightRequests = new Dictionary<string, Task<List<ImageInfo>>>();
    /// <summary>
    /// Set when the index parse completes, so GetSegments can read it without waiting.
    /// </summary>
    private static HashSet<string> _availableCells;
    private static Task<HashSet<string>> _indexTask;

    private static string RemoteRoot { get { return FileCache.SourceUrl + Strings.LA(); } }
    public static Task<HashSet<string>> GetKnownNamesAsync()
    {
        lock (CellCache)
        {
            // A finished load that produced null is replaced by a new attempt on the next call;
            // otherwise every caller gets the same task.
            if (_indexTask == null || (_indexTask.IsCompleted && _indexTask.Result == null)) { _indexTask = FetchIndexAsync(); }
            return _indexTask;
        }
    }
    private static async Task<HashSet<string>> FetchIndexAsync()
    {
        byte[] bytes = await FileCache.GetCachedAsync(RemoteRoot + Strings.OG(), Strings.Og(), 7).ConfigureAwait(false);
        if (bytes == null) return null;
        HashSet<string> set = new HashSet<string>();
        // Each regex match adds its first capture group as a known cell key.
        foreach (Match match in Regex.Matches(System.Text.Encoding.UTF8.GetString(bytes), Strings.OH())) set.Add(match.Groups[1].Value);
        _availableCells = set;
        return set;
    }
    public static async Task<bool> HasSegmentsAsync(double minLat, double minLon, double maxLat, double maxLon)
    {
        HashSet<string> index = await GetKnownNamesAsync().ConfigureAwait(false);
        // True when any covering cell appears in the index; a missing index counts as no segments.
        return index != null && GridCellsCovering(minLat, minLon, maxLat, maxLon).Any(index.Contains);
    }
    private static IEnumerable<string> GridCellsCovering(double minLat, double minLon, double maxLat, double maxLon)
    {
        // Cells are indexed by floor(coordinate / 0.25) with both ends inclusive, so latitudes
        // 10.1 to 10.6 cover rows floor(40.4)=40 through floor(42.4)=42, and -0.1 falls in row -1.
        for (int latIndex = (int)Math.Floor(minLat / CellSize); latIndex <= (int)Math.Floor(maxLat / CellSize); latIndex++)
            for (int lonIndex = (int)Math.Floor(minLon / CellSize); lonIndex <= (int)Math.Floor(maxLon / CellSize); lonIndex++) yield return string.Format(Strings.Of(), latIndex, lonIndex);
    }
    public static List<ImageInfo> GetSegments(double viewportMinLat, double viewportMinLon, double viewportMaxLat, double viewportMaxLon, Action onCellsArrived)
    {
        // Returns at once with whatever is loaded. When the index is not ready, it starts the load
        // and returns an empty list, and it calls onCellsArrived later if the index arrives so the
        // caller can ask again.
        List<ImageInfo> output = new List<ImageInfo>(); HashSet<string> index = _availableCells;
        if (index == null) { GetKnownNamesAsync().ContinueWith(t => { if (t.Result != null) onCellsArrived?.Invoke(); }); return output; }
        HashSet<int> seenLabelIds = new HashSet<int>(); List<ImageInfo> cellLabels;
        foreach (string cellKey in GridCellsCovering(viewportMinLat, viewportMinLon, viewportMaxLat, viewportMaxLon))
        {
            if (!index.Contains(cellKey)) continue;
            bool needsDownload = false;
            // Checked under the lock so that only one caller decides to start a download for a
            // cell that is neither cached nor pending.
            lock (CellCache) if (!CellCache.TryGetValue(cellKey, out cellLabels) && !InflightRequests.ContainsKey(cellKey)) needsDownload = true;
            // A cell that is still loading is skipped for now; only the caller that starts the
            // load attaches the callback.
            if (cellLabels == null) { if (needsDownload) FetchCellAsync(cellKey).ContinueWith(_ => onCellsArrived?.Invoke()); continue; }
            // A shape is kept when its bounding box overlaps the view: Minimum and Mean hold its
            // lowest and highest longitude, and Maximum and Scale its lowest and highest latitude.
            // Channels is its id, so a shape found in several cells is added once.
            foreach (ImageInfo lab in cellLabels)
                if (lab.Mean >= viewportMinLon && lab.Minimum <= viewportMaxLon && lab.Scale >= viewportMinLat && lab.Maximum <= viewportMaxLat && seenLabelIds.Add(lab.Channels))
                    output.Add(lab);
        }
        return output;
    }
    public static async Task<List<ImageInfo>> QuerySegmentsAsync(double minLat, double minLon, double maxLat, double maxLon)
    {
        HashSet<string> index = await GetKnownNamesAsync().ConfigureAwait(false);
        // Unlike GetSegments, a missing index is an error here rather than an empty answer.
        if (index == null) throw new IOException(Strings.OF());
        // ToList fixes the cell list before any fetch starts; WhenAll waits for every cell,
        // including cells already loading for other callers.
        List<ImageInfo>[] cellResults = await Task.WhenAll(GridCellsCovering(minLat, minLon, maxLat, maxLon).Where(index.Contains).ToList().Select(FetchCellAsync)).ConfigureAwait(false);
        HashSet<int> seenLabelIds = new HashSet<int>(); List<ImageInfo> output = new List<ImageInfo>();
        foreach (List<ImageInfo> cellLabels in cellResults)
            foreach (ImageInfo lab in cellLabels)
                if (lab.Scale >= minLat && lab.Maximum <= maxLat && lab.Mean >= minLon && lab.Minimum <= maxLon && seenLabelIds.Add(lab.Channels))
                    output.Add(lab);
        return output;
    }
    private static Task<List<ImageInfo>> FetchCellAsync(string cellKey)
    {
        // A cached list wins first, then a pending task, and only then is a new load started and
        // registered, all inside the lock.
        lock (CellCache) { if (CellCache.TryGetValue(cellKey, out List<ImageInfo> cached)) return Task.FromResult(cached); if (InflightRequests.TryGetValue(cellKey, out Task<List<ImageInfo>> inflightTask)) return inflightTask; inflightTask = FetchCellRawAsync(cellKey); InflightRequests[cellKey] = inflightTask; return inflightTask; }
    }
    private static async Task<List<ImageInfo>> FetchCellRawAsync(string cellKey)
    {
        List<ImageInfo> labels = new List<ImageInfo>();
        // Any failure in fetching, decompressing or parsing leaves the list empty, and that empty
        // list is cached like a real result.
        try { byte[] raw = FileCache.Decompress(await FileCache.GetCachedAsync(RemoteRoot + cellKey + Strings.OE(), Strings.Oe() + cellKey + Strings.OE(), 30).ConfigureAwait(false)); if (raw != null) labels = ParseAreaLabelBinary(raw); }
        catch { }
        // Storing the result and clearing the pending entry happen together under the lock. Past
        // 40 cached cells, other keys are removed until 40 remain, never the one just stored.
        lock (CellCache) { CellCache[cellKey] = labels; InflightRequests.Remove(cellKey); if (CellCache.Count > 40) { foreach (string oldKey in CellCache.Keys.Where(k => k != cellKey).Take(CellCache.Count - 40).ToList()) CellCache.Remove(oldKey); } }
        return labels;
    }
    private static List<ImageInfo> ParseAreaLabelBinary(byte[] blob)
    {
        ByteReader reader = new ByteReader { Data = blob };
        // Needs at least eight bytes and a fixed four-character header; anything else yields no
        // shapes.
        if (reader.Data.Length < 8 || reader.Data[0] != 'P' || reader.Data[1] != 'R' || reader.Data[2] != 'R' || reader.Data[3] != '1') return new List<ImageInfo>();
        reader.Position = 4;
        int labelCount = BitConverter.ToInt32(reader.Data, reader.Position);
        reader.Position += 4;
        // Each shape takes at least six bytes (four-byte id, one-byte type, one count byte), so a
        // count above remaining/6 is rejected before allocating.
        if (labelCount < 0 || labelCount > (reader.Data.Length - reader.Position) / 6) return new List<ImageInfo>();
        List<ImageInfo> labels = new List<ImageInfo>(labelCount);
        for (int labelIndex = 0; labelIndex < labelCount; labelIndex++)
        {
            ImageInfo area = new ImageInfo { Channels = BitConverter.ToInt32(reader.Data, reader.Position), ColorType = reader.Data[reader.Position + 4] };
            reader.Position += 5;
            uint encodedPointCount = ReadVarUInt(ref reader);
            // Each point needs at least two bytes, one per coordinate, which limits the point
            // count to half the remaining bytes.
            if (encodedPointCount > (uint)(reader.Data.Length - reader.Position) / 2) return new List<ImageInfo>();
            int pointCount = (int)encodedPointCount;
            area.Values = new double[pointCount]; area.Weights = new double[pointCount];
            // The extremes start inverted so that the first point sets all four bounds.
            int longOffset = 0, latOffset = 0; area.Minimum = area.Maximum = double.MaxValue; area.Mean = area.Scale = double.MinValue;
            for (int i = 0; i < pointCount; i++)
            {
                // Coordinates are stored as zigzag deltas from the previous point. For example,
                // deltas 2000000 then 1 decode to 1000000 then -1, giving 1.0 and then 0.999999
                // after dividing by one million.
                longOffset += ZigZagDecode(ReadVarUInt(ref reader)); latOffset += ZigZagDecode(ReadVarUInt(ref reader));
                double lon = longOffset / 1000000.0, lat = latOffset / 1000000.0;
                area.Values[i] = lon; area.Weights[i] = lat;
                if (lon < area.Minimum) area.Minimum = lon; if (lon > area.Mean) area.Mean = lon; if (lat < area.Maximum) area.Maximum = lat; if (lat > area.Scale) area.Scale = lat;
            }
            labels.Add(area);
        }
        return labels;
    }
    /// <summary>
    /// Reads a variable-length unsigned value seven bits per byte, lowest bits first, continuing
    /// while the high bit is set; bytes 0xAC 0x02 give 44 + (2 &lt;&lt; 7) = 300.
    /// </summary>
    private static uint ReadVarUInt(ref ByteReader reader) { uint value = 0; int shift = 0; byte next; do { next = reader.Data[reader.Position++]; value |= (next & 0x7Fu) << shift; shift += 7; } while ((next & 0x80) != 0); return value; }
    /// <summary>
    /// Maps 0, 1, 2, 3 to 0, -1, 1, -2: the low bit carries the sign and the rest the magnitude.
    /// </summary>
    internal static int ZigZagDecode(uint zigZagValue) { return (int)(zigZagValue >> 1) ^ -((int)(zigZagValue & 1)); }

    /// <summary>
    /// Holds the buffer and the read cursor; it is passed by ref so ReadVarUInt advances the
    /// caller's position.
    /// </summary>
    private struct ByteReader { public byte[] Data; public int Position; }
  }
}
