/*
 * Declares a binder that connects a dropdown to language entries, given a preferred language name
 * and an IDisposableCollector owner.
 */
using System.Collections.Generic;
using ModestTree.Mellevo.Explorer;
using ModestTree.Dalrelor;

namespace ModestTree.Frontend
{
    public interface ILanguageDropdownBinder
    {
        LanguageDropdownBinding Bind(
            IMgDropdown languageDropdown, IReadOnlyList<LanguageEntry> languageEntries, 
            string preferredLanguageName, IDisposableCollector owner);
    }
}
