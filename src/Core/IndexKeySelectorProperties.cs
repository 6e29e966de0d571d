namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Properties defining how the key is to be sorted.
    /// </summary>
    public class IndexKeySelectorProperties
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IndexKeySelectorProperties"/> class to Sort Ascending.
        /// </summary>
        public IndexKeySelectorProperties()
        {
            // Ascending is the enum's zero value, matching an uninitialised OrderBy.
            OrderBy = IndexKeyOrderBy.Ascending;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IndexKeySelectorProperties"/> class.
        /// </summary>
        /// <param name="orderBy">(Ascending is default) Sort by Asc or Desc.</param>
        public IndexKeySelectorProperties(IndexKeyOrderBy orderBy)
        {
            OrderBy = orderBy;
        }

        /// <summary>
        /// Gets or sets Index orderBy.
        /// </summary>
        public IndexKeyOrderBy OrderBy { get; set; }
    }
}
