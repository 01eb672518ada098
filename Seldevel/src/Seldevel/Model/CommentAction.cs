/*
 * The two edits a comment can undergo: insert-or-update, or removal.
 */
namespace Seldevel.Model
{
    public enum CommentAction
    {
        Upsert,
        Remove,
    }
}
