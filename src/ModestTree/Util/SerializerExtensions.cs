namespace ModestTree.Util
{
    /// <summary>
    /// Named reads and writes for serializers that hold their fields by reference.
    /// </summary>
    public static class SerializerExtensions
    {
        public static T Read<T>(this ISerializationReader reader, string name, bool allowNull)
        {
            return reader.Read<T>(name, allowNull);
        }

        public static void Write<T>(this ISerializationWriter writer, string name, T value)
        {
            writer.Write<T>(name, value);
        }

        // Writes the field in place; the field is not changed
        public static void Write<T>(this ISerializationWriter writer, string name, ref T value)
        {
            writer.Write<T>(name, value);
        }
    }
}
