/*
 * Builds T-SQL text for database, table, column, row, join, ordering and paging work by formatting
 * names and clauses into fixed templates, and builds connection strings from three static
 * settings. Names and clause text go into the SQL verbatim; CheckDatabaseQuery is the only one
 * that leaves a @database parameter for the caller to bind. GetColumn turns a property's type and
 * its Column, PrimaryKey and ForeignKey attributes into one column definition. GetColumnSet joins
 * these definitions for CREATE TABLE, and CreateColumnQuery wraps one in ALTER TABLE ADD. As a
 * side effect GetColumn saves a Migration record for each new property, except on the migration
 * table itself, and table names come from a static TableName property on each model's base type.
 */
using EvdeBex.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Reflection;
using System.Globalization;

namespace EvdeBex.Mssql
{
    public class Query
    {
        /// <summary>
        /// Shared by GetConnectionString and GetMasterDatabaseConnectionString, so changing them
        /// redirects every connection built here.
        /// </summary>
        private static string userId = "<db-user>";
        private static string pwd="<db-password>";
        private static string server="localhost";
      
        /// <summary>
        /// SqlConnectionStringBuilder quotes values as needed when rendering; the catalog varies
        /// per call while the server and login stay fixed, with a 30-second connect timeout.
        /// </summary>
        internal static string GetConnectionString(string databaseName)
        {
            var builder = new SqlConnectionStringBuilder();
            builder.UserID = userId;
            builder.Password = pwd;
            builder.InitialCatalog = databaseName;
            builder.DataSource = server;
            builder.ConnectTimeout = 30;
            return builder.ConnectionString;
        }
        /// <summary>
        /// Points at master so a database can be checked for or created before it exists; a SQL
        /// login is used rather than Windows authentication.
        /// </summary>
        internal static string GetMasterDatabaseConnectionString()
        {
            return string.Format("Data Source={0};Integrated Security=false;database=master;uid={1}; pwd={2}", server, userId, pwd);
        }
        internal static string CheckDatabaseQuery()
        {
            return "SELECT COUNT(*) FROM master.dbo.sysdatabases WHERE name=@database;";
        }
        internal static string CreateDatabaseQuery(string databaseName)
        {
            return string.Format("CREATE DATABASE {0};", databaseName);
        }
        /// <summary>
        /// Matches the name in any schema and excludes views through TABLE_TYPE; a count above 0
        /// means the table exists.
        /// </summary>
        internal static string CheckTableQuery(string TableName)
        {
            return string.Format("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = '{0}' AND TABLE_TYPE='BASE TABLE';", TableName);
        }
        internal static string CreateTableQuery(string TableName, string ColumnSet)
        {
            return string.Format("CREATE TABLE {0} ({1});", TableName, ColumnSet);
        }
        internal static string DropTableQuery(string TableName)
        {
            return string.Format("DROP TABLE {0};", TableName);
        }
        internal static string TruncateTableQuery(string TableName)
            {
                return string.Format("TRUNCATE TABLE {0};", TableName);
            }
        internal static string DropForeignKey(string TableName, string ForeignKeyName)
        {
            return string.Format("ALTER TABLE {0} DROP CONSTRAINT {1}", TableName, ForeignKeyName);
        }
        /// <summary>
        /// Returns one row per column pair of every foreign key where the table is on either side,
        /// so constraints pointing into the table are listed too; the FK_NAME values are constraint
        /// names of the kind DropForeignKey takes.
        /// </summary>
        internal static string GetAllForeignKeys(string TableName)
        {
            return string.Format(@"
                SELECT  obj.name AS FK_NAME,
                        sch.name AS [schema_name],
                        tab1.name AS [table],
                        col1.name AS [column],
                        tab2.name AS [referenced_table],
                        col2.name AS [referenced_column]
                FROM sys.foreign_key_columns fkc
                INNER JOIN sys.objects obj ON obj.object_id = fkc.constraint_object_id
                INNER JOIN sys.tables tab1 ON tab1.object_id = fkc.parent_object_id
                INNER JOIN sys.schemas sch ON tab1.schema_id = sch.schema_id
                INNER JOIN sys.columns col1 ON col1.column_id = parent_column_id AND col1.object_id = tab1.object_id
                INNER JOIN sys.tables tab2 ON tab2.object_id = fkc.referenced_object_id
                INNER JOIN sys.columns col2 ON col2.column_id = referenced_column_id AND col2.object_id = tab2.object_id
                WHERE tab1.name='{0}' OR tab2.name='{0}'", TableName);
        }
        /// <summary>
        /// A count above 0 means a table of that name has the column.
        /// </summary>
        internal static string CheckColumnQuery(string TableName, string ColumnName)
        {
            return string.Format("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{0}' AND COLUMN_NAME = '{1}';", TableName, ColumnName);
        }
        internal static string ColumnDataCountQuery(string tableName, string columnName)
        {
            // Counts rows holding a non-empty value, so a column can be judged empty before it is
            // dropped; the value is compared as text, so a zero in a number column counts too.
            return string.Format("SELECT COUNT(*) FROM {0} WHERE CAST({1} AS nvarchar(max)) != '' AND {1} IS NOT NULL;", tableName, columnName);
        }
        internal static string DeleteColumnQuery(string tableName, string columnName)
        {
            return string.Format("ALTER TABLE {0} DROP COLUMN {1};", tableName, columnName);
        }
        /// <summary>
        /// Calling this also runs GetColumn's Migration bookkeeping, so building the text alone can
        /// write to the database.
        /// </summary>
        internal static string CreateColumnQuery(string databaseName, string TableName, PropertyInfo pInfo)
        {
            var Column = GetColumn(databaseName, TableName, pInfo);
            return string.Format("ALTER TABLE {0} ADD {1}; ", TableName, Column);
        }
        internal static string GetColumn(string databaseName, string TableName, PropertyInfo pInfo)
        {
            // An empty ColumnName stands for the property name; "255" and "4,2" are the fallbacks
            // when no length or precision is given.
            string ColumnName = "";
            string ColumnType = "";
            string ColumnExtra = "";
            string ColumnCharLength = "255";
            string Nullable = "";
            string Precision = "4,2";
            string Default = "";

            // Throws before anything is built when a bool, int, int? or DateTime property carries
            // a charLength.
            ColumnAttribute.Validate(pInfo);

            if (Attribute.GetCustomAttribute(pInfo, typeof(ColumnAttribute)) is ColumnAttribute columnAttribute)
            {
                if (!string.IsNullOrEmpty(columnAttribute.ColumnName))
                    ColumnName = columnAttribute.ColumnName;

                // Example: a CharLength of 100 gives "100" and later nvarchar(100); 9000 exceeds
                // 8000 and gives "max", so the column becomes nvarchar(max).
                if (columnAttribute.CharLength.HasValue)
                    if (columnAttribute.CharLength > 8000)
                        ColumnCharLength = "max";
                    else
                        ColumnCharLength = columnAttribute.CharLength.ToString();

                // Only an explicit false adds NOT NULL; otherwise no nullability clause is written
                // and the server default applies.
                if (columnAttribute.Nullable == false)
                    Nullable = " NOT NULL";

                // The default text goes in as written, so a DefaultValue of 0 yields " Default(0)
                // " and a text default must include its own quotes.
                if (!string.IsNullOrEmpty(columnAttribute.DefaultValue))
                    Default = string.Format(" Default({0}) ", columnAttribute.DefaultValue);

                // Example: MaxDigit 10 and Precision 2 give "10,2", so decimal(10,2); with no
                // precision the decimal case below gets decimal(4,2).
                if (columnAttribute.Precision != null)
                    Precision = string.Format("{0},{1}", columnAttribute.MaxDigit, columnAttribute.Precision);
            }
            if (Attribute.GetCustomAttribute(pInfo, typeof(PrimaryKeyAttribute)) is PrimaryKeyAttribute)
            {
                // Identity values start at 1 and rise by 1; a foreign key below replaces this
                // clause.
                ColumnExtra = " IDENTITY(1,1) PRIMARY KEY";
            }
            if (Attribute.GetCustomAttribute(pInfo, typeof(ForeignKeyAttribute)) is ForeignKeyAttribute foreignKeyAttribute)
            {
                if (string.IsNullOrEmpty(ColumnName))
                    ColumnName = foreignKeyAttribute.GetColumnName(pInfo);

                var Type = pInfo.PropertyType;
                string ColumnName_Referenced = "";

                // The property type must be a model whose base type exposes a static TableName;
                // otherwise GetProperty returns null and this line throws.
                string TableName_Referenced = Type.BaseType.GetProperty("TableName").GetValue(null).ToString();

                // Takes the first PrimaryKey property in reflection order as the referenced
                // column.
                var Ref_Pk = Type.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
                if (Ref_Pk != null)
                {
                    if (Attribute.GetCustomAttribute(Ref_Pk, typeof(ColumnAttribute)) is ColumnAttribute refColumnAttribute)
                    {
                        if (!string.IsNullOrEmpty(refColumnAttribute.ColumnName))
                            ColumnName_Referenced = refColumnAttribute.ColumnName;
                        else
                            ColumnName_Referenced = Ref_Pk.Name;
                    }
                    else
                        ColumnName_Referenced = Ref_Pk.Name;

                    // Example: table Orders, referenced table Customers and column CustomerId,
                    // with key property Id, give " CONSTRAINT Orders_Customers_CustomerId_fk
                    // REFERENCES Customers(Id) ON DELETE NO ACTION ".
                    ColumnExtra = string.Format(" CONSTRAINT {0}_{1}_{2}_fk REFERENCES {3}({4}) ON DELETE {5} ", TableName, TableName_Referenced, ColumnName, TableName_Referenced, ColumnName_Referenced, foreignKeyAttribute.ON_DELETE);
                    // Unless the model's class name lowercases to one of the cases in the switch
                    // below, int stays as the column type.
                    ColumnType = "int";
                }
                else
                    throw new Exception(string.Format("You must use a PrimaryKey attribute for one property of Model: {0} to use ForeignKey attribute", pInfo.PropertyType.Name));
            }

            // Invariant lowering keeps "Int32" matching "int32" under any current culture; a
            // nullable type is matched by its underlying type; unmatched types leave ColumnType empty.
            switch ((System.Nullable.GetUnderlyingType(pInfo.PropertyType) ?? pInfo.PropertyType).Name.ToLower(CultureInfo.GetCultureInfo("en")))
            {
                case "char": ColumnType = "nvarchar(1)"; break;
                // Type.Name for char[] is Char[], which lowers to char[]; both string and char[]
                // map to nvarchar with the resolved length.
                case "string":
                case "char[]":
                    // An explicit CharLength of 255 takes this branch too and gives the same
                    // nvarchar(255).
                    if (ColumnCharLength == "255")
                        ColumnType = "nvarchar(255)";
                    else
                        ColumnType = string.Format("nvarchar({0})", ColumnCharLength);
                    break;
                case "byte": ColumnType = "tinyint"; break;
                case "byte[]": ColumnType = "varbinary(max)"; break;
                case "int16": ColumnType = "smallint"; break;
                case "int":
                case "int32": ColumnType = "int"; break;
                case "int64": ColumnType = "bigint"; break;
                case "bool":
                case "boolean": ColumnType = "bit"; break;
                case "decimal": ColumnType = string.Format("decimal({0})", Precision); break;
                case "double": ColumnType = "float"; break;
                case "datetime": ColumnType = "datetime"; break;
                // float lands here because its Type.Name is Single.
                case "single": ColumnType = "real"; break;
            }
            // Nullable<T> names are "Nullable`1"; the switch above already maps these through the
            // underlying type, and this gives them the same type again.
            if (pInfo.PropertyType.IsGenericType && pInfo.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                if (pInfo.PropertyType == typeof(Nullable<bool>))
                { ColumnType = "bit"; }
                else if (pInfo.PropertyType == typeof(Nullable<int>))
                {
                    ColumnType = "int";
                }
                else if (pInfo.PropertyType == typeof(Nullable<DateTime>))
                {
                    ColumnType = "datetime";
                }
            }
            // Skipped for the migration table, so building that table's own columns records
            // nothing about itself.
            if (TableName != Model<Migration>.TableName)
            {
                // PropertyType keeps full generic names such as System.Nullable`1[System.Int32]
                // for int?, and short names such as String otherwise.
                Migration migration = new Migration()
                {
                    AssemblyQualifiedName = pInfo.DeclaringType.AssemblyQualifiedName,
                    Model_Name = pInfo.DeclaringType.Name,
                    Table_Name = TableName,
                    PropertyType = pInfo.PropertyType.IsGenericType ? pInfo.PropertyType.ToString() : pInfo.PropertyType.Name,
                    PropertyName = pInfo.Name,
                    ColumnName = string.IsNullOrEmpty(ColumnName) ? pInfo.Name : ColumnName,
                };
                // Saves only when GetCount finds no row matching on these four fields, so
                // rebuilding the same column does not add a second record.
                if (Model<Migration>.GetCount(databaseName, m => m.AssemblyQualifiedName == migration.AssemblyQualifiedName &&
                m.Table_Name == migration.Table_Name && m.PropertyName == migration.PropertyName && m.ColumnName == migration.ColumnName) == 0)
                    migration.Save(databaseName);
            }

            // The parts join in a fixed order, giving for example "Price decimal(10,2) NOT NULL"
            // or "Id int IDENTITY(1,1) PRIMARY KEY".
            return (string.IsNullOrEmpty(ColumnName) ? pInfo.Name : ColumnName) + " " + ColumnType + ColumnExtra + Nullable + Default;
        }
        /// <summary>
        /// Builds every public property of the type into one comma-separated list, recording
        /// Migration rows along the way.
        /// </summary>
        internal static string GetColumnSet(string databaseName, Type type)
        {
            string TableName = type.BaseType.GetProperty("TableName").GetValue(null).ToString();
            string ColumnSet = "";
            foreach (PropertyInfo pInfo in type.GetProperties())
                ColumnSet += GetColumn(databaseName, TableName, pInfo) + ", ";

            // Cuts at the last comma, so "Id int, Name nvarchar(255), " becomes "Id int, Name
            // nvarchar(255)". A type with no properties has no comma, so LastIndexOf gives -1 and
            // Substring throws.
            ColumnSet = ColumnSet.Substring(0, ColumnSet.LastIndexOf(','));

            return ColumnSet;
        }
        internal static string SelectQuery(string TableName)
        {
            return string.Format("SELECT * FROM {0};", TableName);
        }
        internal static string SelectQuery(string TableName, string whereQuery)
        {
            return string.Format("SELECT * FROM {0} WHERE {1};", TableName, whereQuery);
        }
        internal static string SelectCountQuery(string TableName)
        {
            return string.Format("SELECT COUNT(*) FROM {0}", TableName);
        }
        internal static string SelectCountQuery(string TableName, string whereQuery)
        {
            return string.Format("SELECT COUNT(*) FROM {0} WHERE {1};", TableName, whereQuery);
        }
        /// <summary>
        /// OUTPUT Inserted returns the new row's key, including an identity value, as a result row,
        /// so the caller can read the generated id.
        /// </summary>
        internal static string InsertQuery(string TableName, string Properties, string PkColumnName, string PropertyValues)
        {
            return string.Format("INSERT INTO {0} ({1}) OUTPUT Inserted.{2} VALUES ({3});", TableName, Properties, PkColumnName, PropertyValues);
        }
        /// <summary>
        /// IDENTITY_INSERT ON lets the batch write explicit values into the identity column, and
        /// OFF restores normal numbering for later inserts in the session.
        /// </summary>
        internal static string RestoreInsertQuery(string TableName, string Properties, string PkColumnName, string PropertyValues)
        {
            string IdentityOn = string.Format("SET IDENTITY_INSERT {0} ON", TableName);
            string IdentityOff = string.Format("SET IDENTITY_INSERT {0} OFF", TableName);
            return string.Format("{0}; INSERT INTO {1} ({2}) VALUES ({4}); {5};", IdentityOn, TableName, Properties, PkColumnName, PropertyValues, IdentityOff);
        }
        internal static string UpdateQuery(string TableName, string FieldDataQuery, string whereQuery)
        {
            return string.Format("UPDATE {0} SET {1} WHERE {2};", TableName, FieldDataQuery, whereQuery);
        }
        internal static string DeleteQuery(string TableName, string whereQuery)
        {
            return string.Format("DELETE FROM {0} WHERE {1};", TableName, whereQuery);
        }
        /// <summary>
        /// Simplifies the expression first, then hands it to ExpressionInfo together with its body
        /// text and the model's table name; the condition text returned is that object's Values().
        /// </summary>
        internal static string WhereQuery<T>(Expression<Func<T, bool>> expression)
        {
            var ex = ExpressionConverter.Simplify(expression);

            string TableName = typeof(T).BaseType.GetProperty("TableName").GetValue(null).ToString();

            var exp = ex.Body.ToString();
            ExpressionInfo expressionInfo = new ExpressionInfo(ex, exp, TableName);
            return expressionInfo.Values();
        }
        internal static string WhereQuery<T>(int Id)
        {
            // Uses the Column attribute name when it has one, else the property name; with no
            // primary key the result is empty, which yields an invalid WHERE clause.
            var Pk_Prop = typeof(T).GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
            string query = "";
            if (Pk_Prop != null)
                query = ((Attribute.GetCustomAttribute(Pk_Prop, typeof(ColumnAttribute)) as ColumnAttribute)?.ColumnName ?? Pk_Prop.Name) + " = " + Id.ToString();
            return query;
        }
        /// <summary>
        /// Appends a WHERE clause to any query text, such as a join built below.
        /// </summary>
        internal static string WhereQuery(string query, string whereQuery)
        {
            return string.Format("{0} WHERE {1}", query, whereQuery);
        }
        /// <summary>
        /// Resolves each side's column in order: the property name, then the name plus Id for a
        /// ForeignKey, then a non-empty Column name. A dotted name like "Customer.Id" uses only the
        /// part before the first dot.
        /// </summary>
        internal static string JoinQueryFirst(Type type1, string propName1, Type type2, string propName2)
        {
            string TableName1 = type1.BaseType.GetProperty("TableName").GetValue(null).ToString();

            // GetProperty returns null for an unknown name, and the attribute lookups below then
            // throw.
            PropertyInfo pInfo1 = type1.GetProperty(propName1);
            if (propName1.Contains("."))
                pInfo1 = type1.GetProperty(propName1.Split(".")[0]);

            var cAttribute1 = Attribute.GetCustomAttribute(pInfo1, typeof(ColumnAttribute)) as ColumnAttribute;
            var fAttribute1 = Attribute.GetCustomAttribute(pInfo1, typeof(ForeignKeyAttribute)) as ForeignKeyAttribute;
            var ColumnName1 = pInfo1.Name;
            if (fAttribute1 != null) ColumnName1 = fAttribute1.GetColumnName(pInfo1);
            if (cAttribute1 != null) ColumnName1 = string.IsNullOrEmpty(cAttribute1.ColumnName) ? ColumnName1 : cAttribute1.ColumnName;

            string TableName2 = type2.BaseType.GetProperty("TableName").GetValue(null).ToString();

            PropertyInfo pInfo2 = type2.GetProperty(propName2);
            if (propName2.Contains("."))
                pInfo2 = type2.GetProperty(propName2.Split(".")[0]);
            var cAttribute2 = Attribute.GetCustomAttribute(pInfo2, typeof(ColumnAttribute)) as ColumnAttribute;
            var fAttribute2 = Attribute.GetCustomAttribute(pInfo2, typeof(ForeignKeyAttribute)) as ForeignKeyAttribute;
            var ColumnName2 = pInfo2.Name;
            if (fAttribute2 != null) ColumnName2 = fAttribute2.GetColumnName(pInfo2);
            if (cAttribute2 != null) ColumnName2 = string.IsNullOrEmpty(cAttribute2.ColumnName) ? ColumnName2 : cAttribute2.ColumnName;

            // Example: Orders with a ForeignKey property Customer and Customers with key Id give
            // "SELECT * FROM Orders JOIN Customers ON Orders.CustomerId=Customers.Id ".
            return string.Format("SELECT * FROM {0} JOIN {1} ON {0}.{2}={1}.{3} ", TableName1, TableName2, ColumnName1, ColumnName2);
        }
        /// <summary>
        /// Resolves columns the same way as JoinQueryFirst but yields only a JOIN clause; its
        /// leading and trailing spaces let it be chained after a first join or another append.
        /// </summary>
        internal static string JoinQueryAppend(Type type1, string propName1, Type type2, string propName2)
        {
            string TableName1 = type1.BaseType.GetProperty("TableName").GetValue(null).ToString();

            PropertyInfo pInfo1 = type1.GetProperty(propName1);
            if (propName1.Contains("."))
                pInfo1 = type1.GetProperty(propName1.Split(".")[0]);

            var cAttribute1 = Attribute.GetCustomAttribute(pInfo1, typeof(ColumnAttribute)) as ColumnAttribute;
            var fAttribute1 = Attribute.GetCustomAttribute(pInfo1, typeof(ForeignKeyAttribute)) as ForeignKeyAttribute;
            var ColumnName1 = pInfo1.Name;
            if (fAttribute1 != null) ColumnName1 = fAttribute1.GetColumnName(pInfo1);
            if (cAttribute1 != null) ColumnName1 = string.IsNullOrEmpty(cAttribute1.ColumnName) ? ColumnName1 : cAttribute1.ColumnName;

            string TableName2 = type2.BaseType.GetProperty("TableName").GetValue(null).ToString();

            PropertyInfo pInfo2 = type2.GetProperty(propName2);
            if (propName2.Contains("."))
                pInfo2 = type2.GetProperty(propName2.Split(".")[0]);
            var cAttribute2 = Attribute.GetCustomAttribute(pInfo2, typeof(ColumnAttribute)) as ColumnAttribute;
            var fAttribute2 = Attribute.GetCustomAttribute(pInfo2, typeof(ForeignKeyAttribute)) as ForeignKeyAttribute;
            var ColumnName2 = pInfo2.Name;
            if (fAttribute2 != null) ColumnName2 = fAttribute2.GetColumnName(pInfo2);
            if (cAttribute2 != null) ColumnName2 = string.IsNullOrEmpty(cAttribute2.ColumnName) ? ColumnName2 : cAttribute2.ColumnName;

            return string.Format(" JOIN {1} ON {0}.{2}={1}.{3} ", TableName1, TableName2, ColumnName1, ColumnName2);
        }
        /// <summary>
        /// The text is inserted verbatim; the padding lets the clause be appended directly to other
        /// query text.
        /// </summary>
        internal static string OrderBy(string exp)
        {
            return string.Format(" ORDER BY {0} ", exp);
        }
        internal static string OrderBy(string exp1, string exp2)
        {
            return string.Format(" ORDER BY {0}, {1} ", exp1, exp2);
        }
        internal static string OrderBy(string exp1, string exp2, string exp3)
        {
            return string.Format(" ORDER BY {0}, {1}, {2} ", exp1, exp2, exp3);
        }
        internal static string OrderByDesc(string exp)
        {
            return string.Format(" ORDER BY {0} DESC ", exp);
        }
        /// <summary>
        /// T-SQL accepts OFFSET only after ORDER BY; for example, offset 20 and count 10 return
        /// rows 21 to 30.
        /// </summary>
        internal static string OffsetQuery(int offset, int count)
        {
            return string.Format(" OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY", offset, count);
        }
    }

    /// <summary>
    /// Plain holder for the pieces of a save; only PropertyValues starts filled, as an empty list,
    /// and the rest stay null until set.
    /// </summary>
    internal class SaveParams
    {
        public SaveParams()
        {
            PropertyValues = new List<object>();
        }
        public string PKColumnName { set; get; }
        public object PKValue { set; get; }
        public string Properties { set; get; }
        public string PropParameters { set; get; }
        public List<object> PropertyValues { set; get; }
        public string FieldSetQuery { set; get; }
        public string QueryWhere { set; get; }
    }
}
