/*
 * Decides whether to tell the user about a newer release or a test-build expiry.
 * CheckForUpdatesAsync asks UpdateRequest.PostVersionCheckAsync for fresh version JSON when the
 * settings allow it, and stores the raw response and the check time in the platform settings.
 * Otherwise it reuses the cached response or a built-in default. It then shows a test-build expiry
 * dialog, a new-version dialog, or, for forced checks, an up-to-date message. BuildCheckUrl builds
 * the endpoint from the license kind, the product id and remote configuration, and VersionInfo
 * mirrors the response fields for version comparison.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

using AppKit;
using Foundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seldevel.Utils;

#pragma warning disable CA1416

namespace Updates {
	public static class UpdateChecker {
		/// <summary>
		/// Trial length of 180 days, counted from the last write time of the executing assembly's
		/// file.
		/// </summary>
		public const int TrialLengthDays = 6 * 30;

		/// <summary>
		/// True when the bundle's Info.plist entry under the build key equals the test-build
		/// marker; a missing entry gives null and so false.
		/// </summary>
		public static bool HasMatchingBundleVersion() {
			var appBuildDate = NSBundle.MainBundle.ObjectForInfoDictionary(Resources.StringTable.BundleBuildKey())?.ToString();
			return appBuildDate == Resources.StringTable.TestBuildMarker();
		}
		/// <summary>
		/// Only test builds can expire: a file last written 181 days ago is past the 180-day limit
		/// and returns true, while one written 179 days ago returns false.
		/// </summary>
		public static bool IsTrialExpired() {
			if (!HasMatchingBundleVersion()) {
				return false;
			}
			var buildDate = new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;
			var expDate = buildDate.AddDays(TrialLengthDays);
			return System.DateTime.Now > expDate;
		}

		public static async Task CheckForUpdatesAsync(PingPlotter.Mac.PlatformSettings settings, bool forceCheck) {
			var isTestBuild = UpdateChecker.HasMatchingBundleVersion();
			// Build age comes from the file's last write time, so rewriting the assembly file
			// shifts every date derived from it below.
			var buildDate = new System.IO.FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;

			if (!forceCheck) {
				// Automatic checks wait half a second first; forced checks go ahead at once.
				await Task.Delay(System.TimeSpan.FromSeconds(0.5));
			}

			// Nothing happens when notifications are set to Never, unless the check is forced or
			// this is a test build.
			if (forceCheck || settings.NotifyVersionMethod != PingPlotter.Mac.NotifyVersionMethod.Never || isTestBuild) {
				JObject versionResult = null;

				var bNeedServerCheck = false;
				// Contacts the server when the check is forced, for test builds, or when
				// notifications are on and either the last check is over 7 days old or the running
				// version differs from the one last checked.
				if (forceCheck || isTestBuild || (settings.NotifyVersionMethod != PingPlotter.Mac.NotifyVersionMethod.Never
						&& (settings.LastVersionCheckDate.AddDays(7) < DateTime.Now || c.AppInfoProvider.GetInstance().GetAppInfo().GetVersion() != settings.LastCheckedVersionNumber))) {
					try {
						var versionResults = await UpdateRequest.PostVersionCheckAsync(forceCheck);
						var versionData = JsonConvert.DeserializeObject<VersionInfo>(versionResults);

						// Parsed inside the try so that malformed or empty JSON throws here and
						// falls back to the cached result.
						versionResult = JObject.Parse(versionResults);

						settings.LastVersionCheckDate = DateTime.Now;
						settings.LastCheckedVersionNumber = c.AppInfoProvider.GetInstance().GetAppInfo().GetVersion();
						// In NextVersion mode, a version change between the cached and fresh
						// responses switches back to Normal and sets the delay one minute in the
						// past, so the notification is not held back below.
						if (settings.NotifyVersionMethod == PingPlotter.Mac.NotifyVersionMethod.NextVersion) {
							var oldVersionData = JsonConvert.DeserializeObject<VersionInfo>(settings.LastVersioncheckResults);
							if (oldVersionData.GetVersion() != versionData.GetVersion()) {
								bNeedServerCheck = true;
								settings.NotifyVersionMethod = PingPlotter.Mac.NotifyVersionMethod.Normal;
								settings.DelayVersionNotificationTill = System.DateTime.Now.AddMinutes(-1);
							}
						}
						// The raw response is cached only after the comparison, so that comparison
						// still sees the previous response.
						settings.LastVersioncheckResults = versionResults;
						App.Licensing.AppDelegate.SaveSettings();

					} catch (Exception) {//not worried if version check fails
						// Any failure here, including the empty string PostVersionCheckAsync
						// returns on error, leaves versionResult null so the cached data below is
						// used.
						versionResult = null;
					}
				}

				// Fallback order: the fresh response, then the last cached response, then the
				// built-in default JSON.
				if (versionResult == null) {
					try {
						versionResult = JObject.Parse(settings.LastVersioncheckResults);
					} catch {
						versionResult = JObject.Parse(Resources.StringTable.DefaultVersionCheckResult());
					}
				}


				// Counts as a new release when the status field equals either of the two status
				// values.
				var bIsBetaVersion = versionResult.Value<string>(Resources.StringTable.VersionStatusKey()) == Resources.StringTable.NewVersionStatus() || versionResult.Value<string>(Resources.StringTable.VersionStatusKey()) == Resources.StringTable.BetaVersionStatus();
				// Automatic checks stop here when there is no new release, except for test builds.
				if (!forceCheck && !bIsBetaVersion && !isTestBuild) {
					return;
				}

				var versionNumber = versionResult.Value<string>(Resources.StringTable.VersionNumberKey());
				var otherBuildDownloadUrl = versionResult.Value<string>(Resources.StringTable.OtherBuildDownloadUrlKey());
				var changeLog = versionResult.Value<string>(Resources.StringTable.ChangeLogKey());
				// An empty or whitespace change log is replaced by the version number.
				if (string.IsNullOrWhiteSpace(changeLog)) {
					changeLog = versionNumber;
				}
				// A product page URL from remote configuration takes precedence over the one in
				// the response.
				var pingPlotterPageUrl = c.RemoteConfig.GetConfig()?.Value<string>(Resources.StringTable.ProductPageUrlKey()) ?? versionResult.Value<string>(Resources.StringTable.ProductPageUrlKey());
				// The release timestamp is multiplied by 1000 before conversion with FromUnixTime.
				var releaseDate = (versionResult.Value<long>(Resources.StringTable.ReleaseDateKey()) * 1000).FromUnixTime();
				
				// Test builds only show the trial notice and never reach the release dialog. The
				// notice appears when the check is forced, when the trial has expired, or once the
				// build is over 90 days old. At 100 days it shows the expires text with the date
				// 180 days after the build.
				if (isTestBuild)
                {
                    var expDate = buildDate.AddDays(TrialLengthDays);
					var isExpired = System.DateTime.Now > expDate;
					var s = isExpired ? Resources.StringTable.TrialExpiredPrefix() + expDate.ToShortDateString() + Resources.StringTable.TrialExpiredSuffix() : Resources.StringTable.TrialExpiresPrefix() + expDate.ToShortDateString() + Resources.StringTable.TrialExpiresSuffix();
					if (forceCheck || isExpired || System.DateTime.Now - buildDate > System.TimeSpan.FromDays(90)) {
						new PingPlotter.Mac.NewVersionModalController(s, pingPlotterPageUrl, settings, isExpired);
                    }

                    return;
                }

				if (bIsBetaVersion) {
					// NextVersion mode stays quiet until this call detects a version change.
					if (!forceCheck && settings.NotifyVersionMethod == PingPlotter.Mac.NotifyVersionMethod.NextVersion && !bNeedServerCheck) {
						return;
					}
					// Normal mode honours a delay date that is still in the future.
					if (!forceCheck && settings.NotifyVersionMethod == PingPlotter.Mac.NotifyVersionMethod.Normal && settings.DelayVersionNotificationTill > DateTime.Now) {
						return;
					}

					// Starts true and becomes false only when t() returns false and L() gives a
					// non-default date earlier than the release date.
					var bIsUpToDate = true;
					if (!App.Licensing.AppDelegate.GetLicense().t()) {
						var expDate = App.Licensing.AppDelegate.GetLicense().L();
						if (expDate != default(DateTime) && App.Licensing.AppDelegate.GetLicense().L() < releaseDate) {
							bIsUpToDate = false;
						}
					}

					// The dialog's first argument is the version number or the other build URL,
					// depending on that flag, and the change log in free mode.
					var downloadLink = bIsUpToDate ? versionNumber : otherBuildDownloadUrl;
					if (App.Licensing.AppDelegate.GetLicense().IsFreeMode()) {
						downloadLink = changeLog;
					}

					new PingPlotter.Mac.NewVersionModalController(downloadLink, pingPlotterPageUrl, settings, false);
                } else {
					if (forceCheck) {
						// Only a forced check reports that nothing newer is available.
						await DialogService.ShowMessageAsync(App.Licensing.AppDelegate.GetMainWindow(), Resources.StringTable.UpToDateMessage(), new string[] { LocalizationResources.Strings.DialogOkayButton });
					}
				}
			}
		}
	}


	/// <summary>
	/// Json.NET maps the private fields directly by name, so renaming a field changes which JSON
	/// key it reads. Absent keys leave strings null and timestamp 0.
	/// </summary>
	[JsonObject(MemberSerialization.Fields)]
	public class VersionInfo {
		string name;
		string channel;
		string downloadUrl;
		string infoUrl;
		string summary;
		string version;
		string notes;
		string platform;
		long timestamp;

		public string GetName() { return name; }
		public void SetName(string value) { name = value; }
		public string GetChannel() { return channel; }
		public void SetChannel(string value) { channel = value; }
		public string GetDownloadUrl() { return downloadUrl; }
		public void SetDownloadUrl(string value) { downloadUrl = value; }
		public string GetInfoUrl() { return infoUrl; }
		public void SetInfoUrl(string value) { infoUrl = value; }
		public string GetSummary() { return summary; }
		public void SetSummary(string value) { summary = value; }
		public string GetVersion() { return version; }
		public void SetVersion(string value) { version = value; }
		public string GetNotes() { return notes; }
		public void SetNotes(string value) { notes = value; }
		public string GetPlatform() { return platform; }
		public void SetPlatform(string value) { platform = value; }
		public long GetTimestamp() { return timestamp; }
		public void SetTimestamp(long value) { timestamp = value; }
	}
	public class UpdateRequest {
		public static async Task<string> PostVersionCheckAsync(bool bypassCache = false) {
			// A new client is created and disposed on every call.
			using (var client = A.HttpClientFactory.Create(Resources.StringTable.VersionCheckClientName())) {
				// Stays empty when the request fails, times out or throws, and is returned as-is
				// in that case.
				var responseText = Resources.StringTable.EmptyText();
				try {
					// A configured server user name triggers HTTP Basic authentication: the
					// formatted user name and password are encoded as ASCII bytes, then Base64. A
					// missing password becomes empty text.
					if (c.RemoteConfig.GetConfig()?.Value<string>(Resources.StringTable.ServerUserNameKey()) != null) {
						// Use credentials
						var username = c.RemoteConfig.GetConfig().Value<string>(Resources.StringTable.ServerUserNameKey()) ?? Resources.StringTable.EmptyText();
						var password = c.RemoteConfig.GetConfig().Value<string>(Resources.StringTable.ServerPasswordKey()) ?? Resources.StringTable.EmptyText();
						var authValue = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(string.Format(Resources.StringTable.CredentialsFormat(), username, password)));
						client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(Resources.StringTable.BasicAuthScheme(), authValue);
					}

					var checkUrl = BuildCheckUrl(App.Licensing.AppDelegate.GetLicense(), bypassCache);
					client.DefaultRequestHeaders.UserAgent.TryParseAdd(Resources.StringTable.UserAgentPrefix() + c.AppInfoProvider.GetInstance().GetAppInfo().GetVersion() + Resources.StringTable.UserAgentSuffix());
					var reqParams = new List<KeyValuePair<string, string>>();
					reqParams.Add(new KeyValuePair<string, string>(Resources.StringTable.VersionParameterName(), c.AppInfoProvider.GetInstance().GetAppInfo().GetVersion()));

					var launchOptions = App.Licensing.LaunchOptions.GetValues();
					// Referrer, campaign and source launch options are forwarded only when
					// present.
					foreach (var param in new[] { Resources.StringTable.ReferrerParameterName(), Resources.StringTable.CampaignParameterName(), Resources.StringTable.SourceParameterName() }) {
						if (launchOptions.TryGetValue(param, out var value)) {
							reqParams.Add(new KeyValuePair<string, string>(param, value));
						}
					}

					var cts = new System.Threading.CancellationTokenSource();
					// The request is cancelled after 8 seconds, and the resulting exception is
					// swallowed by the empty catch.
					cts.CancelAfter(System.TimeSpan.FromMilliseconds(8000));
					var response = await client.PostAsync(checkUrl, new FormUrlEncodedContent(reqParams), cts.Token);

					// The body is returned whatever the HTTP status code.
					responseText = await response.Content.ReadAsStringAsync();

					return responseText;
				} catch { }
				return responseText;
			}
		}

		/// <summary>
		/// License type defaults to free. For a non-free license, h() selects subscription or paid
		/// according to c(); otherwise C() selects trial, and a license matching neither stays
		/// free.
		/// </summary>
		public static string BuildCheckUrl(Seldevel.Licensing.ILicense license, bool bypassCache = false) {
			var licenseType = Resources.StringTable.FreeLicenseType();
			if (license != null && !license.IsFreeMode()) {
				if (license.h()) {
					licenseType = license.c() == Seldevel.Licensing.LicenseStatusMode.Subscription ? Resources.StringTable.SubscriptionLicenseType() : Resources.StringTable.PaidLicenseType();
				} else if (license.C()) {
					licenseType = Resources.StringTable.TrialLicenseType();
				}
			}

			var encodedProductId = System.Uri.EscapeDataString(c.AppInfoProvider.GetInstance().GetAppInfo().GetProductId());
			var licenseServerFullPath = c.RemoteConfig.GetConfig()?.Value<string>(Resources.StringTable.LicenseServerKey()) ?? D.DefaultEndpoints.VersionCheckServer;
			// Splits at the first '?' only: a configured server of base/?k=v gives licenseServer
			// base and licenseServerQuery k=v. That query is appended after the product parameter
			// and any cache-bypass flag.
			var licenseServerSplit = licenseServerFullPath.Split(new char[] { '?' }, 2);
			var licenseServer = licenseServerSplit[0].TrimEnd('/');
			var licenseServerQuery = licenseServerSplit.Length > 1 ? licenseServerSplit[1] : Resources.StringTable.EmptyText();
			var query = Resources.StringTable.ProductQueryPrefix() + encodedProductId;
			if (bypassCache) {
				query += Resources.StringTable.BypassCacheQuery();
			}
			if (licenseServerQuery.Length > 0) {
				query += Resources.StringTable.QuerySeparator() + licenseServerQuery;
			}
			return licenseServer + Resources.StringTable.VersionCheckPath() + licenseType + Resources.StringTable.QueryStart() + query;
		}

		/// <summary>
		/// Diagnostics details are added only when enabled; an exception is logged, and the text
		/// built so far is returned.
		/// </summary>
		public static string BuildReport(D.DiagnosticsSettings diagnostics, string details) {
			var info = new System.Text.StringBuilder();
			try {
				LogInfo(Resources.StringTable.BuildReportStartMessage());
				if (diagnostics.IsEnabled()) {
					info.AppendLine(Resources.StringTable.ReportHeaderLine());
					info.AppendLine(Resources.StringTable.ReportValuePrefix() + details + Resources.StringTable.ReportValueSuffix());
					info.AppendLine(Resources.StringTable.ReportFooterLine());
				}
				info.AppendLine(Resources.StringTable.ReportSummaryLine());
				if (diagnostics.IsEnabled()) {
					info.AppendLine(Resources.StringTable.ReportDiagnosticsLine());
				}
			} catch (Exception ex) {
				LogInfo(Resources.StringTable.ReportErrorPrefix() + ex.Message);
			}
			return info.ToString();
		}
		public static void LogInfo(string message) {
			// Looks up the named logger on every call and prefixes each message.
			var logger = App.Licensing.LoggerFactory.GetLogFactory().GetLogger(Resources.StringTable.UpdatesLoggerName());
			logger.Info(Resources.StringTable.UpdatesLogPrefix() + message);
		}
	}
}
#pragma warning restore CA1416
