/*
 * Turns an object graph into an XElement tree. WriteRoot writes the root value through WriteValue,
 * which writes primitives as text, hands other objects to their registered serializer, and writes
 * enumerables item by item. A serializer writes its own members back through the Write methods,
 * which add named children to the element on top of the stack. WriteValue and WriteBlock push an
 * element around each callback and pop it afterwards. Reference objects are tracked by identity,
 * and objects whose serializer has backlinks get a second pass after the whole root is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using ModestTree.Util.Serialization;

namespace ModestTree.Util
{
    /// <summary>
    /// Writes values into an element tree, one element per name, which the manager stores as XML
    /// or as binary. A reference value written through a Serializer gets an id the first time and
    /// is written as a reference to that id after; backlinks are written after the root value.
    /// </summary>
    public class SerializationWriter : ISerializationWriter
    {
        readonly SerializerRegistry _registry;
        readonly string _relativeToDirectory;
        /// <summary>
        /// The top element is where Write calls add children. The stack is empty outside a
        /// serializer or block callback, and Current's Peek then throws InvalidOperationException.
        /// </summary>
        readonly Stack<XElement> _elements = new Stack<XElement>();
        /// <summary>
        /// Keyed by reference rather than Equals, so two equal but distinct objects get separate
        /// ids. Ids start at 1 and count up in order of first write.
        /// </summary>
        readonly Dictionary<object, int> _ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        readonly List<KeyValuePair<ISerializer, object>> _backlinks = new List<KeyValuePair<ISerializer, object>>();

        public SerializationWriter(SerializerRegistry registry, string relativeToDirectory)
        {
            _registry = registry;
            _relativeToDirectory = relativeToDirectory;
        }

        XElement Current
        {
            get { return _elements.Peek(); }
        }

        public XElement WriteRoot(string rootName, object value, Type rootType)
        {
            var root = new XElement(rootName);
            // For a null value, the declared rootType is recorded, or object if that is null too.
            // Otherwise the runtime type is recorded, so a derived instance records its own type.
            var type = value == null ? (rootType ?? typeof(object)) : value.GetType();

            root.SetAttributeValue("rootType", SerializationValues.GetTypeName(_registry, type));
            root.SetAttributeValue("version", SerializationVersion.Value);

            WriteValue(root, type, value);

            if (_backlinks.Count > 0)
            {
                var backlinks = new XElement(SerializationValues.BacklinksName);
                root.Add(backlinks);

                // Writing a backlink can add more, so the list is walked by index
                for (int i = 0; i < _backlinks.Count; i++)
                {
                    var element = new XElement(SerializationValues.ItemName);
                    // Every listed object got its id when it was added, so this lookup cannot
                    // miss.
                    element.SetAttributeValue(SerializationValues.RefAttribute, _ids[_backlinks[i].Value]);
                    backlinks.Add(element);

                    _elements.Push(element);
                    _backlinks[i].Key.SerializeBacklinks(_backlinks[i].Value, this);
                    _elements.Pop();
                }
            }

            return root;
        }

        XElement AddElement(string name)
        {
            var element = new XElement(name);
            Current.Add(element);
            return element;
        }

        void WriteValue(XElement element, Type declaredType, object value)
        {
            if (value == null)
            {
                element.SetAttributeValue(SerializationValues.NullAttribute, true);
                return;
            }

            // A declared int? and a boxed int value compare equal after this, so nullable values
            // get no type attribute.
            declaredType = Nullable.GetUnderlyingType(declaredType) ?? declaredType;
            var type = value.GetType();

            // A Type value is exempt because its runtime type is a subclass of Type, and it would
            // otherwise be recorded every time.
            if (type != declaredType && !(value is Type && typeof(Type).IsAssignableFrom(declaredType)))
            {
                element.SetAttributeValue(SerializationValues.TypeAttribute, SerializationValues.GetTypeName(_registry, type));
            }

            if (SerializationValues.IsPrimitive(type))
            {
                element.Value = SerializationValues.FormatPrimitive(_registry, value);
                return;
            }

            var serializer = _registry.TryGetSerializer(type);

            if (serializer != null)
            {
                if (serializer.IsReference)
                {
                    int id;

                    if (_ids.TryGetValue(value, out id))
                    {
                        element.SetAttributeValue(SerializationValues.RefAttribute, id);
                        return;
                    }

                    // The id is registered before Serialize runs, so a cycle back to this object
                    // during its own serialization is written as a ref instead of recursing. The
                    // first object gets 1, the second 2.
                    id = _ids.Count + 1;
                    _ids.Add(value, id);
                    element.SetAttributeValue(SerializationValues.IdAttribute, id);

                    if (serializer.HasBacklinks)
                    {
                        _backlinks.Add(new KeyValuePair<ISerializer, object>(serializer, value));
                    }
                }

                _elements.Push(element);
                serializer.Serialize(value, this);
                _elements.Pop();
                return;
            }

            var itemType = SerializationValues.TryGetItemType(type);

            if (itemType != null)
            {
                foreach (var item in (IEnumerable)value)
                {
                    // Items go under the element directly, without the stack. Each is declared as
                    // the item type, so only items of another runtime type get a type attribute.
                    WriteValue(AddChild(element, SerializationValues.ItemName), itemType, item);
                }
                return;
            }

            throw new SerializationException("No serializer is registered for type '{0}'".Fmt(type));
        }

        static XElement AddChild(XElement parent, string name)
        {
            var child = new XElement(name);
            parent.Add(child);
            return child;
        }

        public void Write<T>(string name, T value)
        {
            WriteValue(AddElement(name), typeof(T), value);
        }

        public void Write(Type type, string name, object value)
        {
            WriteValue(AddElement(name), type, value);
        }

        public void WriteStructNullable<T>(string name, T? value)
            where T : struct
        {
            WriteValue(AddElement(name), typeof(T), value);
        }

        public void WriteSet<T>(string name, IEnumerable<T> values)
        {
            // Each value becomes a sibling with the same name and no wrapper element; an empty
            // sequence writes nothing.
            foreach (var value in values)
            {
                WriteValue(AddElement(name), typeof(T), value);
            }
        }

        public void WritePrimitive<T>(T value)
        {
            // Replaces the text of the element being serialized. A null value gives empty text
            // rather than the null attribute.
            Current.Value = value == null ? "" : SerializationValues.FormatPrimitive(_registry, value);
        }

        public void WriteBlock<T>(string name, T value, int count, Action<T, int, ISerializationWriter> writeItem)
        {
            var block = AddElement(name);

            // Each item element is Current during its callback, so writeItem's Write calls nest
            // under it. A count of 0 leaves an empty block.
            for (int i = 0; i < count; i++)
            {
                var item = AddChild(block, SerializationValues.ItemName);
                _elements.Push(item);
                writeItem(value, i, this);
                _elements.Pop();
            }
        }

        public void WritePath(string name, string path)
        {
            Write(name, path == null ? null : MakeRelativePath(path));
        }

        public string MakeRelativePath(string path)
        {
            // The path is returned unchanged when no base directory is set, when it is null or
            // empty, or when it is already relative. A rooted path such as /p/a/b.txt against /p
            // becomes a/b.txt.
            if (_relativeToDirectory == null || string.IsNullOrEmpty(path) || !Path.IsPathRooted(path))
            {
                return path;
            }

            return Path.GetRelativePath(_relativeToDirectory, path);
        }
    }
}
