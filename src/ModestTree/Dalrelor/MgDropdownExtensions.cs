/*
 * Extension helpers for IMgDropdown that find options by display text, tag or predicate, select
 * them by writing Value or SelectedOption, step through them with wrap-around, and fill the list
 * from enum values. The Find methods return an index or -1. The Select methods build on them and
 * write -1 when nothing matches, except SelectOptionByText, which throws, and SelectOptionByTag
 * with assert set, which also throws.
 */
using System;
using Zenject;
using ModestTree;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public static class MgDropdownExtensions
    {
        /// <summary>
        /// Linear scan returning the first index whose Text matches. Null or empty text
        /// short-circuits to -1, so an option with empty text can't be found this way. The default
        /// comparison is StringComparison.CurrentCulture, the enum's zero value.
        /// </summary>
        public static int FindOptionByText(
            this IMgDropdown dropdown, string text, StringComparison strcmp = default(StringComparison))
        {
            if (String.IsNullOrEmpty(text))
            {
                return -1;
            }

            for (int i = 0; i < dropdown.Options.Count; i++)
            {
                if (String.Equals(dropdown.Options[i].Text, text, strcmp))
                {
                    return i;
                }
            }
            return -1;
        }

        public static int FindOptionByTag(this IMgDropdown dropdown, object tag)
        {
            if (tag == null)
            {
                return -1;
            }

            // Boxed value types are compared with object.Equals because == on object compares
            // references, and two boxes of the same value, such as 3 and 3, are separate
            // references. Reference-type tags must be the very same instance.
            bool tagIsValueType = tag.GetType().IsValueType;

            for (int i = 0; i < dropdown.Options.Count; i++)
            {
                var option = dropdown.Options[i];
                if (tagIsValueType)
                {
                    if (object.Equals(option.Tag, tag))
                    {
                        return i;
                    }
                }
                else if (option.Tag == tag)
                {
                    return i;
                }
            }

            return -1;
        }

        public static int SelectOptionByText(
            this IMgDropdown dropdown, string text, StringComparison strcmp = default(StringComparison))
        {
            int index = dropdown.FindOptionByText(text, strcmp);

            if (index >= 0)
            {
                dropdown.Value = index;
                return index;
            }

            throw new ArgumentOutOfRangeException("text = '{0}'".Fmt(text));
        }

        public static int SelectOptionByTag(
            this IMgDropdown dropdown, object tag, bool assert = true)
        {
            // A null tag clears the selection instead of searching, and the returned value is read
            // back from the dropdown after the write.
            if (tag == null)
            {
                dropdown.Value = -1;
                return dropdown.Value;
            }

            int index = dropdown.FindOptionByTag(tag);

            if (index >= 0)
            {
                dropdown.Value = index;
                return dropdown.Value;
            }

            // With assert false, a missing tag falls through and clears the selection to -1
            // instead of throwing.
            if (assert)
            {
                throw new ArgumentOutOfRangeException(
                    "{0} ({1}) = {2}".Fmt(
                        "tag", tag.GetType().Name, tag));
            }

            dropdown.Value = -1;
            return dropdown.Value;
        }

        public static int SelectOptionByPredicate(
            this IMgDropdown dropdown, Func<MgOptionData, bool> predicate)
        {
            // The first matching option is selected through SelectedOption, and the index returned
            // is whatever Value the dropdown reports afterwards.
            var option = dropdown.Options.FirstOrDefault(predicate);
            if (option != null)
            {
                dropdown.SelectedOption = option;
                return dropdown.Value;
            }

            dropdown.Value = -1;
            return dropdown.Value;
        }

        // Move to the next option in the list
        // Has no affect if there are 0 or 1 options
        // Goes to 0 if we cross the length boundary
        public static void SelectNext(this IMgDropdown dropdown)
        {
            if (dropdown.Options.Count > 1)
            {
                // With 3 options, Value 2 gives 3, which wraps to 0, and Value -1 (no selection)
                // gives 0.
                int newIndex = dropdown.Value + 1;
                if (newIndex >= dropdown.Options.Count)
                {
                    newIndex = 0;
                }
                else
                {
                    newIndex = Mathf.Clamp(newIndex, 0, dropdown.Options.Count - 1);
                }

                dropdown.Value = newIndex;
            }
        }

        // Move to the previous option in the list
        // Has no affect if there are 0 or 1 options
        // Goes to the end if we cross the length boundary
        public static void SelectPrevious(this IMgDropdown dropdown)
        {
            if (dropdown.Options.Count > 1)
            {
                // With 3 options, Value 0 and Value -1 both go below zero and wrap to index 2.
                int newIndex = dropdown.Value - 1;
                if (newIndex < 0)
                {
                    newIndex = dropdown.Options.Count - 1;
                }
                else
                {
                    newIndex = Mathf.Clamp(newIndex, 0, dropdown.Options.Count - 1);
                }
                dropdown.Value = newIndex;
            }
        }

        // Note: Display Names will be derived from enum value names
        // eg. ChunkFace.TopLeft will be displayed as "Top Left"
        // you can return custom display names by passing in a
        // getDisplayNameFunc parameter
        public static void SetOptionsFromEnum<TEnum>(
            this IMgDropdown dropdown,
            IEnumerable<TEnum> enumValues = null,
            Func<TEnum, string> getDisplayNameFunc = null)
        {
            // Existing options are cleared first, so the dropdown ends up holding only the enum
            // entries.
            dropdown.ClearOptions();
            dropdown.AddOptionsFromEnum(enumValues, getDisplayNameFunc);
        }

        public static void AddOptionsFromEnum<TEnum>(
            this IMgDropdown dropdown,
            IEnumerable<TEnum> enumValues = null,
            Func<TEnum, string> getDisplayNameFunc = null)
        {
            if (enumValues == null)
            {
                // Without an explicit list, every value declared on TEnum is added.
                enumValues = System.Enum.GetValues(typeof(TEnum)).Cast<TEnum>();
            }

            if (getDisplayNameFunc == null)
            {
                getDisplayNameFunc = (TEnum enumValue) =>
                    {
                        return enumValue.ToString().PrettifyId();
                    };
            }

            // Each option stores the enum value itself as its tag, so SelectOptionByTag can later
            // match it through object.Equals. The middle constructor argument is passed as null.
            var options = enumValues.Select(
                enumValue =>
                new MgOptionData(
                        getDisplayNameFunc(enumValue), null, enumValue))
                .ToList();

            dropdown.AddOptions(options);
        }
    }
}
