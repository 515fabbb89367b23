/*
 * Marks a property that refers to another model and supplies the ON DELETE action text; the column
 * name is the property name plus "Id", so Customer becomes CustomerId.
 */
using System;
using System.Reflection;

namespace EvdeBex.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ForeignKeyAttribute : Attribute
    {
        private readonly string columnNameSuffix = "Id";

        public ForeignKeyAttribute()
        {
        }
        public ForeignKeyAttribute(string on_delete)
        {
            this.on_delete = on_delete;
        }
        /// <summary>
        /// The initializer runs before any constructor body, so the one-argument constructor's
        /// value wins even though this declaration comes after it.
        /// </summary>
        private string on_delete = "NO ACTION";
        public string ON_DELETE
        {
            get { return on_delete; }
        }
        public string GetColumnName(PropertyInfo pInfo)
        {
            return pInfo.Name + this.columnNameSuffix;
        }
    }
}
