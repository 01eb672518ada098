/*
 * Workspace layout made of trace-window and summary-window entries; both lists start empty rather
 * than null.
 */
using System.Collections.Generic;

namespace Seldevel.ViewModel
{
    public class WorkspaceDetails
    {
        public List<TraceWindowDetails> TraceWindows { get; set; } = new List<TraceWindowDetails>();
        public List<SummaryWindowDetails> SummaryWindows { get; set; } = new List<SummaryWindowDetails>();
    }
}
