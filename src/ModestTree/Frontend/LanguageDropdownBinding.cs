/*
 * Holds the two results of binding a language dropdown: whether any languages exist, and a
 * read-only reactive selected language name.
 */
using ModestTree.Dalrelor;
using UniRx;
using Zenject;

namespace ModestTree.Frontend
{
    public class LanguageDropdownBinding
    {
        public bool HasLanguages { get; }
        public IReadOnlyReactiveProperty<string> SelectedLanguage { get; }

        public LanguageDropdownBinding(bool hasLanguages, IReadOnlyReactiveProperty<string> selectedLanguage)
        {
            HasLanguages = hasLanguages;
            SelectedLanguage = selectedLanguage;
        }
    }
}
