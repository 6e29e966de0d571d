using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines an exception that is thrown when duplicate keys are detected.
    /// </summary>
    /// <typeparam name="T">The type of the DataProvider that contains the process items and the duplicate items.</typeparam>
    [Serializable]
    public class ProviderDuplicateKeyException<T> : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderDuplicateKeyException{T}"/> class.
        /// </summary>
        public ProviderDuplicateKeyException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderDuplicateKeyException{T}"/> class with a specified error message.
        /// </summary>
        /// <param name="message">A description of the error.</param>
        public ProviderDuplicateKeyException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderDuplicateKeyException{T}"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">A description of the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference (Nothing in Visual Basic) if no inner exception is specified.</param>
        public ProviderDuplicateKeyException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderDuplicateKeyException{T}"/> class with serialized data.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
        protected ProviderDuplicateKeyException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
            ProcessedItems = (IEnumerable<T>)info.GetValue(nameof(ProcessedItems), typeof(IEnumerable<T>));
            DuplicateItems = (IEnumerable<T>)info.GetValue(nameof(DuplicateItems), typeof(IEnumerable<T>));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderDuplicateKeyException{T}"/> class with serialized data.
        /// </summary>
        /// <param name="message">A description of the error.</param>
        /// <param name="processedItems">The list of processed items.</param>
        /// <param name="duplicateItems">A list of items that were not processed due to duplicate keys.</param>
        public ProviderDuplicateKeyException(string message, IEnumerable<T> processedItems, IEnumerable<T> duplicateItems)
            : base(message)
        {
            ProcessedItems = processedItems;
            DuplicateItems = duplicateItems;
        }

        /// <inheritdoc />
        [SecurityPermissionAttribute(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // The item sequences are stored as given, so T and the sequence type must be
            // serializable for this to succeed.
            info.AddValue(nameof(ProcessedItems), ProcessedItems);
            info.AddValue(nameof(DuplicateItems), DuplicateItems);
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Gets or sets the list of processed items.
        /// </summary>
        public IEnumerable<T> ProcessedItems { get; set; }

        /// <summary>
        /// Gets or sets the list of items that were not processed due to duplicate keys.
        /// </summary>
        public IEnumerable<T> DuplicateItems { get; set; }
    }
}
