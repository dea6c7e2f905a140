/*
 * Describes a recent project by its paths, names, ids and language lists; two items count as equal
 * when their full paths match, ignoring case.
 */
using System;
using System.Collections.Generic;

namespace ModestTree.Common
{
    public class RecentProjectItem : IEquatable<RecentProjectItem>
    {
        public string FullPath;
        public string RelativePath;
        public string DisplayName;
        public string OnlineId;
        public List<string> CommonLanguages;
        public List<string> AllLanguages;
        public string PublishId;

        /// <summary>
        /// The strings are shared, but both lists are copied into new lists, so changing the copy's
        /// languages leaves this item unchanged; a null AllLanguages stays null.
        /// </summary>
        public RecentProjectItem GetCopy()
        {
            return new RecentProjectItem()
            {
                FullPath = FullPath,
                RelativePath = RelativePath,
                DisplayName = DisplayName,
                OnlineId = OnlineId,
                CommonLanguages = new List<string>(CommonLanguages),
                AllLanguages = AllLanguages == null ? null : new List<string>(AllLanguages),
                PublishId = PublishId,
            };
        }

        public bool Equals(RecentProjectItem other)
        {
            if (other == null)
            {
                return false;
            }

            return StringComparer.OrdinalIgnoreCase.Equals(FullPath, other.FullPath);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as RecentProjectItem);
        }

        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals, so items that are equal by path
            // always get the same hash code.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(FullPath);
        }
    }
}
