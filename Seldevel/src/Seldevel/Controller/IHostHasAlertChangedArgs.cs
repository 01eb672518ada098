/*
 * An empty interface that declares no members.
 */
namespace Seldevel.Controller
{
    public interface IHostHasAlertChangedArgs
    {
    }
}
