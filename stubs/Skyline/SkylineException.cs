// Stand-in for the outside assembly that holds NationalInstruments.Skyline.MessageBus.
using System;
using System.Runtime.Serialization;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// The base of the service exceptions.
    /// </summary>
    [Serializable]
    public class SkylineException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException"/> class.
        /// </summary>
        public SkylineException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException"/> class with a message.
        /// </summary>
        /// <param name="message">The error message.</param>
        public SkylineException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException"/> class with a message and an inner exception.
        /// </summary>
        /// <param name="message">The error message.</param>
        /// <param name="inner">The exception that caused this one.</param>
        public SkylineException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SkylineException"/> class with serialized data.
        /// </summary>
        /// <param name="info">The serialized object data.</param>
        /// <param name="context">The source of the data.</param>
        protected SkylineException(SerializationInfo info, StreamingContext context)
#pragma warning disable SYSLIB0051
            : base(info, context)
#pragma warning restore SYSLIB0051
        {
        }
    }
}
