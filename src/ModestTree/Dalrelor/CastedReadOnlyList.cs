/*
 * Presents an IList<TDerived> as a read-only list of TBase by keeping a reference to the source
 * list and converting each element as it is read. No elements are copied, so later changes to the
 * source show through. The indexer and Count forward straight to the source, and typed enumeration
 * goes through the nested CastedEnumerator, which forwards every call to the source enumerator.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    public class CastedReadOnlyList<TDerived, TBase> : IReadOnlyList<TBase>
        where TDerived : TBase
    {
        readonly IList<TDerived> _sourceList;

        public CastedReadOnlyList(IList<TDerived> sourceList)
        {
            // Rejecting null here lets every member use _sourceList without further checks.
            if (sourceList == null)
            {
                throw new ArgumentNullException("sourceList");
            }

            _sourceList = sourceList;
        }

        public IEnumerator<TBase> GetEnumerator()
        {
            return new CastedEnumerator(_sourceList.GetEnumerator());
        }

        public TBase this[int index]
        {
            get
            {
                return _sourceList[index];
            }
        }

        public int Count
        {
            get
            {
                return _sourceList.Count;
            }
        }

        /// <summary>
        /// The non-generic path hands back the source enumerator itself, since callers of this
        /// interface see elements as object either way.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return _sourceList.GetEnumerator();
        }

        public class CastedEnumerator : IEnumerator<TBase>
        {
            readonly IEnumerator<TDerived> _sourceEnumerator;

            public CastedEnumerator(IEnumerator<TDerived> baseEnumerator)
            {
                _sourceEnumerator = baseEnumerator;
            }

            public void Dispose()
            {
                _sourceEnumerator.Dispose();
            }

            object IEnumerator.Current
            {
                get
                {
                    return _sourceEnumerator.Current;
                }
            }

            public TBase Current
            {
                get
                {
                    return _sourceEnumerator.Current;
                }
            }

            public bool MoveNext()
            {
                return _sourceEnumerator.MoveNext();
            }

            public void Reset()
            {
                _sourceEnumerator.Reset();
            }
        }
    }
}
