using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    public static class DynamicQueryableExtensions
    {
        /// <summary>
        /// Projects data using the given lambda expression as a selector in the select method.
        /// </summary>
        /// <param name="source">The IQueryable to project.</param>
        /// <param name="selector">The lambda expression to select by.</param>
        /// <param name="selectExpressionTransform">Transforms users projections to inject policy checks.</param>
        /// <param name="args">Any arguments.</param>
        /// <returns>An IQueryable of the projected members.</returns>
        public static IQueryable Select(
            this IQueryable source,
            string selector,
            Func<LambdaExpression, LambdaExpression> selectExpressionTransform,
            params object[] args)
        {
            if (source == null)
            {
                // Empty message; callers see only the parameter name.
                throw new ArgumentException(string.Empty, nameof(source));
            }

            if (string.IsNullOrEmpty(selector))
            {
                throw new ArgumentException(string.Empty, nameof(selector));
            }

            var config = ParsingConfig.Default;

            // Tells the parser whether the source runs in memory, which changes how some
            // expressions are built.
            var localCollection = config.QueryableAnalyzer.SupportsLinqToObjects(source, null);

            var lambda = DynamicExpressionParser.ParseLambda(config, localCollection, source.ElementType, null, selector, args);

            return Select(source, lambda, selectExpressionTransform, args);
        }

        /// <summary>
        /// Projects data using the given LambdaExpression as the selector method.
        /// </summary>
        /// <param name="source">The IQueryable object to project.</param>
        /// <param name="selectorLambda">The lambda expression to project with.</param>
        /// <param name="selectExpressionTransform">Transforms users projections to inject policy checks.</param>
        /// <param name="args">Any arguments.</param>
        /// <returns>An IQueryable of the projected members.</returns>
        public static IQueryable Select(
            this IQueryable source,
            LambdaExpression selectorLambda,
            Func<LambdaExpression, LambdaExpression> selectExpressionTransform,
            params object[] args)
        {
            if (selectExpressionTransform != null)
            {
                // The policy transform runs before the Select call is built, so the result type
                // comes from the rewritten body.
                selectorLambda = selectExpressionTransform(selectorLambda);
            }

            // Quote keeps the selector as an expression tree so the query provider can translate
            // it instead of running a delegate.
            Expression lambdaMethodExpression = Expression.Call(
                typeof(Queryable),
                "Select",
                new Type[] { source.ElementType, selectorLambda.Body.Type },
                source.Expression, Expression.Quote(selectorLambda));

            // A globally registered optimizer from the dynamic LINQ library may rewrite the call
            // before the provider sees it.
            if (ExtensibilityPoint.QueryOptimizer != null)
            {
                lambdaMethodExpression = ExtensibilityPoint.QueryOptimizer(lambdaMethodExpression);
            }

            return source.Provider.CreateQuery(lambdaMethodExpression);
        }

        /// <summary>
        /// Filter a sequence of values based on a string predicate.
        /// </summary>
        /// <typeparam name="T">The type of the items being evaluated.</typeparam>
        /// <param name="source">The queryable interface to filter.</param>
        /// <param name="config">Parsing configuration.</param>
        /// <param name="predicate">The predicate to filter by.</param>
        /// <param name="filterExpressionTransform">Transforms users filters to inject policy checks.</param>
        /// <returns>The source queryable that is filtered by the passed predicate.</returns>
        public static IQueryable Where<T>(
            this IQueryable source,
            ParsingConfig config,
            string predicate,
            Func<LambdaExpression, LambdaExpression> filterExpressionTransform)
        {
            // The false flag is createParameterCtor; unlike FilterParser this default config does
            // not parse dates as UTC.
            var lambdaExpression = DynamicExpressionParser.ParseLambda<T, bool>(
                config,
                false,
                predicate);

            if (filterExpressionTransform != null)
            {
                // The transform must return a lambda of the same Func<T, bool> shape or this cast
                // throws.
                lambdaExpression = (Expression<Func<T, bool>>)filterExpressionTransform(lambdaExpression);
            }

            return System.Linq.Dynamic.Core.DynamicQueryableExtensions.Where(
                source,
                lambdaExpression);
        }

        /// <summary>
        /// Filter a sequence of values based on a string predicate.
        /// </summary>
        /// <typeparam name="T">The type of the items being evaluated.</typeparam>
        /// <param name="source">The queryable interface to filter.</param>
        /// <param name="predicate">The predicate to filter by.</param>
        /// <param name="filterExpressionTransform">Transforms users filters to inject policy checks.</param>
        /// <returns>The source queryable that is filtered by the passed predicate.</returns>
        public static IQueryable Where<T>(
            this IQueryable source,
            string predicate,
            Func<LambdaExpression, LambdaExpression> filterExpressionTransform)
        {
            return Where<T>(source, ParsingConfig.Default, predicate, filterExpressionTransform);
        }
    }
}
