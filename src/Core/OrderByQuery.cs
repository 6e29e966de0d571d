using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines an OrderBy query.
    /// </summary>
    /// <typeparam name="T">The type being ordered.</typeparam>
    public class OrderByQuery<T>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrderByQuery{T}"/> class.
        /// </summary>
        /// <param name="orderBy">The lambda expression used to order by.</param>
        public OrderByQuery(Expression<Func<T, object>> orderBy)
        {
                // Ascending is the default when no direction is given.
                OrderBy = orderBy;
                OrderDescending = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderByQuery{T}"/> class.
        /// </summary>
        /// <param name="orderBy">The lambda expression used to order by.</param>
        /// <param name="orderDescending">If true, the result will be ordered by descending, otherwise, ascending.</param>
        public OrderByQuery(Expression<Func<T, object>> orderBy, bool orderDescending)
        {
                OrderBy = orderBy;
                OrderDescending = orderDescending;
        }

        /// <summary>
        /// Gets the lambda expression used to order by.
        /// </summary>
        public Expression<Func<T, object>> OrderBy { get; }

        /// <summary>
        /// Gets a value indicating whether or not the result should be ordered descending.
        /// </summary>
        public bool OrderDescending { get; }
    }
}
