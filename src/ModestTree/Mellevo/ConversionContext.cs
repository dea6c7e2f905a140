/*
 * Presents a sub-context of type TSource as a context of type TEdit, using a pair of conversion
 * delegates. For example, with an int sub-context and convertFromSource x => x.ToString(), a value
 * of 5 reads as "5". The constructor subscribes to the sub-context's change stream, and Despawn or
 * Dispose drops only that subscription and does not dispose the sub-context.
 */
using System;
using UniRx;
using ModestTree;

namespace ModestTree.Mellevo
{
    public partial class ConversionContext<TSource, TEdit> : IEditContext, IDisposable
    {
        readonly Subject<object> _valueChangeStream = new Subject<object>();
        /// <summary>
        /// This holds subscriptions made in the constructor, and Flush in Despawn releases them.
        /// </summary>
        readonly ModestTree.DisposeGroup _spawnSubs = new ModestTree.DisposeGroup();

        readonly Func<TSource, TEdit> _convertFromSource;
        readonly Func<TEdit, TSource> _convertToSource;

        readonly IEditContext _subContext;

        readonly bool _isReadOnly;

        public ConversionContext(
            IEditContext subContext, bool isReadOnly,
            Func<TEdit, TSource> convertToSource, Func<TSource, TEdit> convertFromSource)
        {
            // The sub-context's declared type must be exactly TSource. Its current value is
            // checked only when the sub-context can be read.
            Assert.That(subContext.ValueType == typeof(TSource));

            if (subContext.CanGetValue)
            {
                Assert.IsType<TSource>(subContext.Value);
            }

            _subContext = subContext;

            _isReadOnly = isReadOnly;

            _convertFromSource = convertFromSource;
            _convertToSource = convertToSource;

            _subContext.ValueChangeStream.Subscribe(OnSubContextChanged).AddTo(_spawnSubs);
        }

        void IDisposable.Dispose()
        {
            Despawn();
        }

        public void Despawn()
        {
            _spawnSubs.Flush();
        }

        public IObservableRx<bool> CanGetValueChangeStream
        {
            get
            {
                return _subContext.CanGetValueChangeStream;
            }
        }

        public IObservableRx<object> ValueChangeStream
        {
            get
            {
                return _valueChangeStream;
            }
        }

        public bool CanGetValue
        {
            get
            {
                return _subContext.CanGetValue;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                // Leaving convertToSource null makes the context read-only, because there is then
                // no way to map an edited value back to the source.
                return _isReadOnly || _convertToSource == null || _subContext.IsReadOnly;
            }
        }

        public Type ValueType
        {
            get
            {
                return typeof(TEdit);
            }
        }

        object IEditContext.Value
        {
            get
            {
                // Unlike the typed Value, this getter reads the sub-context without checking
                // CanGetValue first.
                return _convertFromSource(((TSource)_subContext.Value));
            }
            set
            {
                Assert.That(!IsReadOnly);

                // A write is skipped when the new value equals the current converted value, unless
                // the sub-context can't be read. For example, setting "5" while the source holds 5
                // does nothing. A null value throws on the Equals call.
                if (!value.Equals(Value) || !_subContext.CanGetValue)
                {
                    _isWriting = true;
                    _subContext.Value = _convertToSource((TEdit)value);
                    _isWriting = false;
                    // The value published is the edited value that was passed in, not one read
                    // back from the source.
                    _valueChangeStream.OnNext(value);
                }
            }
        }

        public object DefaultValue
        {
            get
            {
                return ValueType.GetDefaultValue();
            }
        }

        /// <summary>
        /// When the sub-context can't be read, this falls back to the default value of the
        /// sub-context's type, such as 0 for int, so the typed getter always has something to
        /// convert.
        /// </summary>
        TSource GetSubValue()
        {
            object subValue;

            if (_subContext.CanGetValue)
            {
                subValue = _subContext.Value;
            }
            else
            {
                subValue = _subContext.ValueType.GetDefaultValue();
            }

            Assert.IsType<TSource>(subValue);
            return (TSource)subValue;
        }

        public TEdit Value
        {
            get
            {
                var editValue = _convertFromSource(GetSubValue());
                Assert.IsType<TEdit>(editValue);
                return editValue;
            }
            set
            {
                // This typed setter writes through without the equality check and without
                // publishing on this context's own change stream.
                Assert.That(!IsReadOnly);
                var subValue = _convertToSource(value);
                Assert.IsType<TSource>(subValue);
                _subContext.Value = subValue;
            }
        }

        public IDisposable BeginChange()
        {
            return _subContext.BeginChange();
        }
    }
}
