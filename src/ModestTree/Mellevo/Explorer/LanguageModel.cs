/*
 * Holds one language's fixed data plus reactive State and IsInteractable values that the panel
 * binder observes. The selection and download flags are derived from State.
 */
using ModestTree;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class LanguageModel : DisposableCollectorBase
    {
        public string Code;
        public string DisplayName;
        public LanguageSupportLevel SupportLevel;
        public bool Preferred;

        public ReactiveProperty<ModelLocalState> State = new ReactiveProperty<ModelLocalState>();
        public ReactiveProperty<bool> IsInteractable = new ReactiveProperty<bool>();

        public bool IsSelected => this.State.Value == ModelLocalState.Selected;
        /// <summary>
        /// CurrentUpToDate has the same value as Downloaded, so it also counts as downloaded here.
        /// </summary>
        public bool IsDownloaded => this.State.Value == ModelLocalState.Downloaded;

        public bool IsPartiallySupported => this.SupportLevel == LanguageSupportLevel.Partial;

        public static LanguageModel Create(
            string code, string displayName, LanguageSupportLevel supportLevel, bool preferred, bool projectDefault)
        {
            var model = new LanguageModel()
            {
                Code = code,
                DisplayName = displayName,
                SupportLevel = supportLevel
            };

            model.IsInteractable.Value = true;

            model.Preferred = preferred;
            // A new model starts interactable and Selected when preferred or the project default,
            // otherwise None. Create never sets Downloaded.
            model.State.Value = model.Preferred || projectDefault ? ModelLocalState.Selected : ModelLocalState.None;

            return model;
        }
    }
}
