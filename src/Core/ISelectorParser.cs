using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines a mechanism for parsing selector string into expressions.
    /// </summary>
    /// <typeparam name="T">The entity to Filter.</typeparam>
    public interface ISelectorParser<T>
    {
        /// <summary>
        /// Parses a passed filter so it can be supplied as an expression to a selectable data provider.
        /// </summary>
        /// <param name="selector">The filter string to parse.</param>
        /// <typeparam name="TResult">Type to project.</typeparam>
        /// <returns>An expression that can be passed to a provider</returns>
        Expression<Func<T, TResult>> Parse<TResult>(string selector);
    }
}
