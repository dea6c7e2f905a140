/*
 * Fills a download-languages panel with one row per language and keeps each row, the select-all
 * toggle and the partial-support disclaimer in step with the languages' reactive State. User input
 * from the row toggles, delete buttons and select-all only writes LanguageModel.State. A row's UI
 * follows through State and IsInteractable subscriptions made in OnViewAttached once that row's
 * view attaches. Each state change restyles its row and then re-derives the panel-wide UI and
 * re-sorts. The select-all subscription lives as long as the owner passed to Bind, while row
 * subscriptions are dropped with the row's view disposables.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class DownloadLanguagesPanelBinder : IDownloadLanguagesPanelBinder
    {
        /// <summary>
        /// Reused by SortLanguageRowComparison for the final tie-break on display name.
        /// </summary>
        private readonly NaturalOrderStringComparer _naturalOrderComparer;

        public DownloadLanguagesPanelBinder()
        {
            _naturalOrderComparer = new NaturalOrderStringComparer();
        }

        public DownloadLanguagesPanelBinding Bind(
            DownloadLanguagesPanelView view, IReadOnlyList<LanguageModel> languages, IDisposableCollector owner,
            SelectionMode selectionMode = SelectionMode.Multiple, string title = null, bool canBeDismissed = true, 
            bool showBackground = true)
        {
            // A null list is treated as empty, and ToList copies it, so the rows and every handler
            // below share one list fixed at bind time.
            var allLanguages = (languages ?? new List<LanguageModel>()).ToList();

            view.SelectAllToggle.Events.ControlPress.Subscribe(() =>
            {
                this.OnSelectAllClicked(view, allLanguages);
            }).AddTo(owner);

            // The press handler sets IsOn itself in OnSelectAllClicked, so the toggle must not
            // also flip on click.
            view.SelectAllToggle.ToggleOnClick = false;
            view.LanguagesList.SortFunction = this.SortLanguageRowComparison;

            // Existing rows are removed first, so the list holds exactly the languages passed
            // here.
            view.LanguagesList.ClearRows();

            bool hasOfflineLanguages = false;

            foreach (var language in allLanguages)
            {
                var rowModel = view.LanguagesList.AddRow(language);

                // Row UI setup waits until a view is attached to the row, and the subscription is
                // tied to the row model.
                rowModel.ViewAttachedStream.Subscribe((model) =>
                {
                    this.OnViewAttached(model, view, allLanguages, selectionMode);
                }).AddTo(rowModel);

                // Read once at bind time and handed to the binding; later state changes do not
                // update it.
                if (language.IsDownloaded)
                {
                    hasOfflineLanguages = true;
                }
            }

            // Sets the disclaimer and select-all state for the initial states and marks the list
            // for sorting.
            RefreshSelectionUi(view, allLanguages, selectionMode);

            return new DownloadLanguagesPanelBinding(view, selectionMode, title, canBeDismissed, showBackground, hasOfflineLanguages);
        }

        private void RefreshSelectionUi(
            DownloadLanguagesPanelView view, List<LanguageModel> allLanguages, SelectionMode selectionMode)
        {
            TogglePartialLanguageDisclaimer(view, allLanguages);
            SetSelectAllToggleState(view, allLanguages, selectionMode);
            view.LanguagesList.MarkSortDirty();
        }

        private void TogglePartialLanguageDisclaimer(DownloadLanguagesPanelView view, List<LanguageModel> allLanguages)
        {
            // Shown when any partially supported language is selected or downloaded. For example,
            // one Partial language in state None plus a Full language in state Selected keeps it
            // hidden.
            var show = allLanguages.Any(x => (x.IsSelected || x.IsDownloaded) && x.IsPartiallySupported);
            view.PartialLanguageDisclaimer.gameObject.SetActive(show);
        }

        private void SetSelectAllToggleState(
            DownloadLanguagesPanelView view, List<LanguageModel> allLanguages, SelectionMode selectionMode)
        {
            // Select-all only reflects state in Multiple mode; in other modes it is left as it is.
            if (selectionMode != SelectionMode.Multiple)
            {
                return;
            }

            // On when every language is selected or downloaded. An empty list also turns it on,
            // since All is true for no elements.
            view.SelectAllToggle.SetIsOnWithoutNotify(allLanguages.All(x => x.IsSelected || x.IsDownloaded));
        }

        private void SetRowAppearance(
            LanguageRowView rowView, ModelLocalState state, SelectionMode selectionMode)
        {
            // Downloaded rows hide the toggle and show a delete button unless the mode is None.
            // Other rows show the toggle, which is on only in Selected.
            var isDownloaded = state == ModelLocalState.Downloaded;
            var showRemoveLanguageButton = isDownloaded && 
                selectionMode != SelectionMode.None;
            var showToggle = !isDownloaded;

            rowView.DeleteLanguageButton.gameObject.SetActive(showRemoveLanguageButton);
            rowView.Toggle.gameObject.SetActive(showToggle);
            rowView.Toggle.IsOn = (state == ModelLocalState.Selected);
        }

        private void OnLanguageRowToggleChanged(
            LanguageModel languageModel,
            List<LanguageModel> allLanguages, SelectionMode selectionMode)
        {
            // Presses on non-interactable languages are ignored; this guard also covers presses
            // that reach here while the toggle is disabled.
            if (!languageModel.IsInteractable.Value)
            {
                return;
            }

            if (selectionMode == SelectionMode.None)
            {
                return;
            }

            // The press inverts the current selection, so Selected becomes None and anything else
            // becomes Selected.
            var setIsSelected = !languageModel.IsSelected;

            if (selectionMode == SelectionMode.Single)
            {
                if (!setIsSelected)
                {
                    // If single selection mode, always keep an active selection
                    return;
                }

                // Selecting in Single mode resets every other language to None, so at most one
                // stays Selected.
                foreach (var otherLanguage in allLanguages)
                {
                    if (otherLanguage != languageModel)
                    {
                        otherLanguage.State.Value = ModelLocalState.None;
                    }
                }
            }

            // Each attached row's State subscription then restyles that row and refreshes the
            // panel.
            languageModel.State.Value = setIsSelected ? ModelLocalState.Selected : ModelLocalState.None;
        }

        private void OnLanguageRowDeleteClicked(LanguageModel languageModel)
        {
            if (!languageModel.IsInteractable.Value)
            {
                return;
            }

            // The row goes back to an unselected toggle with no delete button.
            languageModel.State.Value = ModelLocalState.None;
        }

        private void OnLanguageStateChanged(
            LanguageRowView rowView, ModelLocalState state, DownloadLanguagesPanelView view, 
            List<LanguageModel> allLanguages, SelectionMode selectionMode)
        {
            if (!rowView)
            {
                // Sometimes we get a null view here
                return;
            }

            // The row is restyled first, then the panel-wide UI is re-derived, because one row's
            // state can change the disclaimer, select-all and sort order.
            SetRowAppearance(rowView, state, selectionMode);
            RefreshSelectionUi(view, allLanguages, selectionMode);
        }

        private void OnLanguageInteractableChanged(LanguageRowView rowView, bool isInteractable)
        {
            if (!rowView)
            {
                // Sometimes we get a null view here
                return;
            }

            // Only the toggle is disabled; the delete button relies on the model check in
            // OnLanguageRowDeleteClicked.
            rowView.Toggle.interactable = isInteractable;
        }

        private void OnViewAttached(
            IMgListRowModel rowModel, DownloadLanguagesPanelView view, 
            List<LanguageModel> allLanguages, SelectionMode selectionMode)
        {
            // The model is read back from the row's tags rather than captured, so this handler
            // works for whichever row attached.
            var languageModel = rowModel.Tags.GetTag<LanguageModel>();
            var rowView = rowModel.View.Root.GetComponent<LanguageRowView>();

            rowView.LanguageName.SetTextWithEllipsis(languageModel.DisplayName);
            // Toggle visuals are driven only by SetRowAppearance from the model state.
            rowView.Toggle.ToggleOnClick = false;

            this.SetRowAppearance(rowView, languageModel.State.Value, selectionMode);

            // Unknown gives an empty string, so a preferred Unknown language shows " (Preferred)"
            // with a leading space.
            var supportLevelText = GetSupportLevelText(languageModel.SupportLevel);

            if (languageModel.Preferred)
            {
                supportLevelText += " (Preferred)";
            }

            rowView.SupportLevelText.SetTextWithEllipsis(supportLevelText);

            // These subscriptions go to the view's disposables, so they end when this view
            // detaches and are remade on the next attach.
            rowView.Toggle.Events.ControlPress.Subscribe(() =>
            {
                this.OnLanguageRowToggleChanged(languageModel, allLanguages, selectionMode);
            }).AddTo(rowModel.ViewDisposables);

            rowView.DeleteLanguageButton.Events.ControlPress.Subscribe(() =>
            {
                this.OnLanguageRowDeleteClicked(languageModel);
            }).AddTo(rowModel.ViewDisposables);

            // A UniRx ReactiveProperty pushes its current value to a new subscriber, so this also
            // runs OnLanguageStateChanged once at attach time.
            languageModel.State.DistinctUntilChanged().Subscribe((state) =>
            {
                this.OnLanguageStateChanged(rowView, state, view, allLanguages, selectionMode);
            }).AddTo(rowModel.ViewDisposables);

            languageModel.IsInteractable.DistinctUntilChanged().Subscribe((isInteractable) =>
            {
                this.OnLanguageInteractableChanged(rowView, isInteractable);
            }).AddTo(rowModel.ViewDisposables);
        }

        /// <summary>
        /// Bools compare false before true, and the comparisons are reversed (b against a), so
        /// downloaded rows come first, then preferred rows, then names in the comparer's natural
        /// order. For example, a downloaded row sorts above a preferred one that is not downloaded.
        /// </summary>
        private int SortLanguageRowComparison(IMgListRowModel a, IMgListRowModel b)
        {
            var modelA = a.Tags.GetTag<LanguageModel>();
            var modelB = b.Tags.GetTag<LanguageModel>();
            var result = modelB.IsDownloaded.CompareTo(modelA.IsDownloaded);

            if (result != 0)
            {
                return result;
            }

            result = modelB.Preferred.CompareTo(modelA.Preferred);

            if (result != 0)
            {
                return result;
            }

            return _naturalOrderComparer.Compare(modelA.DisplayName, modelB.DisplayName);
        }

        private void OnSelectAllClicked(DownloadLanguagesPanelView view, List<LanguageModel> allLanguages)
        {
            // The toggle is flipped from its displayed value, not from the languages, and then
            // pushed to every language that is not downloaded. Each State change refreshes the
            // panel again through the row subscriptions.
            var toggleOn = !view.SelectAllToggle.IsOn;
            view.SelectAllToggle.IsOn = toggleOn;

            foreach (var language in allLanguages)
            {
                // Downloaded languages keep their state, so select-all never clears a download.
                if (language.IsDownloaded)
                {
                    continue;
                }

                language.State.Value = toggleOn ? ModelLocalState.Selected : ModelLocalState.None; 
            }
        }

        /// <summary>
        /// Any level other than Full or Partial, such as Unknown, yields an empty label.
        /// </summary>
        private string GetSupportLevelText(LanguageSupportLevel supportLevel)
        {
            switch (supportLevel)
            {
                case LanguageSupportLevel.Full:
                {
                    return "Full Support";
                }
                case LanguageSupportLevel.Partial:
                {
                    return "Partial Support";
                }
                default:
                {
                    return string.Empty;
                }
            }
        }
    }
}
