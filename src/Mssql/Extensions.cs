/*
 * Builds SQL text fluently as extension methods on string. Each call turns a lambda into a
 * fragment through the Query builders and adds it to the string it was called on, and ToModelList
 * or ToDataList finally runs the finished text. Column names are recovered by printing the lambda
 * and stripping the parameter prefix. The OrderBy variants also qualify the names with the model's
 * table name and any ColumnAttribute name. Join, OrderBy and OffsetFetch append to the end, so
 * they must be called in the order their clauses belong in the statement.
 */
using EvdeBex.Attributes;
using System.Data;
using System.Data.SqlClient;
using System.Linq.Expressions;
using System.Reflection;

namespace EvdeBex.Mssql
{
    public static class Extensions
    {
        /// <summary>
        /// The lambdas are read as text. For a =&gt; a.CustomerId, the part before =&gt; gives the
        /// parameter a, the part after gives a.CustomerId, and removing "a." leaves CustomerId.
        /// These are raw property names; no ColumnAttribute lookup is done here.
        /// </summary>
        public static string Join<T, Tx>(this string joinQueryFirst, Expression<Func<T, int>> exp1, Expression<Func<Tx, int>> exp2)
        {
            Type t = typeof(T);

            string joinColumn1 = exp1.ToString();
            string ex1param = joinColumn1.Substring(0, joinColumn1.IndexOf("=>")).Trim();
            joinColumn1 = joinColumn1.Substring(joinColumn1.IndexOf("=>") + 2);
            joinColumn1 = joinColumn1.Replace(ex1param + ".", "");
            joinColumn1 = joinColumn1.Trim();

            Type t2 = typeof(Tx);

            string joinColumn2 = exp2.ToString();
            string ex2param = joinColumn2.Substring(0, joinColumn2.IndexOf("=>")).Trim();
            joinColumn2 = joinColumn2.Substring(joinColumn2.IndexOf("=>") + 2);
            joinColumn2 = joinColumn2.Replace(ex2param + ".", "");
            joinColumn2 = joinColumn2.Trim();

            var joinQuery = Query.JoinQueryAppend(t, joinColumn1, t2, joinColumn2);
            return joinQueryFirst + joinQuery;
        }

        /// <summary>
        /// The WHERE fragment for the lambda is merged into the existing text by the two-argument
        /// WhereQuery rather than appended.
        /// </summary>
        public static string Where<T>(this string joinQuery, Expression<Func<T, bool>> exp)
        {
            string mergedQuery = Query.WhereQuery<T>(exp);
            joinQuery = Query.WhereQuery(joinQuery, mergedQuery);
            return joinQuery;
        }

        public static string Where<T, Tx>(this string joinQuery, Expression<Func<T, bool>> exp1, ExpressionType condition, Expression<Func<Tx, bool>> exp2)
        {
            string whereQuery1 = Query.WhereQuery(exp1);
            string whereQuery2 = Query.WhereQuery(exp2);
            // Maps the ExpressionType name to SQL: OrElse and Or become OR, and AndAlso and And
            // become AND. OrElse is replaced first, and the inserted OR and AND are upper case, so
            // the later case-sensitive Or and And replacements leave them alone.
            string strcondition = condition.ToString().Replace("OrElse", " OR ").Replace("AndAlso", " AND ").Replace("Or", " OR ").Replace("And", " AND ");

            string mergedQuery = whereQuery1 + strcondition + whereQuery2;

            joinQuery = Query.WhereQuery(joinQuery, mergedQuery);
            return joinQuery;
        }

        public static string OrderBy<T>(this string query, Expression<Func<T, object>> exp)
        {
            string TableName = typeof(T).BaseType.GetProperty("TableName").GetValue(null).ToString();
            string ColumnName = exp.Body.ToString();
            // The object-returning lambda boxes value types, so the body reads Convert(x.Age,
            // Object); the text between "(" and the first "," is taken, giving x.Age, then Age. A
            // reference-type body such as x.Name has no wrapper and is taken whole.
            ColumnName = ColumnName.Contains('(') ? ColumnName.Substring((ColumnName.IndexOf('(') + 1), ((ColumnName.IndexOf(',') - ColumnName.IndexOf('(')) - 1)) : ColumnName;
            string param = exp.Parameters[0].Name;
            ColumnName = ColumnName.Replace(param + ".", "");
            ColumnName = ColumnName.Trim();
            // A ColumnAttribute name wins over the property name. For a model with table People, x
            // => x.Age orders by People.Age, or by People.age_years if Age's attribute sets that
            // ColumnName. GetProperty returns null for a path such as Address.City, which then
            // stays as written.
            string ColumnNameAttribute = typeof(T).GetProperty(ColumnName)?.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
            ColumnName = $"{TableName}.{(!string.IsNullOrEmpty(ColumnNameAttribute) ? ColumnNameAttribute : ColumnName)}";
            string orderBy = Query.OrderBy(ColumnName);
            return query + orderBy;
        }

        /// <summary>
        /// Each of the two keys resolves as in the single-column OrderBy. Both are qualified with
        /// T's table name, so both must belong to T.
        /// </summary>
        public static string OrderBy<T>(this string query, Expression<Func<T, object>> exp1, Expression<Func<T, object>> exp2)
        {
            string TableName = typeof(T).BaseType.GetProperty("TableName").GetValue(null).ToString();
            string ColumnName1 = exp1.Body.ToString();
            ColumnName1 = ColumnName1.Contains('(') ? ColumnName1.Substring((ColumnName1.IndexOf('(') + 1), ((ColumnName1.IndexOf(',') - ColumnName1.IndexOf('(')) - 1)) : ColumnName1;
            string param = exp1.Parameters[0].Name;
            ColumnName1 = ColumnName1.Replace(param + ".", "");
            ColumnName1 = ColumnName1.Trim();
            string ColumnName1Attribute = typeof(T).GetProperty(ColumnName1)?.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
            ColumnName1 = $"{TableName}.{(!string.IsNullOrEmpty(ColumnName1Attribute) ? ColumnName1Attribute : ColumnName1)}";

            string ColumnName2 = exp2.Body.ToString();
            ColumnName2 = ColumnName2.Contains('(') ? ColumnName2.Substring((ColumnName2.IndexOf('(') + 1), ((ColumnName2.IndexOf(',') - ColumnName2.IndexOf('(')) - 1)) : ColumnName2;
            param = exp2.Parameters[0].Name;
            ColumnName2 = ColumnName2.Replace(param + ".", "");
            ColumnName2 = ColumnName2.Trim();
            string ColumnName2Attribute = typeof(T).GetProperty(ColumnName2)?.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
            ColumnName2 = $"{TableName}.{(!string.IsNullOrEmpty(ColumnName2Attribute) ? ColumnName2Attribute : ColumnName2)}";

            string orderBy = Query.OrderBy(ColumnName1, ColumnName2);
            return query + orderBy;
        }

        /// <summary>
        /// Uses the same column resolution as OrderBy and builds a descending fragment.
        /// </summary>
        public static string OrderByDesc<T>(this string query, Expression<Func<T, object>> exp)
        {
            string TableName = typeof(T).BaseType.GetProperty("TableName").GetValue(null).ToString();
            string ColumnName = exp.Body.ToString();
            ColumnName = ColumnName.Contains('(') ? ColumnName.Substring((ColumnName.IndexOf('(') + 1), ((ColumnName.IndexOf(',') - ColumnName.IndexOf('(')) - 1)) : ColumnName;
            string param = exp.Parameters[0].Name;
            ColumnName = ColumnName.Replace(param + ".", "");
            ColumnName = ColumnName.Trim();
            string ColumnNameAttribute = typeof(T).GetProperty(ColumnName)?.GetCustomAttribute<ColumnAttribute>()?.ColumnName;
            ColumnName = $"{TableName}.{(!string.IsNullOrEmpty(ColumnNameAttribute) ? ColumnNameAttribute : ColumnName)}";
            string orderBy = Query.OrderByDesc(ColumnName);
            return query + orderBy;
        }

        /// <summary>
        /// The paging fragment goes at the end of the text, so this call comes after any ordering
        /// step.
        /// </summary>
        public static string OffsetFetch(this string query, int offset, int count)
        {
            string offsetFetch = Query.OffsetQuery(offset, count);
            return query + offsetFetch;
        }

        /// <summary>
        /// Runs the finished text on a fresh connection and maps every row into a new T through
        /// DataObject. The connection is disposed once the list is built.
        /// </summary>
        public static List<T> ToModelList<T>(this string joinQuery, string DatabaseName)
        {
            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                var dr = new SqlCommand(joinQuery, conn).ExecuteReader();
                var result = DataObject.DataReaderMapToList<T>(dr);
                conn.Close();
                return result;
            }
        }

        /// <summary>
        /// Works like ToModelList but returns the untyped rows in a DataTable, which suits joins
        /// whose columns match no single model.
        /// </summary>
        public static DataTable ToDataList(this string joinQuery, string DatabaseName)
        {
            using (SqlConnection conn = DataConnection.GetConnection(DatabaseName))
            {
                var dr = new SqlCommand(joinQuery, conn).ExecuteReader();
                DataTable table = new DataTable();
                table.Load(dr);
                conn.Close();
                return table;
            }
        }
    }
}
