/*
 * Selects between a grid for one target and a summary grid.
 */
namespace Seldevel.Model
{
    public enum GridType
    {
        SingleTarget,
        Summary,
    }
}
