using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// DataStore Index Specification.
    /// </summary>
    /// <typeparam name="T">Entity for index appliance.</typeparam>
    public class IndexSpecification<T>
    {
        private IndexSpecification(
        IEnumerable<IndexKeySelector<T>> keySelectors,
        bool isUnique,
        string name)
        {
            KeySelectors = keySelectors;
            IsUnique = isUnique;
            Name = name;
        }

        /// <summary>
        /// Gets the list of key selectors containing properties to be indexed.
        /// </summary>
        public IEnumerable<IndexKeySelector<T>> KeySelectors { get; private set; }

        /// <summary>
        /// Gets a value indicating whether or not the Index should enforce uniqueness.
        /// </summary>
        public bool IsUnique { get; private set; }

        /// <summary>
        /// Gets the name of the index.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Can assist with building an immutable index.
        /// </summary>
        [SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "Suppressed to enable code analysis ruleset. Evaluate and potentially fix.")]
        public class Builder
        {
            private List<IndexKeySelector<T>> _keySelectors;
            private bool _isUnique;
            private string _name;

            /// <summary>
            /// Initializes a new instance of the <see cref="Builder"/> class.
            /// </summary>
            public Builder()
            {
                _keySelectors = new List<IndexKeySelector<T>>();
                _isUnique = false;
            }

            /// <summary>
            /// Builds a new Instance of Index Specification.
            /// </summary>
            /// <returns>Immutable Index Specification.</returns>
            public IndexSpecification<T> Build()
            {
                // Only the name is checked; an index with no key selectors still builds.
                if (string.IsNullOrEmpty(_name))
                {
                    throw new ArgumentException("The name of an index can not be null or empty.");
                }

                return new IndexSpecification<T>(
                     new List<IndexKeySelector<T>>(_keySelectors),
                     _isUnique,
                     _name);
            }

            /// <summary>
            /// Adds a Key Selector to the Index.
            /// </summary>
            /// <param name="selector">Key id in the index specification.</param>
            /// <returns>Index Specification builder.</returns>
            public Builder AddKeySelector(IndexKeySelector<T> selector)
            {
                _keySelectors.Add(selector);
                return this;
            }

            /// <summary>
            /// Extends the list of key selectors for the index specification.
            /// </summary>
            /// <param name="selectors">List of Key Selectors.</param>
            /// <returns>Index Specification builder.</returns>
            public Builder ExtendSelectors(IEnumerable<IndexKeySelector<T>> selectors)
            {
                // A null sequence throws ArgumentNullException from AddRange.
                _keySelectors.AddRange(selectors);
                return this;
            }

            /// <summary>
            /// Allows for configuration of the IndexSpecification for uniqueness.
            /// </summary>
            /// <param name="unique">Boolean if an index should strictly enforce uniqueness.</param>
            /// <returns>Index Specification builder.</returns>
            public Builder WithUnique(bool unique)
            {
                _isUnique = unique;
                return this;
            }

            /// <summary>
            /// Sets the name of the index specification.
            /// </summary>
            /// <param name="name">Name of the index specification.</param>
            /// <returns>Index Specification builder.</returns>
            public Builder WithName(string name)
            {
                // Not checked here; an empty name fails only at Build.
                _name = name;
                return this;
            }
        }
    }
}
