/*
 * Yields a "Decorator" hint holding the given Type. It can be repeated on classes, interfaces,
 * properties and fields to attach several decorators.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface,
        AllowMultiple = true)]
    public class EditHintDecoratorAttribute : EditHintAttributeBase
    {
        readonly Type _decoratorType;

        public EditHintDecoratorAttribute(Type decoratorType)
        {
            _decoratorType = decoratorType;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("Decorator", _decoratorType);
        }
    }
}
