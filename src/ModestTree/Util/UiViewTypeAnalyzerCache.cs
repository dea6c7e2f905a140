/*
 * Reflects over a view type once and caches which members carry UI tag attributes, for
 * UiObjectRegistry to use when filling and clearing views. GetInfo returns the cached
 * UiViewTypeInfo, or builds it with CreateTypeInfo on the first request for that type. Entries are
 * only ever added to the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Util
{
    public static class UiViewTypeAnalyzerCache
    {
        static Dictionary<Type, UiViewTypeInfo> _typeInfo = new Dictionary<Type, UiViewTypeInfo>();

        public static UiViewTypeInfo GetInfo<T>()
        {
            return GetInfo(typeof(T));
        }

        public static UiViewTypeInfo GetInfo(Type type)
        {
            using (ProfileBlock.Start("Ui View Type Reflection"))
            {
                // Checked on every call, before the cache is read.
                Assert.That(!type.IsAbstract(), "Tried to analyze abstract type '{0}'.  This is not currently allowed.", type);

                UiViewTypeInfo info;

                if (!_typeInfo.TryGetValue(type, out info))
                {
                    info = CreateTypeInfo(type);
                    _typeInfo.Add(type, info);
                }

                return info;
            }
        }

        static UiViewTypeInfo CreateTypeInfo(Type viewType)
        {
            var idMembers = new List<UiViewTypeInfo.IdMemberInfo>();
            var rootMembers = new List<UiViewTypeInfo.TaggedMemberInfo>();
            UiViewTypeInfo.TaggedMemberInfo sizeMember = null;
            UiViewTypeInfo.TaggedMemberInfo registryMember = null;

            // Covers public and non-public instance members of every kind. Base classes contribute
            // their public and protected members but not their private ones.
            foreach (var memberInfo in viewType.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // SingleOrDefault throws if a member carries the same tag twice.
                var idInfo = memberInfo.AllAttributes<UiTagAttribute>().SingleOrDefault();
                var rootInfo = memberInfo.AllAttributes<UiTagRootAttribute>().SingleOrDefault();
                var sizeInfo = memberInfo.AllAttributes<UiTagRootSizeAttribute>().SingleOrDefault();
                var registryInfo = memberInfo.AllAttributes<UiTagRegistryAttribute>().SingleOrDefault();

                // Each member may carry only one kind of tag. The checks run in the order id,
                // root, size, registry, and each branch asserts that no later kind is also
                // present. Any number of id and root members are allowed, but at most one size
                // member and one registry member.
                if (idInfo != null)
                {
                    Assert.IsNull(rootInfo);
                    Assert.IsNull(sizeInfo);
                    Assert.IsNull(registryInfo);

                    // The placeholder list is copied, and IdMemberInfo lower-cases the id so it
                    // matches the registry's keys.
                    idMembers.Add(new UiViewTypeInfo.IdMemberInfo(
                        memberInfo.GetUnderlyingType(), memberInfo.GetSetterDelegate(), memberInfo.GetGetterDelegate(), idInfo.Placeholders.ToList(), idInfo.Id, idInfo.IsOptional));
                }
                else if (rootInfo != null)
                {
                    Assert.IsNull(sizeInfo);
                    Assert.IsNull(registryInfo);

                    rootMembers.Add(new UiViewTypeInfo.TaggedMemberInfo(
                        memberInfo.GetUnderlyingType(), memberInfo.GetSetterDelegate(), memberInfo.GetGetterDelegate()));
                }
                else if (sizeInfo != null)
                {
                    Assert.IsNull(registryInfo);
                    Assert.IsNull(sizeMember);
                    sizeMember = new UiViewTypeInfo.TaggedMemberInfo(
                        memberInfo.GetUnderlyingType(), memberInfo.GetSetterDelegate(), memberInfo.GetGetterDelegate());
                }
                else if (registryInfo != null)
                {
                    // The registry member is declared as UiObjectRegistry, or as IUiRegistry for
                    // views built over either kind of registry.
                    Assert.That(memberInfo.GetUnderlyingType() == typeof(UiObjectRegistry) || memberInfo.GetUnderlyingType() == typeof(IUiRegistry));
                    Assert.IsNull(registryMember);
                    registryMember = new UiViewTypeInfo.TaggedMemberInfo(
                        memberInfo.GetUnderlyingType(), memberInfo.GetSetterDelegate(), memberInfo.GetGetterDelegate());
                }
            }

            return new UiViewTypeInfo(
                idMembers, rootMembers, sizeMember, registryMember);
        }
    }
}
