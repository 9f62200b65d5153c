/*
 * The small types the form's methods hand their state to: the shared delegate cache, the handler
 * objects that carry a task or a timer back to the form, the predicates over points of interest,
 * and the structs that layout and painting helpers take by reference.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using App.Images;
using PathRangerInstaller;

namespace App
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Delegates that capture nothing, made once and shared: Holder is the one instance whose
        /// methods they point at.
        /// </summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Holder = new DelegateCache();
            public static Func<SecurityProbe.ScanResult> FirstScanProvider;
            public static Func<SecurityProbe.ScanResult> LicenceScanProvider;
            public static Func<ScanView.Row, bool> SettledRowPredicate;

            /// <summary>
            /// The probe's first answer, read while the intro plays.
            /// </summary>
            public SecurityProbe.ScanResult ScanFirst() => SecurityProbe.ScanSecurityProducts();

            /// <summary>
            /// The probe asked again when the licence check starts.
            /// </summary>
            public SecurityProbe.ScanResult ScanForLicence() => SecurityProbe.ScanSecurityProducts();

            /// <summary>
            /// Rows that have left the pending state.
            /// </summary>
            public bool IsSettled(ScanView.Row row) => row.State != ScanView.Mark.Pending;

            public string StopLabel(ChoiceItem item) => item.Label;

            public LatLon2 StopPoint(ChoiceItem item) => item.Point;

            public double SummaryLength(RouteSummary summary) => summary.TotalLength();

            public bool IsRoundTrip(RouteSummary summary) => summary.IsRoundTrip;

            public string WaypointLabel(Waypoint waypoint) => waypoint.Label;

            /// <summary>
            /// The connected watch with its app state and storage read, or null.
            /// </summary>
            public Watch CurrentWatchChecked()
            {
                Watch found = Watch.Find();
                if (found != null)
                {
                    found.CheckApp();
                    found.ReadStorage();
                }
                return found;
            }

            /// <summary>
            /// A supported watch that has room for the app but no app yet: the pending load names
            /// the watch, its unit and its file key; otherwise null.
            /// </summary>
            public Watch.FreeResult ReadWatchFree()
            {
                Watch found = CurrentWatchChecked();
                if (found == null || !found.Supported || found.HasApp || found.RoomForMap < 0)
                    return null;
                return new Watch.FreeResult { Source = found.DeviceName, Label = found.UnitId, Target = found.FileKey };
            }

            /// <summary>
            /// Draws the round check mark of the result page.
            /// </summary>
            public void OnPaintMarker(object sender, PaintEventArgs e)
            {
                Control control = (Control)sender;
                UiTheme.ApplyHighQualityRendering(e.Graphics);
                using (SolidBrush brush = new SolidBrush(UiTheme.AccentGreen))
                    e.Graphics.FillEllipse(brush, 0, 0, control.Width - 1, control.Height - 1);
                UiTheme.DrawIcon(e.Graphics, UiTheme.Ico.Check, new RectangleF(control.Width * 0.25f, control.Height * 0.25f, control.Width * 0.5f, control.Height * 0.5f), Palette.Night, 2.4f);
            }

            public int ControlWidth(Control control) => control.PreferredSize.Width;

            /// <summary>
            /// One row of the watch's point listing for the point with this id.
            /// </summary>
            public string ListingRow(int id) => Localization.Strings.ds() + "|" + id.ToString(CultureInfo.InvariantCulture) + "|0|0|0|0|Point " + id.ToString(CultureInfo.InvariantCulture);
        }

        private sealed class SelectedPoiClosure
        {
            public Point2 SelectedPoi;

            public MapMarker CreateMarker(Point2 point)
            {
                return new MapMarker
                {
                    Location = new LatLon2(point.Lat, point.Lon),
                    Kind = point == SelectedPoi ? PathRangerInstaller.Field.MarkerKind.DrawPt : PathRangerInstaller.Field.MarkerKind.Pin,
                    Label = point.Name,
                    IsVisible = true,
                    Tag = point,
                    Color = point.Pending ? 4294946816u : 4281979498u
                };
            }

            public bool IsSelectedMarker(MapMarker marker) => marker.Tag == SelectedPoi;
        }

        private sealed class ExcludedIdFilter
        {
            public HashSet<int> ExcludedIds;

            /// <summary>
            /// A point marked for deletion that the watch no longer lists has been deleted there.
            /// </summary>
            public bool IsDeletableUnexcluded(Point2 point) => point.DeleteOnWatch && !ExcludedIds.Contains(point.Id);

            public bool IsNotExcluded(Point2 point) => !ExcludedIds.Contains(point.Id);
        }

        private sealed class PoiIdFilter
        {
            public int TargetId;

            public bool MatchesTargetId(Point2 point) => point.Id == TargetId;
        }

        /// <summary>
        /// Writes one GPX waypoint per point of interest.
        /// </summary>
        private sealed class GpxWriter
        {
            public XNamespace Namespace;

            public XElement BuildPoiElement(Point2 point)
            {
                return new XElement(Namespace + "wpt",
                    new XAttribute("lat", point.Lat),
                    new XAttribute("lon", point.Lon),
                    new XElement(Namespace + "ele", point.Alt),
                    new XElement(Namespace + "time", DateTimeOffset.FromUnixTimeSeconds(point.Time).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                    new XElement(Namespace + "name", point.Name));
            }
        }

        /// <summary>
        /// Paints the rounded frame of a content panel and repaints it when the panel changes.
        /// </summary>
        private sealed class RoundedPanel
        {
            public Panel Panel;

            public void OnPanelInvalidated(object sender, EventArgs e) => Panel.Invalidate();

            public void OnPaint(object sender, PaintEventArgs e)
            {
                UiTheme.ApplyHighQualityRendering(e.Graphics);
                using (GraphicsPath path = UiTheme.CreateRoundedRectPath(new RectangleF(0.5f, 0.5f, Panel.Width - 1, Panel.Height - 1), 12f))
                using (Pen pen = new Pen(UiTheme.SurfaceRaised))
                    e.Graphics.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// The probe's first answer: it becomes the current status, and from then on the other
        /// products it reports count, less the excluded names.
        /// </summary>
        private sealed class SettingsLoadHandler
        {
            public MainForm Owner;
            public Task<SecurityProbe.ScanResult> Request;

            public void ApplyData()
            {
                if (Request.Status == TaskStatus.RanToCompletion)
                    Owner.currentStatus = Request.Result;
                Owner.excludedNames ??= new HashSet<string>();
                Owner.UpdateBootState();
            }
        }

        /// <summary>
        /// The licence check: the probe's new answer, then the server's settings, which give the
        /// server row and the latest app version.
        /// </summary>
        private sealed class ConfigRefreshHandler
        {
            public MainForm Owner;
            public Task<SecurityProbe.ScanResult> Request;

            public async void ApplyConfig()
            {
                if (Request.Status == TaskStatus.RanToCompletion)
                    Owner.currentStatus = Request.Result;
                Owner.UpdateBootState();
                Owner.settingsCache = await Owner.LoadServerSettingsAsync();
                Owner.hasLicence = ReadBoolSetting(Owner.settingsCache);
                Owner.latestVersion = ReadStringSetting(Owner.settingsCache);
                Owner.UpdateBootState();
            }
        }

        /// <summary>
        /// Points of a demo track: a straight walk from the origin with a sine sway.
        /// </summary>
        private sealed class PathSimulator
        {
            public double OriginX, OriginY, StepX, StepY, Wave;

            public LatLon2 PointAt(int index) => new LatLon2(OriginX + index * StepX + Math.Sin(index / 3d) * Wave, OriginY + index * StepY + Math.Cos(index / 4d) * Wave);
        }

        /// <summary>
        /// Selects the route of a tapped layer group on its map.
        /// </summary>
        private sealed class ResultSelector
        {
            public MainForm Owner;
            public global::MapUi.MapControl Target;

            /// <summary>
            /// The engine has flipped the group already: a group turned on is filled, one turned off
            /// emptied.
            /// </summary>
            public void OnResult(MapLayer layer)
            {
                if (layer.IsEnabled)
                    Owner.ApplyRoute(Target, layer);
                else
                {
                    layer.Polylines.Clear();
                    layer.Markers.Clear();
                }
                Target.Engine.MapChanged();
            }
        }

        /// <summary>
        /// Matches a map package by the key stored for the unit.
        /// </summary>
        private sealed class UnitMatcher
        {
            public string Key;

            public bool Matches(PackageManifest map) => map.Title == Key || map.Label == Key;
        }

        /// <summary>
        /// Hands a licensed unit over to the wizard once the granted screen has been seen.
        /// </summary>
        private sealed class ProLicenseCheck
        {
            public MainForm Owner;
            public Timer Timer;

            public void OnTick(object sender, EventArgs e)
            {
                Timer.Stop();
                Timer.Dispose();
                Owner.SwitchMode(Localization.Strings.bq());
            }
        }

        /// <summary>
        /// A unit that chose to go on without a licence is handed to the wizard after a pause,
        /// unless it has been licensed or has left in the meantime.
        /// </summary>
        private sealed class EmptyUnitHandler
        {
            public MainForm Owner;
            public Timer Timer;
            public string UnitId;

            public void OnTick(object sender, EventArgs e)
            {
                Timer.Stop();
                Timer.Dispose();
                if (Owner.watch?.UnitId == UnitId && Owner.licenceState != BootLic.Pro)
                    Owner.SwitchMode(null);
            }
        }

        private struct GraphicsState2
        {
            public Graphics Graphics;
            public float Phase;
        }

        private struct FontHolder
        {
            public Font TextFont;
        }

        private struct NamedEntry
        {
            public string Name;
            public global::App.Images.MapControl Value;
        }

        private struct IndexSet
        {
            public int Index, Length, Offset;
        }

        private struct LayoutState
        {
            public int Start, Middle, End, Gap, Margin;
        }

        private struct FloatTriple
        {
            public float Left, Width, Top;
        }

        private struct TextBuilderHolder
        {
            public StringBuilder Builder;
        }

        private struct TextHolder
        {
            public string Text;
        }
    }
}
