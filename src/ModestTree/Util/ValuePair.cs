namespace ModestTree.Util
{
    /// <summary>
    /// Two values kept together, e.g. a window's id and title.
    /// </summary>
    public class ValuePair<T1, T2>
    {
        public ValuePair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; }
        public T2 Second { get; }
    }

    public static class ValuePair
    {
        public static ValuePair<T1, T2> New<T1, T2>(T1 first, T2 second)
        {
            return new ValuePair<T1, T2>(first, second);
        }
    }
}
