namespace Remoting
{
    /// <summary>
    /// How the remoting layer constructs a class; the callers use only the value 3.
    /// </summary>
    public enum ConstructType
    {
    }
}
