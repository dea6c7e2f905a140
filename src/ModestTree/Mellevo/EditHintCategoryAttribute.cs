/*
 * Yields a "Category" hint whose value is the category string. Properties and fields can take
 * several of these.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Mellevo
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class EditHintCategoryAttribute : EditHintAttributeBase
    {
        string _category;

        public EditHintCategoryAttribute(string category)
        {
            _category = category;
        }

        public override IEnumerable<EditHint> SpawnHints()
        {
            yield return EditHint.Pool.Spawn("Category", _category);
        }
    }
}
