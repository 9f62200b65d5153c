/*
 * The live beacon screen's handlers: the toggle, the link menu and the timers that poll the feed.
 * RefreshAsync2 reads the unit's feed from the data host and hands it to ApplyResponse; an answer
 * that is not a JSON object reaches it as null.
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
            /// The toggle shows whether the map follows the latest fix.
            /// </summary>
            public string BuildToggleText() => Editor.isBusy ? "Following" : "Follow";

            public void Toggle()
            {
                Editor.isBusy = !Editor.isBusy;
                Editor.isFirstRun = Editor.isBusy;
                Host.SetItemText(State, BuildToggleText());
                Host.SetItemChecked(State, Editor.isBusy);
                Editor.RefreshAsync2();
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
                int width = (Editor.contentPanel2.Width - 36) / 4;
                for (int i = 0; i < Options.Length; i++)
                    Options[i].SetBounds(i * (width + 12), Options[i].Top, width, Options[i].Height);
            }

            /// <summary>
            /// A map moved by hand stops following the fixes.
            /// </summary>
            public void ApplyPendingUpdate()
            {
                if (!Editor.isBusy)
                    return;
                Editor.isBusy = false;
                Editor.isFirstRun = false;
                Host.SetItemText(State, BuildToggleText());
                Host.SetItemChecked(State, false);
            }

            public void RefreshBeaconAsync(object sender, EventArgs e) => Editor.RefreshAsync2();

            public void PollBeaconAsync(object sender, EventArgs e) => Editor.RefreshAsync2();
        }

        /// <summary>
        /// Reads the unit's feed and applies it; the camera recentres on the first answer.
        /// </summary>
        private async void RefreshAsync2()
        {
            if (deviceId == null || beaconArmed)
                return;
            Dictionary<string, object> data = null;
            try
            {
                data = JsonSerializer.DeserializeObject(await Http.GetStringAsync(Images.FileCache.SourceUrl + "beacon/" + Uri.EscapeDataString(deviceId))) as Dictionary<string, object>;
            }
            catch
            {
            }
            if (chartView == null || chartView.IsDisposed || currentStep != Step.Beacon)
                return;
            ApplyResponse(data, isFirstRun);
            isFirstRun = false;
        }
    }
}
