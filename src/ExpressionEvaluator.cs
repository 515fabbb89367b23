/*
 * Rewrites an expression tree so each node in a supplied set becomes a constant holding that
 * node's value; every other node is visited and rebuilt as usual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace EvdeBex
{
    class ExpressionEvaluator : ExpressionVisitor
    {
        public ExpressionEvaluator(HashSet<Expression> parameterlessExpressions)
        {
            this.parameterlessExpressions = parameterlessExpressions;
        }// End of the ExpressionEvaluator Constructor 

        HashSet<Expression> parameterlessExpressions;
        public override Expression Visit(Expression node)
        {
            // Lookup is by node reference, so only instances taken from this same tree match; a
            // matched node is replaced whole and its children are never visited.
            if (parameterlessExpressions.Contains(node))
                return Evaluate(node);
            return base.Visit(node);
        }// End of the Visit Function 

        Expression Evaluate(Expression node)
        {
            if (node.NodeType == ExpressionType.Constant)
                return node;

            // A parameterless lambda around the node is compiled and invoked once; passing
            // node.Type keeps the constant's declared type.
            LambdaExpression lambda = Expression.Lambda(node);
            Delegate fn = lambda.Compile();
            return Expression.Constant(fn.DynamicInvoke(null), node.Type);
        } // End of Evaluate Function




    } // End of the ExpressionEvaluator Class 
}
