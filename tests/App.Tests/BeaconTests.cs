/*
 * The live beacon: with a stored unit code the screen polls the data host's feed and hands each
 * answer to ApplyResponse; the toggle turns the polling off and on, the menu opens, copies and
 * shares the link, and an answer that is not JSON clears the feed as ApplyResponse does for none.
 * Under the string stand-in ApplyResponse stops at the fix's grid text (CoordinateConverter's
 * letter tables are hidden strings), so no track or marker is drawn here.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MapUi;
using Xunit;

namespace App.Tests
{
    public class BeaconTests
    {
        static List<ButtonBar.ButtonItem> Items(FormHarness h) => (List<ButtonBar.ButtonItem>)typeof(ButtonBar)
            .GetField("items", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Get<Panel>("pagePanel").Controls.OfType<ButtonBar>().Single());

        /// <summary>
        /// The code as ProtectedSettings reads it (what SetValue writes does not read back under the
        /// stand-in); it matches the stand-in's code pattern, Cl.
        /// </summary>
        static MainForm ShowBeacon(FormHarness h, bool stored = true)
        {
            if (stored)
                File.WriteAllText(h.SettingsFile, "CL=Cl7\n");
            h.Show();
            h.Call("OnStepSelected", Step.Beacon);
            return h.Form;
        }

        [Fact]
        public void A_stored_code_polls_the_live_feed_and_the_toggle_turns_it_off_and_on()
        {
            using (var h = new FormHarness())
            {
                ShowBeacon(h);
                InfoCard status = h.Get<InfoCard>("tileStatus");
                Timer timer = h.Get<Timer>("refreshTimer");
                Assert.True(FormHarness.Pump(() => status.Title == "ex"));   // live, so polled every 5 s
                Assert.Equal(5000, timer.Interval);
                ButtonBar.ButtonItem toggle = Items(h)[0];
                toggle.OnClick();
                Assert.False(timer.Enabled);
                Assert.Equal("Resume", toggle.Text);
                status.SetContent("n", "J", Color.Empty);
                toggle.OnClick();
                Assert.True(timer.Enabled);
                Assert.True(FormHarness.Pump(() => status.Title == "ex"));
                h.Call("ShowStep", Step.Welcome);   // leaving the screen ends its polling
            }
        }

        [Fact]
        public void An_answer_that_is_not_json_clears_the_feed_and_resets_only_the_status_tile()
        {
            using (var h = new FormHarness())
            {
                ShowBeacon(h);
                InfoCard status = h.Get<InfoCard>("tileStatus"), position = h.Get<InfoCard>("tileDistance");
                Assert.True(FormHarness.Pump(() => status.Title == "ex"));
                Images.MapControl map = h.Get<MapUi.MapControl>("beaconMap").Engine;
                map.Markers.Add(new Images.MapMarker());
                map.Banner = new Images.ContextMenu();
                position.SetContent("kept", "J", Color.Empty);
                Images.FileCache.SourceUrl = h.Server.Url + "maps/cameron/14Bj?";   // the host answers a map file
                h.Call("RefreshFeedAsync");
                Assert.True(FormHarness.Pump(() => status.Title == "es"));
                Assert.Empty(map.Markers);
                Assert.Null(map.Banner);
                Assert.Equal("kept", position.Title);
                Assert.Equal("etCl7eU", h.Get<Label>("statusLabel").Text);
                h.Call("ShowStep", Step.Welcome);
            }
        }

        [Fact]
        public void The_menu_opens_copies_and_shares_the_link_of_the_code_and_refuses_without_one()
        {
            using (var h = new FormHarness(startServer: false))
            {
                ShowBeacon(h, stored: false);
                Label line = h.Get<Label>("statusLabel");
                Assert.Equal("el", line.Text);   // no code, no polling
                Assert.All(Items(h)[1].ItemsProvider(), entry => { Assert.False(entry.Enabled); entry.Action(); Assert.Equal("em", line.Text); });
                h.Set("deviceId", "Cl7");
                ContextMenus.MenuEntry[] menu = Items(h)[1].ItemsProvider().ToArray();
                Assert.All(menu, entry => Assert.True(entry.Enabled));
                menu[1].Action();
                Assert.Equal("eMCl7", Clipboard.GetText());
                Assert.Equal("eneMCl7", line.Text);
                menu[0].Action();
                Assert.StartsWith("eN", line.Text);   // no program opens the stand-in's link
                menu[2].Action();
                Assert.StartsWith("bX", line.Text);
            }
        }
    }
}
