/*
 * The route planner: a start, stops and an end, tapped on the map or typed, solved leg by leg with
 * RouteGraph (over the trail network where its data loads, else straight, and over the terrain
 * where the elevation loads), a leg redrawn by hand point by point, undone, reset and exported as
 * GPX. The maps' overlay groups are filled here too: ApplyRoute reads a theme's lines off the UI
 * thread and ProfileChartApplier puts them into the groups of that name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Images;
using PathRangerInstaller.Field;

namespace App
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// What a map tap sets, in the order of the mode bar: the start, a stop, the end.
        /// </summary>
        private static readonly string[] TapModes = { Localization.Strings.Eo(), Localization.Strings.EQ(), Localization.Strings.EP() };

        /// <summary>
        /// Builds the page from State, so leaving the planner and coming back keeps the plan.
        /// </summary>
        private void BuildPlannerPage()
        {
            primaryButton.Visible = false;
            State ??= new WizardState();
            Builder = new ButtonBar();
            AddCommand = Builder.AddItem("Add stop", () => SetTapMode(1));
            SolveCommand = Builder.AddItem("Solve", async () => await ReloadAsync(), true);
            UndoCommand = Builder.AddItem("Undo", UndoLastPoint);
            ButtonBar.ButtonItem lockItem = null;
            lockItem = Builder.AddItem("Lock", () => Builder.SetItemChecked(lockItem, State.isLocked = !State.isLocked), State.isLocked, false, true);
            ResetCommand = Builder.AddItem("Reset", ResetPlanner, false, false, true);
            Builder.AddItem("Export GPX", ExportPlannedRoute, false, true);
            int top = AddLabelRow(Localization.Strings.Ea(), "Tap the map or type coordinates, then solve.", Builder);
            StartField = new CueTextBox("Start (lat, lon)");
            ViaField = new CueTextBox("End (lat, lon)");
            StartBox = StartField.inputBox;
            ViaBox = ViaField.inputBox;
            StartBox.Text = State.homePoint?.ToString();
            ViaBox.Text = State.endPoint?.ToString();
            StartModeGroup = new SegmentBar { Items = new[] { "Tap: start", "Stop", "End" } };
            KindGroup = new SegmentBar { Items = new[] { "Trails", "Shortest", "Roads" } };
            StatusLine = CreateLabel(Localization.Strings.J(), UiTheme.TextSecondary, 10f);
            StatusLine.Height = 40;
            StopList = new CardListControl();
            SegmentList = new CardListControl();
            int y = top;
            foreach (Control control in new Control[] { StartField, ViaField, StartModeGroup, KindGroup, StatusLine })
            {
                control.SetBounds(0, y, 320, control.Height);
                y += control.Height + 8;
            }
            StopList.SetBounds(0, y, 320, (pagePanel.Height - 32 - y) / 2 - 4);
            SegmentList.SetBounds(0, StopList.Bottom + 8, 320, StopList.Height);
            StartBox.KeyDown += (sender, e) => OnPlannerKey(e, 0, StartBox);
            ViaBox.KeyDown += (sender, e) => OnPlannerKey(e, 2, ViaBox);
            StartModeGroup.AddSelectedListener(SetTapMode);
            KindGroup.AddSelectedListener(index =>
            {
                State.preferredField = (Prefer)index;
                State.isDirty = State.legs != null;
                UpdateEditLabel();
            });
            StopList.AddClickListener(OnStopClicked);
            SegmentList.AddClickListener(OnSegmentClicked);
            PlannerMap = CreateMap(Localization.Strings.CH());
            PlannerMap.SetBounds(336, top, pagePanel.Width - 336, pagePanel.Height - top - 32);
            PlannerMap.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pagePanel.Controls.AddRange(new Control[] { StartField, ViaField, StartModeGroup, KindGroup, StatusLine, StopList, SegmentList, PlannerMap });
            statusLabel = AddStatusLine();
            PlannerMap.Engine.MapTapped += OnPlannerTap;
            PlannerMap.Engine.SetCenterZoom(State.homePoint ?? new LatLon2(3.243, 101.889), 13);
            AddLayerGroups(PlannerMap, Localization.Strings.CH());
            RedrawMap();
            UpdateEditLabel();
        }

        private void SetTapMode(int index)
        {
            State.status = TapModes[index];
            UpdateEditLabel();
        }

        /// <summary>
        /// Enter in a coordinate box sets the start or the end as a tap there would; text the parser
        /// rejects leaves the plan as it was and shows the parser's message.
        /// </summary>
        private void OnPlannerKey(KeyEventArgs e, int mode, TextBox box)
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            ParseResult parsed = CoordinateConverter.ParseCoordinate(box.Text);
            if (parsed == null)
                return;
            if (parsed.ErrorMessage != null)
            {
                SetStatus(parsed.ErrorMessage, true);
                return;
            }
            SetStatus(parsed.Description, false);
            State.status = TapModes[mode];
            OnPlannerTap(parsed.Coordinate);
        }

        /// <summary>
        /// A tap sets what State.status names; once the start is set, taps go on to the end, or to
        /// stops when there is one. While a leg is edited, taps draw that leg point by point.
        /// </summary>
        private void OnPlannerTap(LatLon2 point)
        {
            State.isDirty |= State.selectedIndex < 0 && State.legs != null;
            if (State.selectedIndex >= 0)
                State.route.Add(point);
            else if (State.status == TapModes[0])
            {
                State.homePoint = point;
                StartBox.Text = point.ToString();
                State.status = TapModes[State.endPoint.HasValue ? 1 : 2];
            }
            else if (State.status == TapModes[1])
                State.stops.Add(new ChoiceItem { Point = point, Label = "Stop " + (State.stops.Count + 1) });
            else
            {
                State.endPoint = point;
                ViaBox.Text = point.ToString();
            }
            UpdateEditLabel();
            RedrawMap();
        }

        /// <summary>
        /// Start, stops and end, in order; without an end the last stop ends the route.
        /// </summary>
        private IList<LatLon2> BuildRoutePoints()
        {
            var points = new List<LatLon2>();
            if (State.homePoint.HasValue)
                points.Add(State.homePoint.Value);
            points.AddRange(State.stops.Select(choice => choice.Point));
            if (State.endPoint.HasValue)
                points.Add(State.endPoint.Value);
            return points;
        }

        /// <summary>
        /// Redraws the plan and, while the view follows it, fits the map to the route.
        /// </summary>
        private Task RefreshMapAsync()
        {
            RedrawMap();
            List<LatLon2> points = RouteGraph.FlattenRoutePoints(State.legs ?? new List<RouteSummary>()).Concat(BuildRoutePoints()).ToList();
            if (State.autoFollow && points.Count > 0 && PlannerMap != null && !PlannerMap.IsDisposed)
                PlannerMap.Engine.FitBounds(points);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Solves one RouteSummary per leg. With the trail network loaded, stops are put in their
        /// shortest order (unless the plan is locked) and legs follow it; otherwise, or where it
        /// has no way, a leg is straight, and a long straight leg goes over the terrain when the
        /// elevation loads. A locked plan keeps the legs drawn by hand.
        /// </summary>
        private async Task ReloadAsync()
        {
            IList<LatLon2> points = BuildRoutePoints();
            if (points.Count < 2)
            {
                SetStatus("Set a start and an end, or a stop, first.", true);
                return;
            }
            SolveCommand.Enabled = false;
            State.messages.Clear();
            RouteGraph graph = null;
            try { graph = await RouteGraph.BuildGraphAsync(points, State.preferredField); }
            catch (InvalidOperationException ex) { State.messages.Add(ex.Message); }
            int stops = points.Count - 2;
            // The order search tries every permutation, so it is kept to a few stops.
            if (graph != null && !State.isLocked && State.homePoint.HasValue && stops > 1 && stops <= 8)
            {
                int[] order = await Task.Run(() => graph.FindBestVisitOrder(points[0], points.Skip(1).Take(stops).ToList(), points[stops + 1]));
                State.stops = order.Select(GetChoice).Concat(State.stops.Skip(stops)).ToList();
                points = BuildRoutePoints();
            }
            var legs = new List<RouteSummary>();
            for (int i = 1; i < points.Count; i++)
            {
                LatLon2 from = points[i - 1], to = points[i];
                RouteSummary leg = State.isLocked ? State.legs?.FirstOrDefault(s => s.IsRoundTrip && s.Legs[0].Vertices[0].Equals(from) && s.Legs.Last().Vertices.Last().Equals(to)) : null;
                if (leg == null)
                {
                    leg = graph != null ? await Task.Run(() => graph.FindRoute(from, to)) : new RouteSummary { Legs = { RouteGraph.MakeStraightSegment(from, to) } };
                    foreach (RouteLeg part in leg.Legs)
                        await RouteGraph.RefineWithTerrainAsync(part);
                }
                legs.Add(leg);
            }
            State.legs = legs;
            State.distances = legs.Select(leg => leg.TotalLength()).ToList();
            State.targetDistance = State.distances.Sum();
            State.isDirty = false;
            UpdateEditLabel();
            await RefreshMapAsync();
        }

        /// <summary>
        /// Starts drawing leg index by hand: taps add its points, Undo takes the last one back.
        /// </summary>
        private void BeginSegmentEdit(int index)
        {
            State.selectedIndex = index;
            State.route.Clear();
            UpdateEditLabel();
            RedrawMap();
        }

        /// <summary>
        /// Keeping puts the drawn leg, from its start through the tapped points to its end, in
        /// place of the solved one and flags it (IsRoundTrip) as drawn by hand; otherwise the
        /// solved leg stays.
        /// </summary>
        private void FinishSegmentEdit(bool keep)
        {
            int index = State.selectedIndex;
            State.selectedIndex = -1;
            IList<LatLon2> points = BuildRoutePoints();
            if (keep && State.route.Count > 0 && index >= 0 && index + 1 < points.Count)
            {
                List<LatLon2> path = new[] { points[index] }.Concat(State.route).Concat(new[] { points[index + 1] }).ToList();
                RouteLeg drawn = new RouteLeg { Vertices = path, Kind = SegKind.Manual, Length = path.Zip(path.Skip(1), CoordinateConverter.Distance).Sum() };
                State.legs[index] = new RouteSummary { Legs = { drawn }, IsRoundTrip = true };
                State.distances = State.legs.Select(leg => leg.TotalLength()).ToList();
                State.targetDistance = State.distances.Sum();
            }
            State.route.Clear();
            UpdateEditLabel();
            RedrawMap();
        }

        private void ResetPlanner()
        {
            State = new WizardState();
            ShowStep(Step.Planner);
        }

        /// <summary>
        /// The solved legs as one track, with the stops as named waypoints.
        /// </summary>
        private string BuildExport(string name)
        {
            return RouteGraph.ExportGpx(name, State.legs ?? new List<RouteSummary>(), State.stops.Select(choice => (choice.Point, choice.Label)).ToList());
        }

        private void ExportPlannedRoute()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = Localization.Strings.DK(), FileName = "route" + Localization.Strings.DN() })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    File.WriteAllText(dialog.FileName, BuildExport(Path.GetFileNameWithoutExtension(dialog.FileName)));
        }

        private void OnStopClicked(CardListControl.Card card, int button)
        {
            int index = (int)card.Tag;
            ChoiceItem stop = GetChoice(index);
            State.stops.RemoveAt(index);
            // The buttons are up, down and remove.
            if (button < 2)
                State.stops.Insert(Math.Max(0, Math.Min(State.stops.Count, index + (button == 0 ? -1 : 1))), stop);
            State.isDirty = State.legs != null;
            UpdateEditLabel();
            RedrawMap();
        }

        private void OnSegmentClicked(CardListControl.Card card, int button)
        {
            if ((int)card.Tag != State.selectedIndex)
                BeginSegmentEdit((int)card.Tag);
            else if (button == 0)
                KeepSegmentEdit();
            else
                DiscardSegmentEdit();
        }

        /// <summary>
        /// The status line (the leg being drawn, or the points and the solved legs with what the
        /// solver said), the commands that can run now, the mode bars and the stop and leg lists.
        /// Legs can be edited only while they match the points.
        /// </summary>
        private void UpdateEditLabel()
        {
            if (StatusLine == null || StatusLine.IsDisposed)
                return;
            bool editing = State.selectedIndex >= 0;
            int count = BuildRoutePoints().Count;
            StatusLine.Text = editing ? string.Format("Drawing leg {0}: tap its points ({1} so far).", State.selectedIndex + 1, State.route.Count)
                : State.legs == null ? string.Format("{0} points set.", count)
                : string.Format(CultureInfo.InvariantCulture, "{0} legs · {1:0.00} km{2}{3}", State.legs.Count, State.targetDistance / 1000,
                    State.isDirty ? " · changed, solve again" : "", string.Concat(State.messages.Select(message => " · " + message)));
            AddCommand.Enabled = !editing && State.homePoint.HasValue && State.endPoint.HasValue;
            SolveCommand.Enabled = !editing && count > 1;
            UndoCommand.Enabled = editing && State.route.Count > 0;
            StartModeGroup.SelectedIndex = Array.IndexOf(TapModes, State.status);
            KindGroup.SelectedIndex = (int)State.preferredField;
            StopList.Cards = State.stops.Select((choice, i) => new CardListControl.Card { Badge = (i + 1).ToString(), Caption = choice.Label, Tag = i,
                Labels = editing ? new string[0] : new[] { Localization.Strings.MoveUp(), Localization.Strings.MoveDown(), Localization.Strings.Remove() } }).ToList();
            SegmentList.Cards = (State.legs ?? new List<RouteSummary>()).Select((leg, i) => new CardListControl.Card { Tag = i,
                Caption = string.Format(CultureInfo.InvariantCulture, "Leg {0} · {1:0.00} km", i + 1, leg.TotalLength() / 1000),
                Description = string.Join(", ", leg.Legs.Select(part => part.Kind).Distinct()),
                Labels = i == State.selectedIndex ? new[] { "Keep", "Cancel" } : editing || State.isDirty ? new string[0] : new[] { Localization.Strings.Edit() } }).ToList();
            foreach (Control control in new Control[] { StartModeGroup, KindGroup, StopList, SegmentList })
                control.Invalidate();
        }

        /// <summary>
        /// Legs are named after their number, so hovering one names it; straight ones are dashed
        /// and those drawn by hand (or being drawn) pink.
        /// </summary>
        private void RedrawMap()
        {
            if (PlannerMap == null || PlannerMap.IsDisposed)
                return;
            global::App.Images.MapControl map = PlannerMap.Engine;
            map.Routes.Clear();
            map.Markers.Clear();
            IList<LatLon2> points = BuildRoutePoints();
            List<RouteSummary> legs = State.legs ?? new List<RouteSummary>();
            for (int i = 0; i < legs.Count; i++)
            {
                bool drawing = i == State.selectedIndex && i + 1 < points.Count;
                IEnumerable<RouteLeg> parts = drawing ? new[] { new RouteLeg { Vertices = new[] { points[i] }.Concat(State.route).Concat(new[] { points[i + 1] }).ToList(), Kind = SegKind.Manual } } : legs[i].Legs;
                foreach (RouteLeg part in parts)
                    map.Routes.Add(new Polyline { Name = "Leg " + (i + 1), Points = part.Vertices, IsClosed = false, StrokeColor = part.Kind == SegKind.Manual ? PinkArgb : part.Kind == SegKind.Trail ? AmberArgb : CyanArgb, Widths = part.Kind == SegKind.Straight ? new[] { 8f, 6f } : null });
            }
            if (State.homePoint.HasValue)
                map.Markers.Add(new MapMarker { Location = State.homePoint.Value, Kind = MarkerKind.Start });
            map.Markers.AddRange(State.stops.Select(choice => new MapMarker { Location = choice.Point, Kind = MarkerKind.Pin, Label = choice.Label }));
            if (State.endPoint.HasValue)
                map.Markers.Add(new MapMarker { Location = State.endPoint.Value, Kind = MarkerKind.End });
            map.Markers.AddRange(State.route.Select(point => new MapMarker { Location = point, Kind = MarkerKind.DrawPt }));
            map.MapChanged();
        }

        /// <summary>
        /// Opens the planner.
        /// </summary>
        private void ImportAsync()
        {
            ShowStep(Step.Planner);
        }

        /// <summary>
        /// Fills a theme's group: the planner's legs and the points of interest are held in memory,
        /// route files and activities are read off the UI thread; ShowPreviewResult brings the
        /// lines back to every shown map's group of that name.
        /// </summary>
        private void ApplyRoute(global::MapUi.MapControl target, MapLayer layer)
        {
            string name = layer.Name;
            List<PointF[]> held = name == Localization.Strings.CH() ? (State?.legs ?? new List<RouteSummary>()).Select(leg => ToLine(RouteGraph.FlattenRoutePoints(new[] { leg }).Select(p => (p.Latitude, p.Longitude)))).ToList()
                : name == Localization.Strings.Cg() ? (pointsOfInterest ?? new List<Point2>()).Select(poi => new[] { new PointF((float)poi.Lon, (float)poi.Lat) }).ToList() : null;
            Task.Run(() => new Dictionary<string, List<PointF[]>> { [name] = held ?? ReadGroupFiles(name) }).ContinueWith(ShowPreviewResult);
        }

        /// <summary>
        /// Lines as x = longitude, y = latitude.
        /// </summary>
        private static PointF[] ToLine(IEnumerable<(double Latitude, double Longitude)> points) => points.Select(p => new PointF((float)p.Longitude, (float)p.Latitude)).ToArray();

        /// <summary>
        /// The saved routes for the routes theme, the activities for theirs; files that do not
        /// read are left out.
        /// </summary>
        private static List<PointF[]> ReadGroupFiles(string name)
        {
            if (name == Localization.Strings.Ci())
                return TrackFiles.LoadTracksInFolder(LogFolder).Where(file => file.track != null).Select(file => ToLine(file.track.Points.Select(p => (p.Latitude, p.Longitude)))).ToList();
            var lines = new List<PointF[]>();
            if (name == Localization.Strings.CI() && Directory.Exists(CacheFolder))
                foreach (string path in Directory.GetFiles(CacheFolder, "*" + Localization.Strings.DN()))
                    try { lines.Add(ToLine(GpxTrack2.LoadFile(path, out string _).Points.Select(p => (p.Latitude, p.Longitude)))); }
                    catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is System.Xml.XmlException) { }
            return lines;
        }

        /// <summary>
        /// Puts loaded lines into the still enabled groups of their name on the maps on screen;
        /// single points become dots.
        /// </summary>
        private sealed class ProfileChartApplier
        {
            public MainForm Owner;
            public Task<Dictionary<string, List<PointF[]>>> Task;

            public void Apply()
            {
                if (Task.Status != TaskStatus.RanToCompletion)
                    return;
                foreach (global::MapUi.MapControl map in Owner.pagePanel.Controls.OfType<global::MapUi.MapControl>().Concat(Owner.Controls.OfType<global::MapUi.MapControl>()))
                    foreach (MapLayer group in map.Engine.Groups.Where(group => group.IsEnabled && Task.Result.ContainsKey(group.Name)))
                    {
                        List<PointF[]> lines = Task.Result[group.Name];
                        group.Polylines = lines.Where(line => line.Length > 1).Select(line => new Polyline { Points = line.Select(p => new LatLon2(p.Y, p.X)).ToList(), StrokeColor = group.Opacity, IsClosed = false }).ToList();
                        group.Markers = lines.Where(line => line.Length == 1).Select(line => new MapMarker { Location = new LatLon2(line[0].Y, line[0].X), Kind = MarkerKind.Dot, Color = group.Opacity }).ToList();
                        map.Engine.MapChanged();
                    }
            }
        }
    }
}
