/*
 * Fills a dropdown with the non-null language entries, picks its first selection from a preferred
 * language name, and returns a binding whose reactive property carries the chosen language's Name.
 * Bind rebuilds the options with each entry's Name stored as the option tag. It also builds a
 * display-name lookup that the row and caption callbacks use to show support-level text. Selection
 * changes reach the property only through UpdateSelectedLanguage, which takes a forced first write
 * or user-made changes and does nothing while the dropdown is not interactable. The property and
 * the stream subscription are attached to the caller's owner for disposal.
 */
using System;
using ModestTree.Util;
using System.Collections.Generic;
using UnityEngine;
using ModestTree.Dalrelor;
using UniRx;
using System.Linq;

namespace ModestTree.Frontend
{
    public class LanguageDropdownBinder : ILanguageDropdownBinder
    {
        public LanguageDropdownBinding Bind(IMgDropdown languageDropdown,
            IReadOnlyList<LanguageEntry> languageEntries, string preferredLanguageName, IDisposableCollector owner)
        {
            // Only the names of non-null entries go to the helper; a null list becomes a null
            // argument through the null-conditional, not an empty list.
            var languageResolved = LanguageHelper.TryGetPreferredLanguageOrFallback(languageEntries?.Where(x => x != null).Select(x => x.Name).ToList(),
                preferredLanguageName);

            var newlanguageEntries = languageEntries ?? new List<LanguageEntry>();
            var entries = newlanguageEntries.Where(x => x != null).ToList();

            // Keyed by DisplayName because the row and caption callbacks only have the shown text
            // to look up by; ToDictionary throws if two entries share a display name.
            var languageByDisplayName = entries.ToDictionary(x => x.DisplayName, x => x);

            ReactiveProperty<string> selectedLanguage = new ReactiveProperty<string>();
            selectedLanguage.AddTo(owner);

            languageDropdown.ClearOptions();

            // Example: with entries en, fr, de and a resolved name of fr, the loop leaves 1; if
            // several entries carry the resolved name, the last one wins because later matches
            // overwrite.
            var defaultOption = -1;
            for (int i = 0; i < entries.Count; ++i)
            {
                var entry = entries[i];
                languageDropdown.AddOption(entry.DisplayName, entry.DisplayName, null, entry.Name);

                if (entry.Name.Equals(languageResolved))
                {
                    defaultOption = i;
                }
            }

            if (defaultOption == -1)
            {
                // No match falls back to the first row, and an empty list keeps -1 so nothing is
                // selected.
                defaultOption = entries.Count > 0 ? 0 : -1;
            }

            languageDropdown.SetRowPostUpdateAction((rowView, selected) => OnLanguageDropdownRowUpdated(rowView, selected, languageByDisplayName));
            languageDropdown.SetCaptionPostUpdateAction((captionView) => OnLanguageDropdownCaptionUpdated(captionView, languageByDisplayName));

            languageDropdown.SelectedItemChangeStream.Subscribe((args) =>
            {
                // Not forced, so a change reaches the property only when the dropdown reports it
                // as user-modified.
                UpdateSelectedLanguage(languageDropdown, selectedLanguage, false, args.UserModified);

            }).AddTo(owner);

            // Call once now to initialize the selected language
            languageDropdown.Value = defaultOption;
            // Forced, because setting Value above is not a user change and would not otherwise
            // write the first language into the property.
            UpdateSelectedLanguage(languageDropdown, selectedLanguage, true, false);

            // HasLanguages is false for a null list or one holding only nulls; the caller uses it
            // to hide the dropdown.
            return new LanguageDropdownBinding(entries.Count > 0, selectedLanguage);
        }

        void UpdateSelectedLanguage(
            IMgDropdown languageDropdown, ReactiveProperty<string> selectedLanguage,
            bool forceChange, bool userModified)
        {
            if (!languageDropdown.interactable)
            {
                // For example, when settings tool is connected to a remote headset, there will be 
                // no available languages to choose from in the dropdown and it will be disabled.
                // In that case we don't want to start changing the language to some random value
                // that happens to be at the default selected index
                return;
            }

            if (forceChange || userModified)
            {
                // The tag is the entry's Name, not its display text; no selection or a non-string
                // tag leaves null in the property.
                var selectedLanguageName = languageDropdown.SelectedOption?.Tag as string;
                if (selectedLanguageName != null)
                {
                    selectedLanguage.Value = selectedLanguageName;
                }
                else
                {
                    selectedLanguage.Value = null;
                }
            }
        }

        void OnLanguageDropdownCaptionUpdated(
            MgDropdownCaptionView captionView, Dictionary<string, LanguageEntry> languageByDisplayName)
        {
            // Only the language caption view has a support-level text; any other caption view is
            // left as it is.
            var view = captionView as LanguageDropdownCaptionView;

            if (view == null)
            {
                return;
            }

            LanguageEntry entry;
            // A caption whose text matches no display name, such as an empty one, keeps its
            // current support-level text.
            if (!languageByDisplayName.TryGetValue(view.CaptionText.Text, out entry))
            {
                return;
            }

            view.SupportLevelText.Text = entry.GetSupportLevelText();
        }

        void OnLanguageDropdownRowUpdated(MgListRowView rowView, bool _, Dictionary<string, LanguageEntry> languageByDisplayName)
        {
            // The row's parts by their ids: the dropdown writes the language's name into its text.
            LanguageEntry entry;
            if (!languageByDisplayName.TryGetValue(rowView.GetItem<IMgText>("text").Text, out entry))
            {
                return;
            }

            // The item id is the literal "SupportLevelText" produced by nameof; the selected flag
            // is ignored, so selected and unselected rows show the same text.
            rowView.GetItem<IMgText>(nameof(LanguageDropdownRowView.SupportLevelText)).Text = entry.GetSupportLevelText();
        }
    }
}
