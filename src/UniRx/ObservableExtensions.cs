namespace UniRx
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// The same stream with each value replaced by Unit: subscribers learn that the source
        /// fired, not what it carried. Completion and errors pass through unchanged.
        /// </summary>
        public static IObservableRx<Unit> DiscardParameter<T>(this IObservableRx<T> source)
        {
            return source.Select(_ => Unit.Default);
        }
    }
}
