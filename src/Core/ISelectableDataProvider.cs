namespace NationalInstruments.Skyline.DataStore.Core
{
    /// <summary>
    /// Defines a data provider whose reads can also project the entity.
    /// </summary>
    /// <typeparam name="T">The entity of the data provider.</typeparam>
    public interface ISelectableDataProvider<T> : IDataProvider<T>, ISelectableReadOnlyDataProvider<T>
    {
    }
}
