/*
 * Returns the runtime type shared by all objects in a list, or null when the list is empty, holds
 * null or mixes types.
 */
using System.Collections.Generic;
using System.Linq;

namespace ModestTree.Mellevo
{
    public static class PropertiesUtil
    {
        public static System.Type TryGetCommonType(List<object> objects)
        {
            if (objects.Count == 0)
            {
                return null;
            }

            if (objects.Contains(null))
            {
                // Null isn't special, it just doesn't have a type
                return null;
            }

            var commonType = objects[0].GetType();

            // Exact type equality, so [1, 2] gives Int32 but [1, 2L] gives null.
            if (objects.All(x => x.GetType() == commonType))
            {
                return commonType;
            }

            return null;
        }
    }
}
