
/*
 * Creates asset selection popups through an injected factory, sets each to a tree or flat list
 * view, shows it, and returns it to the caller.
 */
namespace ModestTree.Mellevo
{
    public class AssetSelectionPopupHandler
    {
        AssetSelectionPopup.Factory _popupFactory;

        public AssetSelectionPopupHandler(
            AssetSelectionPopup.Factory popupFactory)
        {
            _popupFactory = popupFactory;
        }

        public AssetSelectionPopup ShowTreeListSelectionPopup(
            bool multiSelect = false)
        {
            var popup = _popupFactory.Create(multiSelect);
            // The view mode is set before the popup is shown.
            popup.ShowTreeList();
            popup.Show();
            return popup;
        }

        public AssetSelectionPopup ShowListSelectionPopup()
        {
            // List popups are always created with multi-select off.
            var popup = _popupFactory.Create(false);
            popup.ShowList();
            popup.Show();
            return popup;
        }
    }
}
