// Replacement of the reactive library's Tuple: a pair of values compared by value.
namespace UniRx
{
    public readonly record struct Tuple<T1, T2>(T1 Item1, T2 Item2);

    public static class Tuple
    {
        public static Tuple<T1, T2> Create<T1, T2>(T1 item1, T2 item2)
        {
            return new Tuple<T1, T2>(item1, item2);
        }
    }
}
