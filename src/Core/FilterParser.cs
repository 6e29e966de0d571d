/*
 * Turns a filter string into a typed predicate over T using System.Linq.Dynamic.Core.
 */
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <inheritdoc />
    public class FilterParser<T> : IFilterParser<T>
    {
        /// <inheritdoc />
        public Expression<System.Func<T, bool>> Parse(string filter)
        {
            // Date literals written in the filter are read as UTC.
            var config = new ParsingConfig { DateTimeIsParsedAsUTC = true };

            return DynamicExpressionParser
                .ParseLambda<T, bool>(config, true, filter);
        }
    }
}
