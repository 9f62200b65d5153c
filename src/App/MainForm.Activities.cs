/*
 * The activities page's helpers: list records for sample tracks, the archived count, the
 * conversion of a reading to a map point, and the sync that copies new activity files from the
 * watch into the log folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PathRangerInstaller;
using TrackControls;

namespace App
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The watch's folder of activity files.
        /// </summary>
        private const string ActivityFolder = "Activity";

        private RouteListBox.RouteItem BuildRecord(GpxTrack track, int index)
        {
            return CreateListItem(new ActionContext { Track = track }, index == 0);
        }

        /// <summary>
        /// True for an item whose track has been saved as a route.
        /// </summary>
        private bool HasRouteRequest(RouteListBox.RouteItem item)
        {
            return item.Badge == Localization.Strings.DZ();
        }

        private LatLon2 ReadingPoint(ReadingRecord reading)
        {
            return new LatLon2(reading.Latitude, reading.Longitude);
        }

        private async void RunSyncAsync()
        {
            await SyncWatchAsync();
        }

        private void OpenFolder()
        {
            Directory.CreateDirectory(LogFolder);
            try { Process.Start(LogFolder); }
            catch (Exception ex) { SetStatus(ex.Message, true); }
        }

        /// <summary>
        /// Copies the watch's activity files that the log folder lacks, then lists the folder
        /// again. The unit is remembered, so opening the page again does not sync twice.
        /// </summary>
        private async Task SyncWatchAsync()
        {
            Watch current = watch;
            if (current == null)
            {
                SetStatus(Localization.Strings.Dw(), false);
                return;
            }
            downloadPath = current.UnitId ?? current.DeviceName;
            Directory.CreateDirectory(LogFolder);
            SetStatus("Copying activities from " + DescribeDevice(current) + "…", false);
            int copied;
            try
            {
                copied = await TaskHelpers.Run(() => current.ListFiles(ActivityFolder).Count(file => !File.Exists(Path.Combine(LogFolder, file)) && current.CopyActivity(ActivityFolder, file, LogFolder)));
            }
            catch (Exception ex)
            {
                // The watch was unplugged during the copy.
                if (currentStep == Step.Activities)
                    SetStatus(ex.Message, true);
                return;
            }
            if (pageList == null || pageList.IsDisposed || currentStep != Step.Activities)
                return;
            LoadTrackFiles(copied > 0 ? string.Format("{0} new activities copied.", copied) : null);
            if (pageList.Items.Count > 0 && pageList.SelectedIndex < 0)
                pageList.SelectedIndex = 0;
        }
    }
}
