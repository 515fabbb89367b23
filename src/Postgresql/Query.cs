/*
 * Builds PostgreSQL command text as plain strings, along with the connection strings used to run
 * it. Model table names are read by reflection from a static TableName property on each model's
 * base type. GetColumnSet calls GetColumn once per property. GetColumn turns attributes and the
 * CLR type into one column definition, and it also saves a Migration row for that column. Apart
 * from the @database parameter in CheckDatabaseQuery, every name and value is interpolated
 * straight into the SQL text.
 */
using Npgsql;
using EvdeBex.Attributes;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace EvdeBex.Postgresql
{
    public class Query
    {
        #region Connection Strings
        /// <summary>
        /// These fields are shared by both connection-string builders, so a change here affects
        /// every connection this class opens.
        /// </summary>
        private static string userId = "postgres";
        private static string pwd = "YOUR_PASSWORD";
        private static string server = "localhost";
        private static int port = 5432;

        /// <summary>
        /// Lower-cases the database name with en-US rules, so "MyDb" becomes "mydb". PostgreSQL
        /// folds unquoted identifiers to lower case, and CreateDatabaseQuery leaves the name
        /// unquoted, so the created database ends up under the lower-case name.
        /// </summary>
        internal static string GetConnectionString(string databaseName)
        {
            return new NpgsqlConnectionStringBuilder()
            {
                Username = userId,
                Password = pwd,
                Database = databaseName.ToLower(new CultureInfo("en-US")),
                Host = server,
                Port = port
            }.ConnectionString;
        }
        /// <summary>
        /// Always targets the built-in postgres database, so CheckDatabaseQuery and
        /// CreateDatabaseQuery can run before the target database exists.
        /// </summary>
        internal static string GetMasterDatabaseConnectionString()
        {
            return $"Server={server};Port={port};Database=postgres;User Id={userId};Password={pwd};";
        }
        #endregion

        #region Database
        internal static string CheckDatabaseQuery()
        {
            return $@"SELECT COUNT(*) FROM pg_database WHERE datname=@database;";
        }
        internal static string CreateDatabaseQuery(string databaseName)
        {
            return $@"CREATE DATABASE {databaseName};";
        }
        #endregion

        #region Table
        /// <summary>
        /// Restricting to 'BASE TABLE' leaves views out. The name is matched exactly against the
        /// name stored in the catalog.
        /// </summary>
        internal static string CheckTableQuery(string TableName)
        {
            return $@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{TableName}' AND TABLE_TYPE='BASE TABLE';";
        }
        /// <summary>
        /// ColumnSet is a comma-separated list of column definitions, in the form GetColumnSet
        /// produces.
        /// </summary>
        internal static string CreateTableQuery(string TableName, string ColumnSet)
        {
            return $@"CREATE TABLE {TableName} ({ColumnSet});";
        }
       
        internal static string DropTableQuery(string TableName)
        {
            // IF EXISTS makes this a no-op, not an error, when the table is absent.
            return $@"DROP TABLE IF EXISTS {TableName};";
        }
        internal static string TruncateTableQuery(string TableName)
        {
            return $@"TRUNCATE TABLE {TableName};";
        }
        #endregion

        #region CreateTable

        #region Foreign Key
        /// <summary>
        /// ForeignKeyName is the constraint name, as returned in the FK_NAME column of
        /// GetAllForeignKeys.
        /// </summary>
        internal static string DropForeignKey(string TableName, string ForeignKeyName)
        {
            return $@"ALTER TABLE {TableName} DROP CONSTRAINT {ForeignKeyName}";
        }
        /// <summary>
        /// Returns one row per constrained column. The joins match on both constraint name and
        /// schema, so same-named constraints in other schemas are not mixed in.
        /// </summary>
        internal static string GetAllForeignKeys(string TableName)
        {
            return $@"
                SELECT  tc.constraint_name AS FK_NAME,
                        tc.table_schema AS schema_name, 
                        tc.table_name AS table, 
                        kcu.column_name AS column, 
                        ccu.table_schema AS referenced_schema,
                        ccu.table_name AS referenced_table,
                        ccu.column_name AS referenced_column 
                FROM information_schema.table_constraints AS tc 
                JOIN information_schema.key_column_usage AS kcu 
                    ON tc.constraint_name = kcu.constraint_name
                    AND tc.table_schema = kcu.table_schema
                JOIN information_schema.constraint_column_usage AS ccu
                    ON ccu.constraint_name = tc.constraint_name
                    AND ccu.table_schema = tc.table_schema
                WHERE tc.constraint_type = 'FOREIGN KEY' AND tc.table_name='{TableName}';";
        }
        #endregion

        #region Column
        /// <summary>
        /// Yields 0 or 1 for a given table and column pair.
        /// </summary>
        internal static string CheckColumnQuery(string TableName, string ColumnName)
        {
            return $@"SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{TableName}' AND COLUMN_NAME = '{ColumnName}';";
        }
        internal static string ColumnDataCountQuery(string tableName, string columnName)
        {
            // The column is compared as text, so this suits columns of any type.
            return $@"SELECT COUNT(*) FROM {tableName} WHERE {columnName}::text != '' AND {columnName} IS NOT NULL;";
        }
        internal static string DeleteColumnQuery(string tableName, string columnName)
        {
            return $"ALTER TABLE {tableName} DROP COLUMN {columnName};";
        }

        /// <summary>
        /// Because this goes through GetColumn, adding a column also records a Migration row for
        /// it.
        /// </summary>
        internal static string CreateColumnQuery(string databaseName, string TableName, PropertyInfo pInfo)
        {
            string columnSet = GetColumn(databaseName, TableName, pInfo);
            return $@"ALTER TABLE {TableName} ADD {columnSet}; ";
        }

        /// <summary>
        /// Produces a definition such as "price decimal(4,2) NOT NULL" for one property. A property
        /// Price of type decimal, with a Column attribute that sets Nullable to false and nothing
        /// else, gives exactly that: the name falls back to the lower-cased property name, and the
        /// type uses the default precision.
        /// </summary>
        internal static string GetColumn(string databaseName, string TableName, PropertyInfo pInfo)
        {
            CultureInfo culture = new CultureInfo("en-US");
            // Setting the thread culture makes numbers interpolated below use en-US formatting.
            // The change stays on the calling thread after this method returns.
            Thread.CurrentThread.CurrentCulture = culture;
            string columnName = "";
            string dbType = "";
            string constraint = "";
            // These are the fallbacks when the attribute gives none: varchar(255) for text and
            // decimal(4,2) for decimals.
            string charLength = "255";
            string nullable = "";
            string precisionMaxDigit = "4,2";
            string defaultValue = "";

            // Runs the attribute's own checks before any of its values are read.
            ColumnAttribute.Validate(pInfo);

            ColumnAttribute column = (ColumnAttribute)Attribute.GetCustomAttribute(pInfo, typeof(ColumnAttribute));
            if (column is not null)
            {
                if (!string.IsNullOrEmpty(column.ColumnName))
                {
                    columnName = column.ColumnName.ToLower(culture);
                }
                if (column.CharLength is not null)
                {
                    // Lengths above 8000 become "max", and the type switch turns that into text.
                    // For example, CharLength 10000 gives text, while 100 gives varchar(100).
                    if (column.CharLength > 8000)
                    {
                        charLength = "max";
                    }
                    else
                    {
                        charLength = column.CharLength.ToString();
                    }
                }
                if (!column.Nullable)
                {
                    nullable = " NOT NULL";
                }
                if (!string.IsNullOrEmpty(column.DefaultValue))
                {
                    // Known function names in the default are rewritten to their PostgreSQL
                    // equivalents. Any other default is inserted as written.
                    if (column.DefaultValue == "getdate()")
                    {
                        defaultValue = " DEFAULT(CURRENT_TIMESTAMP) ";
                    }
                    else if ((pInfo.PropertyType == typeof(bool) || pInfo.PropertyType == typeof(bool?)) && (column.DefaultValue == "0" || column.DefaultValue == "1"))
                    {
                        // A C# bool interpolates as True or False, so "1" becomes DEFAULT(True).
                        // PostgreSQL accepts boolean literals in any letter case.
                        defaultValue = $" DEFAULT({column.DefaultValue == "1"}) ";
                    }
                    else if (column.DefaultValue == "newid()")
                    {
                        defaultValue = $"DEFAULT(gen_random_uuid())";
                    }
                    else
                    {
                        defaultValue = $" DEFAULT({column.DefaultValue}) ";
                    }
                }
                if (column.Precision is not null)
                {
                    // This applies only when Precision is set. For example, MaxDigit 18 with
                    // Precision 4 gives decimal(18,4). A MaxDigit given without a Precision is
                    // ignored.
                    precisionMaxDigit = $"{column.MaxDigit},{column.Precision}";
                }
            }

            PrimaryKeyAttribute primaryKey = (PrimaryKeyAttribute)Attribute.GetCustomAttribute(pInfo, typeof(PrimaryKeyAttribute));
            if (primaryKey is not  null)
            {
                // An identity column created this way rejects explicit values unless an insert
                // says OVERRIDING SYSTEM VALUE, as RestoreInsertQuery does.
                constraint = " GENERATED ALWAYS AS IDENTITY PRIMARY KEY";
            }

            ForeignKeyAttribute foreignKey = (ForeignKeyAttribute)Attribute.GetCustomAttribute(pInfo, typeof(ForeignKeyAttribute));
            // A foreign-key property's type is another model. Its table name and primary-key
            // column are read from that model's type, and the constraint set here replaces any
            // primary-key constraint set above.
            if (foreignKey is not null)
            {
                if (string.IsNullOrEmpty(columnName))
                {
                    // The attribute's derived name is used only when the Column attribute gave no
                    // name.
                    columnName = foreignKey.GetColumnName(pInfo).ToLower(culture);
                }
                Type propertyType = pInfo.PropertyType;
                // TableName is a static property on the model's base type, so it is read with a
                // null target.
                string foreignTableName = propertyType.BaseType.GetProperty(nameof(Model<string>.TableName)).GetValue(null).ToString();
                string foreignColumnName = "";
                // Only the first property marked PrimaryKey is used as the referenced column.
                PropertyInfo primaryKeyProperty = propertyType.GetProperties().Where((prop) => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
                if (primaryKeyProperty is not null)
                {
                    ColumnAttribute foreignColumn = (ColumnAttribute)Attribute.GetCustomAttribute(primaryKeyProperty, typeof(ColumnAttribute));
                    if (foreignColumn != null)
                    {
                        foreignColumnName = !string.IsNullOrEmpty(foreignColumn.ColumnName) ? foreignColumn.ColumnName.ToLower(culture) : primaryKeyProperty.Name.ToLower(culture);
                    }
                    else
                    {
                        foreignColumnName = primaryKeyProperty.Name.ToLower(culture);
                    }
                    
                    // With table orders, foreign table customers, column customer_id and
                    // referenced column id, this gives "CONSTRAINT orders_customers_customer_id_fk
                    // REFERENCES customers(id) ON DELETE" followed by the ON_DELETE value.
                    constraint = $" CONSTRAINT {TableName}_{foreignTableName}_{columnName}_fk REFERENCES {foreignTableName}({foreignColumnName}) ON DELETE {foreignKey.ON_DELETE} ";
                    // The switch below overwrites this only when the model's type name matches one
                    // of its cases.
                    dbType = "int";
                }
                else
                {
                    // A referenced model without a PrimaryKey property cannot be the target of a
                    // reference, so column creation stops here.
                    throw new Exception($"You must use a PrimaryKey attribute for one property of Model: {pInfo.PropertyType.Name} to use ForeignKey attribute");
                }
            }
          
            // The type is chosen from the CLR type name alone, a nullable one's from its underlying
            // type. Unmatched types leave dbType empty, which produces invalid SQL.
            switch ((Nullable.GetUnderlyingType(pInfo.PropertyType) ?? pInfo.PropertyType).Name.ToLower(CultureInfo.GetCultureInfo("en")))
            {
                case "char":
                    dbType = "varchar(1)";
                    break;
                // With no CharLength given, a string becomes varchar(255).
                case "string"when charLength != "max":
                case "char[]" when charLength != "max":
                    dbType = $"varchar({charLength})";
                    break;
                case "string" when charLength == "max":
                case "char[]" when charLength == "max":
                    dbType = $"text";
                    break;
                // A single byte maps to bytea, the same type as a byte array.
                case "byte":
                    dbType = "bytea";
                    break;
                case "byte[]":
                    dbType = "bytea";
                    break;
                case "int16":
                    dbType = "smallint";
                    break;
                case "int32":
                case "int":
                    dbType = "int";
                    break;
                case "int64":
                    dbType = "bigint";
                    break;
                case "boolean":
                case "bool":
                    dbType = "boolean";
                    break;
                case "decimal":
                    dbType = $"decimal({precisionMaxDigit})";
                    break;
                case "double":
                    dbType = "float";
                    break;
                case "datetime":
                    dbType = "timestamp";
                    break;
                case "single":
                    dbType = "real";
                    break;
                default:
                    if (pInfo.PropertyType.IsGenericType && pInfo.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        if (pInfo.PropertyType == typeof(bool?))
                        {
                            dbType = "boolean";
                        }
                        else if (pInfo.PropertyType == typeof(int?))
                        {
                            dbType = "int";
                        }
                        else if (pInfo.PropertyType == typeof(DateTime?))
                        {
                            dbType = "timestamp";
                        }
                    }
                    break;
            }

            // Building the Migration table's own columns does not write rows into that table.
            if (TableName != Model<Migration>.TableName)
            {
                Migration migration = new()
                {
                    AssemblyQualifiedName = pInfo.DeclaringType.AssemblyQualifiedName,
                    Model_Name = pInfo.DeclaringType.Name,
                    Table_Name = TableName,
                    PropertyType = pInfo.PropertyType.IsGenericType ? pInfo.PropertyType.ToString() : pInfo.PropertyType.Name,
                    PropertyName = pInfo.Name,
                    ColumnName = !string.IsNullOrEmpty(columnName) ? columnName.ToLower(culture) : pInfo.Name.ToLower(culture)
                };

                // A row is saved only when no row has the same assembly-qualified name, table,
                // property and column. Calling this again therefore adds no duplicate, and a
                // changed property type alone does not add a row.
                if (Migration.GetCount(databaseName, m => m.AssemblyQualifiedName == migration.AssemblyQualifiedName && m.Table_Name == migration.Table_Name && m.PropertyName == migration.PropertyName && m.ColumnName == migration.ColumnName) == 0)
                {
                    migration.Save(databaseName);
                }
            }

            return $"{(!string.IsNullOrEmpty(columnName) ? columnName : pInfo.Name.ToLower(culture))} {dbType}{constraint}{nullable}{defaultValue}";
        }

        /// <summary>
        /// Each public property of the model becomes one column, in the order reflection returns
        /// them.
        /// </summary>
        internal static string GetColumnSet(string databaseName, Type type)
        {
            string TableName = type.BaseType.GetProperty(nameof(Model<string>.TableName)).GetValue(null).ToString();
            string columnString = "";
            foreach (var propInfo in type.GetProperties())
            {
                columnString += $"{GetColumn(databaseName, TableName, propInfo)}, ";
            }
            // This cuts the trailing ", " at the last comma. A type with no properties gives an
            // index of -1, and Substring then throws ArgumentOutOfRangeException.
            columnString = columnString.Substring(0, columnString.LastIndexOf(','));
            return columnString;
        }
        #endregion
        #endregion

        #region Select
        internal static string SelectQuery(string TableName)
        {
            return $"SELECT * FROM {TableName}";
        }
        /// <summary>
        /// whereQuery is raw SQL text, as produced by one of the WhereQuery overloads.
        /// </summary>
        internal static string SelectQuery(string TableName, string whereQuery)
        {
            return $"SELECT * FROM {TableName} WHERE {whereQuery}";
        }
        internal static string SelectCountQuery(string TableName)
        {
            return $"SELECT COUNT(*) FROM {TableName} ";
        }
        internal static string SelectCountQuery(string TableName, string whereQuery)
        {
            return $"SELECT COUNT(*) FROM {TableName} WHERE {whereQuery}";
        }
        #endregion

        #region Insert
        /// <summary>
        /// RETURNING makes the command give back the generated key value, so the caller can read it
        /// after inserting.
        /// </summary>
        internal static string InsertQuery(string TableName, string Properties, string PropertyValues, string PkColumnName)
        {
            return $@"INSERT INTO {TableName} ({Properties}) VALUES ({PropertyValues}) RETURNING {PkColumnName};";
        }
        /// <summary>
        /// OVERRIDING SYSTEM VALUE lets stored key values go into a GENERATED ALWAYS identity
        /// column. The setval call then moves the identity sequence to the table's current maximum,
        /// so later plain inserts do not reuse those keys. For table users with key id, the
        /// sequence name is users_id_seq, which is PostgreSQL's default name for that sequence.
        /// </summary>
        internal static string RestoreInsertQuery(string TableName, string Properties, string PropertyValues, string PkColumnName)
        {
            string insertPart = $@"INSERT INTO {TableName} ({Properties}) OVERRIDING SYSTEM VALUE VALUES ({PropertyValues})";
            string updatePart = $@"SELECT setval('{TableName}_{PkColumnName}_seq', (SELECT MAX({PkColumnName}) from {TableName}));";
            return $@"{insertPart}; {updatePart}";
        }
        #endregion

        #region Save
        /// <summary>
        /// FieldDataQuery is the SET list and whereQuery the raw condition. Both are inserted as
        /// given.
        /// </summary>
        internal static string UpdateQuery(string TableName, string FieldDataQuery, string whereQuery)
        {
            return $@"UPDATE {TableName} SET {FieldDataQuery} WHERE {whereQuery};";
        }
        #endregion

        #region Delete
        /// <summary>
        /// The condition is used as given, so it alone decides which rows are deleted.
        /// </summary>
        internal static string DeleteQuery(string TableName, string whereQuery)
        {
            return $@"DELETE FROM {TableName} WHERE {whereQuery};";
        }
        #endregion

        #region Where
        /// <summary>
        /// The expression is first simplified, then turned into condition text by ExpressionInfo,
        /// which is given the body text and the model's table name.
        /// </summary>
        internal static string WhereQuery<T>(Expression<Func<T, bool>> expression)
        {
            Expression<Func<T, bool>> simplifiedExpression = ExpressionConverter.Simplify(expression);
            string tableName = typeof(T).BaseType.GetProperty(nameof(Model<string>.TableName)).GetValue(null).ToString();
            ExpressionInfo info = new ExpressionInfo(simplifiedExpression, simplifiedExpression.Body.ToString(), tableName);
            return info.Values();
        }
        internal static string WhereQuery<T>(int Id)
        {
            // Uses the ColumnAttribute name when it has one, else the property name, and returns an
            // empty string when no primary key is marked.
            PropertyInfo primaryKeyProperty = typeof(T).GetProperties().Where((prop) => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
            string whereQuery = "";
            if (primaryKeyProperty is not null)
            {
                string columnName = ((ColumnAttribute)Attribute.GetCustomAttribute(primaryKeyProperty, typeof(ColumnAttribute)))?.ColumnName;
                // For a key property Id with no Column name and Id 5, this gives "Id = 5".
                whereQuery = $"{(!string.IsNullOrEmpty(columnName) ? columnName : primaryKeyProperty.Name)} = {Id}";
            }
            return whereQuery;
        }
        internal static string WhereQuery(string query, string whereQuery)
        {
            return $"{query} WHERE {whereQuery}";
        }
        #endregion

        #region Join

        /// <summary>
        /// Builds "SELECT * FROM a JOIN b ON a.x=b.y". A dotted property name uses only its first
        /// segment, so "Customer.Id" resolves to property Customer. The column name comes from the
        /// Column attribute's name if it has one, else from the foreign-key attribute, else from
        /// the property name.
        /// </summary>
        internal static string JoinQueryFirst(Type type1, string propName1, Type type2, string propName2)
        {
            string tableName1 = type1.BaseType.GetProperty(nameof(Model<string>.TableName)).GetValue(null).ToString();
            PropertyInfo property1 = type1.GetProperty(propName1);
            if (propName1.Contains("."))
            {
                property1 = type1.GetProperty(propName1.Split(".")[0]);
            }
            ColumnAttribute column1 = (ColumnAttribute)Attribute.GetCustomAttribute(property1, typeof(ColumnAttribute));
            ForeignKeyAttribute foreignKey1 = (ForeignKeyAttribute)Attribute.GetCustomAttribute(property1, typeof(ForeignKeyAttribute));
            string columnName1 = property1.Name;

            if (foreignKey1 is not null)
            {
                columnName1 = foreignKey1.GetColumnName(property1);
            }

            if (column1 is not null)
            {
                columnName1 = !string.IsNullOrEmpty(column1.ColumnName) ? column1.ColumnName : columnName1;
            }

            string tableName2 = type2.BaseType.GetProperty(nameof(Model<string>.TableName)).GetValue(null).ToString();
            PropertyInfo property2 = type2.GetProperty(propName2);

            if (propName2.Contains("."))
            {
                property2 = type2.GetProperty(propName2.Split(".")[0]);
            }
            ColumnAttribute column2 = (ColumnAttribute)Attribute.GetCustomAttribute(property2, typeof(ColumnAttribute));
            ForeignKeyAttribute foreignKey2 = (ForeignKeyAttribute)Attribute.GetCustomAttribute(property2, typeof(ForeignKeyAttribute));
            string columnName2 = property2.Name;

            if (foreignKey2 is not null)
            {
                columnName2 = foreignKey2.GetColumnName(property2);
            }

            if (column2 is not null)
            {
                columnName2 = !string.IsNullOrEmpty(column2.ColumnName) ? column2.ColumnName : columnName2;
            }

            return $"SELECT * FROM {tableName1} JOIN {tableName2} ON {tableName1}.{columnName1}={tableName2}.{columnName2} ";
        }
        /// <summary>
        /// Resolves names the same way as JoinQueryFirst but emits only the JOIN clause. That lets
        /// further tables be chained after a JoinQueryFirst result, with tableName1 used only in
        /// the ON condition.
        /// </summary>
        internal static string JoinQueryAppend(Type type1, string propName1, Type type2, string propName2)
        {
            string tableName1 = type1.BaseType.GetProperty(nameof(Model<string>.TableName)).GetValue(null).ToString();
            PropertyInfo property1 = type1.GetProperty(propName1);
            if (propName1.Contains("."))
            {
                property1 = type1.GetProperty(propName1.Split(".")[0]);
            }
            ColumnAttribute column1 = (ColumnAttribute)Attribute.GetCustomAttribute(property1, typeof(ColumnAttribute));
            ForeignKeyAttribute foreignKey1 = (ForeignKeyAttribute)Attribute.GetCustomAttribute(property1, typeof(ForeignKeyAttribute));
            string columnName1 = property1.Name;

            if (foreignKey1 is not null)
            {
                columnName1 = foreignKey1.GetColumnName(property1);
            }

            if (column1 is not null)
            {
                columnName1 = !string.IsNullOrEmpty(column1.ColumnName) ? column1.ColumnName : columnName1;
            }

            string tableName2 = type2.BaseType.GetProperty(nameof(Model<string>.TableName)).GetValue(null).ToString();
            PropertyInfo property2 = type2.GetProperty(propName2);
            if (propName2.Contains("."))
            {
                property2 = type2.GetProperty(propName2.Split(".")[0]);
            }
            ColumnAttribute column2 = (ColumnAttribute)Attribute.GetCustomAttribute(property2, typeof(ColumnAttribute));
            ForeignKeyAttribute foreignKey2 = (ForeignKeyAttribute)Attribute.GetCustomAttribute(property2, typeof(ForeignKeyAttribute));
            string columnName2 = property2.Name;

            if (foreignKey2 is not null)
            {
                columnName2 = foreignKey2.GetColumnName(property2);
            }

            if (column2 is not null)
            {
                columnName2 = !string.IsNullOrEmpty(column2.ColumnName) ? column2.ColumnName : columnName2;
            }

            return $" JOIN {tableName2} ON {tableName1}.{columnName1}={tableName2}.{columnName2} ";
        }

        #endregion

        #region Order By
        /// <summary>
        /// The leading and trailing spaces let these fragments be appended straight onto other
        /// query text.
        /// </summary>
        internal static string OrderBy(string exp)
        {
            return $" ORDER BY {exp} ";
        }
        internal static string OrderBy(string exp1, string exp2)
        {
            return $" ORDER BY {exp1}, {exp2} ";
        }
        internal static string OrderBy(string exp1, string exp2, string exp3)
        {
            return $" ORDER BY {exp1}, {exp2}, {exp3} ";
        }
        /// <summary>
        /// DESC applies only to this one expression.
        /// </summary>
        internal static string OrderByDesc(string exp)
        {
            return $" ORDER BY {exp} DESC ";
        }
        #endregion

        #region Offset
        /// <summary>
        /// Skips offset rows, then returns count rows: offset 20 with count 10 gives rows 21 to 30.
        /// The order of those rows is fixed only when an ORDER BY precedes this clause.
        /// </summary>
        internal static string OffsetQuery(int offset, int count)
        {
            return $" OFFSET {offset} ROWS FETCH NEXT {count} ROWS ONLY";
        }
        #endregion

    }
}
