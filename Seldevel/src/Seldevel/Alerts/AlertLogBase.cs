namespace Seldevel.Alerts
{
    /// <summary>
    /// A view of the alert log.
    /// </summary>
    public class AlertLogBase
    {
        protected AlertLogBase()
        {
        }
    }
}
