/*
 * The home pages: Welcome with the connected watch and the ways on, the onboarding page that names
 * the watch, and My Watch with its versions and actions, including the diagnostics export that
 * copies the watch's log to a folder on the desktop.
 */
using System;
using System.Windows.Forms;
using PathRangerInstaller;

namespace App
{
    public sealed partial class MainForm : Form
    {
        private void BuildWelcomePage()
        {
            // Only a connected, supported watch without the app counts as needing an install; the
            // flag picks the card's text and lights the Install tile.
            needsInstall = watch != null && watch.Supported && !watch.HasApp;
            AddHostCard(Localization.Strings.aK(), GetUnitLabel() ?? Localization.Strings.J(), needsInstall ? "The watch app is not on this watch yet." : "Install maps, send routes and keep your points and activities.");
            AddActionTile(UiTheme.Ico.Download, "Install", "The watch app and a map", needsInstall, () => StartFlow(Flow.Install, Step.Connect));
            // ShowSection gets 1 while currentSection is Tactical and 0 otherwise.
            AddActionTile(UiTheme.Ico.Map, "Manage", "Maps, routes, activities and points", false, () => ShowSection(currentSection == Section.Tactical ? 1 : 0));
            AddActionTile(UiTheme.Ico.Watch, "My Watch", "Versions, storage and diagnostics", false, () => StartFlow(Flow.MyWatch, Step.MyWatch));
            AddActionTile(UiTheme.Ico.Shield, "Activate", "Licence a watch", false, () => OnActivate(this, EventArgs.Empty));
            AddActionTile(UiTheme.Ico.Route, "Send a route", "To a watch by its code", false, () => StartFlow(Flow.None, Step.Choose));
            LinkLabel support = new LinkLabel { Text = "Support", AutoSize = true, LinkColor = UiTheme.AccentCyan, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            support.Location = new System.Drawing.Point(pagePanel.Width - 80, pagePanel.Height - 26);
            support.LinkClicked += OnReportClicked;
            // The status line spans the page width, so it is shortened by 100 pixels to end 20
            // pixels before the Support link, which sits 80 pixels from the right edge on the same
            // bottom row.
            statusLabel = AddStatusLine();
            statusLabel.Width -= 100;
            pagePanel.Controls.Add(support);
            // Runs after the host card and all five tiles exist, since it places tiles below
            // hostCard: with a 200-pixel card, three columns give rows at y 216 and 328.
            LayoutTiles();
            // statusLabel must be set before this, or SetStatus returns without writing anything.
            UpdateStatusBar();
        }

        /// <summary>
        /// The flow is set before ShowStep, because the tab items and step index come from
        /// GetFlowSteps for the current flow.
        /// </summary>
        private void StartFlow(Flow next, Step step)
        {
            flow = next;
            // History is reset to Welcome alone, so Back from the flow's first step returns to
            // Welcome and the Back button shows, since the history is not empty.
            stepHistory.Clear();
            stepHistory.Push(Step.Welcome);
            ShowStep(step);
        }

        private void AddHostCard(string headline, string subheadline, string description)
        {
            hostCard = new HeroBanner { Eyebrow = DescribeDevice(), Headline = headline, Subheadline = subheadline, Description = description, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            // The card is 200 pixels tall; LayoutTiles starts the tiles 16 pixels below its
            // bottom.
            hostCard.SetBounds(0, 0, pagePanel.Width, 200);
            pagePanel.Controls.Add(hostCard);
        }

        private void AddActionTile(UiTheme.Ico icon, string title, string subtitle, bool active, Action action)
        {
            ActionCard tile = new ActionCard { Icon = icon, Title = title, Subtitle = subtitle, IsActive = active };
            // Tiles go into actionTiles for LayoutTiles to place; ShowStep empties that list when
            // the page is left.
            tile.Click += (sender, e) => action();
            actionTiles.Add(tile);
            pagePanel.Controls.Add(tile);
        }

        /// <summary>
        /// Welcome's status line: what is connected, and a load waiting for it.
        /// </summary>
        private void UpdateStatusBar()
        {
            Watch current = watch;
            // With no watch it shows Watch.LastProblem or the fallback text; a pending load keyed
            // to this unit adds its source; otherwise the device label. Never shown as an error.
            SetStatus(current == null ? Watch.LastProblem ?? Localization.Strings.bR()
                : PendingLoad != null && PendingLoad.Key == current.UnitId ? DescribeDevice(current) + " · " + PendingLoad.Source.Source
                : GetDeviceLabel(), false);
        }

        /// <summary>
        /// Sets the result page's default heading and a text naming the device.
        /// </summary>
        private void UpdateFooterDetails()
        {
            footerHeading = Localization.Strings.HC();
            // The explicit deviceLabel wins over the description; exitRequested only changes the
            // ending of the sentence.
            footerText = (deviceLabel ?? DescribeDevice()) + (exitRequested ? " is ready to use." : " is set up.");
        }

        private void BuildOnboardPage()
        {
            SetTitles("Name your watch", "The name shows on the watch's pages here.");
            // Prefilled with the stored name, limited to 24 characters.
            nameBox = new TextBox { Font = global::App.Fonts.Subheading, BackColor = UiTheme.SurfaceAlt, ForeColor = UiTheme.TextPrimary, MaxLength = 24, Text = GetUnitLabel() ?? Localization.Strings.J() };
            nameBox.SetBounds(0, 0, 360, 32);
            nameBox.TextChanged += OnInputChanged;
            LinkLabel later = new LinkLabel { Text = "Later", AutoSize = true, LinkColor = UiTheme.AccentCyan, Location = new System.Drawing.Point(0, 48) };
            later.LinkClicked += OnResetLinkClicked;
            pagePanel.Controls.AddRange(new Control[] { nameBox, later });
            // Called once by hand so whatever depends on the name matches the prefilled text
            // before any typing.
            OnInputChanged(nameBox, EventArgs.Empty);
        }

        private void BuildMyWatchPage()
        {
            Watch current = watch;
            // The headline falls back from the stored name to the device name to the description.
            // Unknown versions show as a dash, and storage appears only when StorageTotal is 0 or
            // more, e.g. 1610612736 free shows as 1.5 GB.
            AddHostCard(GetUnitLabel() ?? current?.DeviceName ?? DescribeDevice(), current?.UnitId ?? Localization.Strings.J(),
                string.Format("App {0} · latest {1}", GetLatestVersion() ?? "—", latestVersion ?? "—") + (current != null && current.StorageTotal >= 0 ? " · " + FormatBytes(current.StorageFree) + " free of " + FormatBytes(current.StorageTotal) : Localization.Strings.J()));
            // PushStep keeps My Watch in the history, so Back returns here.
            AddActionTile(UiTheme.Ico.Upgrade, "Watch app", "Installed and latest versions", false, () => PushStep(Step.Firmware));
            AddActionTile(UiTheme.Ico.Download, "Install", "The watch app and a map", current != null && current.Supported && !current.HasApp, () => StartFlow(Flow.Install, Step.Connect));
            // The click starts the export and does not wait for it to finish.
            AddActionTile(UiTheme.Ico.Log, "Diagnostics", "Copy the watch's log to the desktop", false, async () => await ExportDiagnosticsAsync());
            LayoutTiles();
        }

        /// <summary>
        /// Copies the watch's log into the export folder (LogFile) and returns the copy's path, or
        /// null without a watch or a log.
        /// </summary>
        private sealed class LogCopier
        {
            public MainForm Owner;
            public string LogFile;

            public string ReadLog() => Owner.watch?.CopyLog(LogFile);
        }
    }
}
