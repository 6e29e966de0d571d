using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// DataStore Index Specification Key Selector.
    /// </summary>
    /// <typeparam name="T">Entity for selector.</typeparam>
    public class IndexKeySelector<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IndexKeySelector{T}"/> class.
        /// </summary>
        /// <param name="selector">Indexed Property.</param>
        public IndexKeySelector(Expression<Func<T, object>> selector)
        {
            // Defaults to ascending order when no properties are given.
            Selector = selector;
            Properties = new IndexKeySelectorProperties();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IndexKeySelector{T}"/> class.
        /// </summary>
        /// <param name="selector">Indexed Property.</param>
        /// <param name="properties">Selector properties.</param>
        public IndexKeySelector(Expression<Func<T, object>> selector, IndexKeySelectorProperties properties)
        {
            Selector = selector;
            // Properties are kept as given; a null here is not replaced by a default.
            Properties = properties;
        }

        /// <summary>
        /// Gets the indexed selector.
        /// </summary>
        public Expression<Func<T, object>> Selector { get; private set; }

        /// <summary>
        /// Gets or sets the selector properties.
        /// </summary>
        public IndexKeySelectorProperties Properties { get; set; }
    }
}
