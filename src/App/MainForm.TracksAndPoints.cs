/*
 * Drives the two list-and-map views of the main window: one over GPX track files in the log
 * folder, and one over points of interest tied to a watch unit id. Track actions read the selected
 * list item's tag and act on the file or the parsed track. They then reload the list or replace
 * the item, and report through SetStatus. Points live in the shared pointsOfInterest list, which
 * is loaded from and saved to a JSON file per unit id kept in ProtectedSettings.
 * ParseWatchResponse merges that list with the watch's text listing, and RefreshPointList redraws
 * it as list items and map markers. The unit id setting is read by the request, load, save, parse
 * and status code, so changing it switches the whole points store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using App.Images;
using TrackControls;

namespace App
{
    public sealed partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Renames the selected track by editing the name element inside its GPX file, then renames
        /// the file to match when it can. The first track element wins, and a file with no track
        /// falls back to its first waypoint. A file with neither is saved unchanged but may still
        /// be renamed on disk.
        /// </summary>
        private void RenameTrack()
        {
            string path = GetSelectedItem<string>();
            if (path == null)
            {
                SetStatus(Localization.Strings.Dk(), false);
                return;
            }
            string oldTitle = (pageList.SelectedItem as RouteListBox.RouteItem).Title;
            string newTitle = InputDialog.ShowPrompt(this, Localization.Strings.DL(), Localization.Strings.Dl(), oldTitle, 24);
            // Cancelling, blank input or an unchanged title ends here without touching the file.
            if (string.IsNullOrWhiteSpace(newTitle) || newTitle == oldTitle)
            {
                return;
            }
            try
            {
                XDocument document = XDocument.Load(path);
                XElement owner = document.Descendants().FirstOrDefault(IsTrackElement) ?? document.Descendants().FirstOrDefault(IsWaypointElement);
                if (owner != null)
                {
                    XElement nameElement = owner.Elements().FirstOrDefault(IsNameElement);
                    if (nameElement != null)
                    {
                        nameElement.Value = newTitle;
                    }
                    else
                    {
                        // With no name child yet, one is inserted as the first child, in the
                        // parent element's namespace.
                        owner.AddFirst(new XElement(owner.Name.Namespace + Localization.Strings.DM(), newTitle));
                    }
                }
                document.Save(path);
                // Splitting on invalid file-name characters and concatenating the pieces drops
                // those characters, e.g. "Hill: 3/4" becomes "Hill 34"; a name made only of such
                // characters leaves an empty string, so the Dm text is used instead.
                string fileName = string.Concat(newTitle.Split(Path.GetInvalidFileNameChars())).Trim();
                string target = Path.Combine(Path.GetDirectoryName(path), ((fileName.Length > 0) ? fileName : Localization.Strings.Dm()) + Localization.Strings.DN());
                // The move is skipped when the target is the current file (compared ignoring case)
                // or another file already has that name, so the file keeps its old name and
                // nothing is overwritten.
                if (!string.Equals(target, path, StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
                {
                    File.Move(path, target);
                }
                // Reloading rebuilds the list from disk, picking up both the new title and the
                // possibly new path.
                ReloadRouteFiles();
                SetStatus(Localization.Strings.Dn() + newTitle + Localization.Strings.DO(), false);
            }
            catch (Exception ex)
            {
                // Load, save and move errors all end here; because the XML is saved before the
                // move, the new name can already be in the file when the move fails.
                SetStatus(Localization.Strings.Do() + ex.Message, true);
            }
        }

        /// <summary>
        /// Copies the selected file unchanged to a chosen location; overwriting is allowed because
        /// the save dialog asks before an existing file is chosen.
        /// </summary>
        private void SaveCopy()
        {
            string path = GetSelectedItem<string>();
            if (path == null)
            {
                SetStatus(Localization.Strings.Dk(), false);
                return;
            }
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = Localization.Strings.DK();
                saveFileDialog.FileName = Path.GetFileName(path);
                if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
                {
                    File.Copy(path, saveFileDialog.FileName, overwrite: true);
                    SetStatus(Localization.Strings.DP() + saveFileDialog.FileName, false);
                }
            }
        }

        private void DeleteTrack()
        {
            string path = GetSelectedItem<string>();
            if (path == null)
            {
                SetStatus(Localization.Strings.Dk(), false);
                return;
            }
            // Deletion needs an explicit Yes, and the file is removed from disk rather than moved.
            if (MessageBox.Show(this, Localization.Strings.Dp() + Path.GetFileName(path) + Localization.Strings.DQ(), Localization.Strings.Dq(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            File.Delete(path);
            // Reloading drops the deleted file from the list.
            ReloadRouteFiles();
            SetStatus(Localization.Strings.DR(), false);
        }

        /// <summary>
        /// Returns the watch unit id, asking the user only when no stored id matches the Cl
        /// pattern. Input is trimmed and upper-cased before matching, and only a matching id is
        /// stored. Null means the prompt returned nothing or the entry did not match, and in that
        /// case the error status is already set.
        /// </summary>
        private string RequestUnitId()
        {
            string unitId = ProtectedSettings.GetValue(Localization.Strings.CL());
            if (unitId != null && Regex.IsMatch(unitId, Localization.Strings.Cl()))
            {
                return unitId;
            }
            unitId = InputDialog.ShowPrompt(this, Localization.Strings.Dr(), Localization.Strings.DS(), Localization.Strings.J(), 6)?.Trim().ToUpperInvariant();
            if (unitId == null || !Regex.IsMatch(unitId, Localization.Strings.Cl()))
            {
                SetStatus(Localization.Strings.Ds(), true);
                return null;
            }
            ProtectedSettings.SetValue(Localization.Strings.CL(), unitId);
            return unitId;
        }

        /// <summary>
        /// While PendingMessage is set, replaces the local application data folder inside a path
        /// with the DT text; otherwise the path is returned as is. String.Replace matches exactly
        /// and case-sensitively, so a differently cased path passes through unchanged.
        /// </summary>
        private string MaskLocalPath(string path)
        {
            if (PendingMessage != null)
            {
                return path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.Strings.DT());
            }
            return path;
        }

        /// <summary>
        /// Builds the tracks view: a button bar above a map panel, with list double-clicks calling
        /// OnTrackDoubleClick and selection changes calling Fonts. In activitiesShown mode it fills the
        /// list with samples and returns before any file loading or watch sync.
        /// </summary>
        private void InitializeMapView()
        {
            primaryButton.Visible = false;
            ButtonBar panel = new ButtonBar();
            panel.AddItem(Localization.Strings.Dt(), ResetLayout, true, false, false);
            panel.AddItem(Localization.Strings.DU(), ShowSummary, false, false, false);
            panel.AddItem(Localization.Strings.Du(), RunSyncAsync, false, false, false);
            panel.AddItem(Localization.Strings.DV(), OpenFolder, false, true, false);
            int row = AddLabelRow(Localization.Strings.Dv(), Localization.Strings.DW(), panel);
            activityMap = AddListAndMap(row, Localization.Strings.Ci(), Localization.Strings.Ci(), 380);
            pageList.EmptyText = Localization.Strings.Dw();
            pageList.DoubleClick += new EventHandler(OnTrackDoubleClick);
            pageList.SelectionChanged += new EventHandler(OnTrackSelected);
            // This is the starting view only, since DrawSelectedTrack refits the map to whichever
            // track gets selected.
            activityMap.Engine.SetCenterZoom(new LatLon2(3.24, 101.88), 11.0);
            if (activitiesShown)
            {
                LoadSampleData();
                return;
            }
            LoadTrackFiles(null);
            // The first track is selected only when nothing is selected yet, so the map is not
            // empty on open.
            if (pageList.Items.Count > 0 && pageList.SelectedIndex < 0)
            {
                pageList.SelectedIndex = 0;
            }
            // A sync starts only when a watch is attached and downloadPath differs from its unit
            // id, or from its device name when the watch reports no id.
            if (watch != null && downloadPath != (watch.UnitId ?? watch.DeviceName))
            {
                SyncWatchAsync();
            }
        }

        /// <summary>
        /// Redraws the map for the current selection. Routes and markers are always cleared first,
        /// so a selection without points leaves an empty map. A track with points becomes one
        /// polyline with start and end markers, and the view is fitted to it; a one-point track
        /// puts both markers on the same spot. MapChanged is raised in every case, so a cleared map
        /// is shown too.
        /// </summary>
        private void DrawSelectedTrack()
        {
            if (activityMap == null || activityMap.IsDisposed)
            {
                return;
            }
            global::App.Images.MapControl gpsmap = activityMap.Engine;
            gpsmap.Routes.Clear();
            gpsmap.Markers.Clear();
            GpxTrack track = GetSelectedItem<ActionContext>()?.Track;
            if (track != null && track.HasPoints())
            {
                List<LatLon2> coordinates = track.Points.Select(ReadingPoint).ToList();
                gpsmap.Routes.Add(new Polyline
                {
                    Points = coordinates,
                    StrokeColor = 4278248959u,
                    StrokeWidth = 4f,
                    Name = track.SportName()
                });
                gpsmap.Markers.Add(new MapMarker
                {
                    Location = coordinates[0],
                    Kind = PathRangerInstaller.Field.MarkerKind.Start
                });
                gpsmap.Markers.Add(new MapMarker
                {
                    Location = coordinates[coordinates.Count - 1],
                    Kind = PathRangerInstaller.Field.MarkerKind.End
                });
                gpsmap.FitBounds(coordinates, 0.1, 16.0);
            }
            gpsmap.MapChanged.Invoke();
        }

        /// <summary>
        /// Rebuilds the track list from every file TrackFiles finds in LogFolder and then sets the
        /// status line.
        /// </summary>
        private void LoadTrackFiles(string message = null)
        {
            List<RouteListBox.RouteItem> items = new List<RouteListBox.RouteItem>();
            foreach (ValueTuple<string, GpxTrack> tuple in TrackFiles.LoadTracksInFolder(LogFolder))
            {
                string path = tuple.Item1;
                GpxTrack track = tuple.Item2;
                string fileName = Path.GetFileName(path);
                // A file that did not parse still gets an item, titled by its file name with the
                // red Df badge. Its tag holds only the path, so Track stays null and
                // GetSelectedTrack rejects it.
                if (track == null)
                {
                    RouteListBox.RouteItem item = new RouteListBox.RouteItem
                    {
                        Title = Path.GetFileNameWithoutExtension(path),
                        Subtitle = Localization.Strings.DX()
                    };
                    item.Tag = new ActionContext
                    {
                        Text = path
                    };
                    item.Badge = Localization.Strings.Df();
                    item.BadgeColor = UiTheme.AccentRed;
                    items.Add(item);
                    continue;
                }
                ActionContext context = new ActionContext();
                context.Text = path;
                context.Track = track;
                // A track counts as archived when ProtectedSettings holds the key made from Dx
                // plus its file name, which ArchiveSelectedTrack writes.
                items.Add(CreateListItem(context, ProtectedSettings.GetValue(Localization.Strings.Dx() + fileName) != null));
            }
            pageList.SetItems(items);
            int requests = items.Count(HasRouteRequest);
            // An explicit message always wins. Otherwise an empty list reports Dw without a watch
            // and Dy with one, and a non-empty list reports the item count, the HasRouteRequest
            // count and the masked folder.
            SetStatus(message ?? ((items.Count == 0) ? ((watch == null) ? Localization.Strings.Dw() : Localization.Strings.Dy()) : string.Format(Localization.Strings.DY(), items.Count, requests, MaskLocalPath(LogFolder))), false);
        }

        /// <summary>
        /// Makes the list item for a parsed track. The badge is Dz in the muted colour when the
        /// track has no points; otherwise it is green, with DZ for archived tracks and J for the
        /// rest.
        /// </summary>
        private static RouteListBox.RouteItem CreateListItem(ActionContext context, bool archived)
        {
            return new RouteListBox.RouteItem
            {
                Title = context.Track.SportName(),
                Subtitle = DescribeStats(context.Track),
                Tag = context,
                Badge = (!context.Track.HasPoints() ? Localization.Strings.Dz() : (archived ? Localization.Strings.DZ() : Localization.Strings.J())),
                BadgeColor = (!context.Track.HasPoints() ? UiTheme.TextMuted : UiTheme.AccentGreen)
            };
        }

        /// <summary>
        /// Builds the subtitle from optional parts joined by cV: local start time when known,
        /// distance, duration when positive and ascent when positive.
        /// </summary>
        private static string DescribeStats(GpxTrack track)
        {
            List<string> list = new List<string>();
            if (track.StartTime.HasValue)
            {
                list.Add(track.StartTime.Value.ToLocalTime().ToString(Localization.Strings.dA(), CultureInfo.InvariantCulture));
            }
            // Distance is divided by 1000 before formatting, e.g. 9840 becomes 9.84.
            list.Add(string.Format(Localization.Strings.Db(), track.Distance / 1000.0));
            if (track.Duration > 0.0)
            {
                // Durations of 3600 s or more use the dB format with the dC suffix, and shorter
                // ones use da with db; e.g. 2950 s takes the short pair and 3725 s the long one.
                list.Add(TimeSpan.FromSeconds(track.Duration).ToString((track.Duration >= 3600.0) ? Localization.Strings.dB() : Localization.Strings.da(), CultureInfo.InvariantCulture) + ((track.Duration >= 3600.0) ? Localization.Strings.dC() : Localization.Strings.db()));
            }
            if (track.Ascent.HasValue && track.Ascent.Value > 0.0)
            {
                list.Add(string.Format(Localization.Strings.dc(), track.Ascent.Value));
            }
            return string.Join(Localization.Strings.cV(), list);
        }

        /// <summary>
        /// Returns the selected context only if it holds a parsed track with points; otherwise it
        /// sets a status for the first failed check and returns null. The checks run in this order
        /// because HasPoints needs a non-null Track.
        /// </summary>
        private ActionContext GetSelectedTrack()
        {
            ActionContext context = GetSelectedItem<ActionContext>();
            if (context == null)
            {
                SetStatus(Localization.Strings.dD(), false);
                return null;
            }
            if (context.Track == null)
            {
                SetStatus(Localization.Strings.dd(), true);
                return null;
            }
            if (!context.Track.HasPoints())
            {
                SetStatus(Localization.Strings.dE(), true);
                return null;
            }
            return context;
        }

        /// <summary>
        /// Writes the selected track to a chosen file, with a default name made from SafeFileName
        /// plus the DN text.
        /// </summary>
        private void ExportSelectedTrack()
        {
            ActionContext context = GetSelectedTrack();
            if (context == null)
            {
                return;
            }
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                saveFileDialog.Filter = Localization.Strings.DK();
                saveFileDialog.FileName = context.Track.SafeFileName() + Localization.Strings.DN();
                if (saveFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // The parsed track is serialized again rather than copying the source file,
                    // unlike SaveCopy.
                    context.Track.Save(saveFileDialog.FileName, null);
                    SetStatus(string.Format(Localization.Strings.de(), context.Track.Points.Count, saveFileDialog.FileName), false);
                }
                catch (Exception ex)
                {
                    SetStatus(Localization.Strings.dF() + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Saves a copy of the selected track into CacheFolder under a name not yet taken, records
        /// the link from the source file and marks the list item archived.
        /// </summary>
        private void ArchiveSelectedTrack()
        {
            ActionContext context = GetSelectedTrack();
            if (context == null)
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(CacheFolder);
                string target = Path.Combine(CacheFolder, context.Track.SafeFileName() + Localization.Strings.DN());
                // Name collisions add a counter through the DH format, starting at 2: if the base
                // name exists it tries 2, then 3, until a free name turns up.
                int copy = 2;
                while (File.Exists(target))
                {
                    target = Path.Combine(CacheFolder, context.Track.SafeFileName() + string.Format(Localization.Strings.DH(), copy));
                    copy++;
                }
                context.Track.Save(target, null);
                // The written file is read back, so the status reports the name, distance and
                // point count as stored; the out message is discarded.
                GpxTrack2 saved = GpxTrack2.LoadFile(target, out string _);
                if (context.Text != null)
                {
                    // This maps the source file name to the archive file name, and LoadTrackFiles
                    // only checks that the key exists. Items without a path skip this step, so
                    // their archived badge lasts only until the list reloads.
                    ProtectedSettings.SetValue(Localization.Strings.Dx() + Path.GetFileName(context.Text), Path.GetFileName(target));
                }
                int index = pageList.SelectedIndex;
                if (index >= 0)
                {
                    // The item is replaced in place instead of reloading the list, and the same
                    // index is then selected again.
                    pageList.Items[index] = CreateListItem(context, true);
                    pageList.SelectedIndex = index;
                }
                SetStatus(string.Format(Localization.Strings.df(), saved.Name, saved.TotalDistance / 1000.0, saved.Points.Count), false);
            }
            catch (Exception ex)
            {
                SetStatus(Localization.Strings.dG() + ex.Message, true);
            }
        }

        /// <summary>
        /// Fills the tracks view with four generated sample routes, plus a fifth item whose track
        /// has no points and so shows the empty-track badge. The fifth item's subtitle is the date
        /// nine days back followed by di. The first item is selected so the map shows a route.
        /// </summary>
        private void LoadSampleData()
        {
            List<RouteListBox.RouteItem> newList = new GpxTrack[]
            {
                BuildSampleRoute(Localization.Strings.dg(), 17, 0.2, 9.84, 196.0, 2950, 712.0),
                BuildSampleRoute(Localization.Strings.dH(), 1, 2.4, 14.21, 107.0, 3210, 538.0),
                BuildSampleRoute(Localization.Strings.dh(), 11, 3.1, 3.12, 41.0, 820, 24.0),
                BuildSampleRoute(Localization.Strings.dI(), 1, 6.6, 8.05, 46.0, 1650, 61.0)
            }.Select((track, index) => BuildRecord(track, index)).ToList();
            RouteListBox.RouteItem item = new RouteListBox.RouteItem
            {
                Title = Localization.Strings.dI()
            };
            item.Subtitle = DateTime.Now.AddDays(-9.0).ToString(Localization.Strings.dA(), CultureInfo.InvariantCulture) + Localization.Strings.di();
            item.Tag = new ActionContext
            {
                Track = new GpxTrack
                {
                    Sport = 1
                }
            };
            item.Badge = Localization.Strings.Dz();
            item.BadgeColor = UiTheme.TextMuted;
            newList.Add(item);
            pageList.SetItems(newList);
            pageList.SelectedIndex = 0;
            SetStatus(Localization.Strings.dJ() + MaskLocalPath(LogFolder), false);
        }

        /// <summary>
        /// Each unit id gets its own JSON file in AppDataFolder, so the points of different units
        /// are stored apart.
        /// </summary>
        private string GetDataFilePath(string unitId)
        {
            return Path.Combine(AppDataFolder, Localization.Strings.dj() + unitId + Localization.Strings.dK());
        }

        /// <summary>
        /// Filters pointsOfInterest by IsKept and orders it descending by PoiTime; being a lazy
        /// query, each enumeration reads the list as it is at that moment.
        /// </summary>
        private IEnumerable<Point2> GetOrderedPoints()
        {
            return pointsOfInterest.Where(IsKept).OrderByDescending(PoiTime);
        }

        /// <summary>
        /// Replaces pointsOfInterest with the stored list for the current unit id. The list is
        /// reset first, so it stays empty when there is no id, no file, a null result or any read
        /// or parse error; an unreadable file is first copied aside, so the next save loses none of
        /// its points.
        /// </summary>
        private void LoadPoints()
        {
            pointsOfInterest = new List<Point2>();
            string unitId = ProtectedSettings.GetValue(Localization.Strings.CL());
            if (unitId == null || !File.Exists(GetDataFilePath(unitId)))
            {
                return;
            }
            try
            {
                pointsOfInterest = JsonSerializer.Deserialize<List<Point2>>(File.ReadAllText(GetDataFilePath(unitId))) ?? new List<Point2>();
            }
            catch
            {
                File.Copy(GetDataFilePath(unitId), GetDataFilePath(unitId) + ".bak", true);
            }
        }

        /// <summary>
        /// Writes the whole list, including points IsKept hides, to the current unit's file; with
        /// no stored unit id nothing is written.
        /// </summary>
        private void SavePoints()
        {
            string unitId = ProtectedSettings.GetValue(Localization.Strings.CL());
            if (unitId != null)
            {
                Directory.CreateDirectory(AppDataFolder);
                File.WriteAllText(GetDataFilePath(unitId), JsonSerializer.Serialize(pointsOfInterest));
            }
        }

        /// <summary>
        /// Builds the points view: button bar, map panel, list events and a marker-group tap
        /// handler that calls RemoveWatchRecord. It then loads the stored points, shows them and
        /// fits the map to the visible ones, or to a default centre when there are none.
        /// SyncPointsAsync(false) starts only when PendingMessage is null.
        /// </summary>
        private void InitializePointsView()
        {
            primaryButton.Visible = false;
            ButtonBar panel = new ButtonBar();
            panel.AddItem(Localization.Strings.dk(), AddPoint, true, false, false);
            panel.AddItem(Localization.Strings.cX(), SyncPointsNow, false, false, false);
            panel.AddItem(Localization.Strings.cx(), RefreshView, false, true, false);
            panel.AddItem(Localization.Strings.cY(), DeleteSelectedPoint, false, true, true);
            int row = AddLabelRow(Localization.Strings.dL(), Localization.Strings.dl(), panel);
            pointsMap = AddListAndMap(row, Localization.Strings.Cg(), Localization.Strings.Cg(), 380);
            pageList.EmptyText = Localization.Strings.dM();
            pageList.DoubleClick += new EventHandler(RenameSelectedPoint);
            pageList.KeyDown += new KeyEventHandler(OnPointKeyDown);
            pageList.SelectionChanged += new EventHandler(OnPointSelected);
            pointsMap.Engine.MarkerTapped += new Action<MapMarker>(RemoveWatchRecord);
            // Points have to be loaded before RefreshPointList, which reads pointsOfInterest.
            LoadPoints();
            RefreshPointList();
            List<Point2> list = GetOrderedPoints().ToList();
            if (list.Count > 0)
            {
                pointsMap.Engine.FitBounds(list.Select(PoiPoint), 0.2, 15.0);
            }
            else
            {
                pointsMap.Engine.SetCenterZoom(new LatLon2(3.24, 101.88), 12.0);
            }
            if (PendingMessage == null)
            {
                SyncPointsAsync(false);
            }
        }

        /// <summary>
        /// Rebuilds the list items from GetOrderedPoints, composes the status line and then
        /// rebuilds the map markers.
        /// </summary>
        private void RefreshPointList()
        {
            if (pageList == null || pageList.IsDisposed)
            {
                return;
            }
            List<RouteListBox.RouteItem> list = GetOrderedPoints().Select(PoiRecord).ToList();
            pageList.SetItems(list);
            // While PendingMessage is set, the dm text takes the place of the stored unit id.
            string unitId = ((PendingMessage != null) ? Localization.Strings.dm() : ProtectedSettings.GetValue(Localization.Strings.CL()));
            int pending = pointsOfInterest.Count(IsPendingNotQueued);
            string status;
            if (list.Count != 0)
            {
                string countLine = string.Format(Localization.Strings.dN(), list.Count, (unitId != null) ? (Localization.Strings.dn() + unitId) : Localization.Strings.J());
                string note = ProtectedSettings.GetValue(Localization.Strings.dO());
                // The line is the dN count with the unit label, then the dO value after the do
                // text if one is stored, then the dP count of IsPendingNotQueued points when above
                // zero; e.g. 3 points with 1 pending show all three parts.
                status = countLine + ((note != null) ? (Localization.Strings.@do() + note) : Localization.Strings.J()) + ((pending > 0) ? string.Format(Localization.Strings.dP(), pending) : Localization.Strings.J());
            }
            else
            {
                status = Localization.Strings.dp();
            }
            SetStatus(status, false);
            RefreshPolyline();
        }

        /// <summary>
        /// Rebuilds the map markers, one per point from GetOrderedPoints, through a closure that
        /// holds the selected point.
        /// </summary>
        private void RefreshPolyline()
        {
            SelectedPoiClosure closure = new SelectedPoiClosure();
            if (pointsMap == null || pointsMap.IsDisposed)
            {
                return;
            }
            closure.SelectedPoi = GetSelectedItem<Point2>();
            pointsMap.Engine.Markers = GetOrderedPoints().Select(closure.CreateMarker).ToList();
            // The selected point's marker is moved to the end of the marker list, and the other
            // markers keep their order.
            if (closure.SelectedPoi != null)
            {
                MapMarker marker = pointsMap.Engine.Markers.First(closure.IsSelectedMarker);
                pointsMap.Engine.Markers.Remove(marker);
                pointsMap.Engine.Markers.Add(marker);
            }
            pointsMap.Engine.MapChanged.Invoke();
        }

        /// <summary>
        /// Replaces pointsOfInterest with four fixed points timed relative to now and shows them;
        /// nothing is saved here. Point 1 is 259200 s (three days) old and point 2 is 600 s newer
        /// than it, while points 3 and 4 are one hour and half an hour old. Point 1 is Queued and
        /// has a Name different from its WatchName; the others have equal names.
        /// </summary>
        private void SeedDemoPoints()
        {
            long unixTimeSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            pointsOfInterest = new List<Point2>
            {
                new Point2
                {
                    Id = 1,
                    LatE6 = 3253913L,
                    LonE6 = 101905834L,
                    Alt = 975,
                    Time = unixTimeSeconds - 259200,
                    WatchName = Localization.Strings.dQ(),
                    Name = Localization.Strings.dq(),
                    OnWatch = true,
                    Queued = true
                },
                new Point2
                {
                    Id = 2,
                    LatE6 = 3254872L,
                    LonE6 = 101905384L,
                    Alt = 1029,
                    Time = unixTimeSeconds - 259200 + 600,
                    WatchName = Localization.Strings.CO(),
                    Name = Localization.Strings.CO(),
                    OnWatch = true
                },
                new Point2
                {
                    Id = 3,
                    LatE6 = 3241102L,
                    LonE6 = 101879440L,
                    Alt = 312,
                    Time = unixTimeSeconds - 3600,
                    WatchName = Localization.Strings.dR(),
                    Name = Localization.Strings.dr(),
                    OnWatch = true
                },
                new Point2
                {
                    Id = 4,
                    LatE6 = 3238870L,
                    LonE6 = 101872915L,
                    Alt = 290,
                    Time = unixTimeSeconds - 1800,
                    WatchName = Localization.Strings.dS(),
                    Name = Localization.Strings.dS(),
                    OnWatch = true
                }
            };
            RefreshPointList();
            // Index 1 refers to the order from GetOrderedPoints, not to an Id.
            pageList.SelectedIndex = 1;
            // The fit covers every seeded point, including any that IsKept would hide from the
            // list.
            pointsMap.Engine.FitBounds(pointsOfInterest.Select(PoiPoint), 0.25, 15.0);
        }

        /// <summary>
        /// Merges the watch's text listing into pointsOfInterest. It returns the number of ids
        /// seen, the number kept because they were marked DeleteOnWatch, and the unit id, or null
        /// when the listing's frame lines are not found.
        /// </summary>
        private (int, int, string)? ParseWatchResponse(string[] lines)
        {
            ExcludedIdFilter filter = new ExcludedIdFilter();
            // end is the last line matching IsListingEnd, and start is the last line at or
            // before it that matches IsListingHeader, searching backwards. The rows between them
            // form the listing, and when start equals end there are none.
            int end = Array.FindLastIndex(lines, IsListingEnd);
            int start = (end < 0) ? (-1) : Array.FindLastIndex(lines, end, IsListingHeader);
            if (start < 0)
            {
                return null;
            }
            string[] header = lines[start].Split(' ');
            string unitId = (header.Length > 2) ? header[2] : null;
            // A valid unit id that differs from the stored one is stored and that unit's file is
            // loaded, so the merge below runs against that unit's points.
            if (unitId != null && Regex.IsMatch(unitId, Localization.Strings.Cl()) && ProtectedSettings.GetValue(Localization.Strings.CL()) != unitId)
            {
                ProtectedSettings.SetValue(Localization.Strings.CL(), unitId);
                LoadPoints();
            }
            // ExcludedIds collects every id seen on the watch, and the filter's predicates after
            // the loop act on points outside it.
            filter.ExcludedIds = new HashSet<int>();
            int kept = 0;
            for (int i = start + 1; i < end; i++)
            {
                PoiIdFilter idFilter = new PoiIdFilter();
                string[] fields = lines[i].Split('|');
                // A row needs at least 7 '|' fields, the ds tag first and an integer id second;
                // any other line is skipped without being counted.
                if (fields.Length < 7 || fields[0] != Localization.Strings.ds() || !int.TryParse(fields[1], out idFilter.TargetId))
                {
                    continue;
                }
                filter.ExcludedIds.Add(idFilter.TargetId);
                // Fields from the seventh on are rejoined with dT, so a name that contained the
                // separator is rebuilt from its pieces.
                string name = string.Join(Localization.Strings.dT(), fields.Skip(6)).Trim();
                Point2 poi = pointsOfInterest.FirstOrDefault(idFilter.MatchesTargetId);
                // A listed point marked DeleteOnWatch is only flagged as on the watch and counted
                // as kept; its data is not refreshed.
                if (poi != null && poi.DeleteOnWatch)
                {
                    poi.OnWatch = true;
                    kept++;
                    continue;
                }
                // New ids are added under the watch's name. An existing name is replaced only when
                // the point was not on the watch or its local name still equals the watch name, so
                // a differing local name survives.
                if (poi == null)
                {
                    poi = new Point2
                    {
                        Id = idFilter.TargetId,
                        Name = name
                    };
                    pointsOfInterest.Add(poi);
                }
                else if (!poi.OnWatch || poi.Name == poi.WatchName)
                {
                    poi.Name = name;
                }
                // Coordinates, altitude and time are always taken from the watch row.
                poi.LatE6 = long.Parse(fields[2]);
                poi.LonE6 = long.Parse(fields[3]);
                poi.Alt = int.Parse(fields[4]);
                poi.Time = long.Parse(fields[5]);
                poi.WatchName = name;
                poi.OnWatch = true;
                // Queued is cleared only when the local and watch names agree, so a point whose
                // local name still differs keeps its flag.
                if (poi.Name == poi.WatchName)
                {
                    poi.Queued = false;
                }
            }
            // Unlisted points are removed where IsDeletableUnexcluded holds, and the remaining
            // unlisted ones lose OnWatch and Queued.
            pointsOfInterest.RemoveAll(filter.IsDeletableUnexcluded);
            foreach (Point2 item in pointsOfInterest.Where(filter.IsNotExcluded))
            {
                item.OnWatch = false;
                item.Queued = false;
            }
            // Example: rows for ids 1 and 2 against local ids 1 and 3 update 1, add 2, then remove
            // or unflag 3, and 2 comes back as the first value.
            return (filter.ExcludedIds.Count, kept, unitId);
        }

        /// <summary>
        /// Writes the visible points to a GPX file: a root element dV in namespace du with two
        /// attributes, holding one element per point from writer.BuildPoiElement, in ascending
        /// PoiTime order.
        /// </summary>
        private void ExportPoints()
        {
            List<Point2> data = GetOrderedPoints().ToList();
            // With no visible points, only the dt status is shown and no dialog opens.
            if (data.Count == 0)
            {
                SetStatus(Localization.Strings.dt(), false);
                return;
            }
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = Localization.Strings.DK();
                sfd.FileName = Localization.Strings.dU();
                GpxWriter writer = new GpxWriter();
                if (sfd.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                writer.Namespace = Localization.Strings.du();
                XElement content = new XElement(writer.Namespace + Localization.Strings.dV(), new XAttribute(Localization.Strings.dv(), Localization.Strings.dW()), new XAttribute(Localization.Strings.dw(), Localization.Strings.bY()), data.OrderBy(PoiTime).Select(writer.BuildPoiElement));
                new XDocument(new XDeclaration(Localization.Strings.dX(), Localization.Strings.dx(), null), content).Save(sfd.FileName);
                SetStatus(string.Format(Localization.Strings.dY(), data.Count, sfd.FileName), false);
            }
        }
    }
}
