/*
 * Describes, per type, which members are edited and which hints apply to them and to the type
 * itself. IEditableTypeInfoProvider is the extension point. StandardEditableTypeInfoProvider
 * reflects over instance fields and then properties, keeps only those carrying
 * EditPropertyAttribute, and wraps them with the class-level hints in an EditableTypeInfo.
 * EditablePropertyMemberInfo and EditableTypeInfo take their values in the constructor and expose
 * them read-only afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public interface IEditableTypeInfoProvider
    {
        /// <summary>
        /// A provider may return null; the spawner skips null results and concatenates the members
        /// and hints of the rest.
        /// </summary>
        EditableTypeInfo TryCreateTypeInfo(Type editableType);
    }

    /// <summary>
    /// A member marked for editing, with its display name, its hints and the read-only flag.
    /// </summary>
    public class EditablePropertyMemberInfo
    {
        /// <summary>
        /// A null or empty name makes the spawner fall back to the prettified member name; the
        /// hints list is stored by reference, as given.
        /// </summary>
        public EditablePropertyMemberInfo(MemberInfo memberInfo, string name, List<EditHint> hints, bool isReadOnly)
        {
            MemberInfo = memberInfo;
            Hints = hints;
            IsReadOnly = isReadOnly;
            Name = name;
        }

        public string Name
        {
            get;
            private set;
        }

        public bool IsReadOnly
        {
            get;
            private set;
        }

        public MemberInfo MemberInfo
        {
            get;
            private set;
        }

        public IReadOnlyList<EditHint> Hints
        {
            get;
            private set;
        }
    }

    public class EditableTypeInfo
    {
        /// <summary>
        /// The lists are kept by reference, and the spawner caches the result per type in a static
        /// dictionary.
        /// </summary>
        public EditableTypeInfo(List<EditablePropertyMemberInfo> members, List<EditHint> hints)
        {
            PropertyMembers = members;
            Hints = hints;
        }

        public IReadOnlyList<EditHint> Hints
        {
            get;
            private set;
        }

        public IReadOnlyList<EditablePropertyMemberInfo> PropertyMembers
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// Selects fields and properties carrying EditPropertyAttribute. Hints come from the hint
    /// attributes on the member and on the class.
    /// </summary>
    public class StandardEditableTypeInfoProvider : IEditableTypeInfoProvider
    {
        public EditableTypeInfo TryCreateTypeInfo(Type editableType)
        {
            var members = new List<EditablePropertyMemberInfo>();

            var classAttributes = editableType.AllAttributes();

            // Fields come before properties, and the spawner creates children in this order, so
            // every field appears before any property.
            var memberInfoList = editableType.GetAllInstanceFields().Cast<MemberInfo>()
                .Concat(editableType.GetUniqueAllInstanceProperties().Cast<MemberInfo>());

            foreach (var memberInfo in memberInfoList)
            {
                var allAttributes = memberInfo.AllAttributes();
                // More than one EditPropertyAttribute on a single member throws here.
                var editAttr = allAttributes.OfType<EditPropertyAttribute>().SingleOrDefault();

                // Members without EditPropertyAttribute are skipped even when they carry hint
                // attributes.
                if (editAttr != null)
                {
                    // A single hint attribute can spawn several hints; SelectMany flattens them in
                    // attribute order.
                    var hints = allAttributes.OfType<EditHintAttributeBase>()
                        .SelectMany(x => x.SpawnHints()).ToList();

                    // Read-only status comes only from the presence of EditHintReadOnlyAttribute.
                    var isReadOnly = allAttributes.OfType<EditHintReadOnlyAttribute>().Any();

                    // The attribute's name is passed through unchanged.
                    members.Add(new EditablePropertyMemberInfo(
                        memberInfo, editAttr != null ? editAttr.Name : null, hints, isReadOnly));
                }
            }

            // Class-level hints are added to every property whose value type is this type.
            var typeInfoHints = classAttributes.OfType<EditHintAttributeBase>().SelectMany(x => x.SpawnHints()).ToList();

            // A type with no marked members still yields an info with empty lists rather than
            // null.
            return new EditableTypeInfo(members, typeInfoHints);
        }
    }
}
