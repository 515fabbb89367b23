/*
 * Maps a class T to a SQL Server table and runs reads, counts, inserts, updates, restores and
 * deletes against it. Static members read rows or build query text, and instance members persist
 * the current object. Instance methods first call GetSaveParams, which reflects over the object's
 * properties and builds a column list, a parameter list and a value list in matching order.
 * Create, Update and Restore then bind those values to parameters by position. Each database call
 * gets its own connection from DataConnection for the given database name and closes it before
 * returning.
 */
using System.Collections.Generic;
using EvdeBex.Attributes;
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using System.Linq;

namespace EvdeBex.Mssql
{
    /// <summary>
    /// Instance methods reflect over this.GetType() rather than T, so the runtime type's properties
    /// decide which columns are written.
    /// </summary>
    public class Model<T>
    {
        /// <summary>
        /// Computed once per closed generic type from the type's simple name, without its
        /// namespace.
        /// </summary>
        private static string modelName = typeof(T).Name;
        public static string ModelName
        {
            get { return Model<T>.modelName; }
        }

        /// <summary>
        /// Recomputed on every access. A TableAttribute wins over all the naming rules below.
        /// </summary>
        public static string TableName
        {
            get
            {
                var TableName = modelName + "s";

                if (Attribute.GetCustomAttribute(typeof(T), typeof(TableAttribute)) is TableAttribute table)
                    return table.TableName;

                // The "News" test runs before the "s" test, so "LatestNews" stays as it is while
                // "Status" becomes "Statuses". "Category" becomes "Categories", and any other name
                // just gets an "s", so "Book" becomes "Books".
                if (modelName.EndsWith("News"))
                    TableName = modelName;
                else if (modelName.EndsWith("s"))                
                    TableName = modelName + "es";
                else if (modelName.EndsWith("y"))
                    TableName = modelName.Substring(0, modelName.LastIndexOf("y")) + "ies";

                return TableName;
            }
            
        }

        /// <summary>
        /// Fetch All Data from Table
        /// </summary>
        /// <returns>List of T object</returns>
        public static List<T> Get(string DatabaseName)
        {
            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                // The whole reader is mapped into the list before the connection is closed, so the
                // caller gets fully loaded objects.
                List<T> List = DataObject.DataReaderMapToList<T>(new SqlCommand(Query.SelectQuery(TableName), conn).ExecuteReader());
                conn.Close();
                return List;
            }
        }

        /// <summary>
        /// Fetch All Data from Table Where Condition Statisfied
        /// </summary>
        /// <returns>List of T object</returns>
        public static List<T> Get(string DatabaseName,Expression<Func<T, bool>> expression)
        {
            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                // Query.WhereQuery turns the lambda into the where text that is passed to
                // SelectQuery together with the table name.
                var whereQuery = Query.WhereQuery(expression);
                List<T> List = DataObject.DataReaderMapToList<T>(new SqlCommand(Query.SelectQuery(TableName, whereQuery), conn).ExecuteReader());
                conn.Close();
                return List;
            }
        }

        /// <summary>
        /// Fetch Data from Table by Id
        /// </summary>
        /// <returns>An object of T </returns>
        public static T GetbyId(string DatabaseName,int Id)
        {
            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                var whereQuery = Query.WhereQuery<T>(Id);
                // DataReaderMapObject maps the reader to a single T instead of a list.
                T row = DataObject.DataReaderMapObject<T>(new SqlCommand(Query.SelectQuery(TableName, whereQuery), conn).ExecuteReader());
                conn.Close();
                return row;
            }
        }

        /// <summary>
        /// Make Query For Inner Join 
        /// </summary>
        /// <returns>Query with StateMent</returns>
        /// <usage> Model<T>.Join<T2>(a=>a.Id , b=>b.CategoryId)</usage>
        public static string Join<Tx>(Expression<Func<T, int>> expression1, Expression<Func<Tx, int>> expression2)
        {
            Type t1 = typeof(T);
            // Reads the column name from the lambda's text form. For "a => a.Id", parameter1 is
            // "a", the text after "=>" is " a.Id", removing "a." leaves " Id", and trimming gives
            // "Id".
            var joinColumn1 = expression1.ToString();
            var parameter1 = joinColumn1.Substring(0, joinColumn1.IndexOf("=>")).Trim();
            joinColumn1 = joinColumn1.Substring(joinColumn1.IndexOf("=>") + 2);
            joinColumn1 = joinColumn1.Replace(parameter1 + ".", "");
            joinColumn1 = joinColumn1.Trim();

            Type t2 = typeof(Tx);
            var joinColumn2 = expression2.ToString();
            var parameter2 = joinColumn2.Substring(0, joinColumn2.IndexOf("=>")).Trim();
            joinColumn2 = joinColumn2.Substring(joinColumn2.IndexOf("=>") + 2);  
            joinColumn2 = joinColumn2.Replace(parameter2 + ".", "");
            joinColumn2 = joinColumn2.Trim();

            // Both types are passed along with the column names, so the join query can resolve
            // each side's table itself.
            return Query.JoinQueryFirst(t1, joinColumn1, t2, joinColumn2);
        }

        /// <summary>
        /// Find a Count of All Data from Table
        /// </summary>
        /// <returns>Int</returns>
        public static int GetCount(string DatabaseName)
        {
            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                // ExecuteScalar reads the single count value, and Convert.ToInt32 turns it into an
                // int.
                int count = Convert.ToInt32(new SqlCommand(Query.SelectCountQuery(TableName),conn).ExecuteScalar());
                conn.Close();
                return count;
            }
        }

        /// <summary>
        /// Find a Count of All Data from Table Where Condition Statisfied
        /// </summary>
        /// <returns>Int</returns>
        public static int GetCount(string DatabaseName,Expression<Func<T, bool>> expression)
        {
            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                var whereQuery = Query.WhereQuery(expression);
                int count = Convert.ToInt32(new SqlCommand(Query.SelectCountQuery(TableName,whereQuery), conn).ExecuteScalar());
                conn.Close();
                return count;
            }
        }


        /// <summary>
        /// Get Property Value fron a Property Instance
        /// </summary>
        /// <returns>object</returns>
        internal static object GetPropertyValue(PropertyInfo property,object instance)
        {
            // The return value is DBNull.Value, a byte array unchanged, or else the value as a
            // string, so every parameter but a byte array is passed as text.
            object Value = "";
            // A null instance, such as an unset foreign-key reference, yields DBNull, so the
            // column is written as NULL.
            if (instance != null)
            {
                if (property.GetValue(instance) == null)
                {
                    Value = DBNull.Value;
                }
                else
                {
                    // ToString runs under the thread's current culture. GetSaveParams sets that
                    // culture to en-US first, so dates and decimals reach the server in en-US
                    // form.
                    Value = property.GetValue(instance) is byte[] bytes ? bytes : property.GetValue(instance).ToString();
                    if (property.PropertyType == typeof(DateTime))
                    {
                        var DateVal = property.GetValue(instance).ToString();
                        // An unset DateTime is recognised by comparing it as text with
                        // default(DateTime), and it is sent as NULL instead of year 1. A DateTime?
                        // property has a different PropertyType and skips this test, but its null
                        // case is already handled above.
                        if (DateVal == new DateTime().ToString())
                        {
                            Value = DBNull.Value;
                        }
                    }
                    else if(property.PropertyType == typeof(char))
                    {
                        // A default char of '\0' is also treated as unset and written as NULL.
                        if (property.GetValue(instance).ToString() == '\0'.ToString())
                        {
                            Value = DBNull.Value;
                        }
                    } 
                }
                
            }
            else
            {
                Value = DBNull.Value;
            }

            return Value;
        }

        /// <summary>
        /// Get Save Parameters
        /// </summary>
        /// <returns>SaveParams object</returns>
        internal static SaveParams GetSaveParams(object Instance)
        {
            var culture = new CultureInfo("en-US");
            // Newer ICU data puts a narrow no-break space before AM/PM, which the server does not
            // read as a date; the plain en-US pattern keeps an ordinary space.
            culture.DateTimeFormat.LongTimePattern = "h:mm:ss tt";
            // The culture is set on the calling thread and stays in effect after this method
            // returns.
            Thread.CurrentThread.CurrentCulture = culture;
            SaveParams saveParams = new SaveParams();
            saveParams.Properties = "";
            saveParams.PropParameters = "";
            saveParams.FieldSetQuery = "";
            saveParams.QueryWhere = "";
            saveParams.PKColumnName = "";

            // Properties, PropParameters and PropertyValues are appended together for each
            // included property. This keeps the value at index i matched to parameter i, which
            // Create, Update and Restore depend on.
            PropertyInfo[] properties = Instance.GetType().GetProperties();
            foreach (var prop in properties)
            {
                ColumnAttribute columnAttribute = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute));
                PrimaryKeyAttribute primaryKeyAttribute = (PrimaryKeyAttribute)Attribute.GetCustomAttribute(prop, typeof(PrimaryKeyAttribute));
                ForeignKeyAttribute foreignKeyAttribute = (ForeignKeyAttribute)Attribute.GetCustomAttribute(prop, typeof(ForeignKeyAttribute));
                var PropertyName = prop.Name;
                // The plain value is read first. The foreign-key branch may replace it with the
                // referenced object's key.
                var PropertyValue = GetPropertyValue(prop, Instance);
                if (primaryKeyAttribute == null)
                {
                    if (foreignKeyAttribute == null)
                    {
                        if (columnAttribute != null)
                        {
                            PropertyName = !string.IsNullOrEmpty(columnAttribute.ColumnName) ? columnAttribute.ColumnName : prop.Name;
                            // For a column with a DefaultValue, the property is left out when its
                            // value is DBNull, so the insert omits it. Properties without a
                            // DefaultValue are always included.
                            if (string.IsNullOrEmpty(columnAttribute.DefaultValue) || (!string.IsNullOrEmpty(columnAttribute.DefaultValue) && !PropertyValue.Equals(DBNull.Value)))
                            {
                                saveParams.Properties += PropertyName + ",";
                                saveParams.PropParameters += "@" + PropertyName + ",";
                                saveParams.PropertyValues.Add(PropertyValue);
                                saveParams.FieldSetQuery += PropertyName + "=" + "@" + PropertyName + ",";
                            }
                        }
                        else
                        {
                            // A property with no attribute at all is treated as a column named
                            // after the property.
                            saveParams.Properties += PropertyName + ",";
                            saveParams.PropParameters += "@" + PropertyName + ",";
                            saveParams.PropertyValues.Add(PropertyValue);
                            saveParams.FieldSetQuery += PropertyName + "=" + "@" + PropertyName + ",";
                        }
                    }
                    else
                    {
                        // The column name comes from the foreign-key attribute, and a non-empty
                        // ColumnName on a ColumnAttribute overrides it.
                        PropertyName = foreignKeyAttribute.GetColumnName(prop);
                        if(columnAttribute != null)
                        {
                            PropertyName = !string.IsNullOrEmpty(columnAttribute.ColumnName) ? columnAttribute.ColumnName : foreignKeyAttribute.GetColumnName(prop);
                        }                      
                        saveParams.Properties += PropertyName + ",";
                        saveParams.PropParameters += "@" + PropertyName + ",";
                        var ObjectRef = prop.GetValue(Instance);
                        // The stored value is the referenced object's primary-key value. If that
                        // object is null the value becomes DBNull. If its type has no key
                        // property, the value read at the top of the loop is kept.
                        var PkProp = prop.PropertyType.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
                        if (PkProp != null)
                        {
                            PropertyValue = GetPropertyValue(PkProp, ObjectRef);
                        }
                        saveParams.PropertyValues.Add(PropertyValue);
                        saveParams.FieldSetQuery += PropertyName + "=" + "@" + PropertyName + ",";
                    }
                }
                else
                {
                    // The key never joins the column, parameter or value lists. It only sets
                    // PKColumnName, PKValue and QueryWhere.
                    if(columnAttribute != null)
                    {
                        PropertyName = !string.IsNullOrEmpty(columnAttribute.ColumnName) ? columnAttribute.ColumnName : prop.Name;
                    }                    
                    saveParams.PKColumnName = PropertyName;
                    //For Pksaving
                    var isNumeric = int.TryParse(PropertyValue.ToString(), out int n);
                    saveParams.PKValue = n;
                    // QueryWhere is set only for a numeric key other than 0. Id 42 gives "Id=42"
                    // and Save updates. Id 0 or a null key leaves QueryWhere empty and Save
                    // inserts. The non-short-circuit & evaluates both sides.
                    if (PropertyValue.ToString() != "0" & isNumeric)
                    {
                        saveParams.QueryWhere = PropertyName + "=" + PropertyValue?.ToString();
                    }
                    
                }
            }
            // This strips the trailing comma. If no non-key property was added, LastIndexOf
            // returns -1 and Substring throws ArgumentOutOfRangeException.
            saveParams.Properties = saveParams.Properties.Substring(0, saveParams.Properties.LastIndexOf(","));
            saveParams.PropParameters = saveParams.PropParameters.Substring(0, saveParams.PropParameters.LastIndexOf(","));
            saveParams.FieldSetQuery = saveParams.FieldSetQuery.Substring(0, saveParams.FieldSetQuery.LastIndexOf(","));

            return saveParams;
        }

        /// <summary>
        /// Save (Create or Update) data of T object into   Table
        /// </summary>
        /// <returns>Int</returns>
        public int Save(string DatabaseName)
        {
            var culture = new CultureInfo("en-US");
            // GetSaveParams replaces this culture with its own adjusted en-US culture, so the
            // values are formatted under that one.
            Thread.CurrentThread.CurrentCulture = culture;

            SaveParams saveParams = GetSaveParams(this);

            var paramValues = saveParams.PropertyValues.ToArray();

            int LastId = 0;

            // An empty QueryWhere means the key is 0 or not numeric, so Save inserts. The result
            // differs by path: Create returns the insert query's scalar as an int, and Update
            // returns the number of rows affected.
            if (String.IsNullOrEmpty(saveParams.QueryWhere))
            {
                LastId = Model<T>.Create(DatabaseName, saveParams.PKColumnName, saveParams.Properties, saveParams.PropParameters, paramValues);
            }
            else
            {
                LastId = Model<T>.Update(DatabaseName, saveParams.FieldSetQuery, saveParams.PropParameters, paramValues, saveParams.QueryWhere);
            }
            return LastId;
        }

        /// <summary>
        /// Create(Save) data of T object into   Table
        /// </summary>
        /// <returns>Int</returns>
        internal static int Create(string DatabaseName,string pkColumnName, string properties, string propParameters, object[] paramValues)
        {

            // The split names keep their "@" prefix and line up with paramValues by index.
            // AddWithValue infers each SQL type from the value, so most values go as strings.
            string[] PropListArr = propParameters.Split(',');

            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                SqlCommand cmd = new SqlCommand(Query.InsertQuery(TableName, properties, pkColumnName, propParameters),conn);

                for (int i = 0; i < PropListArr.Length; i++)
                {
                    cmd.Parameters.AddWithValue(PropListArr[i], paramValues[i]);
                }
                // The first column of the first returned row is converted to int, and a null
                // scalar converts to 0.
                var LastId = Convert.ToInt32(cmd.ExecuteScalar());
                conn.Close();
                return LastId;
            }
        }

        /// <summary>
        /// Update data of T object into   Table
        /// </summary>
        /// <returns>Int</returns>
        internal static int Update(string DatabaseName, string fieldSetQuery, string propParameters, object[] paramValues, string queryWhere)
        {

            string[] PropListArr = propParameters.Split(',');
            // The where text already embeds the numeric key as a literal, so only the non-key
            // columns are bound as parameters.
            var UpdateQueryStr = Query.UpdateQuery(TableName, fieldSetQuery, queryWhere);
            
            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                SqlCommand cmd = new SqlCommand(UpdateQueryStr, conn);
                for (int i = 0; i < PropListArr.Length; i++)
                {
                    cmd.Parameters.AddWithValue(PropListArr[i], paramValues[i]);
                }
                int RowEffected = cmd.ExecuteNonQuery();
                conn.Close();
                return RowEffected;
            }
        }


        /// <summary>
        /// Restore data of T object into   Table
        /// </summary>
        /// <returns>Int</returns>
        public int Restore(string DatabaseName)
        {
            // Inserts the object with its key given explicitly. For key Id with Properties
            // "Name,Price", the insert lists "Id,Name,Price" and "@Id,@Name,@Price".
            SaveParams saveParams = GetSaveParams(this);

            var PKParaName = string.Format("@{0}", saveParams.PKColumnName);

            var RestoreProperties =  string.Format("{0},{1}", saveParams.PKColumnName, saveParams.Properties);
            var RestorePropParams = string.Format("{0},{1}", PKParaName, saveParams.PropParameters);

            string[] PropListArr = saveParams.PropParameters.Split(',');
            var paramValues = saveParams.PropertyValues.ToArray();

            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                SqlCommand cmd = new SqlCommand(Query.RestoreInsertQuery(TableName,RestoreProperties,saveParams.PKColumnName,RestorePropParams), conn);

                // The key is bound from the parsed PKValue, which is 0 for a non-numeric key. The
                // remaining parameters are bound by index after it.
                cmd.Parameters.AddWithValue(PKParaName, saveParams.PKValue);
                for (int i = 0; i < PropListArr.Length; i++)
                {
                    cmd.Parameters.AddWithValue(PropListArr[i], paramValues[i]);
                }
                int RowEffected = cmd.ExecuteNonQuery();
                conn.Close();
                return RowEffected;
            }
        }

        /// <summary>
        /// Delete data of T object from   Table
        /// </summary>
        /// <returns>Int</returns>
        public int Delete(string DatabaseName)
        {
            Type type = this.GetType();

            // The first property marked as primary key is used. If there is none, property is null
            // and GetCustomAttribute throws ArgumentNullException.
            PropertyInfo property = type.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();

            string QueryWhere = "";
            ColumnAttribute columnAttribute = (ColumnAttribute)Attribute.GetCustomAttribute(property, typeof(ColumnAttribute));
            string ColumnName = "";
            if (columnAttribute != null)
            {
                ColumnName = !string.IsNullOrEmpty(columnAttribute.ColumnName) ? columnAttribute.ColumnName : property.Name;
            }
            // A key whose text is "0" means the row was never saved. In that case Delete returns 0
            // without contacting the database.
            if (Model<T>.GetPropertyValue(property, this)?.ToString() != "0")
            {
                // The column name falls back to the property name when there is no ColumnAttribute
                // or its ColumnName is empty.
                ColumnName = !string.IsNullOrEmpty(ColumnName) ? ColumnName : property.Name; 
                QueryWhere = ColumnName + "=@" + ColumnName;
            }                

            if (!string.IsNullOrEmpty(QueryWhere))
            {
                using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
                {
                    var queryStr = Query.DeleteQuery(Model<T>.TableName, QueryWhere);
                    var cmd = new SqlCommand(queryStr,conn);
                    // Unlike Update, the key goes into a parameter here, bound with the text value
                    // returned by GetPropertyValue.
                    cmd.Parameters.AddWithValue("@" + ColumnName, Model<T>.GetPropertyValue(property, this));
                    int RowEffected = cmd.ExecuteNonQuery();
                    conn.Close();
                    return RowEffected;
                }
            }
            else
            {
                return 0;
            }

        }

        /// <summary>
        /// Make Count Query for All Data from Table
        /// </summary>
        /// <returns>Query string</returns>
        public static string GetCount()
        {
            // Only builds the count query text for the table and runs nothing;
            // GetCount(DatabaseName) is the version that executes it.
            return Query.SelectCountQuery(Model<T>.TableName);
        }
    }
}
