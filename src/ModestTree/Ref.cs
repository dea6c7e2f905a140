namespace ModestTree
{
    /// <summary>
    /// A shared box for a value: everyone given the same Ref sees what the last one stored.
    /// </summary>
    public class Ref<T>
    {
        public Ref()
        {
        }

        public Ref(T value)
        {
            Value = value;
        }

        public T Value;

        /// <summary>
        /// False until something is stored (or after null is stored).
        /// </summary>
        public bool HasValue
        {
            get { return Value != null; }
        }
    }
}
