/*
 * Layout record for one summary window: the summary's unique ID and its frame.
 */
using CoreGraphics;

namespace Seldevel.ViewModel
{
    public class SummaryWindowDetails
    {
        public string SummaryUniqueID { get; set; }
        public CGRect Frame { get; set; }
    }
}
