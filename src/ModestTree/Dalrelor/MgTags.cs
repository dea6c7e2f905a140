using System.Collections.Generic;

namespace ModestTree.Dalrelor
{
    /// <summary>
    /// Values that callers hang on a control or a row: one main tag and any number of keyed ones.
    /// GetTag without a key reads the main tag.
    /// </summary>
    public class MgTags
    {
        readonly Dictionary<object, object> _tags = new Dictionary<object, object>();

        public object MainTag { get; set; }

        /// <summary>
        /// The name of what the tags describe, for debugging.
        /// </summary>
        public string Name { get; set; }

        public IEnumerable<KeyValuePair<object, object>> All => _tags;

        public T GetTag<T>()
        {
            return (T)MainTag;
        }

        public T GetTag<T>(object key)
        {
            Assert.That(_tags.ContainsKey(key), "No tag with key '{0}'", key);
            return (T)_tags[key];
        }

        public T TryGetTag<T>(object key) where T : class
        {
            return _tags.TryGetValue(key, out var value) ? value as T : null;
        }

        public bool HasTag(object key)
        {
            return _tags.ContainsKey(key);
        }

        public void AddTag(object key, object value)
        {
            Assert.That(!_tags.ContainsKey(key), "Tag with key '{0}' added twice", key);
            _tags.Add(key, value);
        }

        public void SetTag(object key, object value)
        {
            _tags[key] = value;
        }

        public void RemoveTag(object key)
        {
            _tags.Remove(key);
        }

        /// <summary>
        /// Empties the tags for reuse of their owner: the keyed tags, the main tag and the name.
        /// </summary>
        public void ClearTags()
        {
            _tags.Clear();
            MainTag = null;
            Name = null;
        }
    }
}
