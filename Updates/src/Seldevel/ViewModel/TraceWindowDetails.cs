/*
 * Layout record for one trace window: the session ID and its frame.
 */
using CoreGraphics;

namespace Seldevel.ViewModel
{
    public class TraceWindowDetails
    {
        public string SessionID { get; set; }
        public CGRect Frame { get; set; }
    }
}
