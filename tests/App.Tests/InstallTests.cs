/*
 * The install flow and the library: the catalogue loads at start, or when the library opens
 * without it, and lists the stand-in maps for the watch beside its storage, the hand-over installs
 * the chosen map onto the stand-in watch and refuses one larger than its room, and the
 * catalogue's lookups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TrackControls;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// Shows a full MainForm against a copy of the watch files and a local data host started by
    /// FormHarness, and follows the library and install steps through the form's private members.
    /// </summary>
    public class InstallTests
    {
        /// <summary>
        /// Waits up to 30 seconds until the catalogue is in mapList and the watch reports a room of
        /// 0 or more, since a negative value means the room is not yet known.
        /// </summary>
        static void Ready(FormHarness h)
        {
            h.Show(ready: true);
            Assert.True(FormHarness.Pump(() => h.Get<List<PackageManifest>>("mapList") != null && h.Get<PathRangerInstaller.Watch>("watch")?.RoomForMap >= 0, 30));
        }

        [Fact]
        public void Library_lists_the_catalogue_and_its_storage_view_follows_the_selection()
        {
            using (var h = new FormHarness())
            {
                Ready(h);
                h.Call("OnStepSelected", Step.Library);
                var list = h.Get<RouteListBox>("pageList");
                var storage = h.Get<MapControl>("storageView");
                Assert.Equal(new[] { "64 KB", "576 KB", "J" }, list.Items.Cast<RouteListBox.RouteItem>().Select(i => i.Badge));
                // Skip(2) passes over the first two storage lines, so the room line comes first
                // here. At 511 KB of room, Cameron's 64 KB fits and Genting's 576 KB is too large.
                Assert.Equal(new[] { "511 KB for a map", "Cameron Highlands · 64 KBJ", "Genting · 576 KB · too large" }, storage.StorageLines.Skip(2).Select(l => l.Text));
                // The third item is the peninsula, and selecting it highlights the two maps it
                // contains.
                list.SelectedIndex = 2;
                Assert.Equal("peninsula", storage.SelectedKey);
                Assert.Equal(new[] { "cameron", "genting" }, storage.HighlightedKeys);
                Assert.Equal("Whole peninsulahDCameron HighlandshdGentinghE", h.Get<Label>("statusLabel").Text);
                list.SelectedIndex = 0;
                Assert.Equal("hCCameron Highlandsbz64 KBhc", h.Get<Label>("statusLabel").Text);
            }
        }

        [Fact]
        public void Library_opened_by_a_start_up_message_loads_the_catalogue_itself()
        {
            using (var h = new FormHarness())
            {
                h.Show(message: "HU");
                Assert.Equal(Step.Library, h.Get<Step>("currentStep"));
                // With no scan ready, the library loads the catalogue itself, and the list fills
                // to three items.
                Assert.True(FormHarness.Pump(() => h.Get<RouteListBox>("pageList").Items.Count == 3, 30));
                Assert.Equal("3 maps", h.Get<Label>("statusLabel").Text);
            }
        }

        [Fact]
        public void Hand_over_installs_the_chosen_map_and_refuses_one_too_large_for_the_watch()
        {
            using (var h = new FormHarness())
            {
                Ready(h);
                string installed = Path.Combine(h.WatchDir, "Bl", "Apps", "firmware.bin");
                h.Call("SwitchMode", "bq");
                // Genting goes first and fails on size; Cameron Highlands then goes through the
                // same steps and is installed.
                foreach (string title in new[] { "Genting", "Cameron Highlands" })
                {
                    Assert.Equal(Step.ChooseMap, h.Get<Step>("currentStep"));
                    var list = h.Get<RouteListBox>("pageList");
                    Assert.Equal(new[] { "Cameron Highlands", "Genting" }, list.Items.Cast<RouteListBox.RouteItem>().Select(i => i.Title));
                    list.SelectedIndex = title == "Genting" ? 1 : 0;
                    // The handler is called with a null sender, so it must not depend on which
                    // control raised it.
                    h.Call("OnPrimaryClickedAsync", null, EventArgs.Empty);
                    Assert.True(FormHarness.Pump(() => h.Get<Step>("currentStep") == Step.Done, 30));
                    if (title == "Genting")
                    {
                        Assert.Equal("Not installed", h.Get<Label>("titleLabel").Text);
                        Assert.False(File.Exists(installed));
                        // GoBack returns to ChooseMap for the second pass of the loop.
                        h.Call("GoBack");
                    }
                }
                // The installed file must hold the same bytes as the Cameron map file the host
                // serves.
                Assert.Equal(File.ReadAllBytes(Path.Combine(FormHarness.Root, "stubs", "Server", "data", "maps", "cameron", "14Bj")), File.ReadAllBytes(installed));
                Assert.Equal("Hk", h.Get<Label>("titleLabel").Text);   // the hand-over's heading without a watch name
                // The link on Done goes on to the points of interest that the map imports for this watch.
                h.Get<Panel>("pagePanel").Controls.OfType<LinkLabel>().Single();
                h.Call("OnManualLinkClicked", null, null);
                Assert.Equal(Step.Pois, h.Get<Step>("currentStep"));
            }
        }

        [Fact]
        public void Latest_place_fits_the_room_and_display_names_fall_back_to_the_key()
        {
            using (new FormHarness(connectWatch: false))
            {
                List<PackageManifest> places = RemoteDataService.LoadPlacesAsync().GetAwaiter().GetResult();
                // 512 << 10 is 524288 bytes of room, less than Genting's 576 KB, so nothing is
                // returned.
                Assert.Null(RemoteDataService.FindLatestPlace("genting", "14Bj", 512 << 10));
                // A room of -1 is treated as unknown, and the place is returned without a size
                // check.
                Assert.Equal("Genting", RemoteDataService.FindLatestPlace("genting", "14Bj", -1).Label);   // room unknown
                Assert.Null(RemoteDataService.FindLatestPlace("cameron", null, -1));
                Assert.Null(RemoteDataService.FindLatestPlace("peninsula", "14Bj", -1));
                // A second Cameron entry is added to the list that was loaded, with a 70000-byte
                // export for the same key.
                places.Add(new PackageManifest { Title = "cameron", Label = "Cameron 2", Exports = { ["14Bj"] = new ManifestEntry { Length = 70000 } } });
                // A room of exactly 70000 bytes fits the added entry, so it is chosen over the
                // first one.
                Assert.Equal("Cameron 2", RemoteDataService.FindLatestPlace("cameron", "14Bj", 70000).Label);
                // One byte less and the added entry no longer fits, so the search falls back to
                // the first Cameron entry.
                Assert.Equal("Cameron Highlands", RemoteDataService.FindLatestPlace("cameron", "14Bj", 69999).Label);
                Assert.Equal("Genting", RemoteDataService.GetDisplayName(places, "genting"));
                // A key with no entry in the list, and also a null list, gives back the key
                // itself.
                Assert.Equal("alps", RemoteDataService.GetDisplayName(places, "alps"));
                Assert.Equal("alps", RemoteDataService.GetDisplayName(null, "alps"));
            }
        }
    }
}
