/*
 * Plans walking routes over a road and trail graph built from map tile segments, and writes them
 * out as GPX. BuildGraphAsync loads the ways around the points and builds a RouteGraph on a worker
 * thread; FindRoute then runs A* between two points, FindBestVisitOrder calls FindRoute for every
 * ordered pair of points before trying every stop order, and RefineWithTerrainAsync reworks a long
 * off-graph leg by A* over an elevation grid. Every graph vertex stores its lon/lat and its
 * east/north metres, which all distance, merge and bucket steps use. ExportGpx flattens the
 * finished routes with FlattenRoutePoints and adds waypoints.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using App;
using Localization;

namespace App.Images;

/// <summary>
/// Routing graph over the road and trail ways of an area. Vertices are kept in lon/lat and projected
/// east/north in metres, so a straight chord between two vertices is measured in metres.
/// </summary>
public sealed class RouteGraph {
    /// <summary>
    /// Cell size in metres for merging vertices: a position rounds to the nearest multiple of 3 m,
    /// so an east of 10 m becomes cell 3.
    /// </summary>
    private const double MergeGrid = 3;        // round positions to 3 m onto a shared grid

    /// <summary>
    /// Loads the ways around the given points (with a margin of 30 % of the span, at least 0.03°) and
    /// builds the graph on a worker thread. Spans above one degree are refused.
    /// </summary>
    public async static Task<RouteGraph> BuildGraphAsync(IList<LatLon2> points, PathRangerInstaller.Field.Prefer prefer) {
        // The bounding box of the input points; an empty list makes Min throw.
        double minLat = points.Min(p => p.Latitude), maxLat = points.Max(p => p.Latitude),
            minLon = points.Min(p => p.Longitude), maxLon = points.Max(p => p.Longitude);
        // The margin is 30 % of each span but never under 0.03°, so a 0.5° span gets 0.15° while a
        // 0.05° span gets 0.03°.
        double latMargin = Math.Max(0.03, (maxLat - minLat) * 0.3), lonMargin = Math.Max(0.03, (maxLon - minLon) * 0.3);
        // The size check uses the span without margins, so a span just under 1° still loads a box
        // of about 1.6°.
        if (maxLat - minLat > 1 || maxLon - minLon > 1)
            throw new InvalidOperationException(Strings.AreaTooLarge());

        // Tile availability is checked on the unpadded box, while the query below uses the padded
        // one.
        if (!await TileSegments.HasSegmentsAsync(minLat, minLon, maxLat, maxLon).ConfigureAwait(false))
            throw new InvalidOperationException(Strings.TrailDataUnavailable());

        List<ImageInfo> ways = await TileSegments.QuerySegmentsAsync(minLat - latMargin, minLon - lonMargin, maxLat + latMargin, maxLon + lonMargin).ConfigureAwait(false);
        // The mid latitude of the points is the one latitude used to project every vertex.
        return await Task.Run(() => BuildFromWays(ways, (minLat + maxLat) / 2, prefer)).ConfigureAwait(false);
    }

    private RouteGraph(double latitude) {
        // Metres per degree of longitude shrink with the cosine of latitude, for example 55 660 m
        // at 60°.
        metersPerDegLon = 111320 * Math.Cos(latitude * Math.PI / 180); metersPerDegLat = 110540;
    }
    /// <summary>Number of vertices in the graph.</summary>
    public int NodeCount => vertices.Count;
    /// <summary>Cost multipliers per road class for the chosen preference.</summary>
    private static double[] Multipliers(PathRangerInstaller.Field.Prefer prefer) => prefer switch {
        PathRangerInstaller.Field.Prefer.Roads    => [1.00, 1.00, 1.00, 1.30, 1.60],
        PathRangerInstaller.Field.Prefer.Shortest => [1.00, 1.00, 1.00, 1.00, 1.00],
        _                                         => [1.25, 1.80, 2.50, 1.05, 1.00]
    };
    /// <summary>
    /// Index into this list is the vertex id; edges holds the adjacency list at the same index.
    /// </summary>
    private readonly List<double[]> vertices = [];     // [lon, lat, east m, north m]
    /// <summary>
    /// Road edges cost metres times the class multiplier, while snap edges added in BuildFromWays
    /// cost plain metres.
    /// </summary>
    private readonly List<List<(int to, double cost, double meters)>> edges = []; // cost = meters × road multiplier
    private readonly double metersPerDegLon, metersPerDegLat;

    /// <summary>
    /// Builds the graph from the given ways; dead ends are then joined to every vertex within 15 m.
    /// </summary>
    private static RouteGraph BuildFromWays(List<ImageInfo> ways, double latitude, PathRangerInstaller.Field.Prefer prefer) {
        RouteGraph graph = new(latitude);
        double[] multipliers = Multipliers(prefer);
        Dictionary<long, int> nodeIndex = [];
        foreach (ImageInfo way in ways) {
            // The road class picks a multiplier and classes above 4 share the last one; with the
            // default preference a 100 m edge of class 2 costs 250.
            double multiplier = multipliers[Math.Min(4, (int)way.ColorType)];
            for (int q = 1; q < way.Values.Length; q++) {
                int from = GetOrAddVertex(way.Values[q - 1], way.Weights[q - 1]), to = GetOrAddVertex(way.Values[q], way.Weights[q]);
                // Both ends of a sub-3 m piece can round to one vertex, and such a piece adds no
                // edge.
                if (from != to) {
                    double meters = Hypot(graph.vertices[from][2] - graph.vertices[to][2], graph.vertices[from][3] - graph.vertices[to][3]);
                    // Every edge is added in both directions, so the graph is undirected.
                    graph.edges[from].Add((to, meters * multiplier, meters));
                    graph.edges[to].Add((from, meters * multiplier, meters));
                }
            }
        }
        // Vertices are bucketed by 15 m cells so the dead-end pass only checks the 3×3 cells
        // around each vertex.
        Dictionary<long, List<int>> buckets = [];
        for (int v = 0; v < graph.vertices.Count; v++) {
            long key = GridKey(graph.vertices[v][2], graph.vertices[v][3]);
            if (!buckets.TryGetValue(key, out List<int> bucket))
                buckets[key] = bucket = [];
            bucket.Add(v);
        }
        for (int v = 0; v < graph.vertices.Count; v++) {
            // Only vertices with at most one edge are joined, since those are dead ends or lone
            // points; the counts grow as this loop adds snap edges.
            if (graph.edges[v].Count > 1)
                continue;
            double[] point = graph.vertices[v];
            long cellX = (long)Math.Floor(point[2] / 15), cellY = (long)Math.Floor(point[3] / 15);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++) {
                    // Builds the key the same way as GridKey, for the neighbouring cell.
                    if (!buckets.TryGetValue(cellX + dx << 32 ^ (uint)(int)(cellY + dy), out List<int> near))
                        continue;
                    foreach (int other in near) {
                        if (other == v)
                            continue;
                        double meters = Hypot(graph.vertices[other][2] - point[2], graph.vertices[other][3] - point[3]);
                        // The 3×3 cells reach up to 30 m away, so this check keeps only vertices
                        // within 15 m.
                        if (meters > 15)
                            continue;
                        // Snap edges cost their length in metres with no road multiplier.
                        graph.edges[v].Add((other, meters, meters));
                        graph.edges[other].Add((v, meters, meters));
                    }
                }
        }
        return graph;

        // Coincident vertices merge — positions are first rounded to the shared grid, so ways that meet
        // or cross at a point share one vertex.
        int GetOrAddVertex(double lon, double lat) {
            double east = lon * graph.metersPerDegLon; double north = lat * graph.metersPerDegLat;
            // The east cell goes in the high 32 bits and the north cell in the low 32; casting
            // north to uint keeps a negative value from sign-extending into the east half.
            long key = (long)Math.Round(east / MergeGrid) << 32 ^ (uint)(int)Math.Round(north / MergeGrid);
            // The first vertex seen in a grid cell keeps its lon/lat; later points rounding to
            // that cell reuse it.
            if (nodeIndex.TryGetValue(key, out int index))
                return index;
            index = graph.vertices.Count;
            graph.vertices.Add([lon, lat, east, north]);
            graph.edges.Add([]);
            nodeIndex[key] = index;
            return index;
        }
    }
    private static double Hypot(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);
    /// <summary>
    /// The same key packing as GetOrAddVertex, but on 15 m cells using Floor, so it matches the
    /// buckets in BuildFromWays.
    /// </summary>
    internal static long GridKey(double east, double north) => (long)Math.Floor(east / 15) << 32 ^ (uint)(int)Math.Floor(north / 15);

    /// <summary>The given number of vertices nearest to a projected position, closest first.</summary>
    private List<(int vertex, double meters)> NearestVertices(double east, double north, int count) {
        List<(int vertex, double meters)> nearest = [];
        // A linear scan over every vertex that keeps a list sorted by distance and capped at
        // count; with fewer vertices all are returned, and with none the list is empty.
        for (int v = 0; v < vertices.Count; v++) {
            double meters = Hypot(vertices[v][2] - east, vertices[v][3] - north);
            // A vertex enters while the list is short or when it beats the current farthest entry.
            if (nearest.Count < count || meters < nearest[nearest.Count - 1].meters) {
                int at = nearest.Count;
                while (at > 0 && nearest[at - 1].meters > meters)
                    at--;
                nearest.Insert(at, (v, meters));
                // The insert can push the list to count + 1, and this drops the farthest entry.
                if (nearest.Count > count)
                    nearest.RemoveAt(count);
            }
        }
        return nearest;
    }

    /// <returns>
    /// True when an off-graph leg longer than 120 m was replaced by a path across the elevation data;
    /// false when the leg is on the graph, short, the area too large or no path is found.
    /// </returns>
    public static async Task<bool> RefineWithTerrainAsync(RouteLeg leg) {
        // IsIncluded marks legs that follow the graph; only off-graph legs over 120 m are
        // reworked.
        if (leg.IsIncluded || leg.Length <= 120)
            return false;
        LatLon2 start = leg.Vertices[0], end = leg.Vertices[leg.Vertices.Count - 1];
        // All grid work uses pixel coordinates at zoom level 13 of the elevation tiles.
        double startX = ElevationService.LongitudeToPixelX(start.Longitude, 13), startY = ElevationService.LatitudeToPixelY(start.Latitude, 13),
            endX = ElevationService.LongitudeToPixelX(end.Longitude, 13), endY = ElevationService.LatitudeToPixelY(end.Latitude, 13);
        // The box is padded by at least 40 pixels, or 35 % of the start-to-end distance in pixels,
        // so the path can bend around slopes.
        double margin = Math.Max(40, Hypot(startX - endX, startY - endY) * 0.35);
        double minX = Math.Floor(Math.Min(startX, endX) - margin), minY = Math.Floor(Math.Min(startY, endY) - margin),
            maxX = Math.Ceiling(Math.Max(startX, endX) + margin), maxY = Math.Ceiling(Math.Max(startY, endY) + margin);
        await ElevationService.EnsureTilesAsync(13, minX, minY, maxX, maxY).ConfigureAwait(false);
        return await Task.Run(Search).ConfigureAwait(false);

        bool Search() {
            // Cells of about 40 m, whatever the pixel size at this latitude.
            double metersPerPixel = ElevationService.MetersPerPixel(start.Latitude, 13);
            // Pixels per cell, rounded and at least 1: at 19 m per pixel this is round(2.1) = 2,
            // giving cells of 38 m.
            int step = Math.Max(1, (int)Math.Round(40.0 / metersPerPixel));
            int cols = (int)Math.Ceiling((maxX - minX) / step), rows = (int)Math.Ceiling((maxY - minY) / step);
            // Grids over 400 000 cells are refused and the leg stays as it is.
            if (cols * rows > 400000)
                return false;
            float[] heights = new float[cols * rows];
            for (int row = 0; row < rows; row++)
                for (int col = 0; col < cols; col++)
                    heights[row * cols + col] = ElevationService.GetSample(13, (int)(minX + col * step + step / 2), (int)(minY + row * step + step / 2));
            double cellMeters = step * metersPerPixel;
            // Start and end are mapped to their nearest cell centre and clamped into the grid.
            int startCol = Clamp((int)Math.Round((startX - minX - step / 2.0) / step), cols), startRow = Clamp((int)Math.Round((startY - minY - step / 2.0) / step), rows),
                endCol = Clamp((int)Math.Round((endX - minX - step / 2.0) / step), cols), endRow = Clamp((int)Math.Round((endY - minY - step / 2.0) / step), rows);
            double[] cost = new double[cols * rows];
            for (int c = 0; c < cost.Length; c++) cost[c] = double.PositiveInfinity;
            int[] previous = new int[cols * rows];
            for (int c = 0; c < previous.Length; c++) previous[c] = -1;
            int startCell = startRow * cols + startCol, endCell = endRow * cols + endCol;
            cost[startCell] = 0;
            PriorityQueue queue = new();
            queue.Enqueue(0, startCell);
            int[] dxs = [1, -1, 0, 0, 1, 1, -1, -1], dys = [0, 0, 1, -1, 1, -1, 1, -1];
            double[] stepLengths = [1, 1, 1, 1, 1.414, 1.414, 1.414, 1.414];
            while (queue.Count() > 0) {
                var (priority, cell) = queue.Dequeue();
                if (cell == endCell) break;
                int col = cell % cols, row = cell / cols;
                // Skips stale queue entries, whose priority is above the best known cost plus the
                // straight-line estimate to the end.
                if (priority > cost[cell] + Hypot(col - endCol, row - endRow) * cellMeters + 1e-6)
                    continue;
                for (int dir = 0; dir < 8; dir++) {
                    int nextCol = col + dxs[dir], nextRow = row + dys[dir];
                    if (nextCol < 0 || nextRow < 0 || nextCol >= cols || nextRow >= rows)
                        continue;
                    int next = nextRow * cols + nextCol;
                    double rise = heights[next] - heights[cell];
                    // A missing height makes the rise NaN, so that neighbour is not entered.
                    if (double.IsNaN(rise))
                        continue;
                    // Cost per metre grows with the square of the slope, and climbing adds more:
                    // rise 4 m over a 40 m run gives slope 0.1 and penalty 1 + 0.18 + 0.06 = 1.24,
                    // so the step costs 49.6.
                    double run = stepLengths[dir] * cellMeters, slope = Math.Abs(rise) / run, penalty = 1 + 18 * slope * slope + (rise > 0 ? 0.6 * rise / run : 0);
                    // Slopes above 0.9 cost 25 times more still.
                    if (slope > 0.9) penalty *= 25;
                    double total = cost[cell] + run * penalty;
                    if (total < cost[next]) {
                        cost[next] = total;
                        previous[next] = cell;
                        // The priority adds the straight distance to the end in metres, which
                        // never exceeds the true cost because every penalty is at least 1.
                        queue.Enqueue(total + Hypot(nextCol - endCol, nextRow - endRow) * cellMeters, next);
                    }
                }
            }
            // Also false when start and end share one cell, since the end cell then has no
            // predecessor.
            if (previous[endCell] < 0) return false;
            List<LatLon2> path = [];
            int at = endCell;
            // Walks predecessors back from the end to the start cell, converting each cell centre
            // to lon/lat.
            while (at >= 0) {
                path.Add(ElevationService.PixelToLatLon(minX + at % cols * step + step / 2.0, minY + at / cols * step + step / 2.0, 13));
                if (at == startCell) break;
                at = previous[at];
            }
            path.Reverse();
            // The end points are set back to the leg's exact positions instead of cell centres.
            path[0] = start;
            path[path.Count - 1] = end;
            double length = 0;
            for (int p = 1; p < path.Count; p++) length += CoordinateConverter.Distance(path[p - 1], path[p]);
            leg.Vertices = path;
            leg.Length = length;
            // The leg keeps IsIncluded false but is now marked as a terrain leg.
            leg.Kind = PathRangerInstaller.Field.SegKind.Terrain;
            return true;
        }
    }

    /// <summary>
    /// A* over the graph from a virtual start vertex, linked to the six nearest vertices at three times
    /// their distance and straight to the end, to a virtual end vertex linked the same way. Without a
    /// path the result is a straight segment, so the two sites are still joined.
    /// </summary>
    public RouteSummary FindRoute(LatLon2 from, LatLon2 to) {
        double startX = from.Longitude * metersPerDegLon, startY = from.Latitude * metersPerDegLat,
            endX = to.Longitude * metersPerDegLon, endY = to.Latitude * metersPerDegLat;
        // The two virtual vertices take the ids just past the real ones, so they never collide
        // with graph vertices.
        int startIndex = vertices.Count, endIndex = startIndex + 1;
        List<(int to, double cost, double meters)> startEdges = [];
        // Approach edges cost three times their length, so a graph path is favoured over long
        // off-graph walking.
        foreach (var (vertex, meters) in NearestVertices(startX, startY, 6)) startEdges.Add((vertex, meters * 3, meters));
        Dictionary<int, (int to, double cost, double meters)> endEdges = [];
        foreach (var (vertex, meters) in NearestVertices(endX, endY, 6)) endEdges[vertex] = (endIndex, meters * 3, meters);
        double direct = Hypot(startX - endX, startY - endY);
        // The direct edge from start to end also costs three times its length and becomes a
        // straight leg if A* picks it.
        startEdges.Add((endIndex, direct * 3, direct));
        Dictionary<int, double> distance = new() { [startIndex] = 0 };
        Dictionary<int, (int from, double meters, bool approach)> previous = [];
        PriorityQueue queue = new();
        queue.Enqueue(Heuristic(startIndex), startIndex);
        while (queue.Count() > 0) {
            var (priority, vertex) = queue.Dequeue();
            if (vertex == endIndex) break;
            // Skips stale queue entries, as in the terrain search.
            if (priority > distance[vertex] + Heuristic(vertex) + 1e-6) continue;
            foreach (var (next, edgeCost, meters) in vertex == startIndex ? startEdges : edges[vertex])
                Relax(vertex, next, edgeCost, meters, vertex == startIndex);
            // The end can only be reached through the six vertices nearest to it, or through the
            // direct edge.
            if (endEdges.TryGetValue(vertex, out var endEdge))
                Relax(vertex, endIndex, endEdge.cost, endEdge.meters, true);
        }
        RouteSummary route = new();
        if (!previous.ContainsKey(endIndex)) {
            route.Legs.Add(MakeStraightSegment(from, to));
            return route;
        }
        List<(int from, int to, double meters, bool approach)> steps = [];
        // Walks predecessors from the end back to the start, then reverses them into travel order.
        for (int at = endIndex; at != startIndex; at = previous[at].from)
            steps.Add((previous[at].from, at, previous[at].meters, previous[at].approach));
        steps.Reverse();
        RouteLeg leg = null;
        foreach (var (stepFrom, stepTo, meters, approach) in steps) {
            bool onGraph = !approach;
            // Consecutive graph steps merge into one trail leg, while each approach step becomes
            // its own straight leg.
            if (leg == null || leg.IsIncluded != onGraph || !onGraph) {
                leg = new() { IsIncluded = onGraph, Kind = onGraph
                    ? PathRangerInstaller.Field.SegKind.Trail : PathRangerInstaller.Field.SegKind.Straight };
                leg.Vertices.Add(VertexPoint(stepFrom));
                route.Legs.Add(leg);
            }
            leg.Vertices.Add(VertexPoint(stepTo));
            leg.Length += meters;
        }
        foreach (RouteLeg item in route.Legs) {
            if (item.IsIncluded)
                continue;
            // For off-graph legs Cost holds the compass bearing from first to last vertex, as in
            // MakeStraightSegment.
            item.Cost = CoordinateConverter.Bearing(item.Vertices[0], item.Vertices[item.Vertices.Count - 1]);
        }
        return route;

        double VertexX(int vertex) => vertex == startIndex ? startX : vertex == endIndex ? endX : vertices[vertex][2];
        double VertexY(int vertex) => vertex == startIndex ? startY : vertex == endIndex ? endY : vertices[vertex][3];
        // LatLon2 takes latitude first, while vertices store longitude first.
        LatLon2 VertexPoint(int vertex) => vertex == startIndex ? from : vertex == endIndex ? to : new LatLon2(vertices[vertex][1], vertices[vertex][0]);
        double Heuristic(int vertex) => Hypot(VertexX(vertex) - endX, VertexY(vertex) - endY);
        void Relax(int fromVertex, int toVertex, double edgeCost, double meters, bool approach) {
            double total = distance[fromVertex] + edgeCost;
            if (!distance.TryGetValue(toVertex, out double known) || total < known) {
                distance[toVertex] = total;
                previous[toVertex] = (fromVertex, meters, approach);
                queue.Enqueue(total + Heuristic(toVertex), toVertex);
            }
        }
    }

    /// <summary>A straight off-graph segment between two points.</summary>
    public static RouteLeg MakeStraightSegment(LatLon2 from, LatLon2 to) {
        RouteLeg leg = new();
        leg.IsIncluded = false;
        leg.Kind = PathRangerInstaller.Field.SegKind.Straight;
        leg.Vertices = [from, to];
        leg.Length = CoordinateConverter.Distance(from, to);
        // Cost holds the bearing here, not a weighted length.
        leg.Cost = CoordinateConverter.Bearing(from, to);
        return leg;
    }

    /// <summary>
    /// Order of the stops that gives the shortest route from start through every stop to end, by
    /// exhaustive permutation search over the routed distances.
    /// </summary>
    /// <returns>Indexes into the stops, in visiting order.</returns>
    public int[] FindBestVisitOrder(LatLon2 start, IList<LatLon2> stops, LatLon2 end) {
        // Index 0 is the start, 1 to count are the stops in input order, and the last index is the
        // end.
        List<LatLon2> points = [start, .. stops, end];
        int size = points.Count;
        double[,] costs = new double[size, size];
        for (int a = 0; a < size; a++)
            for (int b = 0; b < size; b++) {
                // Routes into the start or out of the end are never used, so they are skipped; the
                // rest are routed, for example 20 routes for 3 stops.
                if (a == b || b == 0 || a == size - 1)
                    continue;
                costs[a, b] = FindRoute(points[a], points[b]).TotalLength();
            }
        int count = stops.Count;
        // With no stops the empty order is returned without searching.
        int[] order = Enumerable.Range(0, count).ToArray(), bestOrder = order.ToArray();
        double bestCost = double.MaxValue;
        if (count > 0)
            Permute(0);
        return bestOrder;

        void Permute(int depth) {
            if (depth == count) {
                // Stop i sits at points index i + 1, so order values are shifted by one when
                // reading costs.
                double total = costs[0, order[0] + 1];
                for (int v = 1; v < count; v++)
                    total += costs[order[v - 1] + 1, order[v] + 1];
                total += costs[order[count - 1] + 1, size - 1];
                if (total < bestCost) { bestCost = total; bestOrder = order.ToArray(); }
                return;
            }
            // Swap-based permutation tries all count! orders, for example 6 for 3 stops, undoing
            // each swap after recursion.
            for (int w = depth; w < count; w++) {
                (order[depth], order[w]) = (order[w], order[depth]);
                Permute(depth + 1);
                (order[depth], order[w]) = (order[w], order[depth]);
            }
        }
    }

    /// <summary>
    /// Keeps an index within 0 to count - 1.
    /// </summary>
    private static int Clamp(int value, int count) => value < 0 ? 0 : value >= count ? count - 1 : value;

    /// <summary>
    /// Routes as a GPX track plus waypoints. When <paramref name="values"/> is non-null each track point
    /// with a value also carries it as a child element.
    /// </summary>
    public static string ExportGpx(string name, IList<RouteSummary> routes, IList<(LatLon2 where, string label)> wpts, IList<double> values = null) {
        XNamespace gpx = Strings.GpxNamespace();
        CultureInfo culture = CultureInfo.InvariantCulture;
        // Track points are the flattened vertices of all routes, so values is matched by index to
        // this list.
        List<LatLon2> points = FlattenRoutePoints(routes);
        XElement segment = new(gpx + Strings.TrackSegment());
        for (int p = 0; p < points.Count; p++)
            segment.Add(new XElement(gpx + Strings.TrackPoint(),
                new XAttribute(Strings.LatAttribute(), points[p].Latitude.ToString(Strings.CoordinateFormat(), culture)), new XAttribute(Strings.LonAttribute(), points[p].Longitude.ToString(Strings.CoordinateFormat(), culture)),
                values != null && p < values.Count && !double.IsNaN(values[p]) ? new XElement(gpx + Strings.TrackPointValue(), values[p].ToString(Strings.ValueFormat(), culture)) : null));
        // Waypoints come before the track in the root element.
        XElement root = new(gpx + Strings.GpxRoot(),
            new XAttribute(Strings.VersionAttribute(), Strings.GpxVersion()), new XAttribute(Strings.CreatorAttribute(), Strings.CreatorName()),
            new XElement(gpx + Strings.Metadata(), new XElement(gpx + Strings.NameElement(), name)),
            wpts.Select(w => new XElement(gpx + Strings.Waypoint(),
                new XAttribute(Strings.LatAttribute(), w.where.Latitude.ToString(Strings.CoordinateFormat(), culture)), new XAttribute(Strings.LonAttribute(), w.where.Longitude.ToString(Strings.CoordinateFormat(), culture)),
                new XElement(gpx + Strings.NameElement(), w.label))),
            new XElement(gpx + Strings.Track(), new XElement(gpx + Strings.NameElement(), name), segment));
        StringBuilder xml = new();
        // XDocument.Save writes the writer's encoding into the XML declaration, so this writer
        // makes it report UTF-8 even though the text goes to a string.
        using (Utf8StringWriter writer = new(xml))
            new XDocument(new XDeclaration(Strings.XmlVersion(), Strings.XmlEncoding(), null), root).Save(writer);
        return xml.ToString();
    }
    /// <summary>A culture-invariant string writer that reports UTF-8 without a byte order mark.</summary>
    private sealed class Utf8StringWriter : StringWriter {
        public Utf8StringWriter(StringBuilder builder) : base(builder, CultureInfo.InvariantCulture) { }
        public override Encoding Encoding => new UTF8Encoding(false);
    }

    /// <summary>Flattens routes to an ordered vertex chain for export, dropping consecutive duplicates.</summary>
    public static List<LatLon2> FlattenRoutePoints(IList<RouteSummary> routes) {
        List<LatLon2> points = [];
        foreach (RouteSummary route in routes) {
            foreach (RouteLeg leg in route.Legs) {
                foreach (LatLon2 point in leg.Vertices) {
                    // A point within 1e-7° of the last kept point in both axes is dropped, which
                    // removes the shared end point where one leg or route meets the next.
                    if (points.Count == 0 || Math.Abs(points[points.Count - 1].Latitude - point.Latitude) > 1e-7 || Math.Abs(points[points.Count - 1].Longitude - point.Longitude) > 1e-7)
                        points.Add(point);
                }
            }
        }
        return points;
    }
}
