/*
 * Registers the log subsystem name for undo messages and defines UndoContext, which describes a
 * command with a formatted text and a set of string-keyed tags. SetTag overwrites an existing
 * value, while AddTag asserts that the key is new. The three readers differ only on a missing key:
 * GetTag with a fallback returns the fallback, plain GetTag throws, and TryGetTag returns null.
 */
using UnityEngine;
using ModestTree;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Util
{
    public static class UndoConstants
    {
        public const int SysId = 283696722;

        /// <summary>
        /// Unity calls this at runtime start, so the id is labelled before log calls use it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void SetLogSubsystemName()
        {
            Log.SetSubSystemName(UndoConstants.SysId, "Undo");
        }
    }

    public class UndoContext
    {
        readonly Dictionary<string, object> _tags = new Dictionary<string, object>();

        public UndoContext(string description, params object[] formatArgs)
        {
            // Description is formatted once here; its setter is private, so it does not change
            // afterwards.
            Description = description.Fmt(formatArgs);
        }

        public IEnumerable<KeyValuePair<string, object>> Tags
        {
            get
            {
                return _tags;
            }
        }

        public string Description
        {
            get;
            private set;
        }

        public void SetTag(string key, object value)
        {
            _tags[key] = value;
        }

        public void AddTag(string key, object value)
        {
            Assert.That(!_tags.ContainsKey(key),
                "Tried to add multiple tags with key '{0}' on undo context '{1}'", key, Description);
            _tags.Add(key, value);
        }

        public void RemoveTag(string key)
        {
            _tags.RemoveWithConfirm(key);
        }

        /// <summary>
        /// A missing key returns the fallback, while a tag of the wrong type fails the assert.
        /// </summary>
        public T GetTag<T>(string key, T fallback)
        {
            object tag;

            if (!_tags.TryGetValue(key, out tag))
            {
                return fallback;
            }

            // A null tag passes for any T, and default is then returned for value types.
            Assert.That(tag == null || tag is T,
                "Expected tag with key '{0}' to be type '{1}'", key, typeof(T).Name);

            return tag == null ? default(T) : (T)tag;
        }

        /// <summary>
        /// Same as the fallback version, except that a missing key throws an exception naming the
        /// key and the description.
        /// </summary>
        public T GetTag<T>(string key)
        {
            object tag;

            if (!_tags.TryGetValue(key, out tag))
            {
                throw Assert.CreateException("Could not find tag with key '{0}' on undo context '{1}'", key, Description);
            }

            Assert.That(tag == null || tag is T,
                "Expected tag with key '{0}' to be type '{1}'", key, typeof(T).Name);

            return tag == null ? default(T) : (T)tag;
        }

        /// <summary>
        /// Never asserts: a missing key and a tag of the wrong type both give null, which is why T
        /// must be a class.
        /// </summary>
        public T TryGetTag<T>(string key) where T : class
        {
            object tag;

            if (!_tags.TryGetValue(key, out tag))
            {
                return null;
            }

            return tag as T;
        }
    }
}
