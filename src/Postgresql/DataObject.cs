/*
 * Builds model objects from a data reader by reflection. Each public property maps to a column
 * named by its Column attribute, else its ForeignKey column name, else its own name. A ForeignKey
 * property gets a new instance of the referenced type whose primary key takes the column's value.
 * DataReaderMapToList makes one object per row and also fills that instance from joined columns,
 * while DataReaderMapObject writes every row into one object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EvdeBex.Attributes;
using System.Reflection;
using System.Linq;
using System.Globalization;
using System.Threading;

namespace EvdeBex.Postgresql
{
    internal static class DataObject
    {
        internal static List<T> DataReaderMapToList<T>(IDataReader dr)
        {
            // The thread culture is set to en-US and stays so after return; the same culture
            // lowercases names below.
            CultureInfo culture = new CultureInfo("en-US");
            Thread.CurrentThread.CurrentCulture = culture;

            List<T> list = new List<T>();
            T obj = default(T);
            // The row's own columns come first; a referenced object reads a column of the same name
            // only from the joined columns after them.
            List<string> ownColumns = typeof(T).GetProperties()
                .Select(p => (!string.IsNullOrEmpty(p.GetCustomAttribute<ColumnAttribute>()?.ColumnName) ? p.GetCustomAttribute<ColumnAttribute>().ColumnName
                    : p.GetCustomAttribute<ForeignKeyAttribute>()?.GetColumnName(p) ?? p.Name).ToLower(culture)).ToList();
            while (dr.Read())
            {
                // Each row gets a fresh instance, so T needs a public parameterless constructor.
                obj = Activator.CreateInstance<T>(); // t instance activate
                foreach (PropertyInfo prop in obj.GetType().GetProperties())
                {
                    var columnName = "";
                    var thisPropCol = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute));
                    var thisPropFk = (ForeignKeyAttribute)Attribute.GetCustomAttribute(prop, typeof(ForeignKeyAttribute));

                    if (thisPropCol != null && !string.IsNullOrEmpty(thisPropCol.ColumnName))
                    {
                        columnName = thisPropCol.ColumnName;
                    }
                    if (thisPropFk != null)
                    {
                        columnName = !string.IsNullOrEmpty(columnName) ? columnName : thisPropFk.GetColumnName(prop);
                    }
                    columnName = !string.IsNullOrEmpty(columnName) ? columnName : prop.Name;

                    // A DBNull value leaves the property at the default the new instance gave it.
                    if (!object.Equals(dr[columnName], DBNull.Value))
                    {
                        if (thisPropFk != null) // foreign key atttirbute varsa
                        {
                            var obj2 = Activator.CreateInstance(prop.PropertyType);
                            // The referenced type must mark a property with PrimaryKey; the first
                            // such property receives the foreign key column's value.
                            prop.PropertyType.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault()
                                .SetValue(obj2, dr[columnName], null);
                            foreach (PropertyInfo prop2 in prop.PropertyType.GetProperties())
                            {
                                // Inner property names use only their Column attribute, not
                                // ForeignKey names, and reuse columnName, which the outer property
                                // no longer needs.
                                columnName = prop2.Name;
                                var thisProp2Col = (ColumnAttribute)Attribute.GetCustomAttribute(prop2, typeof(ColumnAttribute));
                                if (thisProp2Col != null && !string.IsNullOrEmpty(thisProp2Col.ColumnName))
                                {
                                    columnName = thisProp2Col.ColumnName;
                                }
                                // Reader names are compared exactly with the lowercased name.
                                // Example: with own columns id and name followed by joined columns
                                // id and title, Id of the referenced type matches ordinals 0 and 2
                                // and, since id is an own column, takes 2; Title takes 3; no match
                                // gives -1 and leaves the property unset.
                                int ordinal = Enumerable.Range(0, dr.FieldCount).Where(i => dr.GetName(i) == columnName.ToLower(culture)).Skip(ownColumns.Contains(columnName.ToLower(culture)) ? 1 : 0).DefaultIfEmpty(-1).First();
                                if (ordinal >= 0)
                                {
                                    if (!object.Equals(dr[ordinal], DBNull.Value))
                                    {
                                        // A joined primary key column, when found, overwrites the
                                        // value set above with the same row's joined value.
                                        prop2.SetValue(obj2, dr[ordinal], null);
                                    }

                                }

                            }
                            prop.SetValue(obj, obj2, null);
                        }
                        else
                        {
                            prop.SetValue(obj, dr[columnName], null);
                        }

                    }

                }
                list.Add(obj); // En son çektiğimiz verileri t tipindeki objemize set ettiğimiz için bu t tipindeki objeyi listemize ekliyoruz.
            }
            return list;// t tipindeki objeleri çektiiğimiz için List<T> olarak döndürüyoruz.
        }

        internal static T DataReaderMapObject<T>(IDataReader dr)
        {
            // One instance is created before reading and every row writes into it, so with several
            // rows the last non-null value per column wins; with no rows an unfilled instance
            // comes back.
            var obj = Activator.CreateInstance<T>();
            while (dr.Read())
            {
                foreach (PropertyInfo prop in obj.GetType().GetProperties())
                {
                    var columnName = "";
                    var thisPropCol = (ColumnAttribute)Attribute.GetCustomAttribute(prop, typeof(ColumnAttribute));
                    var thisPropFk = (ForeignKeyAttribute)Attribute.GetCustomAttribute(prop, typeof(ForeignKeyAttribute));

                    if (thisPropCol != null && !string.IsNullOrEmpty(thisPropCol.ColumnName))
                    {
                        columnName = thisPropCol.ColumnName;
                    }
                    if (thisPropFk != null)
                    {
                        columnName = !string.IsNullOrEmpty(columnName) ? columnName : thisPropFk.GetColumnName(prop);
                    }
                    columnName = !string.IsNullOrEmpty(columnName) ? columnName : prop.Name;

                    if (!object.Equals(dr[columnName], DBNull.Value))
                    {
                        if (thisPropFk != null) // foreign key atttirbute varsa
                        {
                            var obj2 = Activator.CreateInstance(prop.PropertyType);
                            // Here the referenced instance gets only its primary key; joined
                            // columns are not read.
                            prop.PropertyType.GetProperties().Where(prop => Attribute.IsDefined(prop, typeof(PrimaryKeyAttribute))).FirstOrDefault()
                                .SetValue(obj2, dr[columnName], null);
                            prop.SetValue(obj, obj2, null);
                        }
                        else
                        {
                            prop.SetValue(obj, dr[columnName], null);
                        }
                    }
                }
            }
            return obj;
        }

    }
}
