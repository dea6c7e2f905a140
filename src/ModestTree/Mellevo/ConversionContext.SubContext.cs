namespace ModestTree.Mellevo
{
    public partial class ConversionContext<TSource, TEdit>
    {
        /// <summary>
        /// Set while the object-typed Value writes to the source; that write raises its own event.
        /// </summary>
        bool _isWriting;

        /// <summary>
        /// A change of the source value made elsewhere is passed on in the edited form.
        /// </summary>
        void OnSubContextChanged(object sourceValue)
        {
            if (_isWriting)
            {
                return;
            }
            _valueChangeStream.OnNext(_convertFromSource((TSource)sourceValue));
        }
    }
}
