/*
 * The Activities page: the sync copies the watch's activity files into the log folder and lists
 * them, an unreadable one as such; the selected track is drawn and saved as a route. The stand-in's
 * duration formats (da, dB) are not TimeSpan formats, so the tracks here have no duration.
 */
using System.IO;
using System.Linq;
using TrackControls;
using Xunit;

namespace App.Tests
{
    public class TrackPageTests
    {
        // A walk of six zigzag points with a session holding start, sport, distance and ascent.
        static byte[] Walk() => Enumerable.Range(0, 6).Aggregate(new FitWriter().Def(0, 0, false, new[] { 0, 1, 0 }).Data(0, 4)
                .Def(1, 20, false, new[] { 253, 4, 0x86, 0, 4, 0x85, 1, 4, 0x85 }),
                (fit, i) => fit.Data(1, 1083483000 + 10 * i, 38000000 + 3000 * i, 1215000000 + i % 2 * 2500))
            .Def(2, 18, false, new[] { 2, 4, 0x86, 5, 1, 0, 9, 4, 0x86, 22, 2, 0x84 }).Data(2, 1083483000, 17, 150000, 30).Build();

        // The log folder may hold what another test's sync copied (the template's activities).
        static void Clear(string folder)
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        static MainForm OpenPage(FormHarness h)
        {
            MainForm form = h.Show(ready: true);
            h.Call("SwitchMode", new object[] { null });
            if (h.WatchDir != null && Directory.Exists(h.WatchDir))
                Assert.True(FormHarness.Pump(() => h.Get<object>("watch") != null));
            h.Call("OnStepSelected", Step.Activities);
            return form;
        }

        [Fact]
        public void Sync_copies_the_watch_activities_and_lists_them_an_unreadable_one_as_such()
        {
            using (var h = new FormHarness())
            {
                string watchFolder = Path.Combine(h.WatchDir, "Bl", "Activity"), log = h.Get<string>("LogFolder");
                string[] names = { "2024-05-01-07-30-00.fit", "broken.fit", "walk.fit" };
                foreach (string file in Directory.GetFiles(watchFolder).Where(f => !names.Contains(Path.GetFileName(f))))
                    File.Delete(file);
                File.WriteAllBytes(Path.Combine(watchFolder, "walk.fit"), Walk());
                File.WriteAllBytes(Path.Combine(watchFolder, "broken.fit"), Walk().Take(40).ToArray());
                Clear(log);
                try
                {
                    OpenPage(h);
                    var list = h.Get<RouteListBox>("pageList");
                    Assert.True(FormHarness.Pump(() => list.Items.Count == 3, 30), h.Get<System.Windows.Forms.Label>("statusLabel").Text);
                    Assert.Equal("3 new activities copied.", h.Get<System.Windows.Forms.Label>("statusLabel").Text);
                    var items = list.Items.Cast<RouteListBox.RouteItem>().ToArray();
                    // The empty FIT file has no points, the damaged one is listed by its file name.
                    Assert.Equal(new[] { ("Generic", "Dz"), ("broken", "Df"), ("Hiking", "J") }, items.Select(i => (i.Title, i.Badge)));
                    Assert.Equal("DX", items[1].Subtitle);
                    Assert.EndsWith("cVDbcVdc", items[2].Subtitle);   // start, distance and ascent
                    list.SelectedIndex = 1;
                    h.Call("ResetLayout");   // export: the unreadable track is refused before the dialog
                    Assert.Equal("dd", h.Get<System.Windows.Forms.Label>("statusLabel").Text);
                }
                finally
                {
                    Clear(log);
                }
            }
        }

        [Fact]
        public void Selected_activity_is_drawn_and_saved_as_a_route()
        {
            using (var h = new FormHarness(connectWatch: false))
            {
                string log = h.Get<string>("LogFolder"), route = null;
                Clear(log);
                File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(log).FullName, "walk.fit"), Walk());
                try
                {
                    OpenPage(h);
                    var list = h.Get<RouteListBox>("pageList");
                    list.SelectedIndex = list.Items.Cast<RouteListBox.RouteItem>().ToList().FindIndex(i => i.Title == "Hiking");
                    var map = h.Get<MapUi.MapControl>("activityMap").Engine;
                    Assert.Equal(6, Assert.Single(map.Routes).Points.Count);
                    Assert.Equal("Start End", string.Join(" ", map.Markers.Select(m => m.Kind)));

                    h.Call("ShowSummary");
                    route = Directory.GetFiles(h.Get<string>("CacheFolder"), "Hiking*DN").Single();
                    Assert.Equal(6, GpxTrack2.LoadFile(route, out _).Points.Count);
                    Assert.Equal("DZ", ((RouteListBox.RouteItem)list.SelectedItem).Badge);
                }
                finally
                {
                    Clear(log);
                    if (route != null)
                        File.Delete(route);
                }
            }
        }
    }
}
