namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Sorting enum.
    /// </summary>
    public enum IndexKeyOrderBy
    {
            /// <summary>
            /// Sort is Ascending.
            /// </summary>
        Ascending = 0,

            /// <summary>
            /// Sort is Descending.
            /// </summary>
        Descending = 1,
    }
}
