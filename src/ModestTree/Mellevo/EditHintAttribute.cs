/*
 * Yields one pooled hint with the given key and value. It can be applied several times to classes,
 * properties, fields and parameters.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field
        | AttributeTargets.Parameter,
        AllowMultiple = true)]
    public class EditHintAttribute : EditHintAttributeBase
    {
        string _key;
        object _value;

        public string Key
        {
            get { return _key; }
        }

        public object Value
        {
            get { return _value; }
        }

        /// <summary>
        /// With only a key, the value stays null, so the hint works as a flag.
        /// </summary>
        public EditHintAttribute(string key)
        {
            _key = key;
        }

        public EditHintAttribute(string key, object value)
        {
            _key = key;
            _value = value;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn(_key, _value);
        }
    }
}
