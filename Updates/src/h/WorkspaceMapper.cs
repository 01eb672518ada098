/*
 * Map(ISquad) casts with as, so a squad that is not a WorkspaceState gives null; passing that null
 * to Map(WorkspaceState) throws.
 */
using Seldevel.Controller;
using Seldevel.ViewModel;

namespace h
{
    public static class WorkspaceMapper
    {
        public static WorkspaceState Map(ISquad squad)
        {
            return squad as WorkspaceState;
        }

        public static WorkspaceDetails Map(WorkspaceState workspace)
        {
            return workspace.Details;
        }
    }
}
