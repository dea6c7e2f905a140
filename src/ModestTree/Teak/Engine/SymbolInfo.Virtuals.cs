using System.Linq;

namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// The lookups that the VM makes on a script object's runtime type: the override of a virtual
    /// slot, and whether a value of a type can be taken as this type.
    /// </summary>
    public partial struct SymbolInfo
    {
        /// <summary>
        /// The nearest method up the type chain, starting at this type, that fills the virtual
        /// slot; Empty when none does.
        /// </summary>
        public SymbolInfo GetVirtualMethod(int virtualIndex)
        {
            for (var type = this; !type.IsEmpty; type = type.GetBaseType())
            {
                foreach (var method in type.GetNestedMethods())
                {
                    if ((method.IsVirtual || method.IsOverride || method.IsAbstract) &&
                        method.VirtualIndex == virtualIndex)
                    {
                        return method;
                    }
                }
            }

            return Empty;
        }

        /// <summary>
        /// True when the other type is this type, derives from it, or implements it (through its
        /// base types too).
        /// </summary>
        public bool IsAssignableFrom(SymbolInfo other)
        {
            var self = this;

            for (var type = other; !type.IsEmpty; type = type.GetBaseType())
            {
                if (type == self || type.GetInterfaceTypes().Any(x => x == self || self.IsAssignableFrom(x)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
