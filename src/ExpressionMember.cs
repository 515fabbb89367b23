/*
 * Collects every node whose subtree contains a lambda parameter, leaving out the parameter nodes
 * themselves; the tree is only walked, never rewritten, since Visit returns each node unchanged.
 * The shared flag makes the walk bottom-up: children report first, then the node decides.
 */
using EvdeBex.Attributes;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace EvdeBex
{
    class ExpressionMember : ExpressionVisitor 
    {
        public HashSet<Expression> ParameterExpressions { get; } = new HashSet<Expression>();

        bool containsParameter;
        public override Expression Visit(Expression node)
        {
            // The flag is saved and cleared so it reports only this node's subtree; e.g. for x.Age
            // > 3, visiting x sets it, so x.Age and the comparison are added, while the constant 3
            // is not.
            bool oldContainsParameter = containsParameter;
            containsParameter = false;
            base.Visit(node);
            if (!containsParameter)
            {

                if (node != null && node.NodeType == ExpressionType.Parameter)
                {
                    containsParameter = true;

                }
            }
            else
            {
                ParameterExpressions.Add(node);
            }
            // Restoring with OR lets the parent also see a parameter found in any earlier sibling.
            containsParameter |= oldContainsParameter;
            return node;
        }
        protected override Expression VisitMember(MemberExpression node)
        {

            if (node.Expression.NodeType == ExpressionType.Parameter)
            {
                PropertyInfo thisProp = node.Member.DeclaringType.GetProperty(node.Member.Name);
                var col = (ColumnAttribute)Attribute.GetCustomAttribute(thisProp, typeof(ColumnAttribute));
                var fk = (ForeignKeyAttribute)Attribute.GetCustomAttribute(thisProp, typeof(ForeignKeyAttribute));

                string columnName = "";
                if (fk == null && col == null)
                {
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

                return base.VisitMember(node);
            }
            return base.VisitMember(node);
        }
    }
}
