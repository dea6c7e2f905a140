/*
 * An internal untyped event: it is triggered with object arguments, can be completed, and reports
 * whether it has observers.
 */
namespace ModestTree.Dalrelor.Internal
{
    internal interface IMgEvent
    {
        bool HasObservers { get; }

        void Trigger(object args);
        void OnCompleted();
    }
}
