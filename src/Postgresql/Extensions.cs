/*
 * Fluent string extensions that grow a SQL query text step by step and then run it against a named
 * PostgreSQL database. Join, Where, OrderBy, OrderByDesc and OffsetFetch each take the query built
 * so far. They turn lambda expressions into column text by string work on the expression's printed
 * form, get the clause text from Query, and append or merge it. ToModelList, ToDataList and
 * ToCount end a chain: each opens a connection from DataConnection, executes the text and reads
 * the result into mapped objects, a DataTable or one integer. Join, OrderBy and OffsetFetch append
 * to the end, so they must be called in the order SQL expects.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using EvdeBex.Attributes;

namespace EvdeBex.Postgresql
{
    public static class Extensions
    {
        /// <summary>
        /// Each lambda prints as "alias =&gt; alias.Member". The text before "=&gt;" is taken as
        /// the alias, and "alias." is removed from the body, leaving the bare property name. For
        /// example, o =&gt; o.CustomerId and c =&gt; c.CustomerId both yield "CustomerId". The two
        /// names and their types go to Query.JoinQueryAppend, and that text is appended to the
        /// query started by Model.Join.
        /// </summary>
        public static string Join<T, Tx>(this string joinQueryFirst, Expression<Func<T, int>> exp1, Expression<Func<Tx, int>> exp2)
        {
            Type firstType = typeof(T);
            var exp1Text = exp1.ToString();
            string alias = exp1Text.Substring(0, exp1Text.IndexOf("=>")).Trim();
            exp1Text = exp1Text.Substring(exp1Text.IndexOf("=>") + 2);
            // Every occurrence of "alias." in the body is removed, not only the leading one.
            exp1Text = exp1Text.Replace(alias + ".", "");
            exp1Text = exp1Text.Trim();

            Type secondType = typeof(Tx);
            var exp2Text = exp2.ToString();
            alias = exp2Text.Substring(0, exp2Text.IndexOf("=>")).Trim();
            exp2Text = exp2Text.Substring(exp2Text.IndexOf("=>") + 2);
            exp2Text = exp2Text.Replace(alias + ".", "");
            exp2Text = exp2Text.Trim();

            string joinQueryAppend = Query.JoinQueryAppend(firstType, exp1Text, secondType, exp2Text);

            return joinQueryFirst + joinQueryAppend;
        }

        /// <summary>
        /// The condition for T is built on its own by Query.WhereQuery&lt;T&gt;.
        /// Query.WhereQuery(joinQuery, ...) then decides how it is combined with the existing query
        /// text.
        /// </summary>
        public static string Where<T>(this string joinQuery, Expression<Func<T, bool>> exp)
        {
            var whereSubquery = Query.WhereQuery<T>(exp);
            joinQuery = Query.WhereQuery(joinQuery, whereSubquery);
            return joinQuery;
        }

        /// <summary>
        /// Two conditions, possibly on different entity types, are each built separately and joined
        /// by the SQL keyword taken from the ExpressionType.
        /// </summary>
        public static string Where<T, Tx>(this string joinQuery, Expression<Func<T, bool>> exp1, ExpressionType condition, Expression<Func<Tx, bool>> exp2)
        {
            var whereSubquery1 = Query.WhereQuery<T>(exp1);
            var whereSubquery2 = Query.WhereQuery<Tx>(exp2);

            var conditionString = condition.ToString();
            // "OrElse" and "AndAlso" are replaced before "Or" and "And", because replacing "Or"
            // first would turn "OrElse" into " OR Else". For example, ExpressionType.AndAlso gives
            // "cond1 AND cond2".
            var conditionStr = conditionString.Replace("OrElse", " OR ").Replace("AndAlso", " AND ").Replace("Or", " OR ").Replace("And", " AND ");
            string whereSubquery = whereSubquery1 + conditionStr + whereSubquery2;

            joinQuery = Query.WhereQuery(joinQuery, whereSubquery);
            return joinQuery;
        }

        /// <summary>
        /// The table name is read by reflection from the static TableName on T's base type, so T
        /// must derive directly from Model&lt;T&gt;. The result is "table.column", e.g.
        /// "customers.Age", which is passed to Query.OrderBy.
        /// </summary>
        public static string OrderBy<T>(this string query, Expression<Func<T, object>> exp)
        {
            string tableName = typeof(T).BaseType.GetProperty("TableName").GetValue(null).ToString();
            string orderBy = exp.Body.ToString();
            // For a value-type member the object-returning body is wrapped in a conversion and
            // prints like "Convert(x.Age, Object)". The text between "(" and the first "," is
            // kept, giving "x.Age". A reference-type member such as a string prints as "x.Name"
            // and is kept as is.
            orderBy = orderBy.Contains('(') ? orderBy.Substring(orderBy.IndexOf('(') + 1, orderBy.IndexOf(',') - orderBy.IndexOf('(') - 1) : orderBy;
            string alias = exp.Parameters[0].Name;
            orderBy = orderBy.Replace(alias + ".", "");
            orderBy = orderBy.Trim();
            // A Column attribute with a ColumnName replaces the property name. Otherwise the
            // property name is used unchanged.
            string orderByColumn = typeof(T).GetProperty(orderBy)?.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
            orderBy = $"{tableName}.{(!string.IsNullOrEmpty(orderByColumn) ? orderByColumn : orderBy)}";
            string order = Query.OrderBy(orderBy);
            return query + order;
        }

        /// <summary>
        /// Two sort keys on the same type, resolved the same way and passed to Query.OrderBy in the
        /// given order.
        /// </summary>
        public static string OrderBy<T>(this string query, Expression<Func<T, object>> exp1, Expression<Func<T, object>> exp2)
        {
            string tableName = typeof(T).BaseType.GetProperty("TableName").GetValue(null).ToString();
            string orderBy = exp1.Body.ToString();
            orderBy = orderBy.Contains('(') ? orderBy.Substring(orderBy.IndexOf('(') + 1, orderBy.IndexOf(',') - orderBy.IndexOf('(') - 1) : orderBy;
            string alias = exp1.Parameters[0].Name;
            orderBy = orderBy.Replace(alias + ".", "");
            orderBy = orderBy.Trim();
            string orderByColumn = typeof(T).GetProperty(orderBy)?.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
            orderBy = $"{tableName}.{(!string.IsNullOrEmpty(orderByColumn) ? orderByColumn : orderBy)}";

            string orderBy2 = exp2.Body.ToString();
            orderBy2 = orderBy2.Contains('(') ? orderBy2.Substring(orderBy2.IndexOf('(') + 1, orderBy2.IndexOf(',') - orderBy2.IndexOf('(') - 1) : orderBy2;
            alias = exp2.Parameters[0].Name;
            orderBy2 = orderBy2.Replace(alias + ".", "");
            orderBy2 = orderBy2.Trim();
            string orderBy2Column = typeof(T).GetProperty(orderBy2)?.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
            orderBy2 = $"{tableName}.{(!string.IsNullOrEmpty(orderBy2Column) ? orderBy2Column : orderBy2)}";

            string order = Query.OrderBy(orderBy, orderBy2);

            return query + order;
        }

        /// <summary>
        /// Same resolution as the single-key OrderBy, but the clause comes from Query.OrderByDesc.
        /// </summary>
        public static string OrderByDesc<T>(this string query, Expression<Func<T, object>> exp)
        {
            string tableName = typeof(T).BaseType.GetProperty("TableName").GetValue(null).ToString();
            string orderBy = exp.Body.ToString();
            orderBy = orderBy.Contains('(') ? orderBy.Substring(orderBy.IndexOf('(') + 1, orderBy.IndexOf(',') - orderBy.IndexOf('(') - 1) : orderBy;
            string alias = exp.Parameters[0].Name;
            orderBy = orderBy.Replace(alias + ".", "");
            orderBy = orderBy.Trim();
            string orderByColumn = typeof(T).GetProperty(orderBy)?.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
            orderBy = $"{tableName}.{(!string.IsNullOrEmpty(orderByColumn) ? orderByColumn : orderBy)}";
            string order = Query.OrderByDesc(orderBy);
            return query + order;
        }

        /// <summary>
        /// The pagination text from Query.OffsetQuery is appended as is, so it belongs after any
        /// ordering.
        /// </summary>
        public static string OffsetFetch(this string query, int offset, int count)
        {
            string pagination = Query.OffsetQuery(offset, count);
            return query + pagination;
        }

        /// <summary>
        /// The using declaration disposes the connection when the method returns. Rows are mapped
        /// to T by DataObject.DataReaderMapToList.
        /// </summary>
        public static List<T> ToModelList<T>(this string joinQuery, string DatabaseName)
        {

            using NpgsqlConnection conn = DataConnection.GetConnection(DatabaseName);
            List<T> list = DataObject.DataReaderMapToList<T>(new NpgsqlCommand(joinQuery, conn).ExecuteReader());
            conn.Close();
            return list;
        }

        public static DataTable ToDataList(this string joinQuery, string DatabaseName)
        {

            using NpgsqlConnection conn = DataConnection.GetConnection(DatabaseName);
            NpgsqlDataReader reader = new NpgsqlCommand(joinQuery, conn).ExecuteReader();
            DataTable dt = new DataTable();
            // DataTable.Load builds the table's columns from the reader's schema and reads every
            // row.
            dt.Load(reader);
            conn.Close();
            return dt;
        }

        /// <summary>
        /// Only the first column of the first row is read, and no rows gives 0. Convert.ToInt32
        /// narrows a 64-bit count, throwing OverflowException above int.MaxValue, and throws
        /// InvalidCastException for a database NULL.
        /// </summary>
        public static int ToCount(this string query, string DatabaseName)
        {

            using NpgsqlConnection conn = DataConnection.GetConnection(DatabaseName);
            NpgsqlDataReader reader = new NpgsqlCommand(query, conn).ExecuteReader();
            int count = 0;
            if (reader.Read())
            {
                count = Convert.ToInt32(reader[0]);
            }
            conn.Close();
            return count;
        }
    }
}
