/*
 * Keeps sessions and their latency samples in one SQLite file over a single open connection. Every
 * method locks that connection, so calls from different threads run one at a time. A sample set
 * becomes one row per hop, and all of its rows share the set's time in ticks. That shared time is
 * how CountFramesAsync counts sets and how LoadAsync rebuilds them, replaying each set into a
 * collector that the owning CollectorService adds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using App.Persistence;
using Microsoft.Data.Sqlite;
using Seldevel.Controller;
using Seldevel.Persistence;

namespace AlertLogs
{
    /// <summary>
    /// Sessions and their sample sets in SQLite: one row per session, one per hop of a sample set.
    /// </summary>
    public class SessionStore : IDisposable
    {
        private readonly SqliteConnection connection;
        private readonly CollectorService owner;

        internal SessionStore(string path, CollectorService owner)
        {
            this.owner = owner;
            this.connection = new SqliteConnection("Data Source=" + path);
            this.connection.Open();
            StatementBatch schema = new StatementBatch();
            // IF NOT EXISTS lets an existing file be reopened with its tables and rows kept, while
            // a new file gets both tables.
            schema.Statements.Add("CREATE TABLE IF NOT EXISTS session (id INTEGER PRIMARY KEY, target TEXT NOT NULL, address TEXT NOT NULL, interval_ms INTEGER NOT NULL, mode INTEGER NOT NULL)");
            schema.Statements.Add("CREATE TABLE IF NOT EXISTS sample (session_id INTEGER NOT NULL, time INTEGER NOT NULL, hop INTEGER NOT NULL, address TEXT NOT NULL, latency REAL NOT NULL)");
            foreach (string statement in schema.Statements) this.Command(statement).ExecuteNonQuery();
        }

        private SqliteCommand Command(string sql, params object[] values)
        {
            SqliteCommand command = this.connection.CreateCommand();
            command.CommandText = sql;
            // Values bind by position, so Command("... $0, $1", a, b) binds $0 to a and $1 to b,
            // and the values never enter the SQL text.
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + i, values[i]);
            return command;
        }

        internal long Create(string target, IPAddress address, TimeSpan traceInterval, SessionPersistenceMode mode)
        {
            lock (this.connection)
            {
                // The interval is stored as whole milliseconds, truncated by the cast, so 1500.9
                // ms is stored as 1500. The address is stored as text, which LoadAsync parses
                // back.
                this.Command("INSERT INTO session (target, address, interval_ms, mode) VALUES ($0, $1, $2, $3)", target, address.ToString(), (long)traceInterval.TotalMilliseconds, (int)mode).ExecuteNonQuery();
                // The ID is read inside the same lock as the insert, so no other insert on this
                // connection can change the last row ID in between.
                return this.connection.ReadLastInsertIdLong();
            }
        }

        internal Task SaveAsync(long sessionID, c.SampleRecord record)
        {
            lock (this.connection)
            {
                // Each sample set gets one transaction. If an insert throws, disposing the
                // uncommitted transaction rolls back that set's earlier rows.
                using (SqliteTransaction transaction = this.connection.BeginTransaction())
                {
                    // Only hops that have a latency get a row, and the hop key also picks the
                    // address from the route's hops. A set with latencies at hops 1, 2 and 5
                    // writes three rows with the same time.
                    foreach (KeyValuePair<int, float> hop in record.GetLatencies())
                    {
                        this.Command("INSERT INTO sample (session_id, time, hop, address, latency) VALUES ($0, $1, $2, $3, $4)", sessionID, record.GetDateTime().Ticks, hop.Key, record.GetRoute().GetHops()[hop.Key].IPAddress.ToString(), hop.Value).ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The number of sample sets (frames) stored for a session.
        /// </summary>
        public Task<long> CountFramesAsync(string sessionID, CancellationToken ct)
        {
            // A frame is one distinct time, so the three rows of the SaveAsync example count as
            // one frame.
            lock (this.connection) return Task.FromResult((long)this.Command("SELECT COUNT(DISTINCT time) FROM sample WHERE session_id = $0", sessionID).ExecuteScalar());
        }

        /// <summary>
        /// Loads a stored session into a collector of the owner; null when the store has no such session.
        /// </summary>
        public async Task<string> LoadAsync(string key)
        {
            Collector collector;
            List<(long Time, IPAddress Address, float Latency)> hops = new List<(long, IPAddress, float)>();
            lock (this.connection)
            {
                using (SqliteDataReader session = this.Command("SELECT id, target, address, interval_ms, mode FROM session WHERE id = $0", key).ExecuteReader())
                {
                    if (!session.Read()) return null;
                    // A stored AdHoc mode reloads as a Sentinel collector, and every other mode
                    // reloads as Local.
                    collector = this.owner.Add(session.GetInt64(0), session.GetString(1), IPAddress.Parse(session.GetString(2)), TimeSpan.FromMilliseconds(session.GetInt64(3)), (SessionPersistenceMode)session.GetInt32(4) == SessionPersistenceMode.AdHoc ? CollectorMode.Sentinel : CollectorMode.Local, true);
                }
                using (SqliteDataReader sample = this.Command("SELECT time, address, latency FROM sample WHERE session_id = $0 ORDER BY time, hop", key).ExecuteReader())
                {
                    while (sample.Read()) hops.Add((sample.GetInt64(0), IPAddress.Parse(sample.GetString(1)), sample.GetFloat(2)));
                }
            }
            // The awaits run after the lock is left, as C# requires. GroupBy keeps the
            // time-then-hop order of the query, so sets replay oldest first and each array is in
            // hop order. Hop numbers are not passed: hops 1, 2 and 5 arrive as positions 0, 1 and
            // 2, with their times read back as UTC.
            foreach (IGrouping<long, (long Time, IPAddress Address, float Latency)> set in hops.GroupBy(hop => hop.Time))
            {
                await collector.LoadAsync(new DateTime(set.Key, DateTimeKind.Utc), set.Select(hop => hop.Address).ToArray(), set.Select(hop => hop.Latency).ToArray());
            }
            return collector.GetID();
        }

        public async Task<ISessionSnapshot> GetSnapshotAsync(string sessionID)
        {
            // IDs are compared as the decimal text that GetSnapshotsAsync builds, so "7" finds
            // session 7 but "07" yields null.
            return (await this.GetSnapshotsAsync()).FirstOrDefault(snapshot => snapshot.SessionID == sessionID);
        }

        public Task<IEnumerable<ISessionSnapshot>> GetSnapshotsAsync()
        {
            List<ISessionSnapshot> snapshots = new List<ISessionSnapshot>();
            lock (this.connection)
            {
                using (SqliteDataReader reader = this.Command("SELECT id, mode FROM session ORDER BY id").ExecuteReader())
                {
                    while (reader.Read()) snapshots.Add(new SessionSnapshot(reader.GetInt64(0).ToString(), (SessionPersistenceMode)reader.GetInt32(1)));
                }
            }
            return Task.FromResult<IEnumerable<ISessionSnapshot>>(snapshots);
        }

        /// <summary>
        /// True when SQLite finds the store intact.
        /// </summary>
        public Task<bool> CheckAsync()
        {
            // SQLite answers a clean quick_check with the single text ok, and any other first
            // result gives false.
            lock (this.connection) return Task.FromResult((string)this.Command("PRAGMA quick_check").ExecuteScalar() == "ok");
        }

        public Task DeleteAsync(int sessionID)
        {
            lock (this.connection)
            {
                // Sample rows are deleted first, then the session row, both under the lock so no
                // save or load on this connection runs in between.
                this.Command("DELETE FROM sample WHERE session_id = $0", sessionID).ExecuteNonQuery();
                this.Command("DELETE FROM session WHERE id = $0", sessionID).ExecuteNonQuery();
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // Taking the lock makes Dispose wait for any call that is still using the connection.
            lock (this.connection) this.connection.Dispose();
        }

        private class SessionSnapshot : ISessionSnapshot
        {
            public SessionSnapshot(string sessionID, SessionPersistenceMode mode)
            {
                this.SessionID = sessionID;
                this.PersistenceMode = mode;
            }

            public string SessionID { get; }
            public SessionPersistenceMode PersistenceMode { get; }
            public SessionState State { get; set; }
        }
    }
}
