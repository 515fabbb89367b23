/*
 * Turns the text of a lambda predicate into SQL condition text for one table. The constructor
 * walks the expression at once, and constant and member nodes rewrite the shared text in place.
 * Values then swaps the remaining operator words, so it is only meaningful after construction.
 * MemberAccessNode carries an outer member's text down to the parameter access inside it.
 */
using EvdeBex.Attributes;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace EvdeBex
{
    class ExpressionInfo : ExpressionVisitor
    {
        public ExpressionInfo(Expression expression, string expressionBody, string tableName)
        {
            this.tableName = tableName;
            ex = expressionBody;
            Visit(expression);
        }
        private string MemberAccessNode { get; set; }
        private string ex { get; set; }
        private string tableName { get; set; }

        /// <summary>
        /// Worked example: "(tbl.Age == 3) AndAlso (tbl.Name == N'a AndAlso b')" becomes "(tbl.Age
        /// = 3)  AND  (tbl.Name = N'a AndAlso b')"; the lookarounds leave the surrounding spaces in
        /// place, so the result has double spaces.
        /// </summary>
        public string Values()
        {
            // Quoted values are matched first and kept as they are, so only the operators change.
            ex = Regex.Replace(ex, @"'(?:[^']|'')*'|(?<= )(OrElse|AndAlso|==)(?= )", m => m.Value == "OrElse" ? " OR " : m.Value == "AndAlso" ? " AND " : m.Value == "==" ? "=" : m.Value);
            return ex;
        }

        protected override Expression VisitConstant(ConstantExpression node)
        {
            if (node.Value is string || node.Value != null && !node.Value.ToString().All(a => char.IsDigit(a)))
            {
                // Strings, and non-string values with a non-digit in their text (like True) that
                // are not already quoted, are handled; a double-quoted "O'Neil" becomes
                // N'O''Neil', while all-digit values such as 42 stay as written.
                if (node.Value is string || !ex.Contains($"'{node.Value}'"))
                {
                    ex = ex.Replace("\"" + node.Value.ToString() + "\"", "N'" + node.Value.ToString().Replace("'", "''") + "'");
                    if(node.Value is bool)
                    {
                        // Booleans appear unquoted, so their text is quoted after "= " before ")"
                        // or after "(": "(x.Active == True)" becomes "(x.Active == 'True')".
                        ex = ex.Replace($"= {node.Value})", $"= '{node.Value}')").Replace($"({node.Value} ", $"('{node.Value}' ");
                    }
                }
                   
            }
            else if(node.Value == null)
            {
                // Only null comparisons that close a parenthesised group change: "(x.Name ==
                // null)" becomes "(x.Name is null)".
                ex = ex.Replace(" == null)", " is null)");
                ex = ex.Replace(" != null)", " is not null)");
            }
            return base.VisitConstant(node);
        }
        protected override Expression VisitMember(MemberExpression node)
        {

            if (node.Expression.NodeType == ExpressionType.Parameter)
            {
                PropertyInfo thisProp = node.Member.DeclaringType.GetProperty(node.Member.Name);
                var col = (ColumnAttribute)Attribute.GetCustomAttribute(thisProp, typeof(ColumnAttribute));
                var fk = (ForeignKeyAttribute)Attribute.GetCustomAttribute(thisProp, typeof(ForeignKeyAttribute));
                string columnName = "";
                if (fk==null && col==null)
                {
                    ex = Regex.Replace(ex, $@"\b{Regex.Escape(node.ToString())}\b", _ => tableName + "." + node.Member.Name);
                    return base.VisitMember(node);
                }
                columnName = thisProp.Name;
                if (fk != null)
                {
                    columnName = fk.GetColumnName(thisProp);
                }
                if (col != null)
                {
                    columnName = !string.IsNullOrEmpty(col.ColumnName) ? col.ColumnName : columnName;
                }
                if (string.IsNullOrEmpty(MemberAccessNode)){
                    ex = Regex.Replace(ex, $@"\b{Regex.Escape(node.ToString())}\b", _ => tableName + "." + columnName);
                }
                else
                {
                    // For a nested access such as x.Category.Id, where Category has a Column or
                    // ForeignKey attribute, the outer visit stored "x.Category.Id", so the whole
                    // chain becomes tableName plus Category's column; the stored text is then
                    // cleared.
                    ex = Regex.Replace(ex, $@"\b{Regex.Escape(MemberAccessNode)}\b", _ => tableName + "." + columnName);
                    MemberAccessNode = "";
                }
                return base.VisitMember(node);
            }
            MemberAccessNode = node.ToString();
            return base.VisitMember(node);
        }
        
    }
}
