/*
 * Creates and updates a SQL Server schema from model classes found by reflection, and removes
 * schema whose model is gone. Database work runs on short-lived connections that are opened and
 * closed within the method using them, with SQL text from the Query base class's builders. A type
 * counts as a model when its base type's name matches Model<>, and its table name is read from the
 * static TableName property on that base. CreateTable and AlterTable recurse into foreign key
 * targets so referenced tables exist first. CheckMigration compares stored Migration rows with the
 * types that still load, then drops empty tables and columns.
 */
using EvdeBex.Attributes;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;

namespace EvdeBex.Mssql
{
    public class DataConnection : Query
    {
        public static string databaseName = "";      

        /// <summary>
        /// Returns a connection that is already open. The caller owns it, and each caller here
        /// disposes it through a using block.
        /// </summary>
        internal static SqlConnection GetConnection(string DatabaseName)
        {
            string connectionString = GetConnectionString(DatabaseName);
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }

        internal static bool CheckDatabase(string databaseName)
        {
            string connectionString = GetMasterDatabaseConnectionString();
            string query = CheckDatabaseQuery();
            int result = 0;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                using (SqlCommand command = new SqlCommand(query, conn))
                {
                    command.Parameters.Add("@database", SqlDbType.NVarChar).Value = databaseName;
                    conn.Open();
                    result = Convert.ToInt32(command.ExecuteScalar());
                    conn.Close();
                }
            }
            return (result == 1) ? true : false;
        }

        /// <summary>
        /// A scalar of 1 means the table exists. ExecuteScalar gives null when the query returns no
        /// rows, Convert.ToInt32 turns that into 0, and the table then reads as missing.
        /// </summary>
        internal static bool CheckTable(string databaseName, string TableName)
        {
            int result = 0;

            using (SqlConnection sqlCon = GetConnection(databaseName))
            {
                SqlCommand cmd = new SqlCommand(CheckTableQuery(TableName), sqlCon);
                result = Convert.ToInt32(cmd.ExecuteScalar());

                sqlCon.Close();
            }
            return (result == 1) ? true : false;
        }

        /// <summary>
        /// Follows the same pattern as CheckTable, using the column query for TableName and
        /// ColumnName. Only a result of 1 means the column is there.
        /// </summary>
        internal static bool CheckColumn(string databaseName, string TableName, string ColumnName)
        {
            int result = 0;

            using (SqlConnection sqlCon = GetConnection(databaseName))
            {
                SqlCommand cmd = new SqlCommand(CheckColumnQuery(TableName, ColumnName), sqlCon);
                result = Convert.ToInt32(cmd.ExecuteScalar());

                sqlCon.Close();
            }
            return (result == 1) ? true : false;
        }

        /// <summary>
        /// Returns the ExecuteNonQuery count from the create statement. It returns 0 when
        /// CheckDatabase already finds the database, and nothing is created in that case.
        /// </summary>
        internal static int CreateDatabase(string databaseName)
        {
            int result = 0;
            if (CheckDatabase(databaseName) == false)
            {
                using (SqlConnection conn = new SqlConnection(GetMasterDatabaseConnectionString()))
                {
                    SqlCommand command = new SqlCommand(CreateDatabaseQuery(databaseName), conn);
                    conn.Open();
                    result = command.ExecuteNonQuery();
                    conn.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Scans the assembly whose code called this method, not this library. Manage instead
        /// passes its own caller's assembly to the overload below.
        /// </summary>
        internal static void CreateTables(string databaseName)
        {
            foreach (Type type in Assembly.GetCallingAssembly().GetTypes())
            {
                // Compares only the name of the generic base type, so any base class whose name
                // matches Model`1 is treated as a model; types without a base type are skipped.
                if (type.BaseType?.Name == typeof(Model<>).Name)
                {
                    CreateTable(databaseName, type);
                }
            }
        }

        /// <summary>
        /// Runs the same scan over an assembly the caller names explicitly.
        /// </summary>
        internal static void CreateTables(string databaseName, Assembly asm)
        {
            foreach (Type type in asm.GetTypes())
            {
                if (type.BaseType?.Name == typeof(Model<>).Name)
                {
                    CreateTable(databaseName, type);
                }
            }
        }

        /// <summary>
        /// Referenced tables are created first, so the foreign key constraints in this table's
        /// column set find their targets; a model referencing itself is skipped, as its table is the
        /// one being created. Two models that reference each other recurse without end.
        /// </summary>
        internal static int CreateTable(string databaseName, Type type)
        {
            foreach (var prop in type.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(ForeignKeyAttribute)) && prop.PropertyType != type))
            {
                CreateTable(databaseName, prop.PropertyType);
            }

            int result = 0;
            // TableName is a static property on the model's direct base, so it is read with a null
            // target.
            PropertyInfo prop_TableName = type.BaseType.GetProperty("TableName");
            string TableName = prop_TableName.GetValue(null).ToString();

            // An existing table is left as it is and 0 is returned; adding columns is AlterTable's
            // job.
            if (CheckTable(databaseName, TableName) == false)
            {
                string columnSet = GetColumnSet(databaseName, type);

                using (SqlConnection sqlCon = GetConnection(databaseName))
                {
                    SqlCommand cmd = new SqlCommand(CreateTableQuery(TableName, columnSet), sqlCon);
                    try
                    {
                        result = cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        // If the CREATE fails, Migration rows already stored under this table name
                        // are deleted before the exception is rethrown. Later runs then see no
                        // record of a table that was never made.
                        foreach (var item in Model<Migration>.Get(databaseName, m => m.Table_Name == TableName))
                        {
                            item.Delete(databaseName);
                        }

                        throw ex;
                    }

                    sqlCon.Close();                  
                }
            }

            return result;
        }

        /// <summary>
        /// The Migration model goes through the same path as any other model. Its table must exist
        /// before other models are created, because CreateTable's failure handling queries it.
        /// </summary>
        internal static void CreateMigrationTable(string databaseName)
        {
            CreateTable(databaseName, typeof(Migration));
        }

        /// <summary>
        /// Brings every model in the given assembly up to date by creating missing tables and
        /// adding missing columns. Nothing is dropped here.
        /// </summary>
        internal static void AlterTables(string databaseName, Assembly asm)
        {
            foreach (Type type in asm.GetTypes())
            {
                if (type.BaseType?.Name == typeof(Model<>).Name)
                {
                    AlterTable(databaseName, type);
                }
            }
        }

        /// <summary>
        /// Does the same as the overload above, over the calling assembly.
        /// </summary>
        internal static void AlterTables(string databaseName)
        {
            foreach (Type type in Assembly.GetCallingAssembly().GetTypes())
            {
                if (type.BaseType?.Name == typeof(Model<>).Name)
                {
                    AlterTable(databaseName, type);
                }
            }
        }

        /// <summary>
        /// Adds only what is missing. An absent table is created whole; otherwise each public
        /// property is checked as a column, and an ALTER runs for any column not found. The
        /// returned count comes from the last column added, or is 0 when nothing was added, since
        /// the create-table branch discards CreateTable's result.
        /// </summary>
        internal static int AlterTable(string databaseName, Type type)
        {
            int result = 0;
            string TableName = type.BaseType.GetProperty("TableName").GetValue(null).ToString();
            if (CheckTable(databaseName, TableName) == false)
            {
                CreateTable(databaseName, type);
            }
            else
            {
                foreach (var prop in type.GetProperties())
                {
                    string ColumnName = "";
                    // Column names resolve in this order: a non-empty ColumnAttribute name, then
                    // for foreign keys the name the attribute derives from the property, then the
                    // property name. For example, a plain property Title maps to column Title.
                    ColumnAttribute col = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute));
                    if (col != null && string.IsNullOrEmpty(col.ColumnName) == false)
                    {
                        ColumnName = col.ColumnName;
                    }
                    ForeignKeyAttribute fk = (ForeignKeyAttribute)Attribute.GetCustomAttribute(prop, typeof(ForeignKeyAttribute));
                    if (fk != null)
                    {
                        ColumnName = !string.IsNullOrEmpty(ColumnName) ? ColumnName : fk.GetColumnName(prop);
                        // Makes sure the referenced model's table exists before a column pointing
                        // at it is added. This runs for every foreign key property, even when the
                        // column already exists.
                        CreateTable(databaseName, prop.PropertyType);
                    }
                    ColumnName = !string.IsNullOrEmpty(ColumnName) ? ColumnName : prop.Name;
                    if (CheckColumn(databaseName, TableName, ColumnName) == false)
                    {
                        string query = CreateColumnQuery(databaseName, TableName, prop);

                        using (SqlConnection sqlCon = GetConnection(databaseName))
                        {
                            SqlCommand cmd = new SqlCommand(query, sqlCon);
                            // result is overwritten for each added column, so only the last count
                            // survives.
                            result = cmd.ExecuteNonQuery();

                            sqlCon.Close();
                        }

                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the table's row count. CheckMigration drops a table only when this is 0.
        /// </summary>
        internal static int GetCountTableRow(string databaseName, string tableName)
        {
            string query = SelectCountQuery(tableName);

            using (SqlConnection conn = GetConnection(databaseName))
            {
                return Convert.ToInt32(new SqlCommand(query, conn).ExecuteScalar());
            }
        }

        /// <summary>
        /// Returns the count CheckMigration uses to decide whether a column may be dropped; only 0
        /// allows the drop.
        /// </summary>
        internal static int GetCountColumnData(string databaseName, string tableName, string columnName)
        {
            string query = ColumnDataCountQuery(tableName, columnName);

            using (SqlConnection conn = GetConnection(databaseName))
            {
                return Convert.ToInt32(new SqlCommand(query, conn).ExecuteScalar());
            }
        }

        /// <summary>
        /// Drops schema only where the count queries find nothing. A table is dropped when its
        /// recorded type no longer loads and the table has no rows. A column is dropped when its
        /// recorded property is missing from the loaded type and its count is 0. Non-empty tables
        /// and columns stay in place, and their Migration rows are kept.
        /// </summary>
        internal static void CheckMigration(string databaseName)
        {
            // Rows collapse to distinct (type name, table) pairs, so a model recorded with five
            // property rows is examined once.
            var myMigrations = Model<Migration>.Get(databaseName).Select(m => (m.AssemblyQualifiedName, m.Table_Name)).Distinct().ToList();
            foreach (var migration in myMigrations)
            {
                // Type.GetType returns null when the assembly-qualified name cannot be resolved in
                // the running process, and that is taken to mean the model no longer exists.
                Type type = Type.GetType(migration.AssemblyQualifiedName);
                if (type == null)
                {
                    if (GetCountTableRow(databaseName, migration.Table_Name) == 0)
                    {
                        // The foreign keys this query lists are dropped first, each from the table
                        // named in the row's table column, and only then is the table itself
                        // dropped.
                        string query = GetAllForeignKeys(migration.Table_Name);
                        using (SqlConnection conn = GetConnection(databaseName))
                        {
                            var dr = new SqlCommand(query, conn).ExecuteReader();                         
                            DataTable dtKey = new DataTable();
                            // The key list is read fully into a DataTable before any drop command
                            // is sent on the same connection.
                            dtKey.Load(dr);
                            foreach (DataRow row in dtKey.Rows)
                            {
                                string tableName = row["table"].ToString();
                                string fk_name = row["FK_NAME"].ToString();
                                query = DropForeignKey(tableName, fk_name);
                                new SqlCommand(query, conn).ExecuteNonQuery();
                            }
                            conn.Close();
                        }

                        query = DropTableQuery(migration.Table_Name);
                        using SqlConnection conn2 = GetConnection(databaseName);

                        new SqlCommand(query, conn2).ExecuteNonQuery();
                        conn2.Close();
                        // After the drop, every Migration row for this type and table is deleted,
                        // so later runs do not try the drop again.
                        foreach (var item in Model<Migration>.Get(databaseName, m => m.AssemblyQualifiedName == migration.AssemblyQualifiedName && m.Table_Name == migration.Table_Name))
                        {
                            item.Delete(databaseName);
                        }
                    }
                }
                else
                {
                    // For a type that still loads, each Migration row for its table is checked. A
                    // property name absent from the type, combined with a count of 0, drops the
                    // column and deletes only that Migration row.
                    foreach (Migration item in Model<Migration>.Get(databaseName, m => m.Table_Name == migration.Table_Name))
                    {
                        if (type.GetProperty(item.PropertyName) == null && GetCountColumnData(databaseName, item.Table_Name, item.ColumnName) == 0)
                        {
                            string query = DeleteColumnQuery(item.Table_Name, item.ColumnName);

                            using (SqlConnection conn = GetConnection(databaseName))
                            {
                                new SqlCommand(query, conn).ExecuteNonQuery();
                                conn.Close();
                                item.Delete(databaseName);
                            }
                        }
                    }
                }
            }
        }
    }
}
