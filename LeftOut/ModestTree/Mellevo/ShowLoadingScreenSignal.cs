/*
 * Signal carrying a single show-or-hide flag. The two static instances let callers fire either
 * case without building a new signal.
 */
using Zenject;

namespace ModestTree.Mellevo
{
    public class ShowLoadingScreenSignal
    {
        public ShowLoadingScreenSignal(bool show)
        {
            Show = show;
        }

        public bool Show
        {
            get;
            private set;
        }

        public static readonly ShowLoadingScreenSignal ShowLoading = new ShowLoadingScreenSignal(true);
        public static readonly ShowLoadingScreenSignal HideLoading = new ShowLoadingScreenSignal(false);
    }
}
