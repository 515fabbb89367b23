/*
 * Collects every non-null node whose subtree contains no lambda parameter, such as a captured
 * variable's member access, so those nodes can be evaluated ahead of time.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace EvdeBex
{
    class ExpressionSearcher : ExpressionVisitor
    {
        public HashSet<Expression> ParameterlessExpressions { get; } = new HashSet<Expression>();

        bool containsParameter;
        public override Expression Visit(Expression node)
        {
            bool oldContainsParameter = containsParameter;
            containsParameter = false;
            base.Visit(node);
            if (!containsParameter)
            {

                // A parameter node flags itself instead of being collected, which keeps all its
                // ancestors out of the set.
                if (node != null && node.NodeType == ExpressionType.Parameter)
                    containsParameter = true;
                else if (node != null)
                    ParameterlessExpressions.Add(node);
            }
            containsParameter |= oldContainsParameter;
            return node;
        }
    }
}
