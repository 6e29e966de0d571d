using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines a set of Change instances.
    /// </summary>
    /// <typeparam name="TEntry">The type being changed.</typeparam>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "This is needed because the name of the class does not end in 'Collection'")]
    public class Changes<TEntry> : IEnumerable<Change<TEntry>>
    {
        private List<Change<TEntry>> _changes = new List<Change<TEntry>>();

        /// <summary>
        /// Adds a new change to the list.
        /// </summary>
        /// <typeparam name="TField">The type being changed.</typeparam>
        /// <param name="propertyExpression">The member being changed.</param>
        /// <param name="value">The new value of the member.</param>
        /// <returns>The changes instance.</returns>
        public Changes<TEntry> Add<TField>(Expression<Func<TEntry, TField>> propertyExpression, TField value)
        {
            Expression<Func<TEntry, object>> expression;
            // Value-type or typed members are boxed with Convert so every change fits Func<TEntry,
            // object>.
            if (!IsExpressionBodyOfTypeObject(propertyExpression))
            {
                expression = Expression.Lambda<Func<TEntry, object>>(
                    Expression.Convert(propertyExpression.Body, typeof(object)), propertyExpression.Parameters);
            }
            else
            {
                // Only reached when TField is object, so this cast always succeeds and the null
                // check below never drops a change.
                expression = propertyExpression as Expression<Func<TEntry, object>>;
            }

            if (expression != null)
            {
                _changes.Add(new Change<TEntry>(expression, value));
            }

            return this;
        }

        private bool IsExpressionBodyOfTypeObject<TField>(Expression<Func<TEntry, TField>> expression)
        {
            return expression.Body.Type == typeof(object);
        }

        /// <summary>
        /// Adds all changes from the given Changes instance.
        /// </summary>
        /// <param name="changes">The changes being added.</param>
        /// <returns>The changes instance.</returns>
        public Changes<TEntry> AddRange(Changes<TEntry> changes)
        {
            // Copies the current entries of the other set; passing this same instance throws,
            // since the list changes while being enumerated.
            _changes.AddRange(changes);
            return this;
        }

        /// <descr>
        /// Gets an IEnumerator for the underlying list of changes.
        /// </descr>
        /// <returns>Obligatory documentation.</returns>
        public IEnumerator<Change<TEntry>> GetEnumerator()
        {
            return _changes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _changes.GetEnumerator();
        }
    }
}
