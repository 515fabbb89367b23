// Part of the SQL Server stand-in (see Program.cs): rewrites the T-SQL that this library sends into
// the PostgreSQL that does the same; everything else is handed on as it is.
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>
    /// Rewrites T-SQL statements into PostgreSQL with regular expressions, and keeps the tables
    /// that have IDENTITY_INSERT on for the session; unlike SQL Server, which allows
    /// IDENTITY_INSERT on for only one table per session and raises an error for a second, this set
    /// holds any number of tables at once.
    /// </summary>
    sealed class Translator
    {
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        /// <summary>
        /// Only the first column of each key is joined (conkey[1] and confkey[1]), so a
        /// multi-column foreign key gives one row here, whereas sys.foreign_key_columns gives one
        /// row for each column pair.
        /// </summary>
        const string ForeignKeys = @"SELECT c.conname AS ""FK_NAME"", n.nspname AS schema_name, t1.relname AS ""table"",
            a1.attname AS ""column"", t2.relname AS referenced_table, a2.attname AS referenced_column
            FROM pg_constraint c
            JOIN pg_class t1 ON t1.oid = c.conrelid
            JOIN pg_namespace n ON n.oid = t1.relnamespace
            JOIN pg_class t2 ON t2.oid = c.confrelid
            JOIN pg_attribute a1 ON a1.attrelid = c.conrelid AND a1.attnum = c.conkey[1]
            JOIN pg_attribute a2 ON a2.attrelid = c.confrelid AND a2.attnum = c.confkey[1]
            WHERE c.contype = 'f' AND (t1.relname = lower(@table::text) OR t2.relname = lower(@table::text))";

        /// <summary>Tables whose IDENTITY_INSERT is on in this session.</summary>
        readonly HashSet<string> identityInsert = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>master is PostgreSQL's postgres; unquoted names are lowercased as CREATE DATABASE made them.</summary>
        public static string Database(string name) =>
            name.Length == 0 || name.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : name.ToLowerInvariant();

        public void Reset() => identityInsert.Clear();

        /// <summary>Splits a batch at the semicolons that stand outside quotes.</summary>
        public static List<string> Split(string sql)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            char quote = '\0';
            foreach (char c in sql)
            {
                if (quote == '\0' && c == ';')
                {
                    statements.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                if (c == '\'' || c == '"')
                    quote = quote == '\0' ? c : quote == c ? '\0' : quote;
                current.Append(c);
            }
            statements.Add(current.ToString());
            return statements.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>DONE's CurCmd: SELECT 0xC1, INSERT 0xC3, DELETE 0xC4, UPDATE 0xC5.</summary>
        public static ushort Command(string statement) => Regex.Match(statement, @"^\w+").Value.ToUpperInvariant() switch
        {
            "SELECT" => 0xC1,
            "INSERT" => 0xC3,
            "DELETE" => 0xC4,
            "UPDATE" => 0xC5,
            _ => 0,
        };

        /// <summary>The PostgreSQL for one statement, with any values of its own; null when there is nothing to run.</summary>
        public (string Sql, Dictionary<string, object> Parameters)? Translate(string statement)
        {
            var none = new Dictionary<string, object>();
            Match match = Regex.Match(statement, @"^SET\s+IDENTITY_INSERT\s+(\S+)\s+(ON|OFF)$", Options);
            if (match.Success)
            {
                if (match.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase))
                    identityInsert.Add(match.Groups[1].Value);
                else
                    identityInsert.Remove(match.Groups[1].Value);
                return null;
            }
            match = Regex.Match(statement, @"sys\.foreign_key_columns.*tab1\.name\s*=\s*'((?:[^']|'')*)'", Options);
            if (match.Success)
                return (ForeignKeys, new() { ["@table"] = match.Groups[1].Value.Replace("''", "'") });

            string sql = Regex.Replace(statement, @"master\.dbo\.sysdatabases\s+WHERE\s+name\s*=\s*(@\w+)", "pg_database WHERE datname = lower($1::text)", Options);
            if (Regex.IsMatch(sql, @"INFORMATION_SCHEMA\.", Options))
                sql = Regex.Replace(sql, @"\b(TABLE_NAME|COLUMN_NAME)\s*=\s*('(?:[^']|'')*')", "lower($1) = lower($2)", Options);
            if (Regex.IsMatch(sql, @"^(CREATE\s+TABLE|ALTER\s+TABLE\s+\S+\s+ADD)\s", Options))
                sql = ColumnTypes(sql);
            sql = Regex.Replace(sql, @"^INSERT\s+INTO\s+(\S+)\s*\((.*?)\)\s*OUTPUT\s+Inserted\.(\w+)\s+VALUES\s*\((.*)\)$", "INSERT INTO $1 ($2) VALUES ($4) RETURNING $3", Options);
            sql = Regex.Replace(sql, @"\bCAST\s*\(\s*(\w+)\s+AS\s+nvarchar\s*\(\s*max\s*\)\s*\)", "CAST($1 AS text)", Options);
            return (sql, none);
        }

        /// <summary>SQL Server column types and defaults as PostgreSQL names them.</summary>
        static string ColumnTypes(string sql)
        {
            sql = Regex.Replace(sql, @"\bnvarchar\s*\(\s*max\s*\)", "text", Options);
            sql = Regex.Replace(sql, @"\bnvarchar\s*\(", "varchar(", Options);
            sql = Regex.Replace(sql, @"\bbit\b([^,]*?)Default\s*\(\s*([01])\s*\)", m => $"boolean{m.Groups[1].Value}DEFAULT {(m.Groups[2].Value == "1" ? "true" : "false")}", Options);
            sql = Regex.Replace(sql, @"\bbit\b", "boolean", Options);
            sql = Regex.Replace(sql, @"\bdatetime\b", "timestamp", Options);
            sql = Regex.Replace(sql, @"\btinyint\b", "smallint", Options);
            sql = Regex.Replace(sql, @"\bvarbinary\s*\(\s*max\s*\)", "bytea", Options);
            // binary without a length holds one byte, as in SQL Server.
            sql = Regex.Replace(sql, @"(\w+)\s+binary\b(?!\s*\()", "$1 bytea CHECK (octet_length($1) <= 1)", Options);
            sql = Regex.Replace(sql, @"\bbinary\b", "bytea", Options);
            sql = Regex.Replace(sql, @"\bIDENTITY\s*\(\s*1\s*,\s*1\s*\)", "GENERATED BY DEFAULT AS IDENTITY", Options);
            return Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "CURRENT_TIMESTAMP", Options);
        }

        /// <summary>
        /// After an insert under IDENTITY_INSERT, later keys continue after the highest one, as in
        /// SQL Server.
        /// </summary>
        public void AfterInsert(string statement, NpgsqlConnection connection)
        {
            Match match = Regex.Match(statement, @"^INSERT\s+INTO\s+(\w+)", Options);
            if (!match.Success || !identityInsert.Contains(match.Groups[1].Value))
                return;
            string table = match.Groups[1].Value;
            using var find = new NpgsqlCommand("SELECT attname FROM pg_attribute WHERE attrelid = to_regclass(@table) AND attidentity <> ''", connection);
            find.Parameters.AddWithValue("table", table.ToLowerInvariant());
            if (find.ExecuteScalar() is not string column)
                return;
            string quoted = "\"" + column.Replace("\"", "\"\"") + "\"";
            // setval takes the column's MAX, so the sequence can also move below its current
            // value, for example after rows were deleted; SQL Server only raises the identity when
            // an inserted value is higher than the current one.
            using var set = new NpgsqlCommand($"SELECT setval(pg_get_serial_sequence(@table, @column), MAX({quoted})) FROM {table}", connection);
            set.Parameters.AddWithValue("table", table.ToLowerInvariant());
            set.Parameters.AddWithValue("column", column);
            set.ExecuteScalar();
        }
    }
}
