namespace Remoting
{
    /// <summary>
    /// A service that a remote client may reach.
    /// </summary>
    public class RemotableService
    {
    }
}
