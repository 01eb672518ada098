using Seldevel.Controller;

namespace Seldevel.ViewModel
{
    /// <summary>
    /// A saved workspace: the layout of its windows.
    /// </summary>
    public class WorkspaceState : ISquad
    {
        public WorkspaceDetails Details { get; set; } = new WorkspaceDetails();
    }
}
