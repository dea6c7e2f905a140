/*
 * Yields a "CategorySortOrder" hint whose value pairs a category name with its sort order. It is
 * placed on classes or interfaces, once for each category.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true)]
    public class EditHintCategorySortOrderAttribute : EditHintAttributeBase
    {
        int _sortOrder;
        string _categoryName;

        public EditHintCategorySortOrderAttribute(string categoryName, int sortOrder)
        {
            _sortOrder = sortOrder;
            _categoryName = categoryName;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("CategorySortOrder", ValuePair.New(_categoryName, _sortOrder));
        }
    }
}
