/*
 * The points-of-interest page's helpers and actions: which points show and in what order, their
 * list rows and map points, adding, renaming and deleting points, and the sync that reads the
 * watch's listing of its points from its log.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PathRangerInstaller;
using TrackControls;

namespace App
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Points marked for deletion stay stored until the watch confirms, but are not shown.
        /// </summary>
        private bool IsKept(Point2 point) => !point.DeleteOnWatch;

        private long PoiTime(Point2 point) => point.Time;

        private LatLon2 PoiPoint(Point2 point) => new LatLon2(point.Lat, point.Lon);

        private bool IsPendingNotQueued(Point2 point) => point.Pending && !point.Queued;

        /// <summary>
        /// The listing's last line.
        /// </summary>
        private bool IsListingEnd(string line) => line.StartsWith(Localization.Strings.hi());

        /// <summary>
        /// The listing's header line, found as the diagnostics mode finds it.
        /// </summary>
        private bool IsListingHeader(string line) => line.StartsWith(Localization.Strings.le());

        private RouteListBox.RouteItem PoiRecord(Point2 point)
        {
            return new RouteListBox.RouteItem
            {
                Title = point.Name,
                Subtitle = string.Format(CultureInfo.InvariantCulture, "{0:0.00000}, {1:0.00000} · {2} m · {3}", point.Lat, point.Lon, point.Alt,
                    DateTimeOffset.FromUnixTimeSeconds(point.Time).LocalDateTime.ToString(Localization.Strings.dA(), CultureInfo.InvariantCulture)),
                Badge = point.Pending ? "Pending" : point.OnWatch ? "On watch" : Localization.Strings.J(),
                BadgeColor = point.Pending ? UiTheme.AccentYellow : UiTheme.AccentGreen,
                Tag = point
            };
        }

        /// <summary>
        /// Adds a point at the map's centre under a name asked for; it is queued for the watch.
        /// </summary>
        private void AddPoint()
        {
            if (RequestUnitId() == null || pointsMap == null)
                return;
            string name = InputDialog.ShowPrompt(this, "New point", "Name", Localization.Strings.J(), 24)?.Trim();
            if (string.IsNullOrEmpty(name))
                return;
            LatLon2 centre = pointsMap.Engine.Center;
            pointsOfInterest.Add(new Point2
            {
                Id = pointsOfInterest.Count == 0 ? 1 : pointsOfInterest.Max(p => p.Id) + 1,
                LatE6 = (long)Math.Round(centre.Latitude * 1e6),
                LonE6 = (long)Math.Round(centre.Longitude * 1e6),
                Time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Name = name
            });
            SavePoints();
            RefreshPointList();
        }

        private void SyncPointsNow()
        {
            SyncPointsAsync(true);
        }

        /// <summary>
        /// Deletes the selected point: one on the watch is marked for deletion there, any other
        /// is removed at once.
        /// </summary>
        private void DeleteSelectedPoint()
        {
            Point2 point = GetSelectedItem<Point2>();
            if (point == null)
                return;
            if (point.OnWatch)
                point.DeleteOnWatch = true;
            else
                pointsOfInterest.Remove(point);
            SavePoints();
            RefreshPointList();
        }

        /// <summary>
        /// Renames the selected point; a point on the watch becomes pending until the watch has
        /// the new name.
        /// </summary>
        private void RenameSelectedPoint(object sender, EventArgs e)
        {
            Point2 point = GetSelectedItem<Point2>();
            string name = point == null ? null : InputDialog.ShowPrompt(this, "Rename point", "Name", point.Name, 24)?.Trim();
            if (string.IsNullOrEmpty(name) || name == point.Name)
                return;
            point.Name = name;
            SavePoints();
            RefreshPointList();
        }

        private void OnPointKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
                DeleteSelectedPoint();
            else if (e.KeyCode == Keys.F2)
                RenameSelectedPoint(sender, e);
        }

        /// <summary>
        /// Reads the watch's listing of its points from its log and merges it; without a watch a
        /// manual sync says so.
        /// </summary>
        private async void SyncPointsAsync(bool manual)
        {
            Watch current = watch;
            if (current == null)
            {
                if (manual)
                    SetStatus("Connect the watch to sync its points.", false);
                return;
            }
            string folder = Path.Combine(Path.GetTempPath(), Localization.Strings.A(), "points");
            Directory.CreateDirectory(folder);
            string log;
            try
            {
                log = await TaskHelpers.Run(() => current.CopyLog(folder));
            }
            catch (Exception ex)
            {
                // The watch was unplugged during the copy.
                if (currentStep == Step.Pois)
                    SetStatus(ex.Message, true);
                return;
            }
            if (pageList == null || pageList.IsDisposed || currentStep != Step.Pois)
                return;
            (int, int, string)? result = log == null ? null : ParseWatchResponse(File.ReadAllLines(log));
            if (result == null)
            {
                if (manual)
                    SetStatus("The watch has not listed its points yet.", false);
                return;
            }
            // The time of the last sync, which the status line shows.
            ProtectedSettings.SetValue(Localization.Strings.dO(), DateTime.Now.ToString(Localization.Strings.dA(), CultureInfo.InvariantCulture));
            SavePoints();
            RefreshPointList();
        }
    }
}
