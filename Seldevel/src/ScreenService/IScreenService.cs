/*
 * An empty interface that declares no members.
 */
namespace ScreenService
{
    public interface IScreenService
    {
    }
}
