using Microsoft.Data.Sqlite;

namespace Failures
{
    /// <summary>
    /// Implementers must also expose the rows as a non-generic IEnumerable.
    /// </summary>
    public interface IRecordReader : System.Data.IDataReader, System.Collections.IEnumerable
    { bool IsAvailable(); }
}
