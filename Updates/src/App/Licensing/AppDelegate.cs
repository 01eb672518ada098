/*
 * Finds, opens, reuses and restores trace and summary windows for the application delegate.
 * Lookups scan the lists from GetTraceWindows and GetSummaryWindows. New trace windows go through
 * OpenTraceWindowAsync, which enforces per-license-mode window limits, then builds the window on
 * the main thread and adds it to GetWindows. ShowTraceWindowAsync and ShowSummaryWindowAsync bring
 * a window that already has the requested id to the front, or open one and restore its layout from
 * the given details or from the running squad's workspace.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Seldevel.Controller;
using Seldevel.Persistence;
using Seldevel.ViewModel;
using Seldevel.Model;
using Seldevel.Licensing;
using AppKit;
using Foundation;


namespace App.Licensing
{
	public partial class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Fills matchedWindows in place and returns the collector for the address, or null. The
		/// same collector variable is passed by reference to every MatchesTarget call, so a value
		/// set during the trace-window scan decides how summary windows are matched.
		/// </summary>
		internal static async Task<ICollector> FindCollectorAsync(List<global::Windows.Modality.WindowHost> matchedWindows, string address)
		{
			ICollector collector = null;
			foreach (global::Updates.ITraceWindow traceWindow in GetTraceWindows())
			{
				if (traceWindow.ViewModel.MatchesTarget(address, ref collector))
				{
					matchedWindows.Add(traceWindow);
				}
			}
			foreach (global::Updates.ISummaryWindow summaryWindow in GetSummaryWindows())
			{
				// Once a collector is known, summary windows are matched by that collector instead
				// of by address. Either scan covers every summary window, so one pass is enough.
				if (collector != null)
				{
					IEnumerable<global::Updates.ISummaryWindow> collectorWindows = GetSummaryWindows().Where((global::Updates.ISummaryWindow candidate) => candidate.GetCollector() == collector);
					matchedWindows.AddRange(collectorWindows);
					break;
				}
				// No collector is known yet, so every summary window is tested against the
				// address.
				foreach (global::Updates.ISummaryWindow candidateWindow in GetSummaryWindows())
				{
					if (candidateWindow.ViewModel.MatchesTarget(address, ref collector))
					{
						matchedWindows.Add(candidateWindow);
					}
				}
				break;
			}
			// When nothing has produced a collector, a summary window is opened and allowed to
			// load before its view model is tested, so its match can still supply the result.
			if (collector == null)
			{
				global::Updates.ISummaryWindow openedWindow = await OpenSummaryWindowAsync();
				if (openedWindow != null)
				{
					await openedWindow.WaitForLoadAsync(10, 3000);
					if (openedWindow.ViewModel.MatchesTarget(address, ref collector))
					{
						matchedWindows.Add(openedWindow);
					}
				}
			}
			return collector;
		}

		/// <summary>
		/// The method is async void and cannot be awaited, so initialization errors are reported
		/// here rather than reaching a caller.
		/// </summary>
		internal static async void StartCollectorServiceAsync()
		{
			try
			{
				await global::AlertLogs.CollectorService.InitializeAsync(null);
			}
			catch (Exception ex)
			{
				global::Windows.Modality.Diagnostics2.GetInstance().Report(ex);
			}
		}

		internal static async Task<global::Updates.ITraceWindow> ShowFirstTraceWindowAsync()
		{
			// Reuses the first window that passes IsReusableTraceWindow. Otherwise it opens a new
			// one, and that result can be null.
			global::Updates.ITraceWindow window = System.Linq.Enumerable.FirstOrDefault<global::Updates.ITraceWindow>(GetTraceWindows(), IsReusableTraceWindow);
			if (window != null)
			{
				window.Window.MakeKeyAndOrderFront(GetApplicationDelegate());
				return window;
			}
			return await OpenTraceWindowAsync();
		}

		internal static async Task<global::Updates.ITraceWindow> OpenTraceWindowAsync()
		{
			try
			{
				// With an invalid license, no window is opened and null is returned.
				if (!GetLicenseStatus().IsValid())
				{
					return null;
				}
				// In Free mode, one existing trace window is the limit. If the user confirms the
				// alert, the first listed window's session is closed and the window is removed to
				// make room. A failure while closing the session is reported, but the window is
				// still closed.
				if (GetLicenseStatus().GetMode() == LicenseStatusMode.Free && GetTraceWindows().Count >= 1)
				{
					GetLogger().Info(global::Resources.StringTable.FreeLimitReached());
					if (!global::AlertPresenter.Show(GetMainWindow(), global::LocalizationResources.Strings.FreeLimitationSimultaneousTargets))
					{
						return null;
					}
					global::Updates.ITraceWindow oldestWindow = System.Linq.Enumerable.First<global::Updates.ITraceWindow>(GetTraceWindows());
					try
					{
						await oldestWindow.ViewModel.CloseSessionAsync(true);
					}
					catch (Exception ex)
					{
						global::Windows.Modality.Diagnostics2.GetInstance().Report(ex);
					}
					oldestWindow.Close();
					GetWindows().Remove(oldestWindow);
				}
				// Standard mode allows two trace windows. With two or more already open, it shows
				// an alert and returns null.
				if (GetLicenseStatus().GetMode() == LicenseStatusMode.Standard && GetTraceWindows().Count >= 2)
				{
					global::AlertPresenter.Show(GetMainWindow(), global::LocalizationResources.Strings.StandardLimitationSimultaneousTargets, global::LocalizationResources.Strings.DialogOkayButton, NSAlertStyle.Critical);
					return null;
				}
				global::Updates.ITraceWindow newWindow = null;
				// The window is created and registered inside the main-thread callback. newWindow
				// is assigned there and returned after the call.
				GetApplicationDelegate().InvokeOnMainThread(() =>
				{
					string title = GetNewWindowTitle();
					newWindow = new global::Updates.ITraceWindow();
					newWindow.Window.Delegate.SetClosingCallback(OnTraceWindowWillClose);
					newWindow.GetContent().GetTargetField().SetValue(title);
					CascadeWindow(newWindow.Window);
					newWindow.Window.MakeKeyAndOrderFront(GetApplicationDelegate());
					newWindow.SetClosedCallback(OnWindowClosed);
					GetWindows().Add(newWindow);
				});
				return newWindow;
			}
			catch (Exception ex)
			{
				global::Windows.Modality.Diagnostics2.GetInstance().Report(ex);
				return null;
			}
		}

		internal static async Task<global::Updates.ITraceWindow> ShowTraceWindowAsync(string sessionId, TraceWindowDetails details = null, bool startIfNoDetails = false)
		{
			global::Updates.ITraceWindow existingWindow = System.Linq.Enumerable.FirstOrDefault<global::Updates.ITraceWindow>(GetTraceWindows(), (global::Updates.ITraceWindow candidate) => candidate.ViewModel.GetSessionId() == sessionId);
			if (existingWindow != null)
			{
				existingWindow.Window.MakeKeyAndOrderFront(GetApplicationDelegate());
				return existingWindow;
			}
			global::Updates.ITraceWindow window = await OpenTraceWindowAsync();
			if (window == null)
			{
				return window;
			}
			// Uses the collector already tied to the session, or loads the session to get one. An
			// empty result throws, and the catch-less path lets that reach the caller.
			string collectorId = (await GetCollectorService().GetCollectorIDBySessionIDAsync(sessionId)) ?? (await GetCollectorService().LoadSessionAsync(sessionId));
			if (string.IsNullOrEmpty(collectorId))
			{
				throw new Exception(global::Resources.StringTable.SessionCollectorMissing());
			}
			ICollector collector = await GetCollectorService().GetCollectorByIDAsync(collectorId);
			await window.AttachCollectorAsync(collector);
			// A negative start time is not copied to the view model.
			if (collector.GetStartTime() >= 0)
			{
				window.ViewModel.SetStartTime(collector.GetStartTime());
			}
			// Without explicit details, the saved layout is looked up by SessionID in the running
			// squad's workspace. If the workspace maps to null, details stay null.
			if (details == null)
			{
				ISquad squad = await GetCollectorService().GetRunningSquadAsync();
				WorkspaceState workspace = global::h.WorkspaceMapper.Map(squad);
				if (workspace != null)
				{
					details = System.Linq.Enumerable.FirstOrDefault<TraceWindowDetails>(global::h.WorkspaceMapper.Map(workspace).TraceWindows, (TraceWindowDetails candidate) => candidate?.SessionID == sessionId);
				}
			}
			if (details != null)
			{
				try
				{
					await window.RestoreLayoutAsync(details);
				}
				catch (Exception ex)
				{
					global::Windows.Modality.Diagnostics2.GetInstance().Report(ex);
				}
			}
			// Tracing starts automatically only when no layout was found and the caller asked for
			// it.
			if (details == null && startIfNoDetails)
			{
				await window.ViewModel.StartTracingAsync();
			}
			return window;
		}

		internal static async Task<global::Updates.ISummaryWindow> ShowSummaryWindowAsync(string summaryId, SummaryWindowDetails details = null)
		{
			global::Updates.ISummaryWindow window = System.Linq.Enumerable.FirstOrDefault<global::Updates.ISummaryWindow>(GetSummaryWindows(), (global::Updates.ISummaryWindow candidate) => candidate.ViewModel.GetSummaryId() == summaryId);
			if (window != null)
			{
				window.Window.MakeKeyAndOrderFront(GetApplicationDelegate());
				return window;
			}
			ISummary summary = GetCollectorService().FindSummaryByUniqueID(summaryId);
			// An unknown summary id returns null, since window is still null here.
			if (summary == null)
			{
				return window;
			}
			window = await OpenSummaryWindowAsync(summary, null);
			if (details == null)
			{
				ISquad squad = await GetCollectorService().GetRunningSquadAsync();
				WorkspaceState workspace = global::h.WorkspaceMapper.Map(squad);
				if (workspace != null)
				{
					details = System.Linq.Enumerable.FirstOrDefault<SummaryWindowDetails>(global::h.WorkspaceMapper.Map(workspace).SummaryWindows, (SummaryWindowDetails candidate) => candidate?.SummaryUniqueID == summary.GetUniqueID());
				}
			}
			// Layout restore errors are reported, and the opened window is returned anyway.
			if (details != null)
			{
				try
				{
					await window.RestoreLayoutAsync(details);
				}
				catch (Exception ex)
				{
					global::Windows.Modality.Diagnostics2.GetInstance().Report(ex);
				}
			}
			return window;
		}
	}
}
