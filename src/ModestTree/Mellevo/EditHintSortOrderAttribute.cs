/*
 * Yields a "SortOrder" hint holding the given integer. It applies once to a property or field.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class EditHintSortOrderAttribute : EditHintAttributeBase
    {
        int _sortOrder;

        public EditHintSortOrderAttribute(int sortOrder)
        {
            _sortOrder = sortOrder;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("SortOrder", _sortOrder);
        }
    }
}
