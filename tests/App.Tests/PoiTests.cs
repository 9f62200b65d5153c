/*
 * The points of interest: the watch's listing read from its log into the unit's file, the map and
 * its markers, deleting through the watch, a restart reading the unit's file, and the rules by
 * which ParseWatchResponse merges a listing. ProtectedSettings reads back only key=value lines (its
 * SetValue writes key, Ki, value under the stand-in), so the stored unit id is such a line here.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using TrackControls;
using Xunit;

namespace App.Tests
{
    public class PoiTests
    {
        static object F(object point, string field) => point.GetType().GetField(field).GetValue(point);

        static object P(object point, string property) => point.GetType().GetProperty(property).GetValue(point);

        static RouteListBox OpenPage(FormHarness h)
        {
            h.Show(ready: true);
            h.Call("SwitchMode", new object[] { null });
            if (Environment.GetEnvironmentVariable("WATCH_DIR") != null)
                Assert.True(FormHarness.Pump(() => h.Get<object>("watch") != null));
            h.Call("OnStepSelected", Step.Pois);
            return h.Get<RouteListBox>("pageList");
        }

        static string[] Titles(RouteListBox list) => list.Items.Cast<RouteListBox.RouteItem>().Select(i => i.Title).ToArray();

        [Fact]
        public void Sync_lists_the_watch_points_in_the_unit_file_and_a_restart_reads_them_back()
        {
            using (var h = new FormHarness())
            {
                string settings = (string)typeof(ProtectedSettings).GetField("SettingsPath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                string unit = "CL=" + h.UnitId, file = Path.Combine(h.Get<string>("AppDataFolder"), "dj" + h.UnitId + "dK");
                Directory.CreateDirectory(Path.GetDirectoryName(settings));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllLines(settings, new[] { unit });
                try
                {
                    File.WriteAllText(file, "[{not json");   // read as no points and kept aside before the next save
                    RouteListBox list = OpenPage(h);
                    Assert.True(FormHarness.Pump(() => list.Items.Count == 3), h.Get<System.Windows.Forms.Label>("statusLabel").Text);
                    Assert.Equal("[{not json", File.ReadAllText(file + ".bak"));
                    Assert.Equal(new[] { "Camp", "Spring", "Summit cairn" }, Titles(list));   // newest first
                    Assert.All(list.Items.Cast<RouteListBox.RouteItem>(), i => Assert.Equal("On watch", i.Badge));
                    var map = h.Get<MapUi.MapControl>("pointsMap").Engine;
                    Assert.Equal(3, map.Markers.Count);

                    // A tap on a marker selects its point, which is drawn last and centred.
                    var camp = map.Markers.Single(m => m.Label == "Camp");
                    var at = map.ToScreen(camp.Location);
                    map.DragStart(at.Horizontal, at.Vertical);
                    map.HandleTap(at.Horizontal, at.Vertical);
                    Assert.Equal("Camp", ((RouteListBox.RouteItem)list.SelectedItem).Title);
                    Assert.Equal(("Camp", PathRangerInstaller.Field.MarkerKind.DrawPt), (map.Markers.Last().Label, map.Markers.Last().Kind));
                    Assert.Equal(3.241102, map.Center.Latitude, 4);

                    // Deleting a point on the watch hides it until the watch no longer lists it.
                    h.Call("DeleteSelectedPoint");
                    Assert.Equal(new[] { "Spring", "Summit cairn" }, Titles(list));
                    Assert.Equal("dNJdP", h.Get<System.Windows.Forms.Label>("statusLabel").Text);   // with the pending count
                    string log = Path.Combine(h.WatchDir, "Bl", "Apps", "Logs", "main.log");
                    File.WriteAllLines(log, File.ReadAllLines(log).Where(l => !l.Contains("|Camp")));
                    h.Call("SyncPointsNow");
                    Assert.True(FormHarness.Pump(() => h.Get<IList>("pointsOfInterest").Count == 2));

                    // A restart without the watch reads the unit's file.
                    h.Form.Close();
                    Environment.SetEnvironmentVariable("WATCH_DIR", null);
                    Assert.Equal(new[] { "Spring", "Summit cairn" }, Titles(OpenPage(h)));
                }
                finally
                {
                    File.WriteAllLines(settings, File.ReadAllLines(settings).Where(l => l != unit));
                    File.Delete(file);
                    File.Delete(file + ".bak");
                }
            }
        }

        [Fact]
        public void Listing_rules()
        {
            using (var h = new FormHarness(connectWatch: false))
            {
                RouteListBox list = OpenPage(h);
                h.Call("RefreshView");   // export with no points: said so, no dialog
                Assert.Equal("dt", h.Get<System.Windows.Forms.Label>("statusLabel").Text);
                IList points = h.Get<IList>("pointsOfInterest");
                Func<string[], object> parse = rows => h.Call("ParseWatchResponse", (object)new[] { "le start", "ds|9|0|0|0|0|Earlier", "hi end", "le start" }.Concat(rows).Concat(new[] { "hi end", "ds|8|0|0|0|0|After" }).ToArray());

                // Only the last listing counts; rows need 7 fields, the ds tag and a numeric id; a
                // name holding the separator is joined again with dT.
                Assert.Equal((2, 0, (string)null), parse(new[] { "ds|1|3000000|101000000|10|100|A", "ds|2|0|0|0|200|B|C", "ds|x|0|0|0|0|Id", "ds|3|0|0|0", "xx|4|0|0|0|0|Tag" }));
                Assert.Equal(new[] { 1, 2 }, points.Cast<object>().Select(p => (int)F(p, "Id")));
                Assert.Equal((3.0, 101.0, 10, "BdTC"), (P(points[0], "Lat"), P(points[0], "Lon"), F(points[0], "Alt"), F(points[1], "Name")));

                // A point marked for deletion is counted as kept and not refreshed; a local name
                // survives the watch's new name and stays pending.
                points[0].GetType().GetField("DeleteOnWatch").SetValue(points[0], true);
                points[1].GetType().GetField("Name").SetValue(points[1], "Mine");
                Assert.Equal((3, 1, (string)null), parse(new[] { "ds|1|0|0|0|0|A", "ds|2|0|0|0|0|B2", "ds|5|0|0|0|0|New" }));
                Assert.Equal((3.0, "Mine", "B2", true), (P(points[0], "Lat"), F(points[1], "Name"), F(points[1], "WatchName"), P(points[1], "Pending")));

                // Unlisted: a point marked for deletion goes, the others stay off the watch.
                parse(new[] { "ds|5|0|0|0|0|New" });
                Assert.Equal(new object[] { (2, false), (5, true) }, points.Cast<object>().Select(p => (object)((int)F(p, "Id"), (bool)F(p, "OnWatch"))));

                // Without a frame nothing changes.
                Assert.Null(h.Call("ParseWatchResponse", (object)new[] { "le start", "ds|6|0|0|0|0|X" }));
                Assert.Null(h.Call("ParseWatchResponse", (object)new[] { "ds|6|0|0|0|0|X", "hi end" }));
                Assert.Equal(2, points.Count);
            }
        }
    }
}
