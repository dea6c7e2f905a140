/*
 * Tracks which decorators are currently active on each edit property. The pool adds a decorator
 * here after spawning it and removes it on despawn. Other code can then count the decorators or
 * fetch the one of a given type for a property.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public class EditPropertyDecoratorManager
    {
        readonly AutoCreateDictionary<EditProperty, List<IEditPropertyDecorator>> _activeDecorators =
            new AutoCreateDictionary<EditProperty, List<IEditPropertyDecorator>>();

        public int NumDecorators
        {
            get
            {
                // Adds up the list sizes across all properties.
                return _activeDecorators.Values.Select(x => x.Count).Sum();
            }
        }

        public T Get<T>(EditProperty property)
            where T : IEditPropertyDecorator
        {
            // Single throws if the property has no decorator of type T, or more than one.
            return _activeDecorators[property].OfType<T>().Single();
        }

        public void Add(EditProperty property, IEditPropertyDecorator decorator)
        {
            _activeDecorators[property].Add(decorator);
        }

        public void Remove(EditProperty property, IEditPropertyDecorator decorator)
        {
            _activeDecorators[property].RemoveWithConfirm(decorator);
        }
    }
}
