/*
 * Declares the callback type that receives one Failures.Item.
 */
namespace App.Persistence
{
    public delegate void ItemCallback(Failures.Item item);
}
