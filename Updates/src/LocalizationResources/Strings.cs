/*
 * Every getter is an expression-bodied property that returns a constant literal, so the text does
 * not vary by culture or by call, and reading one has no side effects.
 */
namespace LocalizationResources
{
    /// <summary>
    /// The app's hidden localized strings: each returns a token naming itself.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// The Free and Standard limits are separate entries, one per tier.
        /// </summary>
        public static string FreeLimitationSimultaneousTargets => "Strings.FreeLimitationSimultaneousTargets";
        public static string StandardLimitationSimultaneousTargets => "Strings.StandardLimitationSimultaneousTargets";
        public static string DialogOkayButton => "Strings.DialogOkayButton";
        public static string ProductPageButton => "Strings.ProductPageButton";
        public static string MaintenanceMenuHideNotification => "Strings.MaintenanceMenuHideNotification";
        public static string MaintenanceMenuRenewNow => "Strings.MaintenanceMenuRenewNow";
    }
}
