/*
 * Offers a linked or unlinked copy, with title, description and linked-button label texts, plus a
 * cancel button.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitProjectCopyTypeView : UiView
    {
        public MgControl Root;
        public MgText LinkedButtonText;
        public MgText TitleText;
        public MgText DescriptionText;

        public MgButton LinkedButton;
        public MgButton UnlinkedButton;
        
        public MgButton CancelButton;
    }
}
