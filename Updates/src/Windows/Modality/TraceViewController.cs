/*
 * An NSViewController subclass with no members; callers assign its View.
 */
using AppKit;

namespace Windows.Modality
{
    public class TraceViewController : NSViewController
    {
    }
}
