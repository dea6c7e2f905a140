/*
 * Rebuilds objects from an element tree. Begin checks the version and resets state. ReadRoot reads
 * the root value and then any backlinks, and serializers call the Read methods while their own
 * element is the top frame. An element with an id is recorded as soon as its serializer hands over
 * the new instance, so later refs resolve to that same instance, including refs inside its own
 * contents. Primitives are parsed from text, registered types go through their serializer, and
 * arrays and collections are read item by item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ModestTree.Util.Serialization;

namespace ModestTree.Util
{
    /// <summary>
    /// Reads values from the element tree a SerializationWriter made. Entries are looked up by
    /// name from the place of the last one read, so a reader that follows the writer's order reads
    /// each element once, and one that skips an entry still finds the next.
    /// </summary>
    public class SerializationReader : ISerializationReader
    {
        readonly SerializerRegistry _registry;
        /// <summary>
        /// Holds one frame per element being read; the Read methods always search the top frame's
        /// children.
        /// </summary>
        readonly Stack<Frame> _frames = new Stack<Frame>();
        /// <summary>
        /// Maps id attributes to objects; it is filled during reading, used for ref attributes and
        /// backlinks, and cleared by Begin.
        /// </summary>
        readonly Dictionary<int, object> _objects = new Dictionary<int, object>();
        XElement _root;
        string _relativeToDirectory;
        int _version;

        class Frame
        {
            public XElement Element;
            public List<XElement> Children;
            /// <summary>
            /// The index just past the last child found, where the next lookup starts.
            /// </summary>
            public int Cursor;
        }

        public SerializationReader(SerializerRegistry registry)
        {
            _registry = registry;
        }

        public int Version
        {
            get { return _version; }
        }

        // The root object once it has been made (before its contents are read), else null
        public object RootObject
        {
            get; private set;
        }

        /// <summary>
        /// Starts reading a document; throws when its version is newer than this program's.
        /// </summary>
        public void Begin(XElement root, string relativeToDirectory)
        {
            _root = root;
            _relativeToDirectory = relativeToDirectory;
            _frames.Clear();
            // Clearing here lets one reader handle several documents without ids carrying over
            // from one to the next.
            _objects.Clear();
            RootObject = null;

            var versionAttribute = root.Attribute("version");
            int version;

            if (versionAttribute == null || !int.TryParse(versionAttribute.Value, out version))
            {
                throw new SerializationException("Serialized data '{0}' has no version".Fmt(root.Name));
            }

            // Older versions are accepted and passed on to serializers; only newer versions are
            // refused.
            if (version > SerializationVersion.Value)
            {
                throw new SerializationException(
                    "Serialized data '{0}' has version {1}, newer than this program's {2}".Fmt(root.Name, version, SerializationVersion.Value));
            }

            _version = version;
        }

        /// <summary>
        /// Reads the root value of the document, then the backlinks written after it.
        /// </summary>
        public object ReadRoot(Type expectedType)
        {
            var rootTypeAttribute = _root.Attribute("rootType");
            // A rootType attribute overrides the caller's expected type, for example when a
            // subclass was written as the root.
            var type = rootTypeAttribute == null ? expectedType : SerializationValues.GetTypeFromName(_registry, rootTypeAttribute.Value);
            var value = ReadValue(_root, type);

            var backlinks = _root.Element(SerializationValues.BacklinksName);

            if (backlinks != null)
            {
                // Backlinks are read only after the whole root graph exists, so every object they
                // refer to is already in the table.
                foreach (var element in backlinks.Elements())
                {
                    var target = GetObject(element.Attribute(SerializationValues.RefAttribute).Value);
                    var serializer = _registry.TryGetSerializer(target.GetType());

                    PushFrame(element);
                    serializer.DeserializeBacklinks(target, _version, this);
                    _frames.Pop();
                }
            }

            // The type check comes after the backlinks, so a mismatch still throws, but only once
            // the whole document has been read.
            if (value != null && !expectedType.IsInstanceOfType(value))
            {
                throw new SerializationException(
                    "Serialized data '{0}' holds a {1}, not a {2}".Fmt(_root.Name, value.GetType(), expectedType));
            }

            return value;
        }

        object GetObject(string id)
        {
            object value;

            // Ids are stored as numbers, so a non-numeric id makes int.Parse throw FormatException
            // here.
            if (!_objects.TryGetValue(int.Parse(id), out value))
            {
                throw new SerializationException("Serialized data refers to an unknown object {0}".Fmt(id));
            }

            return value;
        }

        void PushFrame(XElement element)
        {
            _frames.Push(new Frame { Element = element, Children = element.Elements().ToList() });
        }

        XElement FindElement(string name, bool allowNull)
        {
            var frame = _frames.Peek();

            // Searches from the cursor to the end, then wraps to the start. With children A, B, C
            // and the cursor after B, asking for A checks C, then finds A and leaves the cursor at
            // 1.
            for (int pass = 0; pass < 2; pass++)
            {
                int start = pass == 0 ? frame.Cursor : 0;
                int end = pass == 0 ? frame.Children.Count : frame.Cursor;

                for (int i = start; i < end; i++)
                {
                    if (frame.Children[i].Name.LocalName == name)
                    {
                        frame.Cursor = i + 1;
                        return frame.Children[i];
                    }
                }
            }

            if (!allowNull)
            {
                // Reached only when no child has the name; with allowNull the caller gets null and
                // applies its own default.
                throw new SerializationException("Missing '{0}' in '{1}'".Fmt(name, frame.Element.Name));
            }

            return null;
        }

        object ReadValue(XElement element, Type declaredType)
        {
            // A null marker takes precedence over everything else on the element.
            if (element.Attribute(SerializationValues.NullAttribute) != null)
            {
                return null;
            }

            var reference = element.Attribute(SerializationValues.RefAttribute);

            if (reference != null)
            {
                // A ref returns the instance already built, so shared and cyclic references stay
                // shared.
                return GetObject(reference.Value);
            }

            var typeAttribute = element.Attribute(SerializationValues.TypeAttribute);
            // An explicit type attribute takes precedence; otherwise a Nullable<T> declared type
            // is read as its T.
            var type = typeAttribute != null
                ? SerializationValues.GetTypeFromName(_registry, typeAttribute.Value)
                : (Nullable.GetUnderlyingType(declaredType) ?? declaredType);

            if (SerializationValues.IsPrimitive(type))
            {
                return SerializationValues.ParsePrimitive(_registry, type, element.Value);
            }

            var serializer = _registry.TryGetSerializer(type);

            if (serializer != null)
            {
                var idAttribute = element.Attribute(SerializationValues.IdAttribute);

                PushFrame(element);
                try
                {
                    // The callback receives the new instance before its contents are read, so the
                    // id is registered, and RootObject set, early enough for nested refs back to
                    // it.
                    return serializer.Deserialize(_version, this, value =>
                    {
                        if (element == _root)
                        {
                            RootObject = value;
                        }

                        if (idAttribute != null)
                        {
                            _objects[int.Parse(idAttribute.Value)] = value;
                        }
                    });
                }
                finally
                {
                    // Popped even when the serializer throws, so the frame stack stays in step
                    // with the tree.
                    _frames.Pop();
                }
            }

            var itemType = SerializationValues.TryGetItemType(type);

            if (itemType != null)
            {
                // Only children named Item count, each read with the item type as its declared
                // type.
                var items = element.Elements(SerializationValues.ItemName).Select(x => ReadValue(x, itemType)).ToList();

                if (type.IsArray)
                {
                    var array = Array.CreateInstance(itemType, items.Count);

                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(items[i], i);
                    }

                    return array;
                }

                // The type needs a public parameterless constructor; items are added in document
                // order through ICollection<T>.Add, or IList.Add for non-generic lists.
                var collection = Activator.CreateInstance(type);
                var add = SerializationValues.TryGetGenericInterface(type, typeof(ICollection<>)) != null
                    ? SerializationValues.TryGetGenericInterface(type, typeof(ICollection<>)).GetMethod("Add")
                    : typeof(IList).GetMethod("Add");

                foreach (var item in items)
                {
                    add.Invoke(collection, new[] { item });
                }

                return collection;
            }

            throw new SerializationException("No serializer is registered for type '{0}'".Fmt(type));
        }

        static object DefaultOf(Type type)
        {
            // For Nullable<T> this yields null, because an empty nullable boxes to null, so
            // ReadStructNullable gives null for missing data.
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        public object Read(Type type, string name, bool allowNull = true)
        {
            var element = FindElement(name, allowNull);
            var value = element == null ? null : ReadValue(element, type);
            // A missing or null entry becomes the type's default: 0 for int, null for a class.
            return value ?? DefaultOf(type);
        }

        public T Read<T>(string name, bool allowNull = true)
        {
            return (T)Read(typeof(T), name, allowNull);
        }

        public void Read<T>(string name, ref T value, bool allowNull = true)
        {
            var element = FindElement(name, allowNull);

            // When the entry is missing, the variable keeps the value it had, so callers can
            // preset defaults.
            if (element != null)
            {
                value = (T)(ReadValue(element, typeof(T)) ?? DefaultOf(typeof(T)));
            }
        }

        public T? ReadStructNullable<T>(string name, bool allowNull = true)
            where T : struct
        {
            return Read<T?>(name, allowNull);
        }

        public IEnumerable<T> ReadSet<T>(string name, bool allowNull = true)
        {
            var frame = _frames.Peek();
            var result = new List<T>();
            var first = FindElement(name, true);

            if (first == null)
            {
                return result;
            }

            // FindElement left the cursor just past the first match, so this index points at that
            // match; the loop then takes every directly following child with the same name.
            int index = frame.Cursor - 1;

            while (index < frame.Children.Count && frame.Children[index].Name.LocalName == name)
            {
                var value = ReadValue(frame.Children[index], typeof(T));

                if (value == null && !allowNull)
                {
                    throw new SerializationException("Null item in set '{0}' of '{1}'".Fmt(name, frame.Element.Name));
                }

                // When allowNull is set, a null item of a value type is stored as its default.
                result.Add((T)(value ?? DefaultOf(typeof(T))));
                index++;
            }

            // Consumes the whole run, so the next lookup starts after the last item of the set.
            frame.Cursor = index;
            return result;
        }

        public T ReadPrimitive<T>()
        {
            // Parses the text of the element now being deserialized, for values stored directly as
            // text.
            return (T)SerializationValues.ParsePrimitive(_registry, typeof(T), _frames.Peek().Element.Value);
        }

        public void ReadBlock<T>(string name, T value, Action<T, int, int, ISerializationReader> readItem)
        {
            var block = FindElement(name, true);

            if (block == null)
            {
                return;
            }

            int index = 0;

            // Each item becomes the top frame while readItem runs, so its Read calls search inside
            // that item; the index counts from 0.
            foreach (var item in block.Elements(SerializationValues.ItemName))
            {
                PushFrame(item);
                readItem(value, index++, _version, this);
                _frames.Pop();
            }
        }

        public string ReadPath(string name)
        {
            var path = Read<string>(name);
            return path == null ? null : MakeFullPath(path);
        }

        public string MakeFullPath(string path)
        {
            // Null and empty paths, rooted paths, and any path when Begin received no directory
            // all come back unchanged.
            if (_relativeToDirectory == null || string.IsNullOrEmpty(path) || Path.IsPathRooted(path))
            {
                return path;
            }

            // The path is resolved against the document's directory: /data/levels with tiles/a.png
            // gives /data/levels/tiles/a.png, and GetFullPath also collapses any ".." parts.
            return Path.GetFullPath(Path.Combine(_relativeToDirectory, path));
        }
    }
}
