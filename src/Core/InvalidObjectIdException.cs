using NationalInstruments.Skyline.MessageBus;
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Invalid Id Exception class to handle Invalid format of Object Id.
    /// </summary>
    [Serializable]
    public class InvalidObjectIdException : SkylineException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidObjectIdException"/> class.
        /// </summary>
        public InvalidObjectIdException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidObjectIdException"/> class
        /// with a specified error message.
        /// </summary>
        /// <param name="message">Error message describing the reason for exception</param>
        public InvalidObjectIdException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidObjectIdException"/> class
        /// with a specified error message and a reference to the inner exception
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">Error message describing the reason for exception.</param>
        /// <param name="inner">An Exception inner causing Invalid Id.</param>
        public InvalidObjectIdException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidObjectIdException"/> class
        /// with a specified error message and Invalid Object Id.
        /// </summary>
        /// <param name="message">Error message describing the reason for exception.</param>
        /// <param name="objectId">Invalid Object Id.</param>
        public InvalidObjectIdException(string message, string objectId)
            : base(message)
        {
            // ObjectId is set only by the constructors taking it; the others leave it null.
            ObjectId = objectId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidObjectIdException"/> class
        /// with a specified error message, Invalid Object Id and a reference to the inner exception
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">Error message describing the reason for exception.</param>
        /// <param name="objectId">Invalid Object Id.</param>
        /// <param name="inner">An Exception inner causing Invalid Id.</param>
        public InvalidObjectIdException(string message, string objectId, Exception inner)
            : base(message, inner)
        {
            ObjectId = objectId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="InvalidObjectIdException"/> class with serialized data.
        /// </summary>
        /// <param name="info">Deserialized info property.</param>
        /// <param name="context">Deserialized context property.</param>
        protected InvalidObjectIdException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ObjectId = info.GetString("ObjectId");
        }

        /// <summary>
        /// OVERRIDE:  Populates the provided System.Runtime.Serialization.SerializationInfo
        /// with the data needed to serialize the target object for this exception.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo to populate with data.</param>
        /// <param name="context">The destination for this serialization.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                // Throws before any base fields are written, so info is never partly filled.
                throw new ArgumentNullException("info");
            }

            base.GetObjectData(info, context); // Serializes base Exception fields
            // Stored under a fixed key name; renaming the property does not change it.
            info.AddValue("ObjectId", ObjectId);
        }

        /// <summary>
        /// Gets the Invalid Object Id.
        /// </summary>
        public string ObjectId { get; }
    }
}
