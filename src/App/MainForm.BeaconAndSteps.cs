/*
 * Builds and runs the live-tracking screen and the step guide around it. InitializeScreen creates
 * a button bar, four status tiles, a map and a list of recent fixes. It then either loads demo
 * data, reports a missing id, or starts a timer that refreshes the data. Every response dictionary
 * goes through ApplyResponse. That method fills the tiles, rebuilds the track and markers, sets
 * the live banner, rebuilds the fix list and retunes the timer interval. The link helpers share
 * the deviceId field and refuse to act while it is null. The rest of the file picks which steps
 * each section offers, updates navigation and paints the header, mostly keyed off
 * IsWatchSupported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Localization;
using TrackControls;
using MarkerKind = PathRangerInstaller.Field.MarkerKind;

namespace App
{
    public sealed partial class MainForm : Form
    {
        private void InitializeScreen()
        {
            // The handler object is captured by every event wired below, so it stays alive as long
            // as those subscriptions. It holds the button bar, the tile array and a reference back
            // to this form.
            var handlers = new BeaconHandlers();
            handlers.Editor = this;
            primaryButton.Visible = false;
            // Demo mode takes the id from Strings.dm() and otherwise reads it from stored
            // settings. An id that fails the pattern check becomes null, so linking and polling
            // treat it as absent rather than using a malformed value.
            deviceId = beaconArmed ? Strings.dm() : ProtectedSettings.GetValue(Strings.CL());
            if (deviceId != null && !Regex.IsMatch(deviceId, Strings.Cl()))
                deviceId = null;
            // ApplyResponse only rebuilds the track and markers while freeSpaceBytes is negative,
            // so this reset lets responses draw on the map.
            freeSpaceBytes = -1;
            isBusy = isFirstRun = true;
            handlers.Host = new ButtonBar();
            handlers.State = handlers.Host.AddItem(handlers.BuildToggleText(), handlers.Toggle, false, false, false);
            handlers.Host.AddDynamicItem(Strings.eg(), handlers.BuildItems, true);
            handlers.Host.AddItem(Strings.eH(), handlers.EnterBeacon, false, true, false);
            var top = AddLabelRow(Strings.eh(), Strings.eI(), handlers.Host);
            // The four tiles share the width with three 12-pixel gaps. For example, a 1000-pixel
            // panel gives (1000 - 36) / 4 = 241 pixels per tile, placed at x = 0, 253, 506 and
            // 759.
            var cardW = (pagePanel.Width - 36) / 4;
            tileStatus = new InfoCard { Kicker = Strings.ei() };
            tileDistance = new InfoCard { Kicker = Strings.eJ() };
            tileElevation = new InfoCard { Kicker = Strings.ej() };
            tileCount = new InfoCard { Kicker = Strings.eK() };
            // The same four tiles are stored on the handler object so the resize handler
            // subscribed below can reach them.
            handlers.Options = new[] { tileStatus, tileDistance, tileElevation, tileCount };
            for (var i = 0; i < 4; i++)
            {
                handlers.Options[i].SetBounds(i * (cardW + 12), top, cardW, 76);
                // Each tile shows placeholder text in the secondary colour until a response
                // replaces it.
                handlers.Options[i].SetContent(Strings.n(), Strings.J(), UiTheme.TextSecondary);
                pagePanel.Controls.Add(handlers.Options[i]);
            }
            pagePanel.Resize += handlers.OnBeaconResize;

            // The map and feed start 16 pixels below the 76-pixel tile row and stop 32 pixels
            // above the bottom. The map takes whatever width is left beside the 300-pixel feed
            // card and a 16-pixel gap.
            var pollAt = top + 76 + 16;
            var mapH = pagePanel.Height - pollAt - 32;
            beaconMap = CreateMap(Strings.CJ());
            beaconMap.SetBounds(0, pollAt, pagePanel.Width - 300 - 16, mapH);
            beaconMap.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            beaconMap.Engine.ViewMoved += handlers.ApplyPendingUpdate;
            // This fixed centre at zoom 13 stays in place until ApplyResponse moves the camera,
            // which it does only on the first run or while live.
            beaconMap.Engine.SetCenterZoom(new LatLon2(3.235, 101.887), 13);
            pagePanel.Controls.Add(beaconMap);
            AddLayerGroups(beaconMap, Strings.CJ());

            // The feed card keeps a fixed 300-pixel width on the right edge and stretches
            // vertically together with the map.
            var feedCard = CreatePanel(pagePanel.Width - 300, pollAt, 300, mapH);
            feedCard.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            var heading = new Label
            {
                Text = Strings.ek(),
                Font = global::App.Fonts.Tiny,
                ForeColor = UiTheme.AccentSand,
                BackColor = UiTheme.SurfaceAlt,
                AutoSize = false
            };
            heading.SetBounds(17, 14, 200, 18);
            pageList = new RouteListBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ItemHeight = 62,
                EmptyText = Strings.eL()
            };
            pageList.SetBounds(8, 38, feedCard.Width - 16, feedCard.Height - 46);
            feedCard.Controls.AddRange(new Control[] { heading, pageList });
            pageList.SelectionChanged += handlers.RefreshBeaconAsync;

            statusLabel = AddStatusLine();
            // Demo mode fills the screen once and returns before any timer is created here.
            if (beaconArmed)
            {
                LoadDemoData();
                return;
            }
            // Without a valid id there is nothing to refresh, so the status line reports it and no
            // timer starts.
            if (deviceId == null)
            {
                SetStatus(Strings.el(), false);
                return;
            }
            // Any earlier timer is disposed first, so rebuilding the screen does not leave two
            // timers firing PollBeaconAsync.
            refreshTimer?.Dispose();
            // 15 seconds is the idle interval; ApplyResponse later switches between 5000 and 15000
            // ms depending on the live flag.
            refreshTimer = new Timer { Interval = 15000 };
            refreshTimer.Tick += handlers.PollBeaconAsync;
            refreshTimer.Start();
            // Fetches once immediately instead of waiting 15 seconds for the first tick.
            RefreshFeedAsync();
        }

        private string BuildLink()
        {
            // The link is a fixed prefix plus the raw id; only the pattern check in
            // InitializeScreen keeps that id well formed.
            return Strings.eM() + deviceId;
        }

        private void OpenLink()
        {
            // Launch failures are caught and shown with the exception message instead of
            // propagating into the UI event.
            if (deviceId == null) { SetStatus(Strings.em(), true); return; }
            try { Process.Start(BuildLink()); }
            catch (Exception x) { SetStatus(Strings.eN() + x.Message, true); }
        }

        private void CopyLink()
        {
            if (deviceId == null) { SetStatus(Strings.em(), true); return; }
            // On success the status line shows the copied link; any clipboard exception falls back
            // to a fixed error text.
            try { Clipboard.SetText(BuildLink()); SetStatus(Strings.en() + BuildLink(), false); }
            catch { SetStatus(Strings.eO(), true); }
        }

        private void ShareLink()
        {
            if (deviceId == null) { SetStatus(Strings.em(), true); return; }
            // The link is appended to a message and the whole text is percent-encoded before being
            // put after a fixed prefix, so spaces or ampersands in it cannot break the outer query
            // string.
            var search = Strings.eo() + BuildLink();
            try { Process.Start(Strings.eP() + Uri.EscapeDataString(search)); }
            catch (Exception x) { SetStatus(Strings.bX() + x.Message, true); }
        }

        private static string FormatDuration(long seconds)
        {
            // There are four tiers. Values of 1 or less, including zero and negatives, give a
            // fixed text. Below 60 the seconds are shown, then whole minutes, then hours plus
            // minutes, then whole days. For example, 5400 gives 1 and 30 (5400 / 3600 = 1, 1800 /
            // 60 = 30), and 200000 gives 2 days.
            if (seconds < 60) return seconds > 1 ? String.Format(Strings.ep(), seconds) : Strings.eQ();
            if (seconds < 3600) return String.Format(Strings.eq(), seconds / 60);
            if (seconds < 86400) return String.Format(Strings.eR(), seconds / 3600, seconds % 3600 / 60);
            return String.Format(Strings.er(), seconds / 86400);
        }

        private static long GetLong(Dictionary<string, object> dictionary, string key)
        {
            object value;
            // A null dictionary, a missing key and a null value all yield 0. A value that cannot
            // be converted throws from Convert.ToInt64, and doubles are rounded, so 3.7 gives 4.
            return dictionary != null && dictionary.TryGetValue(key, out value) && value != null
                ? Convert.ToInt64(value, CultureInfo.InvariantCulture) : 0;
        }

        private static double GetDouble(Dictionary<string, object> dictionary, string key)
        {
            object value;
            // Absence yields NaN rather than 0, so callers can tell a missing reading from a real
            // zero.
            return dictionary != null && dictionary.TryGetValue(key, out value) && value != null
                ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : Double.NaN;
        }

        private static List<double[]> ParsePoints(Dictionary<string, object> data)
        {
            var points = new List<double[]>();
            object raw;
            // Each accepted entry becomes four doubles, and indexes 0 and 1 are used as latitude
            // and longitude later. Index 2 defaults to 0 and index 3 to NaN. Entries that are not
            // lists or lack two non-null leading values are skipped silently, and non-list data
            // gives an empty result.
            if (data != null && data.TryGetValue(Strings.eS(), out raw) && raw is IEnumerable list)
                foreach (var item in list)
                    if (item is IList values && values.Count >= 2 && values[0] != null && values[1] != null)
                        points.Add(new[]
                        {
                            Convert.ToDouble(values[0], CultureInfo.InvariantCulture),
                            Convert.ToDouble(values[1], CultureInfo.InvariantCulture),
                            values.Count > 2 && values[2] != null ? Convert.ToDouble(values[2], CultureInfo.InvariantCulture) : 0,
                            values.Count > 3 && values[3] != null ? Convert.ToDouble(values[3], CultureInfo.InvariantCulture) : Double.NaN
                        });
            return points;
        }

        private void ApplyResponse(Dictionary<string, object> data, bool recenter)
        {
            var g = beaconMap.Engine;
            // A null response clears the list, markers, route and banner and resets only the
            // status tile; the other three tiles keep their previous content.
            if (data == null)
            {
                tileStatus.SetContent(Strings.es(), Strings.eT(), UiTheme.TextSecondary);
                pageList.SetItems(new List<RouteListBox.RouteItem>());
                g.Markers.Clear();
                g.Routes.Clear();
                g.Banner = null;
                g.MapChanged();
                SetStatus(Strings.et() + deviceId + Strings.eU(), false);
                return;
            }

            var deviceTime = GetLong(data, Strings.eu());
            // Only an actual boolean true counts for these flags; missing keys or values of any
            // other type read as false.
            var connected = data.TryGetValue(Strings.eV(), out var rawConnected) && rawConnected is bool connectedValue && connectedValue;
            var live = data.TryGetValue(Strings.ev(), out var rawLive) && rawLive is bool liveValue && liveValue;
            var latestRaw = data.TryGetValue(Strings.eW(), out var latest) ? latest as Dictionary<string, object> : null;
            var latestTime = GetLong(latestRaw, Strings.ew());
            // Restarting the timer makes the new interval count from now: 5 s while live,
            // otherwise 15 s. The status text at the end reports the same figures.
            if (refreshTimer != null) { refreshTimer.Stop(); refreshTimer.Interval = live ? 5000 : 15000; refreshTimer.Start(); }

            var points = ParsePoints(data);
            // Live takes precedence over connected. The subtitle is the age of the latest fix
            // measured against the device time, so a device time of 1000 and a fix at 992 give 8
            // seconds.
            tileStatus.SetContent(live ? Strings.ex() : connected ? Strings.eX() : Strings.es(),
                latestTime > 0 ? FormatDuration(deviceTime - latestTime) : Strings.n(),
                live ? UiTheme.AccentRed : connected ? UiTheme.AccentGreen : UiTheme.TextSecondary);

            // The position tiles are filled only when the latest fix has a non-NaN first
            // coordinate; the second coordinate is not checked.
            if (latestRaw != null && !Double.IsNaN(GetDouble(latestRaw, Strings.eY())))
            {
                var point = new LatLon2(GetDouble(latestRaw, Strings.eY()), GetDouble(latestRaw, Strings.ey()));
                tileDistance.SetContent(CoordinateConverter.ToMgrs(point, 10), point.ToString(), Palette.Amber);
                var distance = Double.NaN;
                // The variable named distance holds a bearing. It is computed only from the last
                // two track points, and only when they are more than 3 apart, so two
                // near-identical fixes produce no heading.
                if (points.Count > 1)
                {
                    var b = points[points.Count - 2];
                    var lb = points[points.Count - 1];
                    if (CoordinateConverter.Distance(new LatLon2(b[0], b[1]), new LatLon2(lb[0], lb[1])) > 3)
                        distance = CoordinateConverter.Bearing(new LatLon2(b[0], b[1]), new LatLon2(lb[0], lb[1]));
                }
                var elevation = GetDouble(latestRaw, Strings.eZ());
                // The first line joins elevation and bearing, each replaced by placeholder text
                // when NaN; the second line gives the bearing in mils.
                tileElevation.SetContent((Double.IsNaN(elevation) ? Strings.n() : String.Format(Strings.ez(), elevation)) + (Double.IsNaN(distance) ? Strings.J() : String.Format(Strings.FA(), distance)),
                    Double.IsNaN(distance) ? Strings.J() : String.Format(Strings.Fa(), CoordinateConverter.DegreesToMils(distance)), UiTheme.TextPrimary);
                double flightKm = 0;
                // The track length is the sum of all segment distances divided by 1000; with fewer
                // than two points it stays 0.
                for (var i = 1; i < points.Count; i++) flightKm += CoordinateConverter.Distance(new LatLon2(points[i - 1][0], points[i - 1][1]), new LatLon2(points[i][0], points[i][1])) / 1000;
                // When the latest fix carries the FB key, that value is shown; otherwise the text
                // falls back to the number of track points.
                var battery = latestRaw.TryGetValue(Strings.FB(), out var level) && level != null ? String.Format(Strings.FC(), level) : String.Format(Strings.Fb(), points.Count);
                tileCount.SetContent(String.Format(Strings.Db(), flightKm), battery, UiTheme.TextPrimary);
                // Overlays are rebuilt from scratch only in this branch, so the tiles still update
                // even when the map is left untouched.
                if (freeSpaceBytes < 0)
                {
                    g.Routes.Clear();
                    g.Markers.Clear();
                    var track = points.Select(p => new LatLon2(p[0], p[1])).ToList();
                    // The route line and start marker need at least two points, but the
                    // current-position marker is added even for a single fix.
                    if (track.Count > 1)
                    {
                        g.Routes.Add(new Images.Polyline { Points = track, StrokeColor = 4278248959u, StrokeWidth = 4f });
                        g.Markers.Add(new Images.MapMarker { Location = track[0], Kind = MarkerKind.Start, Label = Strings.EC() });
                    }
                    g.Markers.Add(new Images.MapMarker { Location = point, Kind = live ? MarkerKind.BeaconSos : MarkerKind.Beacon, Label = deviceId });
                    // The camera moves only on the first run or while live. It sets centre and
                    // zoom when recenter is true or when live below zoom 15: live uses 16,
                    // otherwise max(zoom, 15), so zoom 13 becomes 15. In every other case it only
                    // pans, so live at zoom 17 without recenter keeps zoom 17.
                    if (isFirstRun || live) { if (recenter || live && g.ZoomValue < 15) g.SetCenterZoom(point, live ? 16 : Math.Max(g.ZoomValue, 15)); else g.SetCenter(point); }
                }
            }
            else
            {
                tileDistance.SetContent(Strings.n(), Strings.J(), UiTheme.TextSecondary);
                tileElevation.SetContent(Strings.n(), Strings.J(), UiTheme.TextSecondary);
                tileCount.SetContent(Strings.n(), Strings.J(), UiTheme.TextSecondary);
            }

            var liveUntil = GetLong(data, Strings.Fc());
            // The banner exists only while live. The end time is appended, converted to local
            // time, only when it is positive.
            g.Banner = live ? new Images.ContextMenu { Title = Strings.FD() + (liveUntil > 0 ? Strings.Fd() + DateTimeOffset.FromUnixTimeSeconds(liveUntil).LocalDateTime.ToString(Strings.FE(), CultureInfo.InvariantCulture) : Strings.J()), BackgroundColor = 4289724416u, HoverColor = 4294929248u, BorderColor = uint.MaxValue, IsExpanded = true } : null;
            // A single MapChanged call follows all the overlay and banner changes in this method.
            g.MapChanged();

            var items = new List<RouteListBox.RouteItem>();
            if (data.TryGetValue(Strings.Fe(), out var raw) && raw is IEnumerable list) foreach (var item in list) if (item is Dictionary<string, object> e)
            {
                var takenAt = GetLong(e, Strings.Eo());
                var receivedAt = GetLong(e, Strings.EP());
                var transmittedAt = GetLong(e, Strings.eW());
                // Only the first entry can be flagged as the current one: it needs no received
                // time, a connected device and an empty list so far.
                var beacon = receivedAt == 0 && connected && items.Count == 0;
                var markedLive = e.TryGetValue(Strings.ev(), out var rawMarked) && rawMarked is bool markedValue && markedValue;
                var moment = DateTimeOffset.FromUnixTimeSeconds(takenAt).ToLocalTime();
                // The delay uses the received time, falls back to the transmitted time, and is
                // clamped at 0. For example, 16300 seconds shows as 4 h 31 min (16300 / 3600 = 4,
                // 1900 / 60 = 31).
                var delay = Math.Max(0, (receivedAt > 0 ? receivedAt : transmittedAt) - takenAt);
                items.Add(new RouteListBox.RouteItem
                {
                    Title = moment.ToString(Strings.dA(), CultureInfo.InvariantCulture) + (beacon ? Strings.FF() : Strings.J()),
                    Subtitle = String.Format(Strings.Ff(), delay / 3600, delay % 3600 / 60, GetLong(e, Strings.FG()) / 1000.0, GetLong(e, Strings.Fg())),
                    Badge = markedLive ? Strings.Fh() : beacon ? Strings.BB() : Strings.FH(),
                    BadgeColor = markedLive ? UiTheme.AccentRed : beacon ? UiTheme.AccentGreen : UiTheme.TextMuted,
                    Tag = e
                });
            }
            pageList.SetItems(items);
            // The status line repeats the current timer interval in seconds.
            SetStatus(String.Format(Strings.FI(), deviceId, DateTime.Now, live ? 5 : 15) + (items.Count > 0 ? Strings.Fi() : Strings.J()), false);
        }

        /// <summary>
        /// Builds a response in the same shape a real refresh delivers and feeds it through
        /// ApplyResponse with recenter set. The track has 24 points on a wavy line, 15 seconds
        /// apart and ending 15 seconds before now. The first feed entry has no received time, so it
        /// becomes the flagged current entry with a delay of 5392 s, shown as 1 h 29 min. The live
        /// flag is true only when PendingMessage equals Strings.Fj().
        /// </summary>
        private void LoadDemoData()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var points = new List<object>();
            for (var i = 0; i < 24; i++)
                points.Add(new List<object> { 3.2195 + i * 0.00042 + Math.Sin(i / 3.0) * 0.00035,
                    101.863 + i * 0.00031 + Math.Cos(i / 2.5) * 0.0003,
                    (double)(now - (24 - i) * 15), 420.0 + i * 18 });
            var feed = new List<object>
            {
                new Dictionary<string, object>{ [Strings.FJ()]=3L, [Strings.Eo()]=now-5400, [Strings.eW()]=now-8, [Strings.Fg()]=24, [Strings.FG()]=2210, [Strings.ev()]=false },
                new Dictionary<string, object>{ [Strings.FJ()]=2L, [Strings.Eo()]=now-172800, [Strings.EP()]=now-172800+16300, [Strings.eW()]=now-172800+16300, [Strings.Fg()]=140, [Strings.FG()]=8420, [Strings.ev()]=false },
                new Dictionary<string, object>{ [Strings.FJ()]=1L, [Strings.Eo()]=now-345600, [Strings.EP()]=now-345600+5400, [Strings.eW()]=now-345600+5400, [Strings.Fg()]=88, [Strings.FG()]=5130, [Strings.ev()]=true }
            };
            // The latest fix copies the last track point's coordinates, so the current marker sits
            // at the end of the drawn route.
            var latest = (List<object>)points[points.Count - 1];
            ApplyResponse(new Dictionary<string, object>
            {
                [Strings.eu()] = now,
                [Strings.eV()] = true,
                [Strings.ev()] = PendingMessage == Strings.Fj(),
                [Strings.Fc()] = now - 300,
                [Strings.Fe()] = feed,
                [Strings.eS()] = points,
                [Strings.eW()] = new Dictionary<string, object>
                {
                    [Strings.eY()] = latest[0], [Strings.ey()] = latest[1], [Strings.eZ()] = 834,
                    [Strings.FB()] = 64, [Strings.ew()] = now - 8
                }
            }, true);
        }

        private bool IsWatchSupported()
        {
            // A pending message decides support on its own, by its suffix. Otherwise support needs
            // a unit id from the connected watch or from settings, a stored value under the bg
            // prefix plus that id, and an Fk value other than Bi.
            if (PendingMessage != null)
                return !PendingMessage.EndsWith(Strings.m());
            var unitId = watch?.UnitId ?? ProtectedSettings.GetValue(Strings.FK());
            return unitId != null && ProtectedSettings.GetValue(Strings.bg() + unitId) != null &&
                ProtectedSettings.GetValue(Strings.Fk() + unitId) != Strings.Bi();
        }

        private static bool IsManageStep(Step wizardStep) => wizardStep == Step.Library || wizardStep == Step.Routes
            || wizardStep == Step.Activities || wizardStep == Step.Beacon || wizardStep == Step.Pois || wizardStep == Step.Planner;

        private static bool IsNavigable(Step wizardStep) => wizardStep == Step.Welcome || IsManageStep(wizardStep) || wizardStep == Step.MyWatch;

        private void WireEvents()
        {
            // The saved section is restored before anything reads currentSection; any stored value
            // other than Fl leaves the field unchanged.
            if (ProtectedSettings.GetValue(Strings.FL()) == Strings.Fl())
                currentSection = Section.Tactical;

            brandPanel.Paint += new PaintEventHandler(this.OnBackdropPaint);
            brandPanel.Resize += this.OnBrandResized;
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 58;
            headerPanel.BackColor = Palette.Ink;
            headerPanel.Paint += new PaintEventHandler(this.PaintHeader);
            // The section bar and home button are added to the header before its resize handler is
            // attached, so LayoutHeader finds them.
            headerPanel.Controls.AddRange(new Control[] { sectionBar, homeButton });
            headerPanel.Resize += this.LayoutHeader;
            homeButton.Click += this.OnHomeClicked;
            sectionBar.AddSelectedListener(this.ShowSection);

            stepTabs.Dock = DockStyle.Top;
            stepTabs.Height = 46;
            stepTabs.AddSelectedListener(this.GoToStepIndex);
        }

        private string GetHeaderText()
        {
            if (IsManageStep(currentStep) && IsWatchSupported())
                return currentSection != Section.Tactical ? Strings.FM() : Strings.Fm();
            return Strings.ak();
        }

        private void SetSection(Section value)
        {
            currentSection = value;
            ProtectedSettings.SetValue(Strings.FL(), value == Section.Tactical ? Strings.Fl() : Strings.FN());
        }

        private Step[] GetStepsForSection(Section value)
        {
            // Without support, five steps are offered and Planner is excluded. With support, the
            // Tactical section gets three steps and the other section four, and Activities appears
            // in both.
            if (!IsWatchSupported())
                return new[] { Step.Library, Step.Routes, Step.Activities, Step.Beacon, Step.Pois };

            return value == Section.Tactical
                ? new[] { Step.Planner, Step.Pois, Step.Activities }
                : new[] { Step.Library, Step.Routes, Step.Activities, Step.Beacon };
        }

        private static string GetStepLabel(Step step)
        {
            switch (step)
            {
                case Step.Planner: return Strings.Ea();
                case Step.Library: return Strings.Cq();
                case Step.Pois: return Strings.dL();
                default: return step.ToString();
            }
        }

        private void OnStepSelected(Step value)
        {
            // When the chosen step is not in the current section, the section switches: Planner
            // and Pois go to Tactical and everything else to Trail. The history is then reset to
            // hold only Welcome.
            if (IsWatchSupported() && !GetStepsForSection(currentSection).Contains(value))
                SetSection(value == Step.Planner || value == Step.Pois ? Section.Tactical : Section.Trail);
            flow = Flow.Manage;
            stepHistory.Clear();
            stepHistory.Push(Step.Welcome);
            ShowStep(value);
        }

        private void Reset()
        {
            // Nothing is reset while installing. Otherwise running work is cancelled through the
            // token and all guide state is cleared before returning to Welcome.
            if (currentStep == Step.Installing)
                return;
            cancelSource?.Cancel();
            stepHistory.Clear();
            flow = Flow.None;
            activationPending = false;
            installPath = null;
            routeFile = null;
            selectedMap = null;
            hasPendingUnit = false;
            isInstallDone = false;
            ShowStep(Step.Welcome);
        }

        private void UpdateNavigation()
        {
            // The tab strip appears only when the step is a manage step and the flow is Manage; a
            // manage step reached any other way shows no tabs.
            var managing = IsManageStep(currentStep) && flow == Flow.Manage;
            sectionBar.Visible = currentStep == Step.Welcome || currentStep == Step.Choose || managing;
            sectionBar.Inactive = !IsWatchSupported();
            sectionBar.SelectedIndex = currentSection == Section.Tactical ? 1 : 0;
            sectionBar.Invalidate();
            homeButton.Visible = currentStep != Step.Welcome;
            if (managing)
            {
                steps = GetStepsForSection(currentSection);
                stepTabs.Labels = steps.Select(StepTitle).ToArray();
                // Array.IndexOf returns -1 when the current step is not in the section's list.
                stepTabs.SelectedIndex = Array.IndexOf(steps, currentStep);
                stepTabs.StepMode = false;
                stepTabs.UnderlineColor = IsWatchSupported() && currentSection == Section.Tactical ? Palette.Amber : UiTheme.AccentCyan;
                stepTabs.Visible = true;
            }
            else if (flow != Flow.None && flow != Flow.MyWatch && currentStep != Step.Choose && currentStep != Step.Welcome)
            {
                // In an install-style flow the steps array is emptied and the labels and index
                // come from GetFlowItems and GetStepIndex, with a progress display instead of
                // tabs.
                steps = new Step[0];
                stepTabs.Labels = GetFlowItems();
                stepTabs.SelectedIndex = GetStepIndex();
                stepTabs.StepMode = true;
                stepTabs.Visible = true;
            }
            else
            {
                stepTabs.Visible = false;
            }
            stepTabs.Invalidate();
            headerPanel.Invalidate();
            brandPanel.Invalidate();
            Text = IsWatchSupported() ? Strings.FO() : Strings.Fn();
        }

        private void PaintHeader(Graphics graphics)
        {
            var state = default(GraphicsState2);
            state.Graphics = graphics;
            // The state struct carries the Graphics object and a horizontal position. Phase starts
            // at width - 36 and is passed by reference to every DrawStepBadge call, so all badge
            // calls share it.
            UiTheme.ApplyHighQualityRendering(state.Graphics);
            state.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var logo = new Rectangle(36, 18, 44, 52);
            if (UiTheme.LogoImage != null)
                state.Graphics.DrawImage(UiTheme.LogoImage, logo);
            using (var titleFont = UiTheme.CreateSymbolFont(36f))
            using (var subtitleFont = UiTheme.CreateFontFromFamily(13f, true, FontStyle.Regular))
            {
                // The measured ink offsets are subtracted from y positions taken from the logo
                // rectangle, so the title and subtitle line up against the logo's top and bottom
                // edges.
                var titleOffset = UiTheme.MeasureInkBounds(Strings.aK(), titleFont).Item1;
                var subtitleOffset = UiTheme.MeasureInkBounds(Strings.ak(), subtitleFont).Item2;
                TextRenderer.DrawText(state.Graphics, IsWatchSupported() ? Strings.Fo() : Strings.aK(), titleFont,
                    new Point(94, logo.Top + 5 - titleOffset), UiTheme.TextPrimary, TextFormatFlags.NoPadding);
                UiTheme.DrawSpacedText(state.Graphics, Strings.ak(), subtitleFont, UiTheme.TextSecondary, 95, logo.Bottom - 1 - subtitleOffset, 3f);
            }
            using (var pen = new Pen(Color.FromArgb(30, 162, 189, 168)))
                state.Graphics.DrawLine(pen, 0, brandPanel.Height - 1, brandPanel.Width, brandPanel.Height - 1);

            var current = watch;
            string label;
            if (current != null)
            {
                // The display name falls back through model and device name to a fixed text, and
                // is upper-cased for the badge.
                var name = current.Info?.DisplayName ?? current.Model ?? current.DeviceName ?? Strings.Bl();
                label = name.ToUpperInvariant();
            }
            else
            {
                label = Strings.FP();
            }
            var id = PendingMessage != null ? Strings.dm() : ProtectedSettings.GetValue(Strings.CL());
            // The id is appended under the same rule InitializeScreen applies: only with a watch
            // present and only when the id matches the pattern.
            if (current != null && id != null && Regex.IsMatch(id, Strings.Cl()))
                label = label + Strings.cV() + id;
            state.Phase = brandPanel.Width - 36;

            var fonts = default(FontHolder);
            // One font serves all the badges and is disposed in the finally block even if drawing
            // throws.
            fonts.TextFont = UiTheme.CreateFontFromFamily(11.5f, true, FontStyle.Regular);
            try
            {
                var badgeBack = Color.FromArgb(190, 11, 29, 18);
                var badgeBorder = Color.FromArgb(60, 162, 189, 168);
                DrawStepBadge(label, UiTheme.TextSecondary, badgeBack, badgeBorder, 0, ref state, ref fonts);
                if (IsWatchSupported())
                    DrawStepBadge(Strings.Fp(), Color.FromArgb(245, 197, 66), badgeBack, Color.FromArgb(115, 245, 197, 66), 2, ref state, ref fonts);
                else
                    DrawStepBadge(Strings.FQ(), UiTheme.TextMuted, badgeBack, badgeBorder, 1, ref state, ref fonts);
                if (current != null)
                    DrawStepBadge(current.Supported ? Strings.FR() : Strings.Fq(), current.Supported ? UiTheme.AccentGreen : UiTheme.AccentYellow,
                        badgeBack, badgeBorder, 1, ref state, ref fonts);
            }
            finally
            {
                fonts.TextFont?.Dispose();
            }
        }

        /// <summary>
        /// Works on a 24-unit design grid. The frame holds the left edge in Left, the top edge in
        /// Width and the scale size / 24 in Top, and TransformPoint is given that frame. A crown
        /// polygon is drawn, then a rounded bar at grid position (5, 19), 14 by 2 units. For
        /// example, size 48 gives scale 2 and a bar 28 by 4 pixels at left + 10, top + 38.
        /// </summary>
        private static void DrawLogo(Graphics graphics, float left, float top, float size)
        {
            var frame = default(FloatTriple);
            frame.Left = left;
            frame.Width = top;
            frame.Top = size / 24f;
            var crown = new[]
            {
                TransformPoint(3f, 8f, ref frame), TransformPoint(7.5f, 11.5f, ref frame), TransformPoint(12f, 4f, ref frame),
                TransformPoint(16.5f, 11.5f, ref frame), TransformPoint(21f, 8f, ref frame), TransformPoint(19f, 18f, ref frame),
                TransformPoint(5f, 18f, ref frame)
            };
            using (var brush = new LinearGradientBrush(new RectangleF(frame.Left, frame.Width, size, size),
                Color.FromArgb(255, 224, 138), Color.FromArgb(217, 154, 30), 90f))
            {
                graphics.FillPolygon(brush, crown);
                using (var path = UiTheme.CreateRoundedRectPath(new RectangleF(frame.Left + 5f * frame.Top, frame.Width + 19f * frame.Top,
                    14f * frame.Top, 2f * frame.Top), frame.Top))
                    graphics.FillPath(brush, path);
            }
        }
    }
}
