using System;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines a single change to a member of an entry.
    /// </summary>
    /// <typeparam name="TEntry">The type being changed.</typeparam>
    public class Change<TEntry>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Change{TEntry}"/> class.
        /// </summary>
        /// <param name="propertyExpression">The member being changed.</param>
        /// <param name="value">The new value of the member.</param>
        public Change(Expression<Func<TEntry, object>> propertyExpression, object value)
        {
            // The selector has an object-typed body, so value-type members appear boxed through a
            // Convert node.
            PropertyExpression = propertyExpression;
            Value = value;
        }

        /// <summary>
        /// Gets or sets the expression selecting the member being changed.
        /// </summary>
        public Expression<Func<TEntry, object>> PropertyExpression { get; protected set; }

        /// <summary>
        /// Gets or sets the new value of the member.
        /// </summary>
        public object Value { get; protected set; }
    }
}
