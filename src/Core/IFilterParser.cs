using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines a mechanism for parsing filter string into expressions.
    /// </summary>
    /// <typeparam name="T">The entity to Filter.</typeparam>
    public interface IFilterParser<T>
    {
        /// <summary>
        /// Parses a passed filter so it can be supplied as an expression to a data provider.
        /// </summary>
        /// <param name="filter">The filter string to parse.</param>
        /// <returns>An expression that can be passed to a provider</returns>
        Expression<Func<T, bool>> Parse(string filter);
    }
}
