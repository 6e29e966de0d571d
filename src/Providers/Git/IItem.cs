namespace NationalInstruments.Skyline.DataStore.Providers.Git
{
    /// <summary>
    /// Defines an item which is stored by the Git data provider.
    /// </summary>
    public interface IItem
    {
        /// <summary>
        /// Gets the identifier for the item.
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Gets the commit message describing the changes made by the save process.
        /// </summary>
        string CommitMessage { get; set; }
    }
}
