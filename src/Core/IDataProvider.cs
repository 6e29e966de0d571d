using System.Collections.Generic;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines a data provider.
    /// </summary>
    /// <typeparam name="T">The type of data provider.</typeparam>
    public interface IDataProvider<T> : IReadOnlyDataProvider<T>
    {
        /// <summary>
        /// Inserts a document.
        /// </summary>
        /// <param name="newItem">The new item to insert.</param>
        void Insert(T newItem);

        /// <summary>
        /// Inserts multiple documents.
        /// </summary>
        /// <param name="newItems">The new items to insert.</param>
        void Insert(IEnumerable<T> newItems);

        /// <summary>
        /// Updates a document.
        /// </summary>
        /// <param name="match">The selector query for the document.</param>
        /// <param name="changes">The changes to apply to the document.</param>
        /// <returns>The number of successfully updated documents.</returns>
        long Update(Expression<System.Func<T, bool>> match, Changes<T> changes);

        /// <summary>
        /// Deletes a document.
        /// </summary>
        /// <param name="match">The selector query for the document.</param>
        /// <returns>The number of successfully deleted documents.</returns>
        long Delete(Expression<System.Func<T, bool>> match);

        /// <summary>
        /// Replaces a document.
        /// </summary>
        /// <param name="match">The selector query for the document.</param>
        /// <param name="newItem">The new document.</param>
        /// <returns>The number of successfully replaced documents.</returns>
        long Replace(Expression<System.Func<T, bool>> match, T newItem);
    }
}
