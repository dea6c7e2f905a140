/*
 * Carries one layout element through a UI build: the builder for its type, its saved item, the
 * registry that converts its values, its parent and children, and the object built for it, which
 * is stored in Value afterwards. Property reads merge two sources under lowercased names. One is
 * values added with AddProperty, which is how UiBuilder passes child objects as parameters. The
 * other is the item's own string attributes. Every typed read filters these through the registry's
 * TryProcessValue, and single-value reads succeed only when exactly one value survives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    // Holds some more information about the parse xml element such as:
    //  - The parent item
    //  - The locals for the item (from XML)
    //  - the type of the resultant object
    //  - the object registries associated with this object
    public class UiObjectInfo : IUiObjectInfo
    {
        /// <summary>
        /// Keys are lowercased. Each key holds a list because several values can be added under one
        /// name, and they are kept in the order they were added.
        /// </summary>
        readonly Dictionary<string, List<object>> _extraProperties = new Dictionary<string, List<object>>();

        /// <summary>
        /// UiBuilder builds children in reverse of the item's order, so this list holds them
        /// last-first.
        /// </summary>
        readonly List<object> _children = new List<object>();
        readonly IUiObjectBuilder _builder;
        readonly UiItemSavedInfo _item;
        readonly UiObjectRegistry _objectRegistry;

        RectLocals _locals;
        UiObjectInfo _parent;
        /// <summary>
        /// For the dummy root info that UiBuilder creates, this holds the parent Transform instead
        /// of a built object.
        /// </summary>
        object _value; // Set later after object is constructed

        [Inject]
        public UiObjectInfo(
            IUiObjectBuilder builder,
            UiItemSavedInfo item,
            UiObjectRegistry objectRegistry)
        {
            _builder = builder;
            _item = item;
            _objectRegistry = objectRegistry;

            // The item is null only for UiBuilder's dummy root, and members that read _item must
            // not be used on that instance.
            if (item != null)
            {
                // Make sure strings are lower case to avoid hacky lower comparisons
                Assert.That(_item.PropertyIds.All(x => x.ToLower() == x));
            }
        }

        public IEnumerable<string> PropertyIds
        {
            get
            {
                // A name present both as an added value and as an attribute appears twice here.
                return _extraProperties.Keys.Concat(_item.PropertyIds);
            }
        }

        public IUiObjectBuilder Builder
        {
            get { return _builder; }
        }

        public string Id
        {
            get { return _item.Id; }
        }

        public string ExtendName
        {
            get { return _item.ExtendName; }
        }

        public string FullPath
        {
            get { return _item.FullPath; }
        }

        public string Type
        {
            get { return _item.Type; }
        }

        public Vector2 Position
        {
            get { return _item.Position; }
        }

        public Vector2 Size
        {
            get { return _item.Size; }
        }

        public Vector2? ParentSize
        {
            get { return _item.ParentSize; }
        }

        public RectLocals Locals
        {
            get { return _locals; }
            set { _locals = value; }
        }

        public UiObjectInfo Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public string Name
        {
            get { return _item.Name; }
        }

        public string ParameterName
        {
            get { return _item.ParameterName; }
        }

        public IEnumerable<object> Children
        {
            get { return _children; }
        }

        public T TryGetProperty<T>(string name) where T : class
        {
            T result;

            // Null covers a missing name, a name with more than one match and a name whose value
            // cannot be converted.
            if (!TryGetProperty(name, out result))
            {
                return null;
            }

            return result;
        }

        public List<T> TryGetProperties<T>(string name) where T : class
        {
            // HasProperty ignores conversion, so a name that exists with no value convertible to T
            // reaches the assert in GetProperties instead of returning null.
            if (!HasProperty(name))
            {
                return null;
            }

            return GetProperties<T>(name);
        }

        public T? TryGetPropertyNullable<T>(string name) where T : struct
        {
            T result;

            if (!TryGetProperty(name, out result))
            {
                return null;
            }

            return result;
        }

        public bool TryGetProperty<T>(string name, out T value)
        {
            var matches = GetPropertyMatches<T>(name).ToList();

            // Example: a child object passed as parameter 'label' plus a 'label' attribute that
            // also converts to T gives two matches, so this returns false with default(T).
            if (matches.Count != 1)
            {
                value = default(T);
                return false;
            }

            value = matches.Single();
            return true;
        }

        public T GetProperty<T>(string name, T defaultValue)
        {
            T value;

            // The default is also used when matches are ambiguous, not only when the name is
            // missing.
            if (!TryGetProperty(name, out value))
            {
                return defaultValue;
            }

            return value;
        }

        public bool ApplyProperty<T>(string name, Action<T> applyCallback)
        {
            T value;

            // The callback runs only on exactly one match, and the return value tells whether it
            // ran.
            if (!TryGetProperty(name, out value))
            {
                return false;
            }

            applyCallback(value);
            return true;
        }

        // Does not perform conversions
        public bool HasProperty(string name)
        {
            // Lowercased to match the lowercase keys and the lowercase item ids asserted in the
            // constructor.
            name = name.ToLower();
            return _extraProperties.ContainsKey(name) || _item.HasPropertyId(name);
        }

        // Note: you can only reference parameters with IDs, not by name
        // All properties also can only be referenced by id, not by name
        public T GetProperty<T>(string name)
        {
            var candidates = GetPropertyMatches<T>(name).ToList();

            // Counts only values that the registry could convert to T.
            Assert.That(candidates.Count != 0,
                "Could not find any properties with name '{0}' and type '{1}' for item '{2}'",
                name, typeof(T), _item.Name);

            Assert.That(candidates.Count == 1,
                "Found multiple properties with name '{0}' and type '{1}' for item '{2}'",
                name, typeof(T), _item.Name);

            return candidates[0];
        }

        public List<T> GetProperties<T>(string name)
        {
            // Added values come first in the result, followed by the attribute value when it
            // converts.
            var candidates = GetPropertyMatches<T>(name).ToList();

            Assert.That(candidates.Count != 0,
                "Could not find any properties with name '{0}' and type '{1}' for item '{2}'",
                name, typeof(T), _item.Name);

            return candidates;
        }

        IEnumerable<T> GetPropertyMatches<T>(string name)
        {
            foreach (var match in GetAllPropertyMatches(name))
            {
                T result;

                // Try/cast and convert if registry allows for it
                if (_objectRegistry.TryProcessValue(match, out result))
                {
                    yield return result;
                }
            }
        }

        IEnumerable GetAllPropertyMatches(string name)
        {
            name = name.ToLower();

            List<object> candidates;

            // Check to see if a parameter with this name was passed to us
            // Note that parameters take precedence over element attributes
            if (_extraProperties.TryGetValue(name, out candidates))
            {
                foreach (var value in candidates)
                {
                    yield return value;
                }
            }

            string xmlElementValue;

            // Try to fetch as an element attribute
            // (we can only fetch as strings)
            if (_item.TryGetProperty(name, out xmlElementValue))
            {
                yield return xmlElementValue;
            }
        }

        public void AddProperty(string key, object value)
        {
            // Null values are rejected, and the key is lowercased so that GetAllPropertyMatches
            // and HasProperty can find it.
            Assert.IsNotNull(value);

            key = key.ToLower();
            List<object> candidates;
            if (!_extraProperties.TryGetValue(key, out candidates))
            {
                candidates = new List<object>();
                _extraProperties.Add(key, candidates);
            }

            candidates.Add(value);
        }

        public void AddChild(object value)
        {
            // Nulls are rejected here, so every entry in Children is a built object.
            Assert.IsNotNull(value);
            _children.Add(value);
        }
    }
}
