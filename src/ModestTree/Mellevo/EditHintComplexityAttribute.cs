/*
 * Yields a "Complexity" hint holding the given UserComplexityMode value. It applies to properties
 * and fields, once each.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    [AttributeUsageAttribute(AttributeTargets.Property | AttributeTargets.Field)]
    public class EditHintComplexityAttribute : EditHintAttributeBase
    {
        readonly UserComplexityMode _complexity;

        public EditHintComplexityAttribute(UserComplexityMode complexity)
        {
            _complexity = complexity;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("Complexity", _complexity);
        }
    }
}
