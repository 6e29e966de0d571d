/*
 * Turns a selector string into a typed projection from T to TResult using
 * System.Linq.Dynamic.Core.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <inheritdoc />
    public class SelectorParser<T> : ISelectorParser<T>
    {
        /// <inheritdoc />
        [SuppressMessage("Design", "CA1062: Validate arguments of public methods", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public Expression<System.Func<T, TResult>> Parse<TResult>(string selector)
        {
            // Uses the shared default config, unlike the filter parser, so date literals here keep
            // the library's default date handling.
            return DynamicExpressionParser
                .ParseLambda<T, TResult>(ParsingConfig.Default, true, selector);
        }
    }
}
