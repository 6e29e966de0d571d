/*
 * Rewrites an expression so every parameter reference becomes one given parameter, letting a
 * lambda body be reused inside another lambda.
 */
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    internal class ParameterReplacerVisitor : ExpressionVisitor
    {
        private ParameterReplacerVisitor(ParameterExpression replaceWith)
        {
            ReplaceWith = replaceWith;
        }

        private ParameterExpression ReplaceWith { get; }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            // Name and type are ignored, so bodies with one parameter suit it.
            return ReplaceWith;
        }

        public static Expression ReplaceParameterInExpression(Expression expression, ParameterExpression newParameter)
        {
            return new ParameterReplacerVisitor(newParameter).Visit(expression);
        }
    }
}
