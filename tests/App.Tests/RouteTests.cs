/*
 * The routes page over the route files in the cache folder, and sending a route to a watch by its
 * code through the data host stand-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using TrackControls;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// Tests the routes page and sending a route to a watch by code, each on its own form harness.
    /// The first test writes a good route and a broken one into the harness folder. It drops the
    /// good one and checks the import, the list entry and the drawn map. It then imports the broken
    /// one and checks that it is refused, and that Delete with no selection removes nothing. The
    /// second test loads both files into the send flow, checks that the page refuses a lower-case
    /// code, and then calls the data host's upload and send directly.
    /// </summary>
    public class RouteTests
    {
        // A route file in the program's own format, made by hand.
        const string Route = "<gpx><LineString><name>Hill loop</name>"
            + "<coordinates lat=\"3.24\" lon=\"101.88\"><elev>100</elev></coordinates>"
            + "<coordinates lat=\"3.25\" lon=\"101.89\"><elev>150</elev></coordinates>"
            + "<coordinates lat=\"3.26\" lon=\"101.87\"><elev>120</elev></coordinates></LineString></gpx>";
        const string Broken = "<gpx><LineString><coordinates lat=\"3.24\" lon=\"101.88\" /></LineString></gpx>";

        [Fact]
        public void A_dropped_route_file_is_imported_listed_and_drawn_and_one_that_is_not_a_route_is_refused()
        {
            using (var h = new FormHarness(connectWatch: false, startServer: false))
            {
                h.Show();
                // A fresh Guid name keeps the copy in the cache folder from clashing with any file
                // already there; the broken file adds an "x" to the same name.
                string name = Guid.NewGuid().ToString("N"), route = Path.Combine(h.Dir, name + ".DN"), broken = Path.Combine(h.Dir, name + "x.DN");
                // The import is expected to copy the good route here under the same file name, so
                // the finally block can find it and delete it.
                string copy = Path.Combine(h.Get<string>("CacheFolder"), name + ".DN");
                File.WriteAllText(route, Route);
                File.WriteAllText(broken, Broken);
                try
                {
                    h.Call("HandleDroppedFile", route);
                    Assert.Equal(Step.Routes, h.Get<Step>("currentStep"));
                    Assert.Equal("1 routes imported.", h.Get<Label>("statusLabel").Text);
                    var list = h.Get<RouteListBox>("pageList");
                    int index = list.Items.FindIndex(item => ((RouteListBox.RouteItem)item).Title == "Hill loop");
                    // Clearing the selection first makes the next line a real change of index, so
                    // the page redraws the map even if the route was already selected.
                    list.SelectedIndex = -1;
                    list.SelectedIndex = index;
                    var map = h.Get<MapUi.MapControl>("routesMap").Engine;
                    Assert.Equal(3, map.Routes.Single().Points.Count);
                    // The route's three coordinates give three map points, and the map holds two
                    // markers.
                    Assert.Equal(2, map.Markers.Count);

                    // The string array goes inside an object array so that ImportFiles receives
                    // the whole array as its one argument.
                    h.Call("ImportFiles", new object[] { new[] { broken } });
                    Assert.Equal(name + "x.DN: Solid Teal: Not enough Coordinates.", h.Get<Label>("statusLabel").Text);
                    // A refused file must not leave a copy in the cache folder.
                    Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(copy), name + "x.DN")));

                    // Delete with nothing selected stops before its question.
                    list.SelectedIndex = -1;
                    h.Call("OnKeyDown", null, new KeyEventArgs(Keys.Delete));
                    Assert.Equal("Dk", h.Get<Label>("statusLabel").Text);
                    Assert.True(File.Exists(copy));
                }
                finally
                {
                    // The copy lives in the cache folder, not the harness folder, so it is deleted
                    // here even when an assertion fails.
                    File.Delete(copy);
                }
            }
        }

        /// <summary>
        /// Under the string stand-in the code pattern is the regex "Cl", and the code box keeps only
        /// upper-case letters and digits, so the page refuses every code; below that check the
        /// upload and the send reach the data host.
        /// </summary>
        [Fact]
        public void Sending_a_route_by_code_loads_the_file_and_the_host_stores_and_sends_it()
        {
            // No watch is connected, but the default server starts, so RemoteDataService has a
            // host to reach and h.Server.Sent records what arrives.
            using (var h = new FormHarness(connectWatch: false))
            {
                h.Show();
                string route = Path.Combine(h.Dir, "hill.DN"), broken = Path.Combine(h.Dir, "broken.DN");
                File.WriteAllText(route, Route);
                File.WriteAllText(broken, Broken);
                h.Call("StartFlow", Flow.None, Step.Choose);
                var next = h.Get<RoundButton>("primaryButton");
                // Loading the broken file first shows that a failed load keeps the primary button
                // disabled.
                h.Call("LoadFile", broken);
                Assert.Equal("HfSolid Teal: Not enough Coordinates.", h.Get<Label>("summaryLabel").Text);
                Assert.False(next.Enabled);
                h.Call("LoadFile", route);
                Assert.True(next.Enabled);

                h.Call("OnPrimaryClickedAsync", null, EventArgs.Empty);
                Assert.Equal(Step.Register, h.Get<Step>("currentStep"));
                // A lower-case code goes into the box.
                h.Get<CodeEntryBox>("registerCodeBox").Text = "cl2345";
                h.Call("OnPrimaryClickedAsync", null, EventArgs.Empty);
                Assert.Equal("Ds", h.Get<Label>("registerStatus").Text);
                // The refused code means nothing reaches the host.
                Assert.Empty(h.Server.Sent);

                // The upload takes the form's loaded route and its last load error, and its result
                // is the id that the send uses.
                string id = RemoteDataService.UploadResultAsync(h.Get<GpxTrack2>("routeFile"), h.Get<string>("lastLoadError")).Result;
                RemoteDataService.PostRpcAsync(id, "CL2345").Wait();
                // The host records each send keyed by the code, with the route's name as the
                // value.
                Assert.Equal("Hill loop", h.Server.Sent["CL2345"]);
                // An id the host never issued fails; Wait wraps the HttpRequestException in an
                // AggregateException.
                var error = Assert.Throws<AggregateException>(() => RemoteDataService.PostRpcAsync(id + "9", "CL2345").Wait());
                Assert.IsType<HttpRequestException>(error.InnerException);
            }
        }
    }
}
