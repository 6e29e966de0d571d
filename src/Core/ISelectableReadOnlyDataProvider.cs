using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Extends IDataProvider to specify the entity to return on query.
    /// </summary>
    /// <typeparam name="T">The entity of the data provider.</typeparam>
    public interface ISelectableReadOnlyDataProvider<T> : IReadOnlyDataProvider<T>
    {
        /// <summary>
        /// Gets a TResult for each document which matches the given selection.
        /// </summary>
        /// <typeparam name="TResult">The entity to query.</typeparam>
        /// <param name="match">Specifies a selection filter.</param>
        /// <param name="selector">Specifies the projected TResult from IDataProvider.</param>
        /// <returns>An IEnumerable of the TResult specified in the projection.</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        IEnumerable<TResult> Get<TResult>(Expression<System.Func<T, bool>> match, Expression<System.Func<T, TResult>> selector);

        /// <summary>
        /// Gets a TResult for each document which matches the given selection.
        /// </summary>
        /// <typeparam name="TResult">The entity to query.</typeparam>
        /// <param name="match">Specifies a selection filter.</param>
        /// <param name="orderBy">Specifies the field to sort the result.</param>
        /// <param name="selector">Specifies the projected TResult from IDataProvider.</param>
        /// <returns>An IEnumerable of the TResult specified in the projection.</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        IEnumerable<TResult> Get<TResult>(
            Expression<System.Func<T, bool>> match,
            OrderByQuery<T> orderBy,
            Expression<System.Func<T, TResult>> selector);

        /// <summary>
        /// Gets a TResult for each document which matches the given selection.
        /// </summary>
        /// <typeparam name="TResult">The entity to query.</typeparam>
        /// <param name="match">Specifies a selection filter.</param>
        /// <param name="pagination">Specifies the pagination of the result.</param>
        /// <param name="selector">Specifies the projected TResult from IDataProvider.</param>
        /// <returns>An IEnumerable of the TResult specified in the projection.</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        IEnumerable<TResult> Get<TResult>(
            Expression<System.Func<T, bool>> match,
            PaginationQuery pagination,
            Expression<System.Func<T, TResult>> selector);

        /// <summary>
        /// Gets a TResult for each document which matches the given selection.
        /// </summary>
        /// <typeparam name="TResult">The entity to query.</typeparam>
        /// <param name="match">Specifies a selection filter.</param>
        /// <param name="orderBy">Specifies the field to sort the result.</param>
        /// <param name="pagination">Specifies the pagination of the result.</param>
        /// <param name="selector">Specifies the projected TResult from IDataProvider.</param>
        /// <returns>An IEnumerable of the TResult specified in the projection.</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        IEnumerable<TResult> Get<TResult>(
            Expression<System.Func<T, bool>> match,
            OrderByQuery<T> orderBy,
            PaginationQuery pagination,
            Expression<System.Func<T, TResult>> selector);

        /// <summary>
        /// Retrieves all entities in the collection.
        /// </summary>
        /// <typeparam name="TResult">The type to query.</typeparam>
        /// <param name="selector">Specifies the projected TResult from IDataProvider.</param>
        /// <returns>An IEnumerable of the TResult specified in the projection.</returns>
        IEnumerable<TResult> GetAll<TResult>(Expression<System.Func<T, TResult>> selector);
    }
}
