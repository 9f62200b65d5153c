/*
 * The planner and the map: points typed and tapped, solved (straight under the stand-in, whose trail
 * data never loads), a leg drawn by hand, undone, locked, exported and reset; and the map's pan,
 * zoom, expand toggle, layer panel (stored through ProtectedSettings) and overlay groups.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using App.Images;
using Xunit;

namespace App.Tests
{
    public class PlannerTests
    {
        static void Tap(Images.MapControl map, float x, float y)
        {
            map.DragStart(x, y);
            map.HandleTap(x, y);
        }

        static void Tap(Images.MapControl map, LatLon2 point) => Tap(map, map.ToScreen(point).Horizontal, map.ToScreen(point).Vertical);

        /// <summary>
        /// The pointer is kept off the form: over a map, the stand-in's letter table makes the
        /// coordinate readout throw, and Mono then closes the form.
        /// </summary>
        static MainForm Show(FormHarness h)
        {
            Cursor.Position = System.Drawing.Point.Empty;
            MainForm form = h.Show();
            h.Call("ShowStep", Step.Planner);
            FormHarness.Pump(() => false, 0.3);
            return form;
        }

        static T Field<T>(object state, string name) => (T)state.GetType().GetField(name).GetValue(state);

        static void Await(object task) => Assert.True(FormHarness.Pump(() => ((Task)task).IsCompleted, 60));

        [Fact]
        public void Route_is_planned_solved_drawn_undone_locked_exported_and_reset()
        {
            using (var h = new FormHarness(connectWatch: false))
            {
                Show(h);
                Images.MapControl map = h.Get<MapUi.MapControl>("PlannerMap").Engine;
                TextBox start = h.Get<TextBox>("StartBox");
                // Typed text the parser rejects (under the stand-in, any) is answered with its message.
                start.Text = "3.2318, 101.8738";
                h.Call("OnPlannerKey", new KeyEventArgs(Keys.Enter), 0, start);
                Assert.Equal("Kw", h.Get<Label>("statusLabel").Text);
                object state = h.Get<object>("State");
                Assert.Null(Field<LatLon2?>(state, "homePoint"));

                LatLon2 home = new LatLon2(3.2318, 101.8738), end = new LatLon2(3.25487, 101.90538), a = new LatLon2(3.244, 101.889), b = new LatLon2(3.253, 101.904);
                h.Call("SetTapMode", 0);
                Tap(map, home);
                Tap(map, end);
                Assert.Equal(home.Latitude, Field<LatLon2?>(state, "homePoint").Value.Latitude, 1e-6);
                Assert.Equal(end.Longitude, Field<LatLon2?>(state, "endPoint").Value.Longitude, 1e-6);
                var add = h.Get<ButtonBar.ButtonItem>("AddCommand");
                Assert.True(add.Enabled);
                add.OnClick();
                Tap(map, a);
                Tap(map, b);
                Assert.Equal(new[] { "Stop 1", "Stop 2" }, Field<System.Collections.IList>(state, "stops").Cast<object>().Select(c => Field<string>(c, "Label")));

                Await(h.Call("ReloadAsync"));
                var legs = Field<List<RouteSummary>>(state, "legs");
                double km = new[] { (home, a), (a, b), (b, end) }.Sum(leg => CoordinateConverter.Distance(leg.Item1, leg.Item2)) / 1000;
                Assert.Equal(string.Format(System.Globalization.CultureInfo.InvariantCulture, "3 legs · {0:0.00} km · TrailDataUnavailable", km), h.Get<Label>("StatusLine").Text);
                Assert.All(legs, leg => Assert.Equal(PathRangerInstaller.Field.SegKind.Straight, Assert.Single(leg.Legs).Kind));

                // Leg 2 drawn by hand: a tap beside it bends it there, Undo takes the point back (and
                // on nothing left removes nothing), and Keep puts the drawn leg in place.
                h.Call("BeginSegmentEdit", 1);
                var probe = new LatLon2((a.Latitude + b.Latitude) / 2 + 0.002, (a.Longitude + b.Longitude) / 2);
                Tap(map, probe);
                Assert.Equal(probe.Latitude, map.HoverPoint.Value.Latitude, 1e-6);
                Assert.Equal("Leg 2", map.HoverSegment);
                var undo = h.Get<ButtonBar.ButtonItem>("UndoCommand");
                undo.OnClick();
                undo.OnClick();
                Assert.Empty(Field<List<LatLon2>>(state, "route"));
                Tap(map, probe);
                h.Call("KeepSegmentEdit");
                Assert.True(legs[1].IsRoundTrip && legs[1].TotalLength() > CoordinateConverter.Distance(a, b));

                // A locked reload keeps the drawn leg; an unlocked one solves it again.
                state.GetType().GetField("isLocked").SetValue(state, true);
                Await(h.Call("ReloadAsync"));
                Assert.True(Field<List<RouteSummary>>(state, "legs")[1].IsRoundTrip);

                XDocument gpx = XDocument.Parse((string)h.Call("BuildExport", "Ridge"));
                Assert.Equal(RouteGraph.FlattenRoutePoints(Field<List<RouteSummary>>(state, "legs")).Count, gpx.Descendants().Count(e => e.Name.LocalName == "TrackPoint"));
                Assert.Equal(new[] { "Stop 1", "Stop 2" }, gpx.Descendants().Where(e => e.Name.LocalName == "Waypoint").Select(e => e.Value));

                state.GetType().GetField("isLocked").SetValue(state, false);
                Await(h.Call("ReloadAsync"));
                Assert.False(Field<List<RouteSummary>>(state, "legs")[1].IsRoundTrip);

                h.Get<ButtonBar.ButtonItem>("ResetCommand").OnClick();
                Assert.Empty(Field<System.Collections.IList>(h.Get<object>("State"), "stops"));
                Assert.Empty(h.Get<MapUi.MapControl>("PlannerMap").Engine.Markers);
                Assert.Equal("", h.Get<TextBox>("StartBox").Text);
            }
        }

        [Fact]
        public void Map_pans_zooms_expands_and_stores_its_layers_and_fills_an_overlay_group()
        {
            // As Program sets them.
            Images.MapControl.GeocodeLookup = ProtectedSettings.GetValue;
            Images.MapControl.StoreSetting = ProtectedSettings.SetValue;
            using (var h = new FormHarness(connectWatch: false))
            {
                string saved = Path.Combine(Directory.CreateDirectory(h.Get<string>("CacheFolder")).FullName, "planner-test.DN");
                File.WriteAllText(saved, "<r><coordinates lat='3.2' lon='101.8'/><coordinates lat='3.21' lon='101.81'/></r>");
                try
                {
                    MainForm form = Show(h);
                    MapUi.MapControl host = h.Get<MapUi.MapControl>("PlannerMap");
                    Images.MapControl map = host.Engine;
                    double zoom = map.ZoomValue;
                    Tap(map, 30, 30);
                    map.Wheel(200, 200, -120);
                    Assert.Equal(zoom + 0.5, map.ZoomValue);
                    // A drag pans west and is no tap.
                    LatLon2 center = map.Center;
                    map.DragStart(300, 300);
                    map.UpdateCursor(400, 300, true);
                    map.HandleTap(400, 300);
                    map.ClearCursor();
                    Assert.True(map.Center.Longitude < center.Longitude);
                    Assert.Null(Field<LatLon2?>(h.Get<object>("State"), "endPoint"));

                    System.Drawing.Rectangle bounds = host.Bounds;
                    Tap(map, 30, 110);
                    Assert.Equal(form, host.Parent);
                    Tap(map, 30, 110);
                    Assert.Equal((h.Get<Panel>("pagePanel"), bounds), (host.Parent, host.Bounds));

                    // The layer panel: base layer 2, routes off, the lat/lon grid, then the first group
                    // (saved routes).
                    FormHarness.Pump(() => false, 0.2);
                    int w = host.ClientSize.Width, cx = w - 12 - 300 + 16;
                    float cell = (300 - 32 - 24) / 5f;
                    Tap(map, w - 20, 30);
                    FormHarness.Pump(() => false, 0.2);
                    Tap(map, cx + 2 * (cell + 6) + cell / 2, 112);
                    Tap(map, cx + 10, 183);
                    Tap(map, cx + 4 * (cell + 6) + cell / 2, 280);
                    Tap(map, cx + 50, 347);
                    Assert.Equal((PathRangerInstaller.Field.BaseLayer.Nvg, false, PathRangerInstaller.Field.GridKind.LatLon), (map.BaseLayer, map.ShowRoutes, map.GridKind));
                    // Written as ProtectedSettings writes (key, Ki, value), which its reader, splitting
                    // on '=', never reads back under the stand-in.
                    string[] lines = File.ReadAllLines((string)typeof(ProtectedSettings).GetField("SettingsPath", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
                    Assert.Contains("MapPrefsKeyKisFlagOnFlagOffFlagOnFlagOn4", lines);
                    Assert.Contains("GroupPrefPrefixCIKiFlagOn", lines);
                    MapLayer routes = map.Groups[0];
                    Assert.True(FormHarness.Pump(() => routes.Polylines.Any(line => line.Points.Count == 2 && System.Math.Abs(line.Points[1].Longitude - 101.81) < 1e-5)));
                }
                finally
                {
                    File.Delete(saved);
                }
            }
        }
    }
}
