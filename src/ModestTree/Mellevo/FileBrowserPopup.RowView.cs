/*
 * Names the parts of a list row that a controller needs: the root button, the selected colour set,
 * the label and the two icons. Each is filled by tag when the row's registry populates this
 * object.
 */
using UnityEngine;
using ModestTree.Util;
using ModestTree.DorriZa;
using Zenject;
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo
{
    public partial class FileBrowserPopup
    {
        public class RowView
        {
            [UiTagRegistry]
            public UiObjectRegistry Registry { get; private set; }

            [UiTagRoot]
            public MgButton Button { get; private set; }

            [UiTag("clrs_selectedcolors")]
            public MgColorBlock SelectedColors { get; private set; }

            [UiTag("txt_Label")]
            public MgText Label { get; private set; }

            [UiTag("img_FileIcon")]
            public MgImage FileIcon { get; private set; }

            [UiTag("img_FolderIcon")]
            public MgImage FolderIcon { get; private set; }
        }
    }
}
