/*
 * Helpers that run plain SQL on a named database over a new connection each call, returning one
 * value, the first row as text or a count, or dropping the database from master.
 */
using System.Data.SqlClient;

namespace Tests
{
    /// <summary>Raw SQL for what the library has no call for, through SqlClient as the library's own.</summary>
    static class Sql
    {
        public const string Prefix = "ms_";

        public static object Scalar(string database, string sql)
        {
            using var conn = new SqlConnection($"Data Source=localhost;Initial Catalog={database};User ID=sa;Password=any");
            conn.Open();
            return new SqlCommand(sql, conn).ExecuteScalar();
        }

        public static void Drop(string database)
        {
            // Pooled connections left open on the database would make DROP DATABASE fail because
            // the database is in use, so they are cleared first.
            SqlConnection.ClearAllPools();
            Scalar("master", $"DROP DATABASE IF EXISTS {database}");
        }

        public static string Row(string database, string sql)
        {
            using var conn = new SqlConnection($"Data Source=localhost;Initial Catalog={database};User ID=sa;Password=any");
            conn.Open();
            using var reader = new SqlCommand(sql, conn).ExecuteReader();
            reader.Read();
            // Only the first row is read, and a null value becomes an empty string in the joined
            // text.
            return string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue));
        }

        public static int Count(string database, string sql) => Convert.ToInt32(Scalar(database, sql));
    }
}
