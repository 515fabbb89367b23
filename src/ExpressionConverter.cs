/*
 * Folds each subtree that references no lambda parameter into a constant: one pass collects those
 * subtrees, then a second pass replaces each outermost one with its computed value.
 */
using System.Linq.Expressions;

namespace EvdeBex
{
    class ExpressionConverter
    {
        public static Expression Simplify(Expression expression)
        {
            ExpressionSearcher searcher = new ExpressionSearcher();
            searcher.Visit(expression);
            return new ExpressionEvaluator(searcher.ParameterlessExpressions).Visit(expression);
        }
        public static Expression<T> Simplify<T>(Expression<T> expression)
        {
            return (Expression<T>)Simplify((Expression)expression);
        }

    }
}
