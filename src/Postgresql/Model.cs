/*
 * Generic active-record base: an entity class derives from Model of itself and gains static reads
 * (all rows, filtered rows, by id, counts, a join start) plus instance Save, Restore and Delete
 * against a named PostgreSQL database. The table name comes from TableName, using a Table
 * attribute or a pluralised lowercase class name. Every write goes through GetSaveParams, which
 * reflects over the instance's properties. It builds column lists, parameter names, values and
 * NpgsqlDbTypes that Create, Update and Restore bind by matching index. Save inserts when no
 * primary key value is set and updates otherwise. SQL text comes from Query, row mapping from
 * DataObject.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

using Npgsql;
using NpgsqlTypes;
using EvdeBex.Attributes;

using System.Globalization;

namespace EvdeBex.Postgresql
{
    public class Model<T>
    {
        /// <summary>
        /// Static members of a generic class exist once per T, so each entity type gets its own
        /// cached name.
        /// </summary>
        private static string modelName { get; } = typeof(T).Name;
        public static string ModelName { get { return modelName; } }

        /// <summary>
        /// A Table attribute wins and is lowercased. Otherwise a name ending in "News" stays as is.
        /// It is checked first because it also ends in "s". A name ending in "s" gets "es" (Address
        /// to addresses), a name ending in "y" swaps that y for "ies" (Category to categories), and
        /// any other gets "s" (Customer to customers).
        /// </summary>
        public static string TableName
        {
            get
            {
                var culture = new CultureInfo("en-US");
                // Setting the thread culture here is a side effect that stays in place after the
                // getter returns.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;

                if (Attribute.GetCustomAttribute(typeof(T), typeof(TableAttribute)) is TableAttribute table)
                {
                    return table.TableName.ToLower(culture);
                }
                string tableName = $"{modelName}s";
                if (modelName.EndsWith("News"))
                {
                    tableName = modelName;
                }
                else if (modelName.EndsWith("s"))
                {
                    tableName = $"{modelName}es";
                }
                else if (modelName.EndsWith("y"))
                {
                    // For a name ending in "y", LastIndexOf finds the final character, so only
                    // that y is replaced.
                    tableName = $"{modelName.Substring(0, modelName.LastIndexOf("y"))}ies";
                }
                return tableName.ToLower(culture);
            }
        }

        #region Model CRUD Operations
        /// <summary>
        /// Selects every row of TableName and maps each to T.
        /// </summary>
        public static List<T> Get(string DatabaseName)
        {
            using var conn = DataConnection.GetConnection(DatabaseName);
            var query = Query.SelectQuery(TableName);
            var data = new NpgsqlCommand(query, conn).ExecuteReader();
            List<T> objects = DataObject.DataReaderMapToList<T>(data);
            conn.Close();
            return objects;
        }
        /// <summary>
        /// The lambda is turned into a WHERE condition by Query.WhereQuery before the select is
        /// built.
        /// </summary>
        public static List<T> Get(string DatabaseName, Expression<Func<T, bool>> expression)
        {
            using var conn = DataConnection.GetConnection(DatabaseName);
            string whereQuery = Query.WhereQuery(expression);
            string query = Query.SelectQuery(TableName, whereQuery);
            var data = new NpgsqlCommand(query, conn).ExecuteReader();

            List<T> obj = DataObject.DataReaderMapToList<T>(data);
            conn.Close();
            return obj;
        }
        /// <summary>
        /// Query.WhereQuery&lt;T&gt;(Id) builds the key condition, and
        /// DataObject.DataReaderMapObject maps a single object from the reader.
        /// </summary>
        public static T GetbyId(string DatabaseName, int Id)
        {
            using var conn = DataConnection.GetConnection(DatabaseName);
            string whereQuery = Query.WhereQuery<T>(Id);
            string query = Query.SelectQuery(TableName, whereQuery);
            var data = new NpgsqlCommand(query, conn).ExecuteReader();

            T obj = DataObject.DataReaderMapObject<T>(data);
            conn.Close();
            return obj;
        }

        /// <summary>
        /// Starts a join chain with the same lambda parsing as Extensions.Join. It calls
        /// Query.JoinQueryFirst, whose text the Extensions methods then extend.
        /// </summary>
        public static string Join<Tx>(Expression<Func<T, int>> expression1, Expression<Func<Tx, int>> expression2)
        {
            Type firstType = typeof(T);
            string exp1Text = expression1.ToString();
            string alias = exp1Text.Substring(0, exp1Text.IndexOf("=>")).Trim();
            exp1Text = exp1Text.Substring(exp1Text.IndexOf("=>") + 2);
            exp1Text = exp1Text.Replace(alias + ".", "");
            exp1Text = exp1Text.Trim();

            Type secondType = typeof(Tx);
            string exp2Text = expression2.ToString();
            alias = exp2Text.Substring(0, exp2Text.IndexOf("=>")).Trim();
            exp2Text = exp2Text.Substring(exp2Text.IndexOf("=>") + 2);
            exp2Text = exp2Text.Replace(alias + ".", "");
            exp2Text = exp2Text.Trim();

            return Query.JoinQueryFirst(firstType, exp1Text, secondType, exp2Text);
        }
        public static int GetCount(string DatabaseName)
        {
            using var conn = DataConnection.GetConnection(DatabaseName);
            var query = Query.SelectCountQuery(TableName);
            // ExecuteScalar returns the first column of the first row. Convert.ToInt32 gives 0 for
            // a null result and narrows the count to int.
            int count = Convert.ToInt32(new NpgsqlCommand(query, conn).ExecuteScalar());
            conn.Close();
            return count;
        }
        public static int GetCount(string DatabaseName, Expression<Func<T, bool>> expression)
        {
            using var conn = DataConnection.GetConnection(DatabaseName);
            // The filter is turned into a WHERE condition first, then wrapped into the count
            // query.
            string whereQuery = Query.WhereQuery<T>(expression);
            string query = Query.SelectCountQuery(TableName, whereQuery);
            int count = Convert.ToInt32(new NpgsqlCommand(query, conn).ExecuteScalar());
            conn.Close();
            return count;
        }


        
        /// <summary>
        /// Turns a property value into what gets bound. A null instance, a null value,
        /// default(DateTime) or default(char) become DBNull. Byte arrays are kept as arrays, and
        /// everything else becomes its ToString text. Zero and false are not treated as unset, so
        /// an int key of 0 comes back as "0", which Save and Delete test for. The initial empty
        /// string is never returned, since every branch reassigns it.
        /// </summary>
        internal static object GetPropertyValue(PropertyInfo property, object instance)
        {
            object propValue = "";
            if (instance != null)
            {
                if (property.GetValue(instance) == null)
                {
                    propValue = DBNull.Value;
                }
                else
                {
                    propValue = property.GetValue(instance) is byte[] bytes ? bytes : property.GetValue(instance).ToString();
                    if (property.PropertyType == typeof(DateTime))
                    {
                        string dtvalue = property.GetValue(instance).ToString();
                        // Both sides are formatted under the same current culture, so only a value
                        // printing like DateTime.MinValue counts as unset.
                        if (dtvalue == default(DateTime).ToString())
                            propValue = DBNull.Value;
                    }
                    else if (property.PropertyType == typeof(char))
                    {
                        if (property.GetValue(instance).ToString() == default(char).ToString())
                            propValue = DBNull.Value;
                    }
                }
            }
            else
            {
                propValue = DBNull.Value;
            }
            return propValue;
        }

        internal static SaveParams GetSaveParams(object Instance)
        {
            var culture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;

            SaveParams saveParams = new();
            saveParams.Properties = "";
            saveParams.PropParameters = "";
            saveParams.FieldSetQuery = "";
            saveParams.QueryWhere = "";
            saveParams.PKColumnName = "";
            var props = Instance.GetType().GetProperties();
            foreach (PropertyInfo property in props)
            {
                var attrC = (ColumnAttribute?)Attribute.GetCustomAttribute(property, typeof(ColumnAttribute));
                var attrP = (PrimaryKeyAttribute?)Attribute.GetCustomAttribute(property, typeof(PrimaryKeyAttribute));
                var attrF = (ForeignKeyAttribute?)Attribute.GetCustomAttribute(property, typeof(ForeignKeyAttribute));

                // Plain properties use the lowercased property name as both column and parameter
                // name.
                var columnName = property.Name.ToLower(culture);
                var propValue = GetPropertyValue(property, Instance);

                if (attrP == null)
                {
                    if (attrF == null)
                    {
                        if (attrC != null)  //Koloni benzeri işaretlenen özellikler
                        {
                            columnName = (!string.IsNullOrEmpty(attrC.ColumnName)) ? attrC.ColumnName : property.Name;
                            // A Column with a DefaultValue is left out when its value is DBNull,
                            // so the database default applies. Without a DefaultValue the column
                            // is always written.
                            if ((string.IsNullOrEmpty(attrC.DefaultValue)) || (!string.IsNullOrEmpty(attrC.DefaultValue) && propValue != DBNull.Value))
                            {
                                saveParams.Properties += $"{columnName.ToLower(culture)},";
                                // Here the parameter keeps the attribute's casing while the column
                                // is lowercased. Create splits this same text, so the names still
                                // match.
                                saveParams.PropParameters += $"@{columnName},";
                                saveParams.FieldSetQuery += $"{columnName.ToLower(culture)}=@{columnName},";
                                if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
                                {
                                    // The Kind is set to Unspecified to match the timestamp
                                    // without time zone type bound below.
                                    if (propValue != DBNull.Value)
                                        saveParams.PropertyValues.Add(DateTime.SpecifyKind((DateTime)property.GetValue(Instance), DateTimeKind.Unspecified));
                                    else saveParams.PropertyValues.Add(DBNull.Value);
                                    saveParams.DbTypes.Add(NpgsqlDbType.Timestamp);
                                }
                                else if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                                {
                                    // propValue is the text form, such as "True" or "30", so
                                    // Convert parses it back to the typed value before binding.
                                    if (propValue != DBNull.Value)
                                        saveParams.PropertyValues.Add(Convert.ToBoolean(propValue));
                                    else saveParams.PropertyValues.Add(DBNull.Value);
                                    saveParams.DbTypes.Add(NpgsqlDbType.Boolean);
                                }
                                else if (property.PropertyType == typeof(int) || property.PropertyType == typeof(int?))
                                {
                                    if (propValue != DBNull.Value)
                                        saveParams.PropertyValues.Add(Convert.ToInt32(propValue));
                                    else saveParams.PropertyValues.Add(DBNull.Value);
                                    saveParams.DbTypes.Add(NpgsqlDbType.Integer);
                                }
                                else
                                {
                                    if (propValue != DBNull.Value)
                                        saveParams.PropertyValues.Add(propValue);
                                    else saveParams.PropertyValues.Add(DBNull.Value);
                                    // Other types are bound as their ToString text with type
                                    // Unknown, leaving the server to infer the column type. Byte
                                    // arrays are bound as Bytea.
                                    saveParams.DbTypes.Add(propValue is byte[] ? NpgsqlDbType.Bytea : NpgsqlDbType.Unknown);
                                }
                            }
                        }
                        else //Tüm diğer özellikler
                        {
                            saveParams.Properties += $"{columnName.ToLower(culture)},";
                            saveParams.PropParameters += $"@{columnName.ToLower(culture)},";
                            saveParams.FieldSetQuery += $"{columnName.ToLower(culture)}=@{columnName.ToLower(culture)},";
                            if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
                            {
                                if (propValue != DBNull.Value)
                                    saveParams.PropertyValues.Add(DateTime.SpecifyKind((DateTime)property.GetValue(Instance), DateTimeKind.Unspecified));
                                else saveParams.PropertyValues.Add(DBNull.Value);
                                saveParams.DbTypes.Add(NpgsqlDbType.Timestamp);
                            }
                            else if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                            {
                                if (propValue != DBNull.Value)
                                    saveParams.PropertyValues.Add(Convert.ToBoolean(propValue));
                                else saveParams.PropertyValues.Add(DBNull.Value);
                                saveParams.DbTypes.Add(NpgsqlDbType.Boolean);
                            }
                            else if (property.PropertyType == typeof(int) || property.PropertyType == typeof(int?))
                            {
                                if (propValue != DBNull.Value)
                                    saveParams.PropertyValues.Add(Convert.ToInt32(propValue));
                                else saveParams.PropertyValues.Add(DBNull.Value);
                                saveParams.DbTypes.Add(NpgsqlDbType.Integer);
                            }
                            else
                            {
                                if (propValue != DBNull.Value)
                                    saveParams.PropertyValues.Add(propValue);
                                else saveParams.PropertyValues.Add(DBNull.Value);
                                saveParams.DbTypes.Add(propValue is byte[] ? NpgsqlDbType.Bytea : NpgsqlDbType.Unknown);
                            }
                        }
                    }
                    else //Any reference types to referred entities
                    {
                        // A foreign-key property holds the referenced entity. Its column name
                        // comes from the ForeignKey attribute unless a Column name overrides it.
                        columnName = attrF.GetColumnName(property);
                        if (attrC != null)
                        {
                            columnName = (!string.IsNullOrEmpty(attrC.ColumnName)) ? attrC.ColumnName : attrF.GetColumnName(property);
                        }
                        var fkValue = property.GetValue(Instance);
                        // The referenced entity's primary-key value is stored. A null reference
                        // yields DBNull, which leaves the column out of both INSERT and UPDATE.
                        PropertyInfo? pkProp = property.PropertyType.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
                        if (pkProp != null)
                        {
                            propValue = GetPropertyValue(pkProp, fkValue);
                        }
                        if (propValue != DBNull.Value)
                        {
                            saveParams.Properties += $"{columnName.ToLower(culture)},";
                            saveParams.PropParameters += $"@{columnName},";
                            // Foreign-key values are always bound as integers.
                            saveParams.PropertyValues.Add(Convert.ToInt32(propValue));
                            saveParams.DbTypes.Add(NpgsqlDbType.Integer);
                            saveParams.FieldSetQuery += $"{columnName.ToLower(culture)}=@{columnName},";
                        }
                    }
                }
                else
                {
                    // The key column is never added to the column lists, so an insert leaves the
                    // key value to the database. Without a Column attribute the key name stays the
                    // lowercased property name.
                    if (attrC != null)
                    {
                        columnName = (!string.IsNullOrEmpty(attrC.ColumnName)) ? attrC.ColumnName : property.Name;
                    }
                    saveParams.PKColumnName = columnName;
                    saveParams.PKValue = 0;
                    saveParams.PKDbType = NpgsqlDbType.Integer;
                    // QueryWhere is set only for a value that parses as an int other than 0. For
                    // example, key 15 gives "customerid=15", which makes Save update instead of
                    // insert. If several properties carry the key attribute, the last one
                    // processed wins.
                    bool parsed = int.TryParse(propValue.ToString(), out int id);
                    if ((!propValue.ToString().Equals("0")) & (parsed))
                    {
                        saveParams.PKValue = id;
                        saveParams.QueryWhere = $"{columnName}={propValue}";
                    }
                }
            }
            // This removes the trailing commas. At least one non-key column must have been added,
            // or LastIndexOf returns -1 and Substring throws ArgumentOutOfRangeException.
            saveParams.Properties = saveParams.Properties.Substring(0, saveParams.Properties.LastIndexOf(","));
            saveParams.PropParameters = saveParams.PropParameters.Substring(0, saveParams.PropParameters.LastIndexOf(","));
            saveParams.FieldSetQuery = saveParams.FieldSetQuery.Substring(0, saveParams.FieldSetQuery.LastIndexOf(","));

            return saveParams;
        }
        /// <summary>
        /// The return value means two different things: the new id from Create after an insert, or
        /// the affected row count from Update.
        /// </summary>
        public int Save(string DatabaseName)
        {
            var culture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            
            SaveParams saveParams = GetSaveParams(this);
            int insertedId = 0;
            var parameterValues = saveParams.PropertyValues.ToArray();
            // An empty QueryWhere means the key was 0 or not an integer, so the row is treated as
            // new.
            if (string.IsNullOrEmpty(saveParams.QueryWhere))
            {
                insertedId = Create(DatabaseName, saveParams.PKColumnName, saveParams.Properties, saveParams.PropParameters, parameterValues, saveParams.DbTypes);
            }
            else
            {
                insertedId = Update(DatabaseName, saveParams.FieldSetQuery, saveParams.PropParameters, parameterValues, saveParams.QueryWhere, saveParams.DbTypes);
            }
            return insertedId;
        }

        internal static int Create(string DatabaseName, string pkColumnName, string properties, string propParameters, object[] paramValues, List<NpgsqlDbType> dbTypes)
        {
            // Splitting PropParameters recovers the parameter names in the same order as
            // paramValues and dbTypes, so index i binds a matching name, type and value.
            string[] parameterNames = propParameters.Split(',');
            string query = Query.InsertQuery(TableName, properties, propParameters, pkColumnName);

            using var conn = DataConnection.GetConnection(DatabaseName);            
            var command = new NpgsqlCommand(query, conn);
            for (int i = 0; i < parameterNames.Length; i++)
            {
                command.Parameters.AddWithValue(parameterNames[i], dbTypes[i], paramValues[i]);
            }
            // The first column of the first row the insert query returns is taken as the new key.
            // The key column name is passed to Query.InsertQuery so that it can return it.
            int id = Convert.ToInt32(command.ExecuteScalar());
            conn.Close();
            return id;
        }
        internal static int Update(string DatabaseName, string fieldSetQuery, string propParameters, object[] paramValues, string queryWhere, List<NpgsqlDbType> dbTypes)
        {
            string[] parameterNames = propParameters.Split(',');
            // queryWhere is plain text like "customerid=15" placed into the update query, while
            // the SET values are bound as parameters.
            string query = Query.UpdateQuery(TableName, fieldSetQuery, queryWhere);
            using var conn = DataConnection.GetConnection(DatabaseName);
            var command = new NpgsqlCommand(query, conn);
            for (int i = 0; i < parameterNames.Length; i++)
            {
                command.Parameters.AddWithValue(parameterNames[i], dbTypes[i], paramValues[i]);
            }
            // Returns the number of rows the update changed.
            int rows = command.ExecuteNonQuery();
            conn.Close();
            return rows;
        }
        public int Restore(string DatabaseName)
        {
            SaveParams saveParams = GetSaveParams(this);
            string parameterForPKProp = string.Format("@{0}", saveParams.PKColumnName);
            string propNamesWithPK = string.Format("{0},{1}", saveParams.PKColumnName, saveParams.Properties);
            string paramNamesWithPK = string.Format("{0},{1}", parameterForPKProp, saveParams.PropParameters);
            string[] propParameterNames = saveParams.PropParameters.Split(',');
            var parameterValues = saveParams.PropertyValues.ToArray();
            string query = Query.RestoreInsertQuery(TableName, propNamesWithPK, paramNamesWithPK, saveParams.PKColumnName);
            using var conn = DataConnection.GetConnection(DatabaseName);
            var command = new NpgsqlCommand(query, conn);
            // PKValue is the parsed key, or 0 when the key was 0 or not an integer. PKDbType is
            // always Integer.
            command.Parameters.AddWithValue(parameterForPKProp, saveParams.PKDbType, saveParams.PKValue);
            for (int i = 0; i < propParameterNames.Length; i++)
            {
                command.Parameters.AddWithValue(propParameterNames[i], saveParams.DbTypes[i], parameterValues[i]);
            }
            int rows = command.ExecuteNonQuery();
            conn.Close();
            return rows;
        }
        /// <summary>
        /// Deletes by the first property marked PrimaryKey, using its Column name or else its
        /// property name, lowercased. With a key of 0 it returns 0 without touching the database.
        /// The type must have a key property, or the attribute lookup receives null and throws
        /// ArgumentNullException.
        /// </summary>
        public int Delete(string DatabaseName)
        {
            var culture = new CultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            
            Type type = GetType();
            string where = "";
            var pkProp = type.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
            var attr = (ColumnAttribute?)Attribute.GetCustomAttribute(pkProp, typeof(ColumnAttribute));
            string columnName = "";
            if (attr != null)
            {
                columnName = (!string.IsNullOrEmpty(attr.ColumnName)) ? attr.ColumnName : pkProp.Name;
            }
            if ((GetPropertyValue(pkProp, this).ToString() != "0"))
            {
                columnName = (!string.IsNullOrEmpty(columnName)) ? columnName : pkProp.Name;
                where = $"{columnName.ToLower(culture)}={GetPropertyValue(pkProp, this)}";
            }
            if (!string.IsNullOrEmpty(where))
            {
                string query = Query.DeleteQuery(TableName, where);
                using var conn = DataConnection.GetConnection(DatabaseName);
                // Returns the number of rows the delete removed.
                int rows = new NpgsqlCommand(query, conn).ExecuteNonQuery();
                conn.Close();
                return rows;
            }
            else return 0;
        }
        #endregion
        /// <summary>
        /// Returns only the count SQL text without running it, so it can be chained and executed
        /// with Extensions.ToCount.
        /// </summary>
        public static string GetCount()
        {
            return Query.SelectCountQuery(TableName);
        }

    }
}
