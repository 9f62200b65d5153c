/*
 * The live beacon screen's handlers: the toggle that turns the polling of the feed on and off, the
 * link menu and the timers that poll. RefreshFeedAsync reads the unit's feed from the data host and
 * hands it to ApplyResponse; an answer that is not a JSON object, or none, reaches it as null.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MapUi;

namespace App
{
    public sealed partial class MainForm : Form
    {
        private sealed class BeaconHandlers
        {
            public MainForm Editor;
            public ButtonBar Host;
            public ButtonBar.ButtonItem State;
            public InfoCard[] Options;

            /// <summary>
            /// isBusy is the beacon's state: on while the feed is polled.
            /// </summary>
            public string BuildToggleText() => Editor.isBusy ? "Pause" : "Resume";

            /// <summary>
            /// Turning the beacon on polls at once and recentres on the answer; off stops the timer.
            /// </summary>
            public void Toggle()
            {
                Editor.isBusy = !Editor.isBusy;
                Host.SetItemText(State, BuildToggleText());
                if (!Editor.isBusy)
                {
                    Editor.refreshTimer?.Stop();
                    return;
                }
                Editor.isFirstRun = true;
                Editor.refreshTimer?.Start();
                Editor.RefreshFeedAsync();
            }

            public IEnumerable<ContextMenus.MenuEntry> BuildItems()
            {
                bool hasId = Editor.deviceId != null;
                yield return new ContextMenus.MenuEntry { Text = "Open link", Action = Editor.OpenLink, Enabled = hasId };
                yield return new ContextMenus.MenuEntry { Text = "Copy link", Action = Editor.CopyLink, Enabled = hasId };
                yield return new ContextMenus.MenuEntry { Text = "Share link", Action = Editor.ShareLink, Enabled = hasId };
            }

            /// <summary>
            /// Asks for the unit code when none is stored, then shows the screen for it.
            /// </summary>
            public void EnterBeacon()
            {
                if (Editor.RequestUnitId() != null)
                    Editor.ShowStep(Step.Beacon);
            }

            /// <summary>
            /// The four tiles share the width with three 12-pixel gaps, as when they were placed.
            /// </summary>
            public void OnBeaconResize(object sender, EventArgs e)
            {
                int width = (Editor.pagePanel.Width - 36) / 4;
                for (int i = 0; i < Options.Length; i++)
                    Options[i].SetBounds(i * (width + 12), Options[i].Top, width, Options[i].Height);
            }

            /// <summary>
            /// A map moved by hand keeps its view: the recentre waiting for the next answer is
            /// dropped.
            /// </summary>
            public void ApplyPendingUpdate() => Editor.isFirstRun = false;

            public void RefreshBeaconAsync(object sender, EventArgs e) => Editor.RefreshFeedAsync();

            public void PollBeaconAsync(object sender, EventArgs e) => Editor.RefreshFeedAsync();
        }

        /// <summary>
        /// Reads the unit's feed and applies it while the beacon is on; the first answer recentres
        /// the map. An answer that cannot be drawn is reported on the status line.
        /// </summary>
        private async void RefreshFeedAsync()
        {
            if (deviceId == null || beaconArmed || !isBusy)
                return;
            Dictionary<string, object> data = null;
            try
            {
                data = JsonSerializer.DeserializeObject(await Http.GetStringAsync(Images.FileCache.SourceUrl + "beacon/" + Uri.EscapeDataString(deviceId))) as Dictionary<string, object>;
            }
            catch
            {
            }
            if (beaconMap == null || beaconMap.IsDisposed || currentStep != Step.Beacon || !isBusy)
                return;
            try
            {
                ApplyResponse(data, isFirstRun);
                isFirstRun = false;
            }
            catch (Exception ex)
            {
                SetStatus("The feed could not be shown: " + ex.Message, true);
            }
        }
    }
}
