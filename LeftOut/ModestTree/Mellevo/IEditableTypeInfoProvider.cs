using System;

namespace ModestTree.Mellevo
{
    // Constructs EditableTypeInfo at runtime or otherwise uses cached
    // EditableTypeInfo structures
    public interface IEditableTypeInfoProvider
    {
        /// <summary>
        /// Returns an EditableTypeInfo for the given type; it may be rebuilt each call or cached.
        /// </summary>
        EditableTypeInfo TryCreateTypeInfo(Type editableType);
    }
}
