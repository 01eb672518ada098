/*
 * Two-valued state telling whether a condition is engaged.
 */
namespace d
{
    public enum ConditionState
    {
        NotEngaged,
        Engaged,
    }
}
