/*
 * Orders types so that subtypes come before the types they derive from; two types related in
 * neither direction compare as 0.
 */
using System;
using System.Collections.Generic;
using ModestTree;

namespace ModestTree.Util
{
    public class TypeComparer : IComparer<Type>
    {
        public static readonly TypeComparer Instance = new TypeComparer();

        public int Compare(Type x, Type y)
        {
            // Identical Type objects short-circuit to 0 before any derivation check.
            if (x == y)
            {
                return 0;
            }

            if (x.DerivesFromOrEqual(y))
            {
                return -1;
            }

            if (y.DerivesFromOrEqual(x))
            {
                return 1;
            }

            return 0;
        }
    }
}
