/*
 * Lists the four license tiers, from free through subscription.
 */
namespace Seldevel.Licensing
{
    public enum LicenseStatusMode
    {
        Free,
        Standard,
        Paid,
        Subscription,
    }
}
