/*
 * Backs the form for creating an unlinked project: name and description inputs, and a thumbnail
 * picker with preview image, clear button and loading text. The create button's label is its own
 * text field, apart from the button.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectCreateNewUnlinkedView : UiView
    {
        public MgControl Root;
        public MgText TitleText;
        public MgInputField NameInputField;
        public MgInputField DescriptionInputField;
        public MgControl PreviewPanel;
        public MgButton ThumbnailSelectionPanel;
        public MgImage PreviewImage;
        public MgButton ClearPreviewButton;
        public MgText ImageLoadingText;
        public MgButton CreateButton;
        public MgText CreateButtonText;
        public MgButton CancelButton;
    }
}
