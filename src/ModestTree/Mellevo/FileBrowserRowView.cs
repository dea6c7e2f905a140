/*
 * Holds a file browser row's widgets: root button, label, and file and folder icons.
 */
using ModestTree.Util;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo
{
    public class FileBrowserRowView : UiView
    {
        [UiTagRoot]
        public MgButton Button;

        [UiTag("txt_Label")]
        public MgText Label;

        [UiTag("img_FileIcon")]
        public MgImage FileIcon;

        [UiTag("img_FolderIcon")]
        public MgImage FolderIcon;

        /// <summary>
        /// Unlike the fields above, these color blocks carry no tag attribute.
        /// </summary>
        public MgColorBlock SelectedColors;
        public MgColorBlock UnselectedColors;
    }
}
