/*
 * Wraps an ordered array of SymbolIndex values and compares instances by their contents rather
 * than by reference. The first element acts as the primary index and supplies Name; an empty array
 * yields SymbolIndex.Empty instead. The shared Empty instance holds a zero-length array. The
 * nested Serializer stores the array under the "Data" key and rebuilds a new instance from it.
 */
using System;
using ModestTree.Util;
using ModestTree;
using System.Linq;

namespace ModestTree.Mellevo
{
    public class SymbolReference : IEquatable<SymbolReference>
    {
        public static SymbolReference Empty
        {
            get
            {
                return SymbolReference._empty;
            }
        }

        /// <summary>
        /// Holds the array exactly as passed in, since the constructor does not copy it.
        /// </summary>
        public readonly SymbolIndex[] Data;

        private static readonly SymbolReference _empty = new SymbolReference(new SymbolIndex[0]);

        /// <summary>
        /// Asserts against a null array; an empty array is allowed and means no symbol.
        /// </summary>
        public SymbolReference(SymbolIndex[] data)
        {
            Assert.IsNotNull(data, "no teak symbol index data provided");
            Data = data;
        }

        public SymbolIndex Index
        {
            get
            {
                if (Data.Length == 0)
                {
                    return SymbolIndex.Empty;
                }
                return Data[0];
            }
        }

        public string Name
        {
            get
            {
                return this.Index.Name;
            }
        }

        /// <summary>
        /// The same reference, including both null, is equal. Otherwise the lengths must match and
        /// each position must compare equal by SymbolIndex ==, so order matters and Name is not
        /// compared.
        /// </summary>
        public static bool operator ==(SymbolReference lhs, SymbolReference rhs)
        {
            if ((object)lhs == (object)rhs)
            {
                return true;
            }
            if ((object)lhs == null || (object)rhs == null || lhs.Data.Length != rhs.Data.Length)
            {
                return false;
            }
            for (int i = 0; i < lhs.Data.Length; i++)
            {
                if (lhs.Data[i] != rhs.Data[i])
                {
                    return false;
                }
            }
            return true;
        }

        public static bool operator !=(SymbolReference lhs, SymbolReference rhs)
        {
            return !(lhs == rhs);
        }

        public bool Equals(SymbolReference other)
        {
            return this == other;
        }

        public override bool Equals(object obj)
        {
            return this == (obj as SymbolReference);
        }

        /// <summary>
        /// Starts at 17 and, for each element, multiplies by 23 and adds that element's hash. An
        /// empty Data therefore hashes to 17, and reordering the elements changes the result.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            for (int i = 0; i < this.Data.Length; i++)
            {
                hash = hash * 23 + this.Data[i].GetHashCode();
            }
            return hash;
        }

        public class Serializer : global::ModestTree.Util.Serializer<SymbolReference>
        {
            public override SymbolReference DeserializeConstructor(int version, ISerializationReader serializer)
            {
                // Copies the collection that was read into a new array before passing it to the
                // constructor.
                return new SymbolReference(global::System.Linq.Enumerable.ToArray<SymbolIndex>(serializer.ReadSet<SymbolIndex>("Data", false)));
            }

            public override void SerializeConstructor(SymbolReference value, ISerializationWriter serializer)
            {
                serializer.WriteSet<SymbolIndex>("Data", value.Data);
            }
        }
    }
}
