/*
 * Drives part of the main installer form: a scripted self-test, a diagnostic log export,
 * background polling of the connected watch, a unit check and activation-code submission. The
 * self-test replaces the form's points of interest and wizard state with fixtures, walks the map,
 * route and step views, and collects one formatted log line per stage. Polling and the unit check
 * share the flags isPolling, isCheckingUnit and lastLoadFailed, and the fields watch,
 * checkedUnitId and cachedUnitId, to avoid overlapping work and repeated checks. Export and code
 * submission both finish by filling footerHeading and footerText and pushing Step.Done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using App;
using App.Images;
using PathRangerInstaller;
using Strings = Localization.Strings;

namespace App
{
	public sealed partial class MainForm : Form
	{
		/// <summary>
		/// Works on the form's live fields, so any points, state and step history are overwritten.
		/// If a stage throws, the remaining stages are skipped, the exception text is appended and
		/// the partial log is still returned. The screenshot is saved only when every stage
		/// succeeds.
		/// </summary>
		internal async Task<string> RequestCodeAsync(string shotPath)
		{
			// AppendLine receives this holder by ref, so every line accumulates in one
			// StringBuilder.
			var log = new TextBuilderHolder();
			log.Builder = new StringBuilder();
			var entry = new NamedEntry();
			try
			{
				entry.Name = ProtectedSettings.GetValue(Strings.CL()) ?? Strings.nA();
				// Fixtures: Id 1 is on the watch, queued and flagged for deletion. Id 2 is only on
				// the watch. Id 3 is on the watch and queued, with a watch name that differs from
				// its name.
				pointsOfInterest = new List<Point2>
				{
					new Point2 { Id = 1, Name = Strings.na(), WatchName = Strings.dQ(), OnWatch = true, DeleteOnWatch = true, Queued = true },
					new Point2 { Id = 2, Name = Strings.nB(), WatchName = Strings.nB(), OnWatch = true },
					new Point2 { Id = 3, Name = Strings.dr(), WatchName = Strings.dR(), OnWatch = true, Queued = true }
				};
				// Parsing summaries for ids {1,2,3}, then {2,3}, then {3} gives a shrinking watch
				// list. The log records the ordering, whether Id 1 survives, Id 3's queue state
				// and watch name, and finally whether Id 2 still counts as on the watch.
				var first = ParseWatchResponse(BuildSummary(new[] { 1, 2, 3 }, ref entry));
				AppendLine(string.Format(Strings.nb(),
					first?.Item1,
					first?.Item2,
					string.Join(Strings.IH(), GetOrderedPoints().Select(p => p.Id)),
					pointsOfInterest.Any(p => p.Id == 1),
					pointsOfInterest.First(p => p.Id == 3).Queued,
					pointsOfInterest.First(p => p.Id == 3).WatchName), ref log);

				var second = ParseWatchResponse(BuildSummary(new[] { 2, 3 }, ref entry));
				AppendLine(string.Format(Strings.nC(),
					second?.Item1,
					second?.Item2,
					string.Join(Strings.IH(), GetOrderedPoints().Select(p => p.Id)),
					pointsOfInterest.Any(p => p.Id == 1)), ref log);

				ParseWatchResponse(BuildSummary(new[] { 3 }, ref entry));
				AppendLine(string.Format(Strings.nc(), pointsOfInterest.First(p => p.Id == 2).OnWatch), ref log);

				// With stepHistory holding only Welcome, backing out of Planner returns to
				// Welcome.
				pointsOfInterest = new List<Point2>();
				State = new WizardState { autoFollow = false };
				SetSection(Section.Tactical);
				flow = Flow.Manage;
				stepHistory.Clear();
				stepHistory.Push(Step.Welcome);
				ShowStep(Step.Planner);
				AppendLine(string.Format(Strings.nD(), GetHeaderText(), string.Join(Strings.dT(), stepTabs.Labels), stepTabs.SelectedIndex, footerPanel.Visible), ref log);

				// entry carries the map into each CenterOnPoint call by ref. The code pauses 300
				// ms after the first centering.
				entry.Value = PlannerMap.Engine;
				entry.Value.SetCenterZoom(new LatLon2(3.243, 101.889), 14d);
				await Task.Delay(300);

				// Status is changed before each CenterOnPoint, and the next log line reads the
				// fields that click should affect: origin text and home point, then the choice
				// list, then the via box and whether Add and Solve can run.
				State.status = Strings.Eo();
				CenterOnPoint(new LatLon2(3.2318, 101.8738), ref entry);
				AppendLine(string.Format(Strings.nd(), StartBox.Text, State.homePoint, State.status), ref log);

				State.status = Strings.EQ();
				CenterOnPoint(new LatLon2(3.244, 101.889), ref entry);
				CenterOnPoint(new LatLon2(3.253, 101.904), ref entry);
				AppendLine(string.Format(Strings.nE(), State.stops.Count, string.Join(Strings.KS(), State.stops.Select(DelegateCache.Holder.StopLabel))), ref log);

				State.status = Strings.EP();
				CenterOnPoint(new LatLon2(3.25487, 101.90538), ref entry);
				AppendLine(string.Format(Strings.ne(), ViaBox.Text, AddCommand.Enabled, SolveCommand.Enabled), ref log);

				await RefreshMapAsync();
				AppendLine(Strings.nF() + string.Join(Strings.KS(), State.stops.Select(DelegateCache.Holder.StopPoint)) + Strings.nf(), ref log);

				await ReloadAsync();
				// Segment lengths are summed and divided by 1000, so the log shows kilometres.
				AppendLine(string.Format(Strings.nG(),
					State.legs?.Count,
					State.legs?.Sum(new Func<RouteSummary, double>(DelegateCache.Holder.SummaryLength)) / 1000,
					State.targetDistance,
					UndoCommand.Enabled,
					StatusLine.Text), ref log);

				BeginSegmentEdit(1);
				var from = BuildRoutePoints()[1];
				var to = BuildRoutePoints()[2];
				// The probe sits at the midpoint of route points 1 and 2, moved 0.002 north. For
				// example, latitudes 3.244 and 3.254 give 3.251.
				CenterOnPoint(new LatLon2((from.Latitude + to.Latitude) / 2d + 0.002, (from.Longitude + to.Longitude) / 2d), ref entry);
				AppendLine(string.Format(Strings.ng(), entry.Value.HoverPoint?.Latitude, entry.Value.HoverSegment), ref log);
				FinishSegmentEdit(true);
				AppendLine(string.Format(Strings.nH(), State.legs[1].IsRoundTrip, State.legs[1].TotalLength() / 1000d), ref log);

				// After locking, a reload shows whether segment 1 keeps its round-trip flag.
				State.isLocked = true;
				await ReloadAsync();
				AppendLine(string.Format(Strings.nh(), State.legs[1].IsRoundTrip, State.legs.Count(DelegateCache.Holder.IsRoundTrip)), ref log);

				// Writes UTF-8 without a byte-order mark to a temp subfolder, then reads the file
				// back so the log compares name, point count, kilometres, markers and elevation.
				// loadError is not logged.
				string gpx = BuildExport(Strings.nI());
				string gpxPath = Path.Combine(Path.GetTempPath(), Strings.A(), Strings.ni());
				Directory.CreateDirectory(Path.GetDirectoryName(gpxPath));
				File.WriteAllText(gpxPath, gpx, new UTF8Encoding(false));
				string loadError;
				GpxTrack2 track = GpxTrack2.LoadFile(gpxPath, out loadError);
				AppendLine(string.Format(Strings.nJ(),
					track.Name,
					track.Points.Count,
					track.TotalDistance / 1000d,
					string.Join(Strings.KS(), track.Markers.Select(DelegateCache.Holder.WaypointLabel)),
					track.HasElevation), ref log);

				// Docks once expanded and once collapsed. This records whether the map host is
				// parented to the form when expanded and moved elsewhere when collapsed.
				entry.Value.MarkerPanelCollapsed = true;
				DockToClient(PlannerMap);
				bool docked = PlannerMap.Parent == this;
				entry.Value.MarkerPanelCollapsed = false;
				DockToClient(PlannerMap);
				AppendLine(string.Format(Strings.nj(), docked, PlannerMap.Parent != this), ref log);

				OnStepSelected(Step.Pois);
				AppendLine(string.Format(Strings.nK(), currentStep, GetHeaderText()), ref log);
				SetSection(Section.Trail);
				OnStepSelected(Step.Beacon);
				AppendLine(string.Format(Strings.nk(), currentStep, GetHeaderText(), string.Join(Strings.dT(), stepTabs.Labels)), ref log);
				OnStepSelected(Step.Planner);
				AppendLine(string.Format(Strings.nL(), State.stops.Count, State.legs?.Count, currentSection), ref log);

				// Waits 4 s before drawing the whole form; the bitmap is disposed after saving.
				await Task.Delay(4000);
				using (var shot = new Bitmap(Width, Height))
				{
					DrawToBitmap(shot, new Rectangle(0, 0, Width, Height));
					shot.Save(shotPath);
				}
			}
			catch (Exception ex)
			{
				AppendLine(Strings.Ik() + ex, ref log);
			}
			return log.Builder.ToString();
		}

		/// <summary>
		/// Creates a desktop folder named from a prefix plus the current time, then runs
		/// copier.ReadLog in the background. If no result and no exception message exist, a
		/// fallback text fills the footer. Every path ends on Step.Done.
		/// </summary>
		private async Task ExportDiagnosticsAsync()
		{
			var copier = new LogCopier();
			copier.Owner = this;
			primaryButton.Enabled = false;
			copier.LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Strings.nl() + DateTime.Now.ToString(Strings.Iv()));
			Directory.CreateDirectory(copier.LogFile);
			string result = null;
			footerHeading = Strings.nM();
			footerText = null;
			try
			{
				result = await TaskHelpers.Run(new Func<string>(copier.ReadLog));
			}
			catch (Exception ex)
			{
				footerText = Strings.nm() + ex.Message;
			}
			if (result != null)
			{
				footerText = Strings.nN() + result;
				try
				{
					// The folder path is wrapped in Strings.mh() on both sides. A failure to start
					// the process is ignored, so the export still completes.
					Process.Start(Strings.nn(), Strings.mh() + copier.LogFile + Strings.mh());
				}
				catch
				{
				}
			}
			else if (footerText == null)
			{
				footerText = Strings.nO();
			}
			PushStep(Step.Done);
		}

		private async Task PollWatchAsync()
		{
			// Skips when a poll is already running, during installation, after a failed load or
			// while a unit check runs.
			if (isPolling || currentStep == Step.Installing || lastLoadFailed || isCheckingUnit)
			{
				return;
			}
			isPolling = true;
			try
			{
				try
				{
					// A detection still running from an earlier poll is awaited again rather than
					// started twice.
					if (detectTask == null || detectTask.IsCompleted)
					{
						detectTask = TaskHelpers.Run(new Func<Watch>(DelegateCache.Holder.CurrentWatchChecked));
					}
					Task<Watch> watchTask = detectTask;
					// After 25 s without an answer, records the problem, refreshes the visible
					// step and returns. The pending detectTask is reused by the next poll.
					if (await Task.WhenAny(watchTask, Task.Delay(25000)) != watchTask)
					{
						Watch.LastProblem = Strings.no();
						if (currentStep == Step.Welcome && hostCard != null && !hostCard.IsDisposed)
						{
							hostCard.Eyebrow = DescribeDevice();
							hostCard.Invalidate();
						}
						if (currentStep == Step.Connect)
						{
							RefreshConnectStatus();
						}
						if (scanView != null)
						{
							UpdateBootState();
						}
						return;
					}
					Watch detected = watchTask.Result;
					// The second term catches presence changes the first misses. For example, no
					// previous watch and a detected watch with a null UnitId make the first term
					// false but the second true.
					bool changed = detected?.UnitId != watch?.UnitId || (detected == null) != (watch == null);
					watch = detected;
					if (detected?.UnitId != null && ProtectedSettings.GetValue(Strings.FK()) != detected.UnitId)
					{
						ProtectedSettings.SetValue(Strings.FK(), detected.UnitId);
					}
					if (currentStep == Step.Library && storageView != null && !storageView.IsDisposed && mapList != null && !BuildStorageLines().SequenceEqual(storageView.StorageLines))
					{
						RefreshFileList();
					}
					if (changed)
					{
						if (currentStep == Step.Welcome)
						{
							ShowStep(currentStep);
						}
						else
						{
							UpdateNavigation();
						}
					}
					if (currentStep == Step.Connect)
					{
						RefreshConnectStatus();
					}
					// Neither call is awaited. Each fires only for a supported watch whose id
					// differs from cachedUnitId or checkedUnitId respectively.
					if (detected != null && detected.Supported && detected.HasApp && detected.UnitId != null && detected.UnitId != cachedUnitId && !lastLoadFailed)
					{
						ScanForUnitsAsync();
					}
					if (detected != null && detected.Supported && detected.UnitId != null && detected.UnitId != checkedUnitId && !isCheckingUnit && !lastLoadFailed)
					{
						LocateAsync();
					}
					bool needsApp = detected != null && detected.Supported && !detected.HasApp;
					// Welcome is rebuilt only when the need-install state flips; otherwise only
					// the card text and status bar refresh.
					if (currentStep == Step.Welcome && needsApp != needsInstall)
					{
						ShowStep(Step.Welcome);
					}
					else if (currentStep == Step.Welcome && hostCard != null && !hostCard.IsDisposed)
					{
						hostCard.Eyebrow = DescribeDevice();
						UpdateStatusBar();
						hostCard.Invalidate();
					}
					if (scanView != null)
					{
						UpdateBootState();
					}
				}
				catch
				{
				}
			}
			finally
			{
				isPolling = false;
			}
		}

		/// <summary>
		/// The unit id is read before the await, so the result is keyed to the watch present when
		/// the check began. checkedUnitId is set even for a null result, which stops polling from
		/// retrying the same unit.
		/// </summary>
		private async Task LocateAsync()
		{
			isCheckingUnit = true;
			try
			{
				try
				{
					string unitId = watch?.UnitId;
					Watch.FreeResult result = await TaskHelpers.Run(new Func<Watch.FreeResult>(DelegateCache.Holder.ReadWatchFree));
					checkedUnitId = unitId;
					PendingLoad = result == null ? null : new WatchSelection { Key = unitId, Source = result };
					if (PendingLoad != null && currentStep == Step.Welcome)
					{
						ShowStep(Step.Welcome);
					}
					if (scanView != null)
					{
						UpdateBootState();
					}
				}
				catch
				{
				}
			}
			finally
			{
				isCheckingUnit = false;
			}
		}

		private async void SubmitRegisterCodeAsync()
		{
			// Trimming and upper-casing first means the user's letter case and surrounding spaces
			// do not affect the pattern match.
			string code = registerCodeBox.Text.Trim().ToUpperInvariant();
			if (!Regex.IsMatch(code, Strings.Cl()))
			{
				registerStatus.Text = Strings.Ds();
				return;
			}
			primaryButton.Enabled = false;
			registerStatus.ForeColor = UiTheme.TextSecondary;
			registerStatus.Text = Strings.Nv();
			try
			{
				// The upload's return value is posted together with the code. The code is stored
				// under Strings.CL() only after both calls succeed, and the self-test reads that
				// same key.
				string result = await RemoteDataService.UploadResultAsync(routeFile, lastLoadError);
				await RemoteDataService.PostRpcAsync(result, code);
				ProtectedSettings.SetValue(Strings.CL(), code);
				footerHeading = Strings.nP();
				footerText = Strings.mh() + routeFile.Name + Strings.NW() + code + Strings.np() + result;
				PushStep(Step.Done);
			}
			catch (Exception ex)
			{
				registerStatus.ForeColor = UiTheme.AccentRed;
				registerStatus.Text = Strings.NX() + ex.Message;
				// Only the failure path re-enables the primary button, so the user can try again.
				primaryButton.Enabled = true;
			}
		}
	}
}
