namespace ModestTree.Mellevo
{
    public partial class ConversionContext<TSource, TEdit>
    {
        /// <summary>
        /// A change of the source value is passed on in the edited form.
        /// </summary>
        void OnSubContextChanged(object sourceValue)
        {
            _valueChangeStream.OnNext(_convertFromSource((TSource)sourceValue));
        }
    }
}
