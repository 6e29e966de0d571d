// Stand-in for the outside assembly that holds NationalInstruments.Skyline.MessageBus.
namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// An error returned by a service call.
    /// </summary>
    public class Error
    {
    }
}
