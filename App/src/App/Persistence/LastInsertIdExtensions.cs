/*
 * Reads the rowid of the most recent successful insert on the given connection by running SQLite's
 * last_insert_rowid() as a scalar query, returning it as either int or long.
 */
using Microsoft.Data.Sqlite;

namespace App.Persistence
{
  public static class LastInsertIdExtensions
  {
    private const string LastInsertRowIdFunction = "last_insert_rowid()";

    private const string SelectLastInsertRowId = "SELECT last_insert_rowid()";

    public static int ReadLastInsertId(this SqliteConnection connection)
    {
      using (SqliteCommand command = connection.CreateCommand())
      {
        command.CommandText = SelectLastInsertRowId;
        // SQLite returns 0 when this connection has inserted nothing; ToInt32 throws
        // OverflowException for rowids above int.MaxValue, which the long variant avoids.
        return System.Convert.ToInt32(command.ExecuteScalar());
      }
    }

    public static long ReadLastInsertIdLong(this SqliteConnection connection)
    {
      using (SqliteCommand command = connection.CreateCommand())
      {
        command.CommandText = SelectLastInsertRowId;
        return System.Convert.ToInt64(command.ExecuteScalar());
      }
    }
  }
}
