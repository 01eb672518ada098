namespace Seldevel.Controller
{
    /// <summary>
    /// The running workspace: which windows are open, as the app saved it.
    /// </summary>
    public interface ISquad
    {
    }
}
