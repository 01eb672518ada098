/*
 * Marker interface for comments; it declares no members.
 */
namespace Seldevel.Model
{
    public interface IComment
    {
    }
}
