/*
 * Payload asking for the loading screen to be shown or hidden. ShowLoading and HideLoading are
 * reusable instances for the two cases.
 */
namespace ModestTree.Common
{
    public class ShowLoadingScreenSignal
    {
        public static readonly ShowLoadingScreenSignal ShowLoading = new ShowLoadingScreenSignal(true);

        public static readonly ShowLoadingScreenSignal HideLoading = new ShowLoadingScreenSignal(false);

        public ShowLoadingScreenSignal(bool show)
        {
            this.Show = show;
        }

        public bool Show { get; private set; }
    }
}
