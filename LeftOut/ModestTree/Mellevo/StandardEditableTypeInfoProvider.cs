/*
 * Builds EditableTypeInfo for a type by reflection: each instance field and unique instance
 * property carrying an EditPropertyAttribute becomes an EditablePropertyMemberInfo with its hints
 * and read-only flag, and hints from the type's own attributes are gathered alongside.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class StandardEditableTypeInfoProvider : IEditableTypeInfoProvider
    {
        public EditableTypeInfo TryCreateTypeInfo(System.Type editableType)
        {
            var list = new List<EditablePropertyMemberInfo>();

            var ivarAttrs = editableType.AllAttributes();
            foreach (var member in editableType.GetAllInstanceFields().Cast<MemberInfo>().Concat(editableType.GetUniqueAllInstanceProperties()))
            {
                // SingleOrDefault throws if a member carries more than one EditPropertyAttribute,
                // and members with none are skipped.
                var propAttr = member.AllAttributes().OfType<EditPropertyAttribute>().SingleOrDefault();

                if (propAttr != null)
                {
                    // One hint attribute can spawn several hints, so they are flattened into a
                    // single list per member.
                    var hints = member.AllAttributes().OfType<EditHintAttributeBase>()
                        .SelectMany(x => x.SpawnHints()).ToList();

                    var readOnlyAttr = member.AllAttributes()
                        .OfType<EditHintReadOnlyAttribute>().Any();

                    list.Add(new EditablePropertyMemberInfo(
                        member, propAttr != null ? propAttr.Name : null, hints, readOnlyAttr));
                }
            }

            var ivarHints = ivarAttrs.OfType<EditHintAttributeBase>()
                .SelectMany(x => x.SpawnHints()).ToList();

            return new EditableTypeInfo(list, ivarHints);
        }
    }
}
