namespace ModestTree.Dalrelor
{
    /// <summary>
    /// A list or tree row's tags, read and written on the row itself.
    /// </summary>
    public static class MgRowModelTagExtensions
    {
        public static T GetTag<T>(this IMgListRowModel row, object key)
        {
            return row.Tags.GetTag<T>(key);
        }

        public static void AddTag(this IMgListRowModel row, object key, object value)
        {
            row.Tags.AddTag(key, value);
        }

        /// <summary>
        /// Takes the tag off the row and gives it back; the tag must be there.
        /// </summary>
        public static T GetAndRemoveTag<T>(this IMgListRowModel row, object key)
        {
            var value = row.Tags.GetTag<T>(key);
            row.Tags.RemoveTag(key);
            return value;
        }

        public static T GetTag<T>(this IMgTreeListRowModel row, object key)
        {
            return row.Tags.GetTag<T>(key);
        }

        public static void AddTag(this IMgTreeListRowModel row, object key, object value)
        {
            row.Tags.AddTag(key, value);
        }

        public static bool TryGetTag<T>(this IMgTreeListRowModel row, object key, out T value)
        {
            value = row.Tags.HasTag(key) ? row.Tags.GetTag<T>(key) : default(T);
            return row.Tags.HasTag(key);
        }

        /// <summary>
        /// Takes the tag off the row and gives it back; the tag must be there.
        /// </summary>
        public static T GetAndRemoveTag<T>(this IMgTreeListRowModel row, object key)
        {
            var value = row.Tags.GetTag<T>(key);
            row.Tags.RemoveTag(key);
            return value;
        }
    }
}
