/*
 * Keeps a PostgreSQL schema in line with model classes found by reflection. Direct subclasses of
 * Model<> become tables, with referenced model types created first, and existing tables get any
 * missing columns. CheckMigration uses stored Migration rows to drop tables and columns whose type
 * or property no longer exists, but only when they hold no data. Each check or statement opens its
 * own connection through GetConnection, except database-level work, which uses the master
 * connection string because the target database may not exist yet.
 */
using Npgsql;
using EvdeBex.Attributes;
using System;
using NpgsqlTypes;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.Threading;

namespace EvdeBex.Postgresql
{
    class DataConnection : Query
    {

        #region Connection & Check & Create & Alter

        /// <summary>
        /// The connection is returned open; callers own it and dispose it, as the using blocks
        /// below do.
        /// </summary>
        internal static NpgsqlConnection GetConnection(string DatabaseName)
        {
            // Query objesindeki ConnectionString odaki database parametresine teki geçen veritabanına göre ayarlanıyor
            string connectionString = GetConnectionString(DatabaseName);
            NpgsqlConnection sqlConnection = new NpgsqlConnection(connectionString);
            sqlConnection.Open();
            return sqlConnection;
        }
        internal static bool CheckDatabase(string databaseName)
        {
            string connectionString = GetMasterDatabaseConnectionString();
            string query = CheckDatabaseQuery();
            //query a parametereli sorugu atıyor
            using (NpgsqlConnection sqlConnection = new NpgsqlConnection(connectionString))
            {
                using (NpgsqlCommand sqlCommand = new NpgsqlCommand(query, sqlConnection))
                {
                    // The name travels as a command parameter here, unlike the table and column
                    // checks, whose names go into the query text.
                    sqlCommand.Parameters.Add("@database", NpgsqlDbType.Varchar).Value = databaseName;
                    sqlConnection.Open();
                    // Convert.ToInt32 turns a null scalar into 0, so a missing row reads as false;
                    // only a result of exactly 1 is true.
                    bool result = Convert.ToInt32(sqlCommand.ExecuteScalar()) == 1;
                    sqlConnection.Close();
                    return result;
                }
            }
        }
        internal static bool CheckTable(string databaseName, string TableName)
        {
            using (NpgsqlConnection sqlConnection = GetConnection(databaseName))
            {
                NpgsqlCommand sqlCommand = new NpgsqlCommand(CheckTableQuery(TableName), sqlConnection);
                bool result = Convert.ToInt32(sqlCommand.ExecuteScalar()) == 1;
                sqlConnection.Close();
                return result;
            }
        }
        internal static bool CheckColumn(string databaseName, string TableName, string ColumnName)
        {
            using (NpgsqlConnection sqlConnection = GetConnection(databaseName))
            {
                NpgsqlCommand sqlCommand = new NpgsqlCommand(CheckColumnQuery(TableName, ColumnName), sqlConnection);
                bool result = Convert.ToInt32(sqlCommand.ExecuteScalar()) == 1;
                sqlConnection.Close();
                return result;
            }
        }

        /// <summary>
        /// Returns 0 without running a create when the database already exists; otherwise the value
        /// ExecuteNonQuery reports for the create statement.
        /// </summary>
        internal static int CreateDatabase(string databaseName)
        {
            int returnTrueIfSuccess = 0;

            if (!CheckDatabase(databaseName))
            {
                using (NpgsqlConnection sqlConnection = new NpgsqlConnection(GetMasterDatabaseConnectionString()))
                {
                    NpgsqlCommand sqlCommand = new NpgsqlCommand(CreateDatabaseQuery(databaseName), sqlConnection);
                    sqlConnection.Open();
                    returnTrueIfSuccess = sqlCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                }
            }
            return returnTrueIfSuccess;
        }
        internal static void CreateTables(string databaseName)
        {
            // GetCallingAssembly is the assembly of the method that called this overload, so
            // calling through another helper scans that helper's assembly instead.
            foreach (Type t in Assembly.GetCallingAssembly().GetTypes())
            {
                // Comparing by Name matches any closed Model<X>, whose Name is Model`1 like the
                // open type, but only for direct subclasses; a model deriving through an
                // intermediate class is skipped.
                if (t.BaseType?.Name == typeof(Model<>).Name) // DbModel'dan türeyenler geliyor
                {
                    CreateTable(databaseName, t);
                }
            }
        }
        internal static void CreateTables(string databaseName, Assembly asm)
        {
            foreach (Type t in asm.GetTypes())
            {
                if (t.BaseType?.Name == typeof(Model<>).Name) // DbModel'dan türeyenler geliyor
                {
                    CreateTable(databaseName, t);
                }
            }
        }
        internal static int CreateTable(string databaseName, Type type)
        {
            // Referenced model types are created first, recursively, so they exist before this
            // table; self-references are excluded so a type does not recurse into itself.
            foreach (var prop in type.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(ForeignKeyAttribute)) && prop.PropertyType != type))
            {
                CreateTable(databaseName, prop.PropertyType);
            }
            int returnSQLResult = 0;
            PropertyInfo tableNameProperty = type.BaseType.GetProperty("TableName");// DbModel'daki TableName property'si alınır, static olduğu için null bir instance ile daha çağrılıyor
            string tableName = tableNameProperty.GetValue(null).ToString();
            // An existing table is left untouched and the result stays 0; only a missing one gets
            // a create statement built from its column set.
            if (!CheckTable(databaseName, tableName))
            {
                string columnSet = GetColumnSet(databaseName, type);
                using (NpgsqlConnection sqlConnection = GetConnection(databaseName))
                {
                    NpgsqlCommand sqlCommand = new NpgsqlCommand(CreateTableQuery(tableName, columnSet), sqlConnection);// Database'de tabloyu oluşturmak için kullanılan sorguyu çekiyor
                    try
                    {
                        returnSQLResult = sqlCommand.ExecuteNonQuery(); // Kolonlar ile alakalı sorguyu direkt olarak execute ediyoruz
                    }
                    catch (Exception ex)
                    {
                        // On failure, every Migration row for this table name is deleted, then the
                        // exception is rethrown to the caller.
                        var migrations = Model<Migration>.Get(databaseName, m => m.Table_Name == tableName);
                        foreach (var item in migrations)
                        {
                            item.Delete(databaseName);
                        }
                        throw ex;
                    }

                    sqlConnection.Close();
                }
            }
            return returnSQLResult;
        }
        internal static void CreateMigrationTable(string databaseName)
        {
            CreateTable(databaseName, typeof(Migration));
        }


        internal static void AlterTables(string databaseName, System.Reflection.Assembly asm)
        {
            foreach (Type t in asm.GetTypes())
            {
                if (t.BaseType?.Name == typeof(Model<>).Name) // DbModel'dan türeyenler geliyor
                {
                    AlterTable(databaseName, t);
                }
            }
        }
        internal static void AlterTables(string databaseName)
        {
            foreach (Type t in Assembly.GetCallingAssembly().GetTypes())
            {
                if (t.BaseType?.Name == typeof(Model<>).Name) // DbModel'dan türeyenler geliyor
                {
                    AlterTable(databaseName, t);
                }
            }
        }
        internal static int AlterTable(string databaseName, Type type)
        {
            // The thread culture is switched to en-US and stays so after return; the same culture
            // is passed to ToLower, so a name like ID lowercases to id rather than to the dotless
            // form Turkish rules give.
            CultureInfo culture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;

            int returnSQLResult = 0;
            PropertyInfo tableNameProperty = type.BaseType.GetProperty("TableName");// DbModel'daki TableName property'si alınır, static olduğu için null bir instance ile daha çağrılıyor
            var tableName = tableNameProperty.GetValue(null).ToString();
            // A missing table is created whole instead of column by column, and the method then
            // returns 0.
            if (!CheckTable(databaseName, tableName))
            {
                CreateTable(databaseName, type);
            }
            else
            {
                foreach (System.Reflection.PropertyInfo prop in type.GetProperties())
                {

                    var columnName = "";
                    var thisPropCol = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute));
                    var thisPropFk = (ForeignKeyAttribute)Attribute.GetCustomAttribute(prop, typeof(ForeignKeyAttribute));

                    // Column name precedence: a non-empty Column name, else the ForeignKey column
                    // name, else the property name, each lowercased; e.g. a property Price with no
                    // attributes checks column price.
                    if (thisPropCol != null && !string.IsNullOrEmpty(thisPropCol.ColumnName))
                    {
                        columnName = thisPropCol.ColumnName.ToLower(culture);
                    }
                    if (thisPropFk != null)
                    {
                        columnName = !string.IsNullOrEmpty(columnName) ? columnName : thisPropFk.GetColumnName(prop).ToLower(culture);
                        // Each ForeignKey property also ensures its referenced table exists; when
                        // it already does, CreateTable only checks.
                        CreateTable(databaseName, prop.PropertyType);
                    }

                    columnName = !string.IsNullOrEmpty(columnName) ? columnName : prop.Name.ToLower(culture);

                    if (!CheckColumn(databaseName, tableName, columnName))  // Check each columns if exist
                    {
                        string alterColumnSqlCommand = Query.CreateColumnQuery(databaseName, tableName, prop); // Get create sql command for this column which is missing
                        using (NpgsqlConnection sqlConnection = GetConnection(databaseName))
                        {
                            returnSQLResult = new NpgsqlCommand(alterColumnSqlCommand, sqlConnection).ExecuteNonQuery(); // CreateTable fonksiyonunda Database'de tablo oluşturmak için kullandığımız yapının
                            sqlConnection.Close();                                                                      // Direkt olarak önceden oluşturan replaceler ile istediğimiz column int yapıp çağırıyoruz. 
                                                                                                                        // execute ediyoruz. bu sayede tek bir property ekledikten sonra istediğimiz datatype ile ekliyoruz.

                        }

                    }
                }
            }
            // Only the result of the last column statement run is returned; 0 when nothing was
            // added.
            return returnSQLResult;
        }

        /// <summary>
        /// Both count helpers run one scalar query on a fresh connection and convert it with
        /// Convert.ToInt32, so a null scalar gives 0.
        /// </summary>
        internal static int GetCountTableRow(string databaseName, string tableName)
        {
            string sqlCommand = Query.SelectCountQuery(tableName);
            using (NpgsqlConnection sqlConnection = GetConnection(databaseName))
            {
                return Convert.ToInt32(new NpgsqlCommand(sqlCommand, sqlConnection).ExecuteScalar());
            }
        }
        internal static int GetCountColumnData(string databaseName, string tableName, string columnName)
        {
            string sqlCommand = Query.ColumnDataCountQuery(tableName, columnName);
            using (NpgsqlConnection sqlConnection = GetConnection(databaseName))
            {
                return Convert.ToInt32(new NpgsqlCommand(sqlCommand, sqlConnection).ExecuteScalar());
            }
        }
        internal static void CheckMigration(string databaseName)
        {
            // Each distinct pair of type name and table name from the Migration table is handled
            // once, even when several rows share it.
            foreach (var migration in Model<Migration>.Get(databaseName).Select(m => new { m.AssemblyQualifiedName, m.Table_Name }).Distinct().ToList())
            {
                Type t = Type.GetType(migration.AssemblyQualifiedName);
                // A null type means the recorded assembly-qualified name no longer resolves in
                // this process; the table is then dropped only if it has no rows, otherwise the
                // table and its Migration rows stay.
                if (t == null)
                {
                    if (GetCountTableRow(databaseName,migration.Table_Name) == 0)
                    {
                        // Foreign key constraints returned for this table are dropped one by one,
                        // using the table and FK_NAME columns of each row, before the table itself
                        // is dropped.
                        string sqlCommand = Query.GetAllForeignKeys(migration.Table_Name);
                        using (NpgsqlConnection sqlConnection = GetConnection(databaseName))
                        {
                            NpgsqlDataReader dr = new NpgsqlCommand(sqlCommand, sqlConnection).ExecuteReader();
                            DataTable dt = new DataTable();
                            dt.Load(dr);
                            foreach (DataRow rows in dt.Rows)
                            {
                                string table = rows["table"].ToString();
                                string FK_NAME = rows["FK_NAME"].ToString();
                                sqlCommand = Query.DropForeignKey(table, FK_NAME);
                                new NpgsqlCommand(sqlCommand, sqlConnection).ExecuteNonQuery();
                            }
                            sqlConnection.Close();

                            sqlCommand = Query.DropTableQuery(migration.Table_Name);
                            using (NpgsqlConnection sqlConnection2 = GetConnection(databaseName))
                            {
                                new NpgsqlCommand(sqlCommand, sqlConnection2).ExecuteNonQuery();
                                sqlConnection2.Close();
                            }

                        }
                        // The pair's Migration rows are deleted only after the table is gone.
                        foreach (var cl in Model<Migration>.Get(databaseName, m => (m.AssemblyQualifiedName == migration.AssemblyQualifiedName) && (m.Table_Name == migration.Table_Name)))
                        {
                            cl.Delete(databaseName);
                        }
                    }
                    continue;
                }

                // For a type that still resolves, every Migration row for the table is checked
                // against the type's current properties by PropertyName.
                foreach (var cl in Model<Migration>.Get(databaseName, m => (m.Table_Name == migration.Table_Name)))
                {
                    PropertyInfo pr = t.GetProperty(cl.PropertyName);
                    if (pr == null)
                    {
                        // A column whose property was removed is dropped only when its data count
                        // is 0; a column that still holds data keeps its Migration row too.
                        if (GetCountColumnData(databaseName, cl.Table_Name, cl.ColumnName) == 0)
                        {
                            string sqlCommand = Query.DeleteColumnQuery(cl.Table_Name, cl.ColumnName);
                            using (NpgsqlConnection sqlConnection = GetConnection(databaseName))
                            {
                                new NpgsqlCommand(sqlCommand, sqlConnection).ExecuteNonQuery();
                                sqlConnection.Close();
                                // The Migration row is deleted after the drop statement runs, so a
                                // failing drop, which throws, leaves the row in place.
                                cl.Delete(databaseName);
                            }
                        }
                    }
                }
            }

        }
        #endregion


    }
}
