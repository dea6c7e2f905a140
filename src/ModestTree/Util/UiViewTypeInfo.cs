/*
 * Holds the cached reflection result for one view type: the tagged members, with the type-erased
 * setters and getters that UiObjectRegistry uses to assign and clear them. Instances are built by
 * UiViewTypeAnalyzerCache and expose their contents read-only.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Util
{
    public class UiViewTypeInfo
    {
        /// <summary>
        /// sizeMember and registryMember are null when the view type has no such tag.
        /// </summary>
        public UiViewTypeInfo(
            List<IdMemberInfo> idMembers,
            List<TaggedMemberInfo> rootMembers,
            TaggedMemberInfo sizeMember,
            TaggedMemberInfo registryMember)
        {
            // The lists are stored as they are given, not copied.
            IdMembers = idMembers;
            RootMembers = rootMembers;
            SizeMember = sizeMember;
            RegistryMember = registryMember;
        }

        public IReadOnlyList<IdMemberInfo> IdMembers
        {
            get;
            private set;
        }

        public IReadOnlyList<TaggedMemberInfo> RootMembers
        {
            get;
            private set;
        }

        public TaggedMemberInfo SizeMember
        {
            get;
            private set;
        }

        public TaggedMemberInfo RegistryMember
        {
            get;
            private set;
        }

        public class TaggedMemberInfo
        {
            public TaggedMemberInfo(
                Type memberType, Action<object, object> setter, Func<object, object> getter)
            {
                MemberType = memberType;
                Setter = setter;
                Getter = getter;
            }

            /// <summary>
            /// Takes the view instance and the new value, both typed as object.
            /// </summary>
            public Action<object, object> Setter
            {
                get;
                private set;
            }

            public Func<object, object> Getter
            {
                get;
                private set;
            }

            public Type MemberType
            {
                get;
                private set;
            }
        }

        public class IdMemberInfo : UiViewTypeInfo.TaggedMemberInfo
        {
            public IdMemberInfo(
                Type memberType, Action<object, object> setter, Func<object, object> getter, 
                List<string> placeholders, string id, bool isOptional)
                    : base(memberType, setter, getter)
            {
                Placeholders = placeholders;
                // Lower-cased here so it matches registry keys, which are lower-cased when they
                // are added.
                Id = id.ToLower();
                IsOptional = isOptional;
            }

            public bool IsOptional
            {
                get;
                private set;
            }

            public string Id
            {
                get;
                private set;
            }

            /// <summary>
            /// Sub-registry ids stepped through, in order, before Id is looked up; an empty list
            /// means Id is looked up in the registry itself.
            /// </summary>
            public IReadOnlyList<string> Placeholders
            {
                get;
                private set;
            }
        }
    }
}
