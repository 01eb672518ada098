namespace Failures
{
    /// <summary>
    /// The item an App.Persistence.ItemCallback is handed.
    /// </summary>
    public class Item
    {
    }
}
