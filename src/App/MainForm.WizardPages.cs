/*
 * Lays out and drives the pages of the setup wizard form: the file drop header, the requirements
 * page with its code entry, and the file info page. It also routes a start-up name to a screen
 * with demo data and accepts a dropped route or package file. Navigation works through the shared
 * fields flow, stepHistory and currentStep: each entry point sets the flow and pushes the steps
 * that Back should return to, then calls ShowStep. Results from background tasks reach the form
 * through small handler objects that InvokeOnUi queues on the UI thread. Static helpers write or
 * build sample tracks for demos.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Localization;

namespace App
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Built once per process; Environment.NewLine gives the platform line break, so this is
        /// two line breaks in a row.
        /// </summary>
        private static readonly string DoubleNewLine = string.Concat(Environment.NewLine, Environment.NewLine);
        private static readonly string[] featureCodes = new[]
        {
            Strings.Hw(), Strings.HX(), Strings.Hx(), Strings.HY(), Strings.Hy(), Strings.aK(), Strings.HZ(), Strings.Hz(),
        };
        // Display name, key and body colour (ARGB) of each theme.
        private static readonly (string Name, string Key, uint Color)[] ThemeColors = new[]
        {
            (Strings.Cg(), Strings.dL(), 4294946816u),
            (Strings.CI(), Strings.hA(), 4289956095u),
            (Strings.CH(), Strings.CK(), 4278248959u),
            (Strings.CJ(), Strings.ha(), 4294472704u),
            (Strings.Ci(), Strings.hB(), 4281979498u),
        };
        /// <summary>
        /// Root folder under the user's local application data; the cache and log folders below are
        /// built from it, so changing it moves both.
        /// </summary>
        private static readonly string AppDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Strings.A());
        private static readonly string CacheFolder = Path.Combine(AppDataFolder, Strings.CI());
        /// <summary>
        /// One serializer instance shared by the whole form.
        /// </summary>
        private static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();
        private static readonly string LogFolder = Path.Combine(AppDataFolder, Strings.Ci());
        /// <summary>
        /// Measured once when the type is first used, with NoPadding, so the value is the bare text
        /// width in the footnote font and is not updated if that font changes later.
        /// </summary>
        private static readonly int CopyrightWidth = TextRenderer.MeasureText(
            Strings.al(), global::App.Fonts.Footnote, Size.Empty, TextFormatFlags.NoPadding).Width;
        /// <summary>
        /// Invariant culture, so numbers format the same on every machine locale.
        /// </summary>
        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

        /// <summary>
        /// Builds the first page: a clickable drop area 170 px tall across the full content width,
        /// and a summary label below it at y = 186. The primary button is enabled only when routeFile is
        /// already set, and the summary shows that file's description or an empty text.
        /// </summary>
        private void BuildHeader()
        {
            var drop = new EmptyStatePanel();
            drop.Owner = this;
            SetTitles(Strings.Gi(), Strings.HF());
            // Enabled only once a file has loaded, so the user cannot go on with no file.
            primaryButton.Enabled = routeFile != null;
            drop.Panel = new Panel
            {
                BackColor = UiTheme.SurfaceAlt,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            // Width is taken from pagePanel at build time; the Right anchor then keeps it
            // stretched as the form resizes.
            drop.Panel.SetBounds(0, 0, pagePanel.Width, 170);
            drop.Panel.Paint += drop.OnPaint;
            summaryLabel = CreateLabel(routeFile == null ? Strings.J() : DescribeFile(routeFile), UiTheme.TextMuted, 10.5f);
            summaryLabel.SetBounds(2, 186, pagePanel.Width, 90);
            pagePanel.Controls.AddRange(new Control[] { drop.Panel, summaryLabel });
            drop.Panel.Click += drop.OnClick;
        }

        /// <summary>
        /// Loads a route file into routeFile and shows its summary. GpxTrack2.LoadFile also
        /// reports a non-fatal message through lastLoadError. Any exception clears routeFile,
        /// turns the label red with the error message and disables the primary button, so a failed load
        /// never leaves an earlier file selected.
        /// </summary>
        private void LoadFile(string path)
        {
            try
            {
                routeFile = GpxTrack2.LoadFile(path, out lastLoadError);
                summaryLabel.ForeColor = UiTheme.TextMuted;
                summaryLabel.Text = DescribeFile(routeFile);
                primaryButton.Enabled = true;
            }
            catch (Exception ex)
            {
                routeFile = null;
                summaryLabel.ForeColor = UiTheme.AccentRed;
                summaryLabel.Text = Strings.Hf() + ex.Message;
                primaryButton.Enabled = false;
            }
        }

        /// <summary>
        /// Builds the summary text. TotalDistance is divided by 1000, so 12345 becomes 12.345 in
        /// the format. Ascent and descent are added only when the file has elevation; otherwise a
        /// fixed suffix is used.
        /// </summary>
        private static string DescribeFile(GpxTrack2 file)
        {
            return string.Format(Strings.HG(), file.Name, file.TotalDistance / 1000d, file.Points.Count, file.Markers.Count)
                + (file.HasElevation ? string.Format(Strings.HH(), file.TotalAscent, file.TotalDescent) : Strings.Hg());
        }

        /// <summary>
        /// Builds the requirements page. The code box is filled from ProtectedSettings, or with an
        /// empty text when nothing is stored, and submitting it runs SubmitRegisterCodeAsync. CreatePanel
        /// has already placed the box on pagePanel, so only its children are added here.
        /// </summary>
        private void BuildRequirementsPage()
        {
            SetTitles(Strings.Hh(), Strings.HI());
            primaryButton.Text = Strings.Hi();

            Panel box = CreatePanel(0, 0, pagePanel.Width, 210);
            Label label = CreateLabel(Strings.HJ(), UiTheme.TextMuted, 10.5f);
            label.BackColor = UiTheme.SurfaceAlt;
            label.SetBounds(20, 18, box.Width - 40, 48);
            registerCodeBox = new CodeEntryBox(6, 0);
            registerCodeBox.SetBounds(20, 82, registerCodeBox.FitWidth(260), 46);
            registerCodeBox.Text = ProtectedSettings.GetValue(Strings.CL()) ?? Strings.J();
            registerCodeBox.Submitted += SubmitRegisterCodeAsync;
            registerStatus = CreateLabel(Strings.J(), UiTheme.AccentRed, 10f);
            registerStatus.BackColor = UiTheme.SurfaceAlt;
            registerStatus.SetBounds(20, 146, box.Width - 40, 44);

            box.Controls.AddRange(new Control[] { label, registerCodeBox, registerStatus });
            // Focus goes to the entry box so the user can type at once.
            registerCodeBox.Select();
        }

        /// <summary>
        /// Shows the pending footer heading and text as a page with a drawn marker. When an
        /// activation is pending and the heading still holds its default, the heading is rebuilt
        /// around the unit label, with a separate wording when there is none.
        /// </summary>
        private void BuildFileInfoPage()
        {
            string unitLabel = GetUnitLabel();
            if (activationPending && footerHeading == Strings.HC())
            {
                footerHeading = string.IsNullOrEmpty(unitLabel) ? Strings.Hk() : Strings.Hj() + unitLabel + Strings.HK();
            }
            // An empty heading falls back to a default title.
            SetTitles(footerHeading.Length > 0 ? footerHeading : Strings.ec(), Strings.J());
            primaryButton.Text = Strings.HL();

            Panel box = CreatePanel(0, 0, pagePanel.Width, 250);
            Panel picture = new Panel { BackColor = UiTheme.SurfaceAlt };
            picture.SetBounds(20, 22, 56, 56);
            picture.Paint += DelegateCache.Holder.OnPaintMarker;
            Label head = CreateLabel(footerText, UiTheme.TextMuted, 10.5f);
            head.BackColor = UiTheme.SurfaceAlt;
            head.SetBounds(96, 24, box.Width - 122, 212);
            box.Controls.AddRange(new Control[] { picture, head });
            // Both values are read before this point and then cleared, so each message shows only
            // once and the next visit starts blank.
            footerText = Strings.J();
            footerHeading = Strings.J();
        }

        // Opens the screen named by a start-up route (demo mode).
        private void RouteByName(string route)
        {
            watch = PathRangerInstaller.Watch.Demo();
            // Drops the last four characters when the route ends with that suffix, unless the
            // route is the suffix itself; the branches below compare the shortened name.
            string name = route.EndsWith(Strings.m()) && route != Strings.m() ? route.Substring(0, route.Length - 4) : route;
            // Names with this prefix open the welcome step and hand the whole name to ApplyMode.
            if (name.StartsWith(Strings.CC()))
            {
                ShowStep(Step.Welcome);
                ApplyMode(name);
                return;
            }

            if (name == Strings.Hl())
            {
                flow = Flow.None;
                ShowStep(Step.Welcome);
            }
            else if (name == Strings.Hm())
            {
                flow = Flow.None;
                // Each Push records a step that Back returns to, so a screen opened directly still
                // has a sensible back path.
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Choose);
            }
            else if (name == Strings.Eb())
            {
                SetSection(Section.Tactical);
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                ImportAsync();
            }
            else if (name == Strings.Hq())
            {
                SetSection(Section.Tactical);
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                ImportAsync();
                // Same as the branch above, and also passes true to the map engine when a map host
                // exists.
                PlannerMap?.Engine.SetSettingsOpen(true);
            }
            else if (name == Strings.HR())
            {
                SetSection(Section.Trail);
                OnStepSelected(Step.Library);
            }
            else if (name == Strings.Hn())
            {
                SetSection(Section.Tactical);
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Pois);
                // Demo points are seeded only when the demo watch is supported.
                if (IsWatchSupported())
                {
                    SeedDemoPoints();
                }
            }
            else if (name == Strings.HO())
            {
                flow = Flow.Install;
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Connect);
            }
            else if (name == Strings.Ho())
            {
                flow = Flow.Install;
                activationPending = true;
                connectionPending = true;
                // History is cleared here, so Back has nowhere to go from the onboarding step.
                stepHistory.Clear();
                ShowStep(Step.Onboard);
            }
            else if (name == Strings.Hr())
            {
                flow = Flow.Install;
                activationPending = true;
                connectionPending = true;
                stepHistory.Push(Step.Onboard);
                ShowStep(Step.Connect);
            }
            else if (name == Strings.HS())
            {
                flow = Flow.Install;
                activationPending = true;
                connectionPending = true;
                stepHistory.Push(Step.Onboard);
                stepHistory.Push(Step.Connect);
                ShowStep(Step.Licence);
            }
            else if (name == Strings.HT())
            {
                flow = Flow.Install;
                activationPending = true;
                connectionPending = false;
                // Sets up the finished state: activation pending, no connection pending and an
                // exit request, with the footer refreshed before the Done step shows.
                exitRequested = true;
                deviceLabel = Strings.C();
                UpdateFooterDetails();
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Done);
            }
            else if (name == Strings.Ht())
            {
                flow = Flow.None;
                ShowStep(Step.Welcome);
            }
            else if (name == Strings.HN() || name == Strings.Hu())
            {
                // Sets up preview data and caches the demo unit id and version strings before a
                // screen is chosen.
                watch.HasAppForPreview();
                latestVersion = Strings.HV();
                cachedUnitId = watch.UnitId;
                cachedVersion = Strings.Hv();
                // Compares the full route, not the shortened name. A route without the suffix goes
                // to the welcome step; the same name with the suffix opens My Watch.
                if (route == Strings.HN())
                {
                    flow = Flow.None;
                    ShowStep(Step.Welcome);
                    return;
                }
                flow = Flow.MyWatch;
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.MyWatch);
            }
            else if (name == Strings.HU())
            {
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Library);
            }
            else if (name == Strings.HP())
            {
                flow = Flow.MyWatch;
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.MyWatch);
            }
            else if (name == Strings.CI())
            {
                SetSection(Section.Trail);
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Routes);
            }
            else if (name == Strings.Hp())
            {
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Library);
            }
            else if (name == Strings.CJ())
            {
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                beaconArmed = true;
                ShowStep(Step.Beacon);
            }
            else if (name == Strings.m())
            {
                // Queues a load for the demo unit with a fixed free source, then shows the welcome
                // step; the queued load is handled later.
                PendingLoad = new WatchSelection
                {
                    Key = watch.UnitId,
                    Source = new PathRangerInstaller.Watch.FreeResult { Source = Strings.CF(), Label = Strings.dm() },
                };
                flow = Flow.None;
                ShowStep(Step.Welcome);
            }
            else if (name == Strings.Ci())
            {
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                activitiesShown = true;
                ShowStep(Step.Activities);
            }
            else if (name == Strings.Cg())
            {
                flow = Flow.Manage;
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Pois);
                SeedDemoPoints();
            }
            else if (name == Strings.HQ())
            {
                flow = Flow.Install;
                stepHistory.Push(Step.Welcome);
                stepHistory.Push(Step.Connect);
                ShowStep(Step.Licence);
            }
            else if (name == Strings.Hs())
            {
                flow = Flow.Install;
                deviceLabel = Strings.C();
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Register);
            }
            else if (name == Strings.N())
            {
                flow = Flow.Install;
                stepHistory.Push(Step.Welcome);
                stepHistory.Push(Step.Connect);
                ShowStep(Step.ChooseMap);
            }
            else if (name == Strings.bq())
            {
                flow = Flow.Install;
                selectedMap = new PackageManifest { Label = Strings.C() };
                stepHistory.Push(Step.Welcome);
                stepHistory.Push(Step.Connect);
                stepHistory.Push(Step.ChooseMap);
                // Four steps deep: a stub map is selected and Welcome, Connect and ChooseMap are
                // pushed so Back walks through them in reverse.
                ShowStep(Step.Installing);
            }
            else if (name == Strings.HM())
            {
                flow = Flow.Install;
                deviceLabel = Strings.C();
                UpdateFooterDetails();
                stepHistory.Push(Step.Welcome);
                ShowStep(Step.Done);
            }
            else
            {
                // Unknown names open the welcome step without changing the flow.
                ShowStep(Step.Welcome);
            }
        }

        // Only a single file of a supported type is accepted as a drop.
        private static string GetDroppedFile(IDataObject data)
        {
            string[] files = data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length != 1)
            {
                return null;
            }
            string extension = Path.GetExtension(files[0]).ToLowerInvariant();
            if (extension != Strings.HW() && extension != Strings.DN())
            {
                return null;
            }
            return files[0];
        }

        /// <summary>
        /// Ignores a null path and any drop while installing. Otherwise it resets history to just
        /// Welcome. A file with the route extension opens the routes step in manage mode and
        /// imports it; any other accepted file starts the install flow with installPath set and
        /// opens Connect.
        /// </summary>
        private void HandleDroppedFile(string path)
        {
            if (path == null || currentStep == Step.Installing)
            {
                return;
            }
            stepHistory.Clear();
            stepHistory.Push(Step.Welcome);
            if (path.EndsWith(Strings.DN(), StringComparison.OrdinalIgnoreCase))
            {
                flow = Flow.Manage;
                ShowStep(Step.Routes);
                ImportFiles(new[] { path });
                return;
            }
            flow = Flow.Install;
            installPath = path;
            ShowStep(Step.Connect);
        }

        /// <summary>
        /// BeginInvoke needs a window handle, so the action is queued only while the form is alive
        /// and has a handle; otherwise it is dropped without running. The call returns at once, and
        /// the action runs later on the UI thread.
        /// </summary>
        private void InvokeOnUi(Action action)
        {
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(action);
            }
        }

        /// <summary>
        /// Labels never size themselves, so every caller must set bounds; the back colour defaults
        /// to the dark theme, which is why labels placed on surface panels reset BackColor.
        /// </summary>
        private Label CreateLabel(string text, Color color, float size, FontStyle style = FontStyle.Regular)
        {
            return new Label
            {
                Text = text,
                ForeColor = color,
                AutoSize = false,
                Font = UiTheme.CreateFont(size, style),
                BackColor = UiTheme.DarkBack,
            };
        }

        /// <summary>
        /// Creates a rounded panel, adds it to pagePanel itself and returns it, so callers must
        /// not add it again. Repainting on Resize keeps the rounded edge right at new sizes.
        /// </summary>
        private Panel CreatePanel(int x, int y, int width, int height)
        {
            var rounded = new RoundedPanel();
            rounded.Panel = new Panel
            {
                BackColor = UiTheme.SurfaceAlt,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            };
            rounded.Panel.SetBounds(x, y, width, height);
            rounded.Panel.Resize += rounded.OnPanelInvalidated;
            rounded.Panel.Paint += rounded.OnPaint;
            pagePanel.Controls.Add(rounded.Panel);
            return rounded.Panel;
        }

        private void OnScanFinished()
        {
            UpdateBootState();
        }

        /// <summary>
        /// In buy mode with a known unit, stores a value under a key made from a prefix and the
        /// unit id, so the flag is per watch. The mode is then always reset with SwitchMode(null).
        /// </summary>
        private void OpenPurchasePage()
        {
            if (scanView?.CurrentMode == ScanView.Mode.Buy)
            {
                if (watch?.UnitId != null)
                {
                    ProtectedSettings.SetValue(Strings.bn() + watch.UnitId, Strings.Bi());
                }
            }
            SwitchMode(null);
        }

        private void OnReportClicked(object sender, EventArgs e)
        {
            OpenUrl(GetReportHeader());
        }

        private void OnDiagnosticsClicked(object sender, EventArgs e)
        {
            OpenUrl(BuildDiagnosticsText());
        }

        /// <summary>
        /// The handler keeps the scan task and this form; ApplyData runs later on the UI thread
        /// through InvokeOnUi.
        /// </summary>
        private void ShowPreviewResult(Task<SecurityProbe.ScanResult> scan)
        {
            var handler = new SettingsLoadHandler();
            handler.Owner = this;
            handler.Request = scan;
            InvokeOnUi(handler.ApplyData);
        }

        private void OnBootTick(object sender, EventArgs e)
        {
            StartLicenceCheck();
        }

        private void ShowInstallResult(Task<SecurityProbe.ScanResult> scan)
        {
            var handler = new ConfigRefreshHandler();
            handler.Owner = this;
            handler.Request = scan;
            InvokeOnUi(handler.ApplyConfig);
        }

        private bool IsNotExcluded(string name)
        {
            return !excludedNames.Contains(name);
        }

        /// <summary>
        /// Zero is shown as a fixed text; any other count uses invariant digits, for example 1500
        /// gives "1500" with no group separator.
        /// </summary>
        internal static string FormatCount(int count)
        {
            if (count != 0)
            {
                return count.ToString(CultureInfo.InvariantCulture);
            }
            return Strings.hb();
        }

        /// <summary>
        /// Returns count points made by the simulator for indices 0 to count - 1 from the given
        /// origin, steps and wave. A count of 0 gives an empty list; a negative count makes
        /// Enumerable.Range throw.
        /// </summary>
        internal static List<LatLon2> BuildTrack(double originX, double originY, int count, double stepX, double stepY, double wave)
        {
            var simulator = new PathSimulator();
            simulator.OriginX = originX;
            simulator.StepX = stepX;
            simulator.Wave = wave;
            simulator.OriginY = originY;
            simulator.StepY = stepY;
            return Enumerable.Range(0, count).Select(simulator.PointAt).ToList();
        }

        private void ClearLoadedItems()
        {
            mapList = null;
            RefreshFileList();
        }

        /// <summary>
        /// Finds the first package whose Title matches, selects it and scrolls so it sits two rows
        /// below the top, with the top kept at 0 or more; for index 1 the top index is 0. Items
        /// that are not packages are skipped, and nothing changes when no title matches.
        /// </summary>
        private void RemoveItemByName(string title)
        {
            for (int i = 0; i < pageList.Items.Count; i++)
            {
                PackageManifest item = (pageList.Items[i] as global::TrackControls.RouteListBox.RouteItem)?.Tag as PackageManifest;
                if (item != null && item.Title == title)
                {
                    pageList.SelectedIndex = i;
                    pageList.TopIndex = Math.Max(0, i - 2);
                    return;
                }
            }
        }

        /// <summary>
        /// Updates the highlight helper with the selected title and its dependencies, then sets the
        /// status. For an item without dependencies and with a watch present, a newer place found
        /// for the watch's file key and free room is shown with its export size. An item with
        /// dependencies lists their display names instead; with no selection the status stays as it
        /// was.
        /// </summary>
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            PackageManifest item = GetSelectedItem<PackageManifest>();
            if (storageView != null)
            {
                storageView.SelectedKey = item != null ? item.Title : null;
                storageView.HighlightedKeys = item != null ? item.Dependencies : null;
                storageView.Invalidate();
            }
            PackageManifest latest = item == null || item.HasDependencies() || watch == null
                ? null
                : RemoteDataService.FindLatestPlace(item.Title, watch.FileKey, watch.RoomForMap);
            if (latest != null)
            {
                SetStatus(Strings.hC() + latest.Label + Strings.bz() + FormatBytes(latest.Exports[watch.FileKey].Length) + Strings.hc(), false);
                return;
            }
            if (item != null && item.HasDependencies())
            {
                SetStatus(item.Label + Strings.hD() + string.Join(Strings.hd(), item.Dependencies.Select(FindItemName)) + Strings.hE(), false);
            }
        }

        private string FindItemName(string key)
        {
            return RemoteDataService.GetDisplayName(mapList, key);
        }

        /// <summary>
        /// Same pattern as the scan overloads: the applier keeps the profile task and applies it on
        /// the UI thread.
        /// </summary>
        private void ShowPreviewResult(Task<Dictionary<string, List<PointF[]>>> profile)
        {
            var applier = new ProfileChartApplier();
            applier.Owner = this;
            applier.Task = profile;
            InvokeOnUi(applier.Apply);
        }

        private void OpenSettings()
        {
            PickAndImportFiles();
        }

        private void OpenHelp()
        {
            ShowSearchDialog();
        }

        private void OpenDetails()
        {
            RenameTrack();
        }

        private void CloseDetails()
        {
            SaveCopy();
        }

        private void DeleteSelected()
        {
            DeleteTrack();
        }

        private void OnRouteSelected(object sender, EventArgs e)
        {
            DrawRouteFromFile();
        }

        /// <summary>
        /// Delete removes the current track and F2 renames it; other keys are left alone.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                DeleteTrack();
                return;
            }
            if (e.KeyCode == Keys.F2)
            {
                RenameTrack();
            }
        }

        /// <summary>
        /// Writes a demo track file into folder.Text under name plus the route extension, in UTF-8
        /// without a byte-order mark. Each point moves by the step plus a small sine or cosine
        /// wobble, so the line is not straight. Altitude follows half a sine wave: with count 10,
        /// point 0 is at baseAltitude and point 5 at baseAltitude + altitudeRange. The folder
        /// holder is only read, not changed.
        /// </summary>
        private static void WriteTrackFile(string name, double latitude, double longitude, int count, double stepLatitude,
            double stepLongitude, double baseAltitude, double altitudeRange, ref TextHolder folder)
        {
            var gpx = new StringBuilder(Strings.he() + name + Strings.hF());
            for (int i = 0; i < count; i++)
            {
                gpx.Append(string.Format(CultureInfo.InvariantCulture, Strings.hf(),
                    latitude + i * stepLatitude + Math.Sin(i / 3d) * 0.0006,
                    longitude + i * stepLongitude + Math.Cos(i / 4d) * 0.0005,
                    baseAltitude + altitudeRange * Math.Sin(i * Math.PI / count)));
            }
            File.WriteAllText(Path.Combine(folder.Text, name + Strings.DN()), gpx.Append(Strings.hG()).ToString(), new UTF8Encoding(false));
        }

        private void ResetLayout()
        {
            ExportSelectedTrack();
        }

        private void ShowSummary()
        {
            ArchiveSelectedTrack();
        }

        private void OnTrackDoubleClick(object sender, EventArgs e)
        {
            ExportSelectedTrack();
        }

        private void OnTrackSelected(object sender, EventArgs e)
        {
            DrawSelectedTrack();
        }

        /// <summary>
        /// Builds an in-memory sample activity with a fixed file type of 4 and a start time daysAgo
        /// before now in UTC. Kilometres become metres and minutes become seconds. With pointCount
        /// 0 the route has no points.
        /// </summary>
        internal static GpxTrack BuildSampleRoute(string name, int sport, double daysAgo, double kilometres, double minutes, int pointCount, double ascent)
        {
            var route = new GpxTrack
            {
                ActivityName = name,
                Sport = sport,
                FileType = 4,
                StartTime = DateTime.UtcNow.AddDays(-daysAgo),
                Distance = kilometres * 1000d,
                Duration = minutes * 60d,
                Ascent = ascent,
            };
            // Points are spaced evenly in time: 30 minutes over 100 points puts one every 18
            // seconds. Altitude starts at 300, peaks at 300 + ascent in the middle and comes back
            // down, while latitude rises steadily and longitude sways.
            for (int i = 0; i < pointCount; i++)
            {
                route.Points.Add(new ReadingRecord
                {
                    Latitude = 3.2539 + i * 4e-05,
                    Longitude = 101.9058 + Math.Sin(i / 40d) * 0.002,
                    Altitude = 300d + ascent * Math.Sin(i * Math.PI / pointCount),
                    Timestamp = route.StartTime.Value.AddSeconds(i * minutes * 60d / pointCount),
                });
            }
            return route;
        }
    }
}
