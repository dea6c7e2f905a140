/*
 * Yields a "CollectionItem" hint whose value pairs the given key with its value. It can be applied
 * several times to classes, properties, fields and parameters.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
    public class EditHintCollectionItemAttribute : EditHintAttributeBase
    {
        string _key;
        object _value;

        public EditHintCollectionItemAttribute(string key, object value)
        {
            _key = key;
            _value = value;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("CollectionItem", new ValuePair<string, object>(_key, _value));
        }
    }
}
