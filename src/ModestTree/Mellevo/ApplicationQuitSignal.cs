/*
 * Empty marker fired on the SignalBus when a quit is requested before ActualQuit.
 */
namespace ModestTree.Mellevo
{
    public class ApplicationQuitSignal
    {
    }
}
