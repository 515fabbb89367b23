/*
 * Holds a table name that is set once through the constructor and exposed read-only by TableName;
 * it can be applied to classes only.
 */
using System;

namespace EvdeBex.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TableAttribute : Attribute
    {
        private string tableName;
        public string TableName
        {
            get { return tableName; }
        }
        public TableAttribute(string tableName)
        {
            this.tableName = tableName;
        }
    }
}
