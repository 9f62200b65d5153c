/*
 * The wizard's frame: the constructor builds the header, tab strip, content and footer panels and
 * wires their handlers; ShowStep clears the content area and builds the page of a step, while
 * PushStep and GoBack keep the Back history. The layout helpers add the title row, the list and
 * map pair and the status line that the manage pages share. The boot part polls the probe and the
 * watch on timers, so the scan checklist and the pages follow what is connected.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PathRangerInstaller;
using TrackControls;

namespace App
{
    public sealed partial class MainForm : Form
    {
        private bool isPolling;
        private bool isCheckingUnit;
        private string checkedUnitId;

        public MainForm()
        {
            Text = Localization.Strings.Fn();
            ClientSize = new Size(1180, 800);
            MinimumSize = new Size(980, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = UiTheme.DarkBack;
            ForeColor = UiTheme.TextPrimary;
            DoubleBuffered = true;
            AllowDrop = true;
            stepHistory = new Stack<Step>();
            footerHeading = footerText = Localization.Strings.J();
            footerTiles = new List<InfoCard>();
            actionControls = new List<Control>();
            actionTiles = new List<ActionCard>();
            heartbeatTimer = new Timer { Interval = 1000 };
            heartbeatTimer.Tick += OnHeartbeatTick;

            brandPanel = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Palette.Surface };
            headerPanel = new Panel();
            sectionBar = new SegmentBar { Items = new[] { Localization.Strings.FM(), Localization.Strings.Fm() } };
            homeButton = new RoundButton { Text = "Home" };
            stepTabs = new TabStrip();
            WireEvents();

            contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.DarkBack };
            titleLabel = new Label { AutoSize = false, Font = UiTheme.CreateTitleFont(26f), ForeColor = UiTheme.TextPrimary, Location = new Point(36, 22), Height = 44 };
            subtitleLabel = new Label { AutoSize = false, Font = global::App.Fonts.Body, ForeColor = UiTheme.TextSecondary, Location = new Point(36, 68), Height = 28 };
            pagePanel = new Panel { BackColor = UiTheme.DarkBack };
            contentPanel.Controls.AddRange(new Control[] { titleLabel, subtitleLabel, pagePanel });
            contentPanel.Resize += LayoutContent;
            pagePanel.ControlAdded += OnControlAdded;
            pagePanel.Resize += OnPageResized;

            footerPanel = new Panel { Dock = DockStyle.Bottom, Height = 76, BackColor = UiTheme.DarkBack };
            backButton = new RoundButton { Text = "Back" };
            primaryButton = new RoundButton { Text = "Next", IsPrimary = true };
            copyrightLabel = new Label { Text = Localization.Strings.al(), Font = global::App.Fonts.Footnote, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
            footerPanel.Controls.AddRange(new Control[] { copyrightLabel, backButton, primaryButton });
            footerPanel.Resize += LayoutFooter;
            footerPanel.Paint += PaintSeparator;
            backButton.Click += OnBackClicked;
            primaryButton.Click += OnPrimaryClickedAsync;
            primaryButton.EnabledChanged += OnPrimaryEnabledChanged;

            // Docking runs from the last control added to the first: the top panel added last sits at
            // the very top, and the fill panel, added first, takes what is left.
            Controls.AddRange(new Control[] { contentPanel, footerPanel, stepTabs, headerPanel, brandPanel });
            Shown += OnStartedAsync;
            FormClosing += OnFormClosing;
            DragEnter += (sender, e) => e.Effect = GetDroppedFile(e.Data) != null ? DragDropEffects.Copy : DragDropEffects.None;
            DragDrop += OnDragDrop;
            ShowStep(Step.Welcome);
        }

        #region Navigation

        /// <summary>
        /// Sets the step, empties the content area and builds the step's page. The titles and the
        /// footer with Back and the primary button show only on steps that are not navigated by
        /// tabs.
        /// </summary>
        private void ShowStep(Step step)
        {
            currentStep = step;
            refreshTimer?.Dispose();
            refreshTimer = null;
            // A map docked over the form belongs to the page that is left as well.
            foreach (Control control in pagePanel.Controls.Cast<Control>().Concat(Controls.OfType<global::MapUi.MapControl>()).ToList())
                control.Dispose();
            pagePanel.Controls.Clear();
            activeBody = null;
            pageList = null;
            statusLabel = null;
            hostCard = null;
            actionTiles.Clear();
            SetTitles(GetStepLabel(step), Localization.Strings.J());
            primaryButton.Text = "Next";
            primaryButton.Visible = true;
            primaryButton.Enabled = true;
            backButton.Visible = stepHistory.Count > 0;
            footerPanel.Visible = titleLabel.Visible = subtitleLabel.Visible = !IsNavigable(step);
            LayoutContent(this, EventArgs.Empty);
            switch (step)
            {
                case Step.Welcome: BuildWelcomePage(); break;
                case Step.Choose: BuildHeader(); break;
                case Step.Register: BuildRequirementsPage(); break;
                case Step.Done: BuildFileInfoPage(); break;
                case Step.Connect: BuildConnectPage(); break;
                case Step.Licence: BuildLicencePage(); break;
                case Step.ChooseMap: BuildChooseMapPage(); break;
                case Step.Installing: BuildInstallingPage(); break;
                case Step.Firmware: BuildFirmwarePage(); break;
                case Step.Onboard: BuildOnboardPage(); break;
                case Step.MyWatch: BuildMyWatchPage(); break;
                case Step.Library: BuildLibraryPage(); break;
                case Step.Routes: BuildRoutesPage(); break;
                case Step.Activities: InitializeMapView(); break;
                case Step.Beacon: InitializeScreen(); break;
                case Step.Pois: InitializePointsView(); break;
                case Step.Planner: BuildPlannerPage(); break;
            }
            UpdateNavigation();
        }

        /// <summary>
        /// Keeps the current step in the history, so Back returns to it.
        /// </summary>
        private void PushStep(Step step)
        {
            stepHistory.Push(currentStep);
            ShowStep(step);
        }

        private void GoBack()
        {
            if (stepHistory.Count > 0)
                ShowStep(stepHistory.Pop());
        }

        private void SetTitles(string title, string subtitle)
        {
            titleLabel.Text = title;
            subtitleLabel.Text = subtitle;
        }

        /// <summary>
        /// Writes the page's status line, red for errors; pages without one ignore it.
        /// </summary>
        private void SetStatus(string text, bool isError)
        {
            if (statusLabel == null || statusLabel.IsDisposed)
                return;
            statusLabel.Text = text;
            statusLabel.ForeColor = isError ? UiTheme.AccentRed : UiTheme.TextSecondary;
        }

        /// <summary>
        /// The tag of the list's selected item as T; a string asks for the path an ActionContext
        /// carries.
        /// </summary>
        private T GetSelectedItem<T>() where T : class
        {
            object tag = (pageList?.SelectedItem as RouteListBox.RouteItem)?.Tag;
            return tag as T ?? (tag as ActionContext)?.Text as T;
        }

        private Step[] GetFlowSteps()
        {
            return flow == Flow.Activate
                ? new[] { Step.Onboard, Step.Connect, Step.Licence, Step.Done }
                : new[] { Step.Connect, Step.Licence, Step.ChooseMap, Step.Installing, Step.Done };
        }

        private string[] GetFlowItems()
        {
            return GetFlowSteps().Select(GetStepLabel).ToArray();
        }

        private int GetStepIndex()
        {
            return Array.IndexOf(GetFlowSteps(), currentStep);
        }

        /// <summary>
        /// The name the user gave the watch on the onboarding page, or null.
        /// </summary>
        private string GetUnitLabel()
        {
            return ProtectedSettings.GetValue(Localization.Strings.fZ());
        }

        private string DescribeDevice()
        {
            return watch == null ? Localization.Strings.bR() : DescribeDevice(watch);
        }

        private static string FormatBytes(long bytes)
        {
            return bytes >= 1 << 30 ? string.Format(Culture, "{0:0.0} GB", bytes / (double)(1 << 30))
                : bytes >= 1 << 20 ? string.Format(Culture, "{0:0.0} MB", bytes / (double)(1 << 20))
                : string.Format(Culture, "{0} KB", bytes >> 10);
        }

        /// <summary>
        /// The app version read from the connected unit, once ScanForUnitsAsync has read it.
        /// </summary>
        private string GetLatestVersion()
        {
            return watch != null && watch.UnitId == cachedUnitId ? cachedVersion : null;
        }

        #endregion

        #region Boot

        /// <summary>
        /// Evaluates the checklist every half second while the scan view is up, so rows with a
        /// grace period move on as time passes.
        /// </summary>
        private async void RunBootSequenceAsync()
        {
            while (scanView != null && !scanView.IsDisposed && !isClosing)
            {
                UpdateBootState();
                await Task.Delay(500);
            }
        }

        /// <summary>
        /// Asks the probe again and looks for the watch, after a device change.
        /// </summary>
        private async void RefreshStatusAsync()
        {
            try { currentStatus = await Task.Run(SecurityProbe.ScanSecurityProducts); }
            catch { }
            UpdateBootState();
            await PollWatchAsync();
        }

        /// <summary>
        /// Polls the watch every three seconds for the life of the form.
        /// </summary>
        private void StartTimers()
        {
            pollTimer?.Dispose();
            pollTimer = new Timer { Interval = 3000 };
            pollTimer.Tick += async (sender, e) => await PollWatchAsync();
            pollTimer.Start();
        }

        private async void RunScanAsync()
        {
            await PollWatchAsync();
        }

        /// <summary>
        /// Reads the app version of a unit with the app, once per unit.
        /// </summary>
        private async void ScanForUnitsAsync()
        {
            Watch current = watch;
            string version = await TaskHelpers.Run(current.ReadAppVersion);
            cachedUnitId = current.UnitId;
            cachedVersion = version;
            if (scanView != null)
                UpdateBootState();
        }

        #endregion

        #region Page layout

        /// <summary>
        /// Adds a page title and subtitle on the left and the button bar on the right, and returns
        /// the y where the page's content starts.
        /// </summary>
        private int AddLabelRow(string title, string subtitle, ButtonBar bar)
        {
            Label heading = CreateLabel(title, UiTheme.TextPrimary, 18f, FontStyle.Bold);
            heading.SetBounds(0, 0, pagePanel.Width / 2, 32);
            Label caption = CreateLabel(subtitle, UiTheme.TextSecondary, 10.5f);
            caption.SetBounds(0, 34, pagePanel.Width / 2, 22);
            bar.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.SetBounds(pagePanel.Width / 2, 8, pagePanel.Width / 2, 40);
            pagePanel.Controls.AddRange(new Control[] { heading, caption, bar });
            return 68;
        }

        /// <summary>
        /// Adds the page's list on the left, listWidth wide, a map beside it showing the layer
        /// groups other than key, and the status line below both; the list becomes pageList.
        /// </summary>
        private global::MapUi.MapControl AddListAndMap(int top, string name, string key, int listWidth)
        {
            int height = pagePanel.Height - top - 32;
            pageList = new RouteListBox { ItemHeight = 62, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left };
            pageList.SetBounds(0, top, listWidth, height);
            global::MapUi.MapControl map = CreateMap(name);
            map.SetBounds(listWidth + 16, top, pagePanel.Width - listWidth - 16, height);
            map.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pagePanel.Controls.AddRange(new Control[] { pageList, map });
            AddLayerGroups(map, key);
            statusLabel = AddStatusLine();
            return map;
        }

        /// <summary>
        /// A map whose corner toggle docks it over the whole form and back into its place.
        /// </summary>
        private global::MapUi.MapControl CreateMap(string name)
        {
            var map = new global::MapUi.MapControl { Name = name };
            map.Engine.MarkerPanelToggled += () => ToggleExpanded(map);
            return map;
        }

        private void ToggleExpanded(global::MapUi.MapControl map)
        {
            if (map.Engine.MarkerPanelCollapsed)
            {
                activeBody = map.Parent;
                savedBounds = map.Bounds;
                savedAnchor = map.Anchor;
                DockToClient(map);
                return;
            }
            activeBody?.Controls.Add(map);
            map.Bounds = savedBounds;
            map.Anchor = savedAnchor;
            activeBody = null;
        }

        /// <summary>
        /// The status line along the bottom of the content area.
        /// </summary>
        private Label AddStatusLine()
        {
            Label label = CreateLabel(Localization.Strings.J(), UiTheme.TextSecondary, 10f);
            label.SetBounds(0, pagePanel.Height - 26, pagePanel.Width, 24);
            label.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pagePanel.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Lays the action tiles out in rows of up to three across the content width, below the
        /// host card.
        /// </summary>
        private void LayoutTiles()
        {
            if (actionTiles.Count == 0)
                return;
            int top = hostCard != null && !hostCard.IsDisposed ? hostCard.Bottom + 16 : 0;
            int columns = Math.Min(3, actionTiles.Count);
            int width = (pagePanel.Width - (columns - 1) * 16) / columns;
            for (int i = 0; i < actionTiles.Count; i++)
                actionTiles[i].SetBounds(i % columns * (width + 16), top + i / columns * 112, width, 96);
        }

        #endregion
    }
}
