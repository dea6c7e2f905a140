/*
 * An observable list of pooled hints, searched by name with linear scans. Add, Remove, RemoveAll
 * and Clear push a Unit on HintsChangedStream after the list changes; ChangeHint does the same
 * unless the value is unchanged. TryGet prefers a value that is already of type T and otherwise
 * parses the first string value with the invariant culture, and the Get and TryGet overloads build
 * on it. Clear returns hints to EditHint.Pool, while Remove, RemoveAll and ChangeHint only take
 * them out of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo
{
    public sealed class EditHintCollection : IEnumerable<EditHint>
    {
        readonly Subject<Unit> _hintsChangedStream = new Subject<Unit>();
        readonly List<EditHint> _hints = new List<EditHint>();

        public IObservableRx<Unit> HintsChangedStream
        {
            get { return _hintsChangedStream; }
        }

        public IReadOnlyList<EditHint> Hints
        {
            get { return _hints; }
        }

        public bool Contains(string name)
        {
            return _hints.Any(cur => cur.Name == name);
        }

        public bool Contains<T>(string name)
        {
            return _hints.Any(cur => cur.Name == name && cur.Value is T);
        }

        /// <summary>
        /// A non-null value is compared with Equals against each hint's value. A null value matches
        /// only hints whose value is null.
        /// </summary>
        public bool Contains(string name, object value)
        {
            if (value != null)
            {
                return _hints.Any(cur => cur.Name == name && value.Equals(cur.Value));
            }
            return _hints.Any(cur => cur.Name == name && cur.Value == null);
        }

        public bool TryGet<T>(string name, out T value)
        {
            EditHint result = null;

            for (int i = 0; i < _hints.Count; ++i)
            {
                if (_hints[i].Name == name)
                {
                    // Only a non-null value that is already T is taken here; other values fall
                    // through to the parsing pass.
                    if (_hints[i].Value is T)
                    {
                        result = _hints[i];
                        break;
                    }
                }
            }

            if (result != null)
            {
                value = (T)result.Value;
                return true;
            }

            // Second pass, reached only when no value is already T: the first string value with
            // this name is parsed. For example, "5" asked for as int gives 5. If that parse fails,
            // the method returns false without trying later strings.
            for (int i = 0; i < _hints.Count; ++i)
            {
                if (_hints[i].Name == name && _hints[i].Value is string)
                {
                    result = _hints[i];
                    break;
                }
            }

            if (result != null)
            {
                return StringParser.TryParse((string)result.Value, CultureInfo.InvariantCulture, out value);
            }

            // Reached when the name is absent, or when its values are all null or non-string
            // values of another type.
            value = default(T);
            return false;
        }

        /// <summary>
        /// Counts hints with this name whatever their values hold. Zero, or two or more, give
        /// false.
        /// </summary>
        public bool HasHintSingle(string name)
        {
            int count = 0;
            for (int i = 0; i < _hints.Count; ++i)
            {
                if (_hints[i].Name == name)
                {
                    count++;
                }
            }
            return count == 1;
        }

        public bool HasHint(string name)
        {
            for (int i = 0; i < _hints.Count; ++i)
            {
                if (_hints[i].Name == name)
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasHint<T>(string name)
        {
            for (int i = 0; i < _hints.Count; ++i)
            {
                if (_hints[i].Name == name && _hints[i].Value is T)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null both when the name is missing and when parsing fails. A null stored value
        /// is never returned, because null is not T.
        /// </summary>
        public T TryGet<T>(string name) where T : class
        {
            T result;
            if (TryGet(name, out result))
            {
                return result;
            }
            return null;
        }

        public object Get(string name)
        {
            object value;

            // As object, any non-null value matches in the first pass, so a name whose values are
            // all null counts as missing.
            if (TryGet<object>(name, out value))
            {
                return value;
            }

            // value is null on this path, so the assert reports the missing name.
            Assert.IsNotNull(value, "Could not find hint with name '{0}'", name);
            return null;
        }

        public T Get<T>(string name)
        {
            T value;

            if (TryGet(name, out value))
            {
                return value;
            }

            // Unlike the fallback overload, a missing or unparsable hint throws instead of
            // returning a default.
            throw Assert.CreateException("Could not find hint with name '{0}'", name);
        }

        public T Get<T>(string name, T fallback)
        {
            T value;

            if (TryGet(name, out value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Returns the raw non-null values with no parsing, in list order.
        /// </summary>
        public IEnumerable<object> GetAll(string name)
        {
            return _hints.Where(cur => cur.Name == name && cur.Value != null).Select(cur => cur.Value);
        }

        /// <summary>
        /// Values already of type T are yielded as they are, and strings are parsed. Nulls,
        /// unparsable strings and other types are skipped. For values 3, "4" and "x" asked for as
        /// int, this yields 3 and then 4.
        /// </summary>
        public IEnumerable<T> GetAll<T>(string name)
        {
            var hints = _hints.Where(cur => cur.Name == name);

            foreach (var hint in hints)
            {
                if (hint.Value != null)
                {
                    if (hint.Value is T)
                    {
                        yield return (T)hint.Value;
                    }
                    else
                    {
                        if (hint.Value is string)
                        {
                            T parsedValue;
                            if (StringParser.TryParse((string)hint.Value, CultureInfo.InvariantCulture, out parsedValue))
                            {
                                yield return parsedValue;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each hint goes back to the pool before the list is emptied, so outside references to
        /// these hints must not be used afterwards.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < _hints.Count; ++i)
            {
                EditHint.Pool.Despawn(_hints[i]);
            }

            _hints.Clear();
            _hintsChangedStream.OnNext();
        }

        public void Remove<T>(string name)
        {
            _hints.RemoveWhereSingle(x => x.Name == name && x.Value is T);
            _hintsChangedStream.OnNext();
        }

        public void RemoveAll(string name)
        {
            // Matching hints are only taken out of the list; they are not returned to
            // EditHint.Pool.
            _hints.RemoveAll(x => x.Name == name);
            _hintsChangedStream.OnNext();
        }

        public void Add(EditHint hint)
        {
            _hints.Add(hint);
            _hintsChangedStream.OnNext();
        }

        public void Add(string name, object value)
        {
            // Unlike Add(EditHint), this overload spawns the hint from the pool itself.
            _hints.Add(EditHint.Pool.Spawn(name, value));
            _hintsChangedStream.OnNext();
        }

        public void Add(string name)
        {
            Add(name, null);
            _hintsChangedStream.OnNext();
        }

        public void ChangeHint(string name, object value)
        {
            // Skips the update, and its event, when the first non-null value already equals the
            // new one. A hint with only null values counts as null.
            if (HasHint(name) && object.Equals(TryGet<object>(name), value))
            {
                return;
            }

            // All hints with this name are replaced by one new hint. The replaced hints are not
            // despawned.
            _hints.RemoveAll(x => x.Name == name);
            _hints.Add(EditHint.Pool.Spawn(name, value));
            _hintsChangedStream.OnNext();
        }

        public IEnumerator<EditHint> GetEnumerator()
        {
            return _hints.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _hints.GetEnumerator();
        }
    }
}
