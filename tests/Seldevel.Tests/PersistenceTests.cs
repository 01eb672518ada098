/*
 * Checks the ReadLastInsertId extensions on an in-memory SQLite connection. They give zero before
 * any insert, then the rowid of the latest insert; an id beyond the int range is read by the long
 * variant, while the int variant throws.
 */
using App.Persistence;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Seldevel.Tests
{
    public class PersistenceTests
    {
        [Fact]
        public void LastInsertIdFollowsTheConnectionsInserts()
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                Assert.Equal(0, connection.ReadLastInsertId());
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // Two inserts without an id get rowids 1 and 2, so the last is 2.
                    command.CommandText = "CREATE TABLE hop (id INTEGER PRIMARY KEY, name TEXT); INSERT INTO hop (name) VALUES ('a'); INSERT INTO hop (name) VALUES ('b');";
                    command.ExecuteNonQuery();
                }
                Assert.Equal(2, connection.ReadLastInsertId());
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // 5000000000 is larger than int.MaxValue, 2147483647.
                    command.CommandText = "INSERT INTO hop (id, name) VALUES (5000000000, 'c')";
                    command.ExecuteNonQuery();
                }
                Assert.Equal(5000000000L, connection.ReadLastInsertIdLong());
                Assert.Throws<System.OverflowException>(() => connection.ReadLastInsertId());
            }
        }
    }
}
