/*
 * Parameterless static methods, each returning one constant literal. Nothing is computed or
 * cached, so calls can happen in any order and equal calls give equal text. The literals are whole
 * program paths, arguments that are already quoted or combined, output keys that must match the
 * tools' exact spelling, and composite format strings whose numbered placeholders the caller's
 * arguments must fill.
 */
namespace Resources
{
    /// <summary>
    /// The app's hidden strings: each getter returns a token naming itself.
    /// </summary>
    public static class StringTable
    {
        /// <summary>
        /// Like every method here it returns a literal, and C# interns literals, so reference and
        /// value comparisons of two results agree.
        /// </summary>
        public static string FreeLimitReached() { return "StringTable.FreeLimitReached"; }
        public static string SessionCollectorMissing() { return "StringTable.SessionCollectorMissing"; }
        public static string AppCrashedMessage() { return "StringTable.AppCrashedMessage"; }
        // The macOS programs MacNetworkInterfaceLogic starts, their arguments and the marks and keys of
        // their output (a disabled service's "*", InterfaceName, Device, the system_profiler JSON keys).
        public static string Fg() { return "/usr/sbin/networksetup"; }
        /// <summary>
        /// An argument for the program Fg returns. The program prints a heading line before the
        /// services, so the first output line is not a service.
        /// </summary>
        public static string FH() { return "-listallnetworkservices"; }
        /// <summary>
        /// Also an argument for that program. It prints one block per port of Hardware Port, Device
        /// and Ethernet Address lines, so a port's device name comes from the Device line in its
        /// own block.
        /// </summary>
        public static string Fj() { return "-listallhardwareports"; }
        /// <summary>
        /// Shows the status of network connections; its service argument is assembled from Fi and
        /// DI.
        /// </summary>
        public static string FI() { return "/usr/sbin/scutil"; }
        /// <summary>
        /// Ends with an opening quote so that the service name which follows, closed by DI's quote,
        /// stays one argument even when it has spaces; a service named Work VPN becomes --nc show
        /// "Work VPN".
        /// </summary>
        public static string Fi() { return "--nc show \""; }
        public static string DI() { return "\""; }
        /// <summary>
        /// Prints system reports, one data type per request.
        /// </summary>
        public static string Fk() { return "/usr/sbin/system_profiler"; }
        /// <summary>
        /// The data type and the -json flag share one string, in the way a process argument line
        /// takes them. The JSON form is what lets Fl, FM and Fm act as object keys.
        /// </summary>
        public static string FL() { return "SPNetworkLocationDataType -json"; }
        public static string BG() { return "*"; }
        public static string FJ() { return "InterfaceName"; }
        public static string FK() { return "Device"; }
        /// <summary>
        /// JSON keys are compared with exact case, so these lowercase names must match the report's
        /// spelling letter for letter.
        /// </summary>
        public static string Fl() { return "spnetworklocation_services"; }
        public static string FM() { return "bsd_device_name"; }
        public static string Fm() { return "type"; }
        // The macOS defaults key of the dark appearance, its value, and the notification of a change.
        public static string eP() { return "AppleInterfaceStyle"; }
        /// <summary>
        /// macOS stores the key only while dark mode is on, so light mode shows up as a missing key
        /// rather than as a different value.
        /// </summary>
        public static string BD() { return "Dark"; }
        /// <summary>
        /// This notification is posted through the distributed notification center, so it comes
        /// from the system and not from the app's own notification center.
        /// </summary>
        public static string ep() { return "AppleInterfaceThemeChangedNotification"; }
        public static string aN() { return "StringTable.aN"; }
        public static string aV() { return "StringTable.aV"; }
        public static string Fh() { return "StringTable.Fh"; }
        public static string MenuArrowImageName() { return "StringTable.MenuArrowImageName"; }
        public static string RenewUrl() { return "StringTable.RenewUrl"; }
        // The HTTP Basic scheme and its user:password form are fixed by RFC 7617.
        public static string BasicAuthScheme() { return "Basic"; }
        /// <summary>
        /// Unlike CredentialsFormat, these literals have no placeholders, so passing them to
        /// string.Format leaves them unchanged.
        /// </summary>
        public static string BetaVersionStatus() { return "StringTable.BetaVersionStatus"; }
        public static string BuildReportStartMessage() { return "StringTable.BuildReportStartMessage"; }
        public static string BundleBuildKey() { return "StringTable.BundleBuildKey"; }
        public static string BypassCacheQuery() { return "StringTable.BypassCacheQuery"; }
        public static string CC() { return "StringTable.CC"; }
        public static string CampaignParameterName() { return "StringTable.CampaignParameterName"; }
        public static string ChangeLogKey() { return "StringTable.ChangeLogKey"; }
        /// <summary>
        /// Joins the user name and password with a colon for HTTP Basic authentication. The joined
        /// text is Base64-encoded and placed after the scheme word and a space. Only the first
        /// colon separates the two parts, so user u with password p:q gives u:p:q, which still
        /// decodes to u and p:q, but a user name cannot contain a colon.
        /// </summary>
        public static string CredentialsFormat() { return "{0}:{1}"; }
        // JObject.Parse needs a JSON object; the empty one knows no release.
        public static string DefaultVersionCheckResult() { return "{}"; }
        public static string Dz() { return "StringTable.Dz"; }
        // The empty string: it hides no text, and callers test its length.
        public static string EmptyText() { return ""; }
        public static string FA() { return "StringTable.FA"; }
        public static string FB() { return "StringTable.FB"; }
        public static string FC() { return "StringTable.FC"; }
        public static string FD() { return "StringTable.FD"; }
        public static string FE() { return "StringTable.FE"; }
        // The macOS program UnzipUpdateBundle starts, and its arguments (Ff).
        public static string FF() { return "/usr/bin/ditto"; }
        public static string FG() { return "StringTable.FG"; }
        public static string Fa() { return "StringTable.Fa"; }
        public static string Fb() { return "StringTable.Fb"; }
        public static string Fc() { return "StringTable.Fc"; }
        public static string Fd() { return "StringTable.Fd"; }
        // POSIX environment entries are NAME=VALUE.
        public static string Fe() { return "="; }
        /// <summary>
        /// Flags for the program FF returns: -x extracts and -k reads the source as a PKZip
        /// archive, so together they unpack a .zip into the destination folder.
        /// </summary>
        public static string Ff() { return "-xk"; }
        public static string FreeLicenseType() { return "StringTable.FreeLicenseType"; }
        public static string I() { return "StringTable.I"; }
        public static string LicenseServerKey() { return "StringTable.LicenseServerKey"; }
        public static string NewVersionStatus() { return "StringTable.NewVersionStatus"; }
        public static string OtherBuildDownloadUrlKey() { return "StringTable.OtherBuildDownloadUrlKey"; }
        public static string PaidLicenseType() { return "StringTable.PaidLicenseType"; }
        public static string ProductPageUrlKey() { return "StringTable.ProductPageUrlKey"; }
        public static string ProductQueryPrefix() { return "StringTable.ProductQueryPrefix"; }
        public static string QuerySeparator() { return "StringTable.QuerySeparator"; }
        // URL syntax: BuildCheckUrl splits the server address on the same literal '?'.
        public static string QueryStart() { return "?"; }
        public static string ReferrerParameterName() { return "StringTable.ReferrerParameterName"; }
        public static string ReleaseDateKey() { return "StringTable.ReleaseDateKey"; }
        public static string ReportDiagnosticsLine() { return "StringTable.ReportDiagnosticsLine"; }
        public static string ReportErrorPrefix() { return "StringTable.ReportErrorPrefix"; }
        public static string ReportFooterLine() { return "StringTable.ReportFooterLine"; }
        public static string ReportHeaderLine() { return "StringTable.ReportHeaderLine"; }
        public static string ReportSummaryLine() { return "StringTable.ReportSummaryLine"; }
        public static string ReportValuePrefix() { return "StringTable.ReportValuePrefix"; }
        public static string ReportValueSuffix() { return "StringTable.ReportValueSuffix"; }
        public static string ServerPasswordKey() { return "StringTable.ServerPasswordKey"; }
        public static string ServerUserNameKey() { return "StringTable.ServerUserNameKey"; }
        public static string SourceParameterName() { return "StringTable.SourceParameterName"; }
        public static string SubscriptionLicenseType() { return "StringTable.SubscriptionLicenseType"; }
        public static string TestBuildMarker() { return "StringTable.TestBuildMarker"; }
        public static string TrialExpiredPrefix() { return "StringTable.TrialExpiredPrefix"; }
        public static string TrialExpiredSuffix() { return "StringTable.TrialExpiredSuffix"; }
        public static string TrialExpiresPrefix() { return "StringTable.TrialExpiresPrefix"; }
        public static string TrialExpiresSuffix() { return "StringTable.TrialExpiresSuffix"; }
        public static string TrialLicenseType() { return "StringTable.TrialLicenseType"; }
        public static string UpToDateMessage() { return "StringTable.UpToDateMessage"; }
        public static string UpdatesLogPrefix() { return "StringTable.UpdatesLogPrefix"; }
        public static string UpdatesLoggerName() { return "StringTable.UpdatesLoggerName"; }
        public static string UserAgentPrefix() { return "StringTable.UserAgentPrefix"; }
        public static string UserAgentSuffix() { return "StringTable.UserAgentSuffix"; }
        public static string VersionCheckClientName() { return "StringTable.VersionCheckClientName"; }
        // URL syntax: the path must start with '/' to follow the server address.
        public static string VersionCheckPath() { return "/StringTable.VersionCheckPath/"; }
        public static string VersionNumberKey() { return "StringTable.VersionNumberKey"; }
        public static string VersionParameterName() { return "StringTable.VersionParameterName"; }
        public static string VersionStatusKey() { return "StringTable.VersionStatusKey"; }
        public static string eN() { return "StringTable.eN"; }
        // The update folder's name format: the token keeps the version and guid placeholders.
        public static string eQ() { return "StringTable.eQ{0}{1}"; }
        /// <summary>
        /// From here down each literal has no placeholders, so none of these needs formatting
        /// arguments, unlike the folder-name format just above.
        /// </summary>
        public static string eR() { return "StringTable.eR"; }
        public static string eS() { return "StringTable.eS"; }
        public static string eT() { return "StringTable.eT"; }
        public static string eU() { return "StringTable.eU"; }
        public static string eV() { return "StringTable.eV"; }
        public static string eW() { return "StringTable.eW"; }
        public static string eX() { return "StringTable.eX"; }
        public static string eY() { return "StringTable.eY"; }
        public static string eZ() { return "StringTable.eZ"; }
        public static string en() { return "StringTable.en"; }
        public static string eq() { return "StringTable.eq"; }
        public static string er() { return "StringTable.er"; }
        public static string es() { return "StringTable.es"; }
        public static string et() { return "StringTable.et"; }
        public static string eu() { return "StringTable.eu"; }
        public static string ev() { return "StringTable.ev"; }
        public static string ew() { return "StringTable.ew"; }
        public static string ex() { return "StringTable.ex"; }
        public static string ey() { return "StringTable.ey"; }
        public static string ez() { return "StringTable.ez"; }
        public static string h() { return "StringTable.h"; }
    }
}
