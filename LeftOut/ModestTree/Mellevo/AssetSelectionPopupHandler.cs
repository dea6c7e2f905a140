/*
 * Creates a new popup from the injected factory on each call, chooses which of its two lists is
 * visible, and shows it. The popup is returned so the caller can add rows and subscribe to its
 * ResultStream.
 */
using Zenject;

namespace ModestTree.Mellevo
{
    public class AssetSelectionPopupHandler
    {
        private AssetSelectionPopup.Factory _popupFactory;

        public AssetSelectionPopupHandler(AssetSelectionPopup.Factory popupFactory)
        {
            _popupFactory = popupFactory;
        }

        public AssetSelectionPopup ShowTreeListSelectionPopup()
        {
            var popup = _popupFactory.Create();
            popup.ShowTreeList();
            popup.Show();

            return popup;
        }

        public AssetSelectionPopup ShowListSelectionPopup()
        {
            var popup = _popupFactory.Create();
            popup.ShowList();
            popup.Show();

            return popup;
        }
    }
}
