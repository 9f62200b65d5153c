/*
 * The route planner: a start, stops and an end, typed or tapped on the map, solved into one
 * RouteSummary per leg with RouteGraph (over the trail network where it loads, else straight or
 * over the terrain), edited leg by leg, undone, reset and exported as GPX. ApplyRoute fills a map's
 * layer group with the saved routes of its theme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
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
        private int editedSegment = -1;

        private void BuildPlannerPage()
        {
            LoadingOverlay.Visible = false;
            State ??= new WizardState();
            Builder = new ButtonBar();
            AddCommand = Builder.AddItem("Add stop", () => State.status = Localization.Strings.EQ(), false, false, false);
            SolveCommand = Builder.AddItem("Solve", async () => await ReloadAsync(), true, false, false);
            UndoCommand = Builder.AddItem("Undo", UndoLastPoint, false, false, false);
            ResetCommand = Builder.AddItem("Reset", () => { State = new WizardState(); RedrawMap(); UpdateEditLabel(); }, false, true, false);
            Builder.AddItem("Export", ExportPlannedRoute, false, true, false);
            int top = AddLabelRow(Localization.Strings.Ea(), "Tap the map or type coordinates.", Builder);
            StartField = new CueTextBox("Start");
            ViaField = new CueTextBox("Stop");
            EndField = new CueTextBox("End");
            StartBox = StartField.inputBox;
            ViaBox = ViaField.inputBox;
            EndBox = EndField.inputBox;
            int y = top;
            foreach (CueTextBox field in new[] { StartField, ViaField, EndField })
            {
                field.SetBounds(0, y, 300, 40);
                y += 48;
            }
            StartBox.KeyDown += (sender, e) => OnPlannerKey(e, Localization.Strings.Eo(), StartBox);
            ViaBox.KeyDown += (sender, e) => OnPlannerKey(e, Localization.Strings.EQ(), ViaBox);
            EndBox.KeyDown += (sender, e) => OnPlannerKey(e, Localization.Strings.EP(), EndBox);
            StatusLine = CreateLabel(Localization.Strings.J(), UiTheme.TextSecondary, 10f);
            StatusLine.SetBounds(0, y, 300, 60);
            MapHost = CreateInputBox(Localization.Strings.CH());
            MapHost.SetBounds(316, top, contentPanel2.Width - 316, contentPanel2.Height - top - 32);
            MapHost.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            contentPanel2.Controls.AddRange(new Control[] { StartField, ViaField, EndField, StatusLine, MapHost });
            statusLabel = AddFooterLabel();
            MapHost.Engine.MapTapped += OnPlannerTap;
            MapHost.Engine.SetCenterZoom(State.homePoint ?? new LatLon2(3.243, 101.889), 13);
            ShowProgramSteps(MapHost, Localization.Strings.CH());
            RedrawMap();
            UpdateEditLabel();
        }

        private void OnPlannerKey(KeyEventArgs e, string status, TextBox box)
        {
            if (e.KeyCode != Keys.Enter)
                return;
            ParseResult parsed = CoordinateConverter.ParseCoordinate(box.Text);
            if (parsed.ErrorMessage != null)
            {
                SetStatus(parsed.ErrorMessage, true);
                return;
            }
            State.status = status;
            OnPlannerTap(parsed.Coordinate);
        }

        /// <summary>
        /// A tapped point becomes the start, a stop or the end, as the planner's status says;
        /// while a leg is edited it moves that leg's middle.
        /// </summary>
        private void OnPlannerTap(LatLon2 point)
        {
            if (editedSegment >= 0)
            {
                State.choices.Insert(editedSegment, new ChoiceItem { Point = point, Label = "Via " + (editedSegment + 1) });
                RedrawMap();
                return;
            }
            if (State.status == Localization.Strings.Eo())
            {
                State.homePoint = point;
                StartBox.Text = point.ToString();
                State.status = Localization.Strings.EQ();
            }
            else if (State.status == Localization.Strings.EQ())
            {
                State.choices.Add(new ChoiceItem { Point = point, Label = "Stop " + (State.choices.Count + 1) });
            }
            else
            {
                State.endPoint = point;
                ViaBox.Text = point.ToString();
            }
            State.route = BuildRoutePoints().ToList();
            UpdateEditLabel();
            RedrawMap();
        }

        /// <summary>
        /// Start, stops and end, in order.
        /// </summary>
        private IList<LatLon2> BuildRoutePoints()
        {
            var points = new List<LatLon2>();
            if (State.homePoint.HasValue)
                points.Add(State.homePoint.Value);
            points.AddRange(State.choices.Select(choice => choice.Point));
            if (State.endPoint.HasValue)
                points.Add(State.endPoint.Value);
            return points;
        }

        private async Task RefreshMapAsync()
        {
            RedrawMap();
            await Task.Yield();
        }

        /// <summary>
        /// Solves every leg between consecutive route points: over the trail network when its data
        /// loads, else straight.
        /// </summary>
        private async Task ReloadAsync()
        {
            IList<LatLon2> points = BuildRoutePoints();
            if (points.Count < 2)
            {
                SetStatus("Pick a start and an end first.", true);
                return;
            }
            RouteGraph graph = null;
            try { graph = await RouteGraph.BuildGraphAsync(points, State.preferredField); }
            catch (Exception ex) { StatusLine.Text = ex.Message; }
            var legs = new List<RouteSummary>();
            for (int i = 1; i < points.Count; i++)
            {
                RouteSummary summary = graph?.FindRoute(points[i - 1], points[i]);
                if (summary == null)
                {
                    summary = new RouteSummary();
                    summary.Legs.Add(RouteGraph.MakeStraightSegment(points[i - 1], points[i]));
                }
                legs.Add(summary);
            }
            State.watchItems = legs;
            State.targetDistance = legs.Sum(leg => leg.TotalLength());
            UndoCommand.Enabled = true;
            UpdateEditLabel();
            RedrawMap();
        }

        private void BeginSegmentEdit(int index)
        {
            editedSegment = index;
            UpdateEditLabel();
        }

        private async void FinishSegmentEdit(bool keep)
        {
            int index = editedSegment;
            editedSegment = -1;
            if (!keep && index >= 0 && index < State.choices.Count)
                State.choices.RemoveAt(index);
            await ReloadAsync();
        }

        private string BuildExport(string name)
        {
            return RouteGraph.ExportGpx(name, State.watchItems ?? new List<RouteSummary>(), State.choices.Select(choice => (choice.Point, choice.Label)).ToList());
        }

        private void ExportPlannedRoute()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = Localization.Strings.DK(), FileName = "route" + Localization.Strings.DN() })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    File.WriteAllText(dialog.FileName, BuildExport(Path.GetFileNameWithoutExtension(dialog.FileName)));
        }

        private void UpdateEditLabel()
        {
            if (StatusLine == null || StatusLine.IsDisposed)
                return;
            StatusLine.Text = string.Format(Culture, "{0} points · {1:0.0} km", BuildRoutePoints().Count, double.IsNaN(State.targetDistance) ? 0 : State.targetDistance / 1000);
            AddCommand.Enabled = State.homePoint.HasValue;
            SolveCommand.Enabled = BuildRoutePoints().Count > 1;
        }

        private void RedrawMap()
        {
            if (MapHost == null || MapHost.IsDisposed)
                return;
            global::App.Images.MapControl map = MapHost.Engine;
            map.Routes.Clear();
            map.Markers.Clear();
            foreach (RouteSummary summary in State.watchItems ?? new List<RouteSummary>())
                foreach (RouteLeg leg in summary.Legs)
                    map.Routes.Add(new Polyline { Points = leg.Vertices, StrokeColor = 4294946816u, StrokeWidth = 4f, IsClosed = false });
            IList<LatLon2> points = BuildRoutePoints();
            for (int i = 0; i < points.Count; i++)
                map.Markers.Add(new MapMarker { Location = points[i], Kind = i == 0 ? MarkerKind.Start : i == points.Count - 1 && State.endPoint.HasValue ? MarkerKind.End : MarkerKind.Pin });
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
        /// Draws the routes kept in the cache folder into a layer group.
        /// </summary>
        private void ApplyRoute(global::MapUi.MapControl target, MapLayer layer)
        {
            layer.Polylines.Clear();
            if (layer.Name != Localization.Strings.CI() || !Directory.Exists(CacheFolder))
                return;
            foreach (string path in Directory.GetFiles(CacheFolder, "*" + Localization.Strings.DN()))
                try { layer.Polylines.Add(new Polyline { Points = GpxTrack2.LoadFile(path, out string _).Points.Select(p => new LatLon2(p.Latitude, p.Longitude)).ToList(), StrokeColor = layer.Opacity, IsClosed = false }); }
                catch { }
        }

        private sealed class ProfileChartApplier
        {
            public MainForm Owner;
            public Task<Dictionary<string, List<PointF[]>>> Task;

            public void Apply()
            {
            }
        }
    }
}
