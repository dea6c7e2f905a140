using System;
using UniRx;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Disposing the context ends its use; pooled instances should be disposed once only.
    /// </summary>
    public interface IEditContext : IDisposable
    {
        IObservableRx<object> ValueChangeStream
        {
            get;
        }

        /// <summary>
        /// Readers should check CanGetValue before reading Value.
        /// </summary>
        IObservableRx<bool> CanGetValueChangeStream
        {
            get;
        }

        Type ValueType { get; }
        bool CanGetValue { get; }
        bool IsReadOnly { get; }

        object Value { get; set; }
        object DefaultValue { get; }

        // Disposing the return value will end the change
        // Important to wrap 'Value' calls with calls to BeginChange/EndChange
        // for individual sets and also between sets
        IDisposable BeginChange(string message);
    }
}
