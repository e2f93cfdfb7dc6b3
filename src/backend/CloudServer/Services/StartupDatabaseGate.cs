/*
 * Serializes startup work across server instances with a PostgreSQL session-level advisory lock
 * held on its own connection. Disposing the gate closes that connection, which ends the session
 * and releases the lock.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using CloudServer.Data;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace CloudServer.Services
{
    // Holds a PostgreSQL advisory lock on a dedicated connection until disposed.
    public sealed class StartupDatabaseGate : IAsyncDisposable
    {
        private readonly NpgsqlConnection connection;

        private StartupDatabaseGate(NpgsqlConnection connection) { this.connection = connection; }

        public static async Task<StartupDatabaseGate> AcquireAsync(string connectionString)
        {
            // Pooling is off so that disposing truly ends the session; a pooled connection would
            // go back to the pool still holding the lock.
            var builder = new NpgsqlConnectionStringBuilder(connectionString) { Pooling = false };
            var connection = new NpgsqlConnection(builder.ConnectionString);
            try
            {
                await connection.OpenAsync();
                // pg_advisory_lock waits indefinitely, so this 180-second timeout caps the wait
                // and turns it into an exception.
                await using var command = new NpgsqlCommand("SELECT pg_advisory_lock(724913601)", connection)
                {
                    CommandTimeout = 180,
                };
                await command.ExecuteNonQueryAsync();
                return new StartupDatabaseGate(connection);
            }
            catch
            {
                await connection.DisposeAsync();
                throw;
            }
        }

        public static async Task BootstrapTablesAsync(CloudDb db, string definitions)
        {
            // Splitting on every ';' means no statement may contain a semicolon itself.
            foreach (var statement in definitions.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        await db.Database.ExecuteSqlRawAsync(statement);
                        break;
                    }
                    catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected && attempt < 5)
                    {
                        // Only deadlocks are retried, up to five times with waits of 100, 200,
                        // 300, 400 and 500 ms; a sixth deadlock propagates.
                        await Task.Delay(100 * (attempt + 1));
                    }
                }
            }
        }

        public ValueTask DisposeAsync() => connection.DisposeAsync();
    }
}
