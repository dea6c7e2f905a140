/*
 * Holds one node of a deserialized UI layout tree: its geometry, names, ids, string properties and
 * child nodes. Nodes are built bottom-up, so children exist before their parent, and the Parent
 * link is assigned afterwards exactly once. Properties and children stay mutable through
 * SetProperty, AddChild and ClearChildren. ShallowClone copies a node under a new id.
 * AllDescendantsAndSelf walks the whole subtree from any node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Util
{
    // Contains properties for UI items saved to the layout file

    public class UiItemSavedInfo
    {
        /// <summary>
        /// Position and size as handed in by the creator; in layouts built by UiLayoutDeserializer
        /// the position has already been converted by ConvertPosition.
        /// </summary>
        Vector2 _position;
        Vector2 _size;

        /// <summary>
        /// Left null by the deserializer for the root item; for every other item it holds the
        /// parent's width and height.
        /// </summary>
        Vector2? _parentSize;

        string _name;
        /// <summary>
        /// Lookups use whatever key comparer the dictionary passed to the constructor carries.
        /// </summary>
        Dictionary<string, string> _properties;

        string _type;
        List<UiItemSavedInfo> _children;

        string _parameterName;
        string _id;
        string _globalId;

        string _fullPath;
        string _extendName;

        [Zenject.Inject]
        public UiItemSavedInfo(
            string name, string id, string globalId, string parameterName, string type, 
            Vector2 size, Vector2 position, List<UiItemSavedInfo> children, 
            Dictionary<string, string> properties, string fullPath, Vector2? parentSize, string extendName)
        {
            _name = name;
            _parameterName = parameterName;
            _type = type;
            _size = size;
            _position = position;
            _children = children;
            _properties = properties;
            _id = id;
            _globalId = globalId;
            _fullPath = fullPath;
            _parentSize = parentSize;
            _extendName = extendName;
        }

        public int InstanceCounter
        {
            get;
            set;
        }

        /// <summary>
        /// Write-once: the setter asserts that no parent has been set yet, so attaching an already
        /// attached node fails the assertion.
        /// </summary>
        public UiItemSavedInfo Parent
        {
            get
            {
                return _parent;
            }
            set
            {
                Assert.IsNull(_parent);
                _parent = value;
            }
        }

        public IEnumerable<string> PropertyIds
        {
            get
            {
                return _properties.Keys;
            }
        }

        public string ExtendName
        {
            get
            {
                return _extendName;
            }
        }

        public Vector2 Position
        {
            get
            {
                return _position;
            }
        }

        public Vector2 Size
        {
            get
            {
                return _size;
            }
        }

        public Vector2? ParentSize
        {
            get
            {
                return _parentSize;
            }
            set
            {
                _parentSize = value;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public string Type
        {
            get
            {
                return _type;
            }
        }

        public IEnumerable<UiItemSavedInfo> Children
        {
            get
            {
                return _children;
            }
        }

        public string ParameterName
        {
            get
            {
                return _parameterName;
            }
        }

        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        public string GlobalId
        {
            get
            {
                return _globalId;
            }
        }

        public string FullPath
        {
            get
            {
                return _fullPath;
            }
        }

        /// <summary>
        /// Lazy pre-order depth-first walk that yields this node, then each child's full subtree in
        /// list order. For example, a root R with children A (which has child A1) and B yields R,
        /// A, A1, B. Child lists are read only when iteration reaches them.
        /// </summary>
        public IEnumerable<UiItemSavedInfo> AllDescendantsAndSelf
        {
            get
            {
                yield return this;

                foreach (var child in Children)
                {
                    foreach (var descendant in child.AllDescendantsAndSelf)
                    {
                        yield return descendant;
                    }
                }
            }
        }

        UiItemSavedInfo _parent;

        public void ClearChildren()
        {
            _children.Clear();
        }

        public bool HasPropertyId(string id)
        {
            return _properties.ContainsKey(id);
        }
        
        /// <summary>
        /// Fails the assertion, with the id in the message, whenever the lookup yields null.
        /// TryGetProperty tests for an id without failing.
        /// </summary>
        public string GetProperty(string id)
        {
            var value = _properties.TryGetValue(id);
            Assert.IsNotNull(value,
                "Could not find property with ID '{0}'", id);
            return value;
        }

        public bool TryGetProperty(string id, out string value)
        {
            return _properties.TryGetValue(id, out value);
        }

        /// <summary>
        /// Adds the id, or overwrites the value if the id already exists.
        /// </summary>
        public void SetProperty(string id, string value)
        {
            _properties[id] = value;
        }

        public void AddChild(UiItemSavedInfo info)
        {
            _children.Add(info);
        }

        /// <summary>
        /// The clone gets its own copies of the child list and the property dictionary, so adding
        /// children or setting properties on it leaves the source unchanged. The child nodes
        /// themselves are shared, however, and their Parent still refers to the source. The clone's
        /// own Parent and InstanceCounter start unset.
        /// </summary>
        public UiItemSavedInfo ShallowClone(string newId)
        {
            return new UiItemSavedInfo(
                _name, newId, _globalId, _parameterName, _type,
                _size, _position, _children.ToList(), _properties.ToDictionary(x => x.Key, x => x.Value), 
                _fullPath, _parentSize, _extendName);
        }
    }
}
