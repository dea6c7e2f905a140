/*
 * Yields a "Condition" hint whose value is a predicate instance. The constructor asserts that the
 * type implements IEditHintWhenPredicate and creates it once through Activator, which needs a
 * public parameterless constructor. Every hint spawned by one attribute shares that instance.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    [AttributeUsageAttribute(AttributeTargets.Property | AttributeTargets.Field)]
    public class EditHintConditionAttribute : EditHintAttributeBase
    {
        readonly IEditHintWhenPredicate _predicate;

        public EditHintConditionAttribute(System.Type type)
        {
            Assert.That(type.DerivesFromOrEqual<IEditHintWhenPredicate>());

            _predicate = (IEditHintWhenPredicate)Activator.CreateInstance(type);
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("Condition", _predicate);
        }
    }
}
