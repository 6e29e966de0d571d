namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines a pagination query.
    /// </summary>
    public class PaginationQuery
    {
        /// <summary>
        /// A Take of -1 means no limit; Skip of 0 means start at the first record.
        /// </summary>
        internal const int DefaultTake = -1;
        internal const int DefaultSkip = 0;

        private int _skip;
        private int _take = DefaultTake;

        /// <summary>
        /// Initializes a new instance of the <see cref="PaginationQuery"/> class.
        /// </summary>
        public PaginationQuery()
        {
            // Leaving for API clarity.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaginationQuery"/> class.
        /// </summary>
        /// <param name="skip">The number of records to skip. If skip is less than zero, it will be considered zero.</param>
        public PaginationQuery(int skip)
        {
            Skip = skip;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PaginationQuery"/> class.
        /// </summary>
        /// <param name="skip">The number of records to skip.</param>
        /// <param name="take">The number of records to take. If take is less than -1, it will be considered -1.</param>
        public PaginationQuery(int skip, int take)
        {
            Skip = skip;
            Take = take;
        }

        /// <summary>
        /// Gets the number of records to skip. If user skip is set less than zero, it will be considered zero,
        /// resulting in a Skip value of zero.
        /// </summary>
        public int Skip
        {
            get
            {
                return _skip;
            }

            protected set
            {
                // Negative skips clamp to zero, e.g. -5 gives 0.
                _skip = value < 0 ? 0 : value;
            }
        }

        /// <summary>
        /// Gets the number of records to take. If take is set less than -1, the Take value will be -1.
        /// </summary>
        public int Take
        {
            get
            {
                return _take;
            }

            protected set
            {
                // value is bounded to [-1, inf]. Invalid values of less than -1 are transformed to -1.
                _take = value < DefaultTake ? DefaultTake : value;
            }
        }
    }
}
