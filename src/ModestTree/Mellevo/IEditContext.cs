using UniRx;
using System;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// A value being edited, with its change notifications and read-only state.
    /// </summary>
    public interface IEditContext : IDisposable
    {
        /// <summary>
        /// Emits when the value changes, so subscribers stay in step with edits.
        /// </summary>
        IObservableRx<object> ValueChangeStream { get; }
        IObservableRx<bool> CanGetValueChangeStream { get; }
        Type ValueType { get; }
        bool CanGetValue { get; }
        bool IsReadOnly { get; }

        // If value is the same, it will not notify and should return null
        object Value { get; set; }

        object DefaultValue { get; }

        // Use this to allow many changes to be combined into a single update
        IDisposable BeginChange();
    }
}
