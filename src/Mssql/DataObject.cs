/*
 * Turns rows from a data reader into model objects by reflection: the list version makes one new
 * instance per row, and the object version fills a single instance. Both resolve each public
 * property's column name in the same order the schema code uses and copy the raw column value, so
 * property types must match what the reader returns. DBNull leaves a property at its default. A
 * foreign key property gets a new instance of the referenced model with only its primary key
 * filled in.
 */
using EvdeBex.Attributes;
using System.Data;
using System.Reflection;

using System.Collections.Generic;
using System.Linq.Expressions;

namespace EvdeBex.Mssql
{
    internal static class DataObject
    {
        /// <summary>
        /// T needs a public parameterless constructor. Every public property must have a matching
        /// column in the result, because the reader's indexer is asked for each one.
        /// </summary>
        internal static List<T> DataReaderMapToList<T>(IDataReader dr)
        {
            List<T> list = new List<T>();
            T obj = default(T);
            while (dr.Read())
            {
                obj = Activator.CreateInstance<T>();

                foreach (PropertyInfo prop in obj.GetType().GetProperties())
                {
                    string ColumnName = "";
                    ForeignKeyAttribute fk = (ForeignKeyAttribute)Attribute.GetCustomAttribute(prop, typeof(ForeignKeyAttribute));
                    ColumnAttribute col = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute));
                    if (col != null && string.IsNullOrEmpty(col.ColumnName) == false)
                    {
                        ColumnName = col.ColumnName;
                    }
                    if (fk != null)
                    {
                        ColumnName = !string.IsNullOrEmpty(ColumnName) ? ColumnName : fk.GetColumnName(prop);
                    }
                    ColumnName = !string.IsNullOrEmpty(ColumnName) ? ColumnName : prop.Name;
                    if (Equals(dr[ColumnName], DBNull.Value) == false)
                    {
                        if (fk != null)
                        {
                            // The referenced model is not loaded; it is a stub whose primary key
                            // property, the first property carrying PrimaryKeyAttribute, holds the
                            // key value.
                            object fkobj = Activator.CreateInstance(prop.PropertyType);
                            var pkProp = prop.PropertyType.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
                            pkProp.SetValue(fkobj, dr[ColumnName], null);
                            prop.SetValue(obj, fkobj, null);
                        }
                        else
                        {
                            prop.SetValue(obj, dr[ColumnName], null);
                        }
                    }
                }
                list.Add(obj);
            }
            return list;
        }

        /// <summary>
        /// Every row is written onto the same object, so it ends with the last non-null value for
        /// each column. For rows (1, 'A') then (2, NULL) it holds 2 and 'A'. With no rows it comes
        /// back with default values.
        /// </summary>
        internal static T DataReaderMapObject<T>(IDataReader dr)
        {
            T obj = Activator.CreateInstance<T>();
            while (dr.Read())
            {
                foreach (PropertyInfo prop in obj.GetType().GetProperties())
                {
                    string ColumnName = "";
                    ForeignKeyAttribute fk = (ForeignKeyAttribute)Attribute.GetCustomAttribute(prop, typeof(ForeignKeyAttribute));
                    ColumnAttribute col = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute));
                    if (col != null && string.IsNullOrEmpty(col.ColumnName) == false)
                    {
                        ColumnName = col.ColumnName;
                    }
                    if (fk != null)
                    {
                        ColumnName = !string.IsNullOrEmpty(ColumnName) ? ColumnName : fk.GetColumnName(prop);
                    }
                    ColumnName = !string.IsNullOrEmpty(ColumnName) ? ColumnName : prop.Name;
                    if (Equals(dr[ColumnName], DBNull.Value) == false)
                    {
                        if (fk != null)
                        {
                            object fkobj = Activator.CreateInstance(prop.PropertyType);
                            var pkProp = prop.PropertyType.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault();
                            pkProp.SetValue(fkobj, dr[ColumnName], null);
                            prop.SetValue(obj, fkobj, null);
                        }
                        else
                        {
                            prop.SetValue(obj, dr[ColumnName], null);
                        }
                    }
                }
            }
            return obj;
        }
    }
}
