using Microsoft.Data.Sqlite;

namespace Failures
{
    /// <summary>
    /// Implementers must also expose the rows as a non-generic IEnumerable.
    /// </summary>
    public interface IRecordReader : System.Data.IDataReader, System.Collections.IEnumerable
    { bool IsAvailable(); }
}
namespace App.Persistence
{
    public delegate void ItemCallback(Failures.Item item);
}
namespace Failures
{
    public enum ReadMode
    {
        /// <summary>
        /// Zero value, so a default or uninitialised ReadMode is Unset rather than a source.
        /// </summary>
        Unset = 0,
        Primary = 1,
        Secondary = 2,
    }
}
