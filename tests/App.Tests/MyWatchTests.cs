/*
 * The home pages with the stand-in watch: My Watch shows the watch and lays out its tiles, Onboard
 * keeps the name given and holds Next back while it is blank, Register builds on its route, and the
 * diagnostics export copies the watch's log into a folder on the desktop, then shows Done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PathRangerInstaller;
using Xunit;

namespace App.Tests
{
    public class MyWatchTests
    {
        static MainForm ShowMyWatch(FormHarness h)
        {
            h.Show();
            Assert.True(FormHarness.Pump(() => h.Get<Watch>("watch") != null, 60));
            h.Call("StartFlow", Flow.MyWatch, Step.MyWatch);
            return h.Form;
        }

        [Fact]
        public void My_watch_shows_the_watchs_name_unit_model_and_storage_above_its_tiles()
        {
            using (var h = new FormHarness())
            {
                ShowMyWatch(h);
                Watch watch = h.Get<Watch>("watch");
                HeroBanner card = h.Get<HeroBanner>("hostCard");
                Assert.Equal("watch", card.Headline);   // the watch's own name: no name given reads back under the stand-in
                Assert.Equal(h.UnitId, card.Subheadline);
                Assert.StartsWith("AYN P0L", card.Eyebrow);
                Assert.EndsWith(h.Call("FormatBytes", watch.StorageFree) + " free of " + h.Call("FormatBytes", watch.StorageTotal), card.Description);
                List<ActionCard> tiles = h.Get<List<ActionCard>>("actionTiles");
                Assert.All(tiles, tile => Assert.Equal(card.Bottom + 16, tile.Top));   // one row of three
                Assert.Equal(tiles[0].Right + 16, tiles[1].Left);
            }
        }

        [Fact]
        public void Onboard_keeps_the_name_given_and_a_blank_name_leaves_next_disabled()
        {
            using (var h = new FormHarness(startServer: false))
            {
                h.Show(message: "Ho");
                Assert.Equal(Step.Onboard, h.Get<Step>("currentStep"));
                System.Windows.Forms.TextBox name = h.Get<System.Windows.Forms.TextBox>("nameBox");
                RoundButton next = h.Get<RoundButton>("primaryButton");
                name.Text = "  ";
                Assert.False(next.Enabled);
                name.Text = " Ridge ";
                Assert.True(next.Enabled);
                h.Call("OnPrimaryClickedAsync", next, EventArgs.Empty);
                Assert.Equal(Step.Connect, h.Get<Step>("currentStep"));
                // Kept as SetValue writes it; under the stand-in GetValue does not read it back.
                Assert.Contains("fZKiRidge", File.ReadAllLines(h.SettingsFile));
            }
        }

        [Fact]
        public void Register_builds_to_its_end_on_its_route()
        {
            using (var h = new FormHarness(startServer: false))
            {
                h.Show(message: "Hs");
                Assert.Equal(Step.Register, h.Get<Step>("currentStep"));
                Assert.Equal("Hi", h.Get<RoundButton>("primaryButton").Text);
                Assert.True(h.Get<CodeEntryBox>("registerCodeBox").ContainsFocus);
            }
        }

        [Fact]
        public void Diagnostics_copies_the_watchs_log_into_a_desktop_folder_then_shows_done()
        {
            using (var h = new FormHarness(startServer: false))
            {
                string desktop = Directory.CreateDirectory(Path.Combine(h.Dir, "desktop")).FullName;
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);   // Mono's desktop folder
                try
                {
                    ShowMyWatch(h);
                    // The folder is opened with the stand-in's program name, which no program has.
                    typeof(System.Windows.Forms.Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(h.Get<List<ActionCard>>("actionTiles")[2], new object[] { EventArgs.Empty });
                    Assert.True(FormHarness.Pump(() => h.Get<Step>("currentStep") == Step.Done));
                    string log = Directory.GetFiles(desktop, "*", SearchOption.AllDirectories).Single();
                    Assert.Equal(File.ReadAllText(Path.Combine(h.WatchDir, "Bl", "Apps", "Logs", "main.log")), File.ReadAllText(log));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null);
                }
            }
        }
    }
}
