/*
 * Declares the binder that fills a download-languages panel from language models, with selection
 * mode, title, dismissal and background options defaulted.
 */
using System.Collections.Generic;

namespace ModestTree.Mellevo.Explorer
{
    public interface IDownloadLanguagesPanelBinder
    {
        DownloadLanguagesPanelBinding Bind(
            DownloadLanguagesPanelView view, IReadOnlyList<LanguageModel> languages, IDisposableCollector owner,
            SelectionMode selectionMode = SelectionMode.Multiple, string title = null, bool canBeDismissed = true, 
            bool showBackground = true);
    }
}
