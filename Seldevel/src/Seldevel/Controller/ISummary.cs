namespace Seldevel.Controller
{
    /// <summary>
    /// A group of sessions shown together.
    /// </summary>
    public interface ISummary
    {
        string GetUniqueID();
    }
}
