/*
 * The routes page: the route files kept in the cache folder, listed by name, drawn on the map when
 * selected, and imported from files that GpxTrack2 reads. The drop panel that starts sending a
 * route by code opens a file the same way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using App.Images;
using TrackControls;

namespace App
{
    public sealed partial class MainForm : Form
    {
        private void BuildRoutesPage()
        {
            primaryButton.Visible = false;
            ButtonBar bar = new ButtonBar();
            bar.AddItem("Import", OpenSettings, true, false, false);
            bar.AddItem("Find", OpenHelp, false, false, false);
            bar.AddItem("Rename", OpenDetails, false, true, false);
            bar.AddItem("Save copy", CloseDetails, false, true, false);
            bar.AddItem("Delete", DeleteSelected, false, true, false);
            int row = AddLabelRow(Localization.Strings.CI(), MaskLocalPath(CacheFolder), bar);
            routesMap = AddListAndMap(row, Localization.Strings.CI(), Localization.Strings.CI(), 380);
            pageList.EmptyText = "No routes yet: import a route file or drop one here.";
            pageList.SelectionChanged += OnRouteSelected;
            pageList.KeyDown += OnKeyDown;
            routesMap.Engine.SetCenterZoom(new LatLon2(3.24, 101.88), 11.0);
            ReloadRouteFiles();
        }

        /// <summary>
        /// Lists every route file in the cache folder, keeping the selection by path.
        /// </summary>
        private void ReloadRouteFiles()
        {
            if (pageList == null || pageList.IsDisposed)
                return;
            string selected = GetSelectedItem<string>();
            Directory.CreateDirectory(CacheFolder);
            var items = new List<RouteListBox.RouteItem>();
            foreach (string path in Directory.GetFiles(CacheFolder, "*" + Localization.Strings.DN()).OrderBy(Path.GetFileName))
            {
                var item = new RouteListBox.RouteItem { Title = Path.GetFileNameWithoutExtension(path), Tag = new ActionContext { Text = path } };
                try
                {
                    GpxTrack2 track = GpxTrack2.LoadFile(path, out string _);
                    item.Title = track.Name ?? item.Title;
                    item.Subtitle = DescribeFile(track);
                }
                catch (Exception ex)
                {
                    item.Subtitle = ex.Message;
                    item.Badge = Localization.Strings.Df();
                    item.BadgeColor = UiTheme.AccentRed;
                }
                items.Add(item);
            }
            pageList.SetItems(items);
            int index = items.FindIndex(item => ((ActionContext)item.Tag).Text == selected);
            pageList.SelectedIndex = index >= 0 ? index : (items.Count > 0 ? 0 : -1);
            SetStatus(string.Format("{0} routes in {1}", items.Count, MaskLocalPath(CacheFolder)), false);
            DrawRouteFromFile();
        }

        /// <summary>
        /// Copies each file that reads as a route into the cache folder under a free name; a file
        /// that does not is reported with the reader's message.
        /// </summary>
        private void ImportFiles(string[] paths)
        {
            int imported = 0;
            string error = null;
            Directory.CreateDirectory(CacheFolder);
            foreach (string path in paths)
            {
                try
                {
                    GpxTrack2.LoadFile(path, out string _);
                    string target = Path.Combine(CacheFolder, Path.GetFileName(path));
                    for (int n = 2; File.Exists(target); n++)
                        target = Path.Combine(CacheFolder, Path.GetFileNameWithoutExtension(path) + string.Format(Localization.Strings.DH(), n));
                    File.Copy(path, target);
                    imported++;
                }
                catch (Exception ex)
                {
                    error = Path.GetFileName(path) + ": " + ex.Message;
                }
            }
            ReloadRouteFiles();
            if (error != null)
                SetStatus(error, true);
            else
                SetStatus(string.Format("{0} routes imported.", imported), false);
        }

        private void PickAndImportFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = Localization.Strings.DK(), Multiselect = true })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    ImportFiles(dialog.FileNames);
        }

        /// <summary>
        /// Selects the first route whose title contains the text asked for.
        /// </summary>
        private void ShowSearchDialog()
        {
            string text = InputDialog.ShowPrompt(this, "Find", "Route name", Localization.Strings.J(), 40);
            if (string.IsNullOrWhiteSpace(text) || pageList == null)
                return;
            int index = pageList.Items.FindIndex(item => ((RouteListBox.RouteItem)item).Title.IndexOf(text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            if (index < 0)
            {
                SetStatus("No route matches " + text.Trim() + ".", false);
                return;
            }
            pageList.SelectedIndex = index;
            pageList.TopIndex = Math.Max(0, index - 2);
        }

        /// <summary>
        /// Draws the selected route file on the map with start and end markers.
        /// </summary>
        private void DrawRouteFromFile()
        {
            if (routesMap == null || routesMap.IsDisposed)
                return;
            global::App.Images.MapControl map = routesMap.Engine;
            map.Routes.Clear();
            map.Markers.Clear();
            string path = GetSelectedItem<string>();
            if (path != null)
            {
                try
                {
                    List<LatLon2> points = GpxTrack2.LoadFile(path, out string _).Points.Select(p => new LatLon2(p.Latitude, p.Longitude)).ToList();
                    if (points.Count > 0)
                    {
                        map.Routes.Add(new Polyline { Points = points, StrokeColor = 4294472704u, StrokeWidth = 4f, IsClosed = false });
                        map.Markers.Add(new MapMarker { Location = points[0], Kind = PathRangerInstaller.Field.MarkerKind.Start });
                        map.Markers.Add(new MapMarker { Location = points[points.Count - 1], Kind = PathRangerInstaller.Field.MarkerKind.End });
                        map.FitBounds(points, 0.1, 16.0);
                    }
                }
                catch (Exception ex)
                {
                    SetStatus(ex.Message, true);
                }
            }
            map.MapChanged();
        }

        // The route file's own elements, as GpxTrack2 reads them: the line whose name is the
        // route's name, and a named point.
        private static bool IsTrackElement(XElement element) => element.Name.LocalName == "LineString" || element.Name.LocalName == "MultiPolygon";

        private static bool IsWaypointElement(XElement element) => element.Name.LocalName == "Point";

        private static bool IsNameElement(XElement element) => element.Name.LocalName == "name";

        /// <summary>
        /// The drop area of the send-by-code page: a click picks a route file and loads it (a file
        /// dropped on the window goes to the routes page).
        /// </summary>
        private sealed class EmptyStatePanel
        {
            public MainForm Owner;
            public Panel Panel;

            public void OnPaint(object sender, PaintEventArgs e)
            {
                UiTheme.ApplyHighQualityRendering(e.Graphics);
                using (Pen pen = new Pen(UiTheme.AccentCyan, 1.5f) { DashPattern = new[] { 4f, 4f } })
                using (var path = UiTheme.CreateRoundedRectPath(new RectangleF(1, 1, Panel.Width - 3, Panel.Height - 3), 14f))
                    e.Graphics.DrawPath(pen, path);
                UiTheme.DrawIcon(e.Graphics, UiTheme.Ico.Route, new RectangleF(Panel.Width / 2f - 18, 38, 36, 36), UiTheme.AccentCyan);
                TextRenderer.DrawText(e.Graphics, "Click to choose a route file", global::App.Fonts.Body, new Rectangle(0, 92, Panel.Width, 30), UiTheme.TextSecondary, TextFormatFlags.HorizontalCenter);
            }

            public void OnClick(object sender, EventArgs e)
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = Localization.Strings.DK() })
                    if (dialog.ShowDialog(Owner) == DialogResult.OK)
                        Owner.LoadFile(dialog.FileName);
            }
        }
    }
}
