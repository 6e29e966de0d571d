using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines a read-only data provider.
    /// </summary>
    /// <typeparam name="T">The type of data supplied by the data provider.</typeparam>
    public interface IReadOnlyDataProvider<T>
    {
        /// <summary>
        /// Gets each document which matches the given selection.
        /// </summary>
        /// <param name="match">Specifies a selection filter.</param>
        /// <returns>The matching entities.</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        IEnumerable<T> Get(Expression<System.Func<T, bool>> match);

        /// <summary>
        /// Gets each document which matches the given selection, sorted.
        /// </summary>
        /// <param name="match">Specifies a selection filter.</param>
        /// <param name="orderBy">Specifies the field to sort the result.</param>
        /// <returns>The matching entities.</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        IEnumerable<T> Get(Expression<System.Func<T, bool>> match, OrderByQuery<T> orderBy);

        /// <summary>
        /// Gets each document which matches the given selection, paginated.
        /// </summary>
        /// <param name="match">Specifies a selection filter.</param>
        /// <param name="pagination">Specifies the pagination of the result.</param>
        /// <returns>The matching entities.</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        IEnumerable<T> Get(Expression<System.Func<T, bool>> match, PaginationQuery pagination);

        /// <summary>
        /// Gets each document which matches the given selection, sorted and paginated.
        /// </summary>
        /// <param name="match">Specifies a selection filter.</param>
        /// <param name="orderBy">Specifies the field to sort the result.</param>
        /// <param name="pagination">Specifies the pagination of the result.</param>
        /// <returns>The matching entities.</returns>
        [SuppressMessage("Naming", "CA1716:Identifiers should not match keywords", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        IEnumerable<T> Get(Expression<System.Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination);

        /// <summary>
        /// Retrieves all entities from the database.
        /// </summary>
        /// <returns>The entities</returns>
        IEnumerable<T> GetAll();

        /// <summary>
        /// Counts documents matching the given selector.
        /// </summary>
        /// <param name="match">The selector to match.</param>
        /// <returns>The number of items matching the given selector.</returns>
        long Count(Expression<System.Func<T, bool>> match);

        /// <summary>
        /// Counts the number of documents in the collection.
        /// </summary>
        /// <returns>The number of documents.</returns>
        long CountAll();

        /// <summary>
        /// Gets all documents in the collection and returns an IQueryable to avoid loading the entire db.
        /// </summary>
        /// <returns>An IQueryable over the IDataProvider.</returns>
        IQueryable AsQueryable();
    }
}
