/*
 * Runs raw SQL against local PostgreSQL test databases, each call opening and closing its own
 * connection; Drop and Count build on Scalar.
 */
using Npgsql;

namespace Tests
{
    /// <summary>Raw SQL for what the library has no call for: fresh databases and schema checks.</summary>
    static class Sql
    {
        public const string Prefix = "pg_";

        const string Server = "Host=localhost;Port=5432;Username=postgres;Password=YOUR_PASSWORD;Pooling=false;Database=";

        public static object Scalar(string database, string sql, params object[] values)
        {
            using var conn = new NpgsqlConnection(Server + database);
            conn.Open();
            using var command = new NpgsqlCommand(sql, conn);
            foreach (var value in values)
                command.Parameters.Add(new NpgsqlParameter { Value = value });
            return command.ExecuteScalar();
        }

        public static void Drop(string database)
        {
            NpgsqlConnection.ClearAllPools();
            // Runs from the postgres database, since a database cannot be dropped while connected
            // to it; FORCE ends other sessions on it.
            Scalar("postgres", $"DROP DATABASE IF EXISTS {database} WITH (FORCE)");
        }

        public static long Count(string database, string sql, params object[] values) => Convert.ToInt64(Scalar(database, sql, values));
    }
}
