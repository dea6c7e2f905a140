/*
 * References one row of a changes list, which carries two panels, a change row and a commit row.
 * Each panel has its own image, text and relative time, and the row also has a selection toggle
 * and a discard button.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    // A changed file
    public class GitChangesListRowView : UiView
    {
        public MgToggle SelectedToggle;

        public MgControl ChangeRowPanel;

        public MgImage ChangeTypeImage;
        public MgText ChangeText;
        public MgText RelativeTimeText;
        public MgButton DiscardButton;
        
        public MgControl CommitRowPanel;
        public MgImage CommitImage;
        public MgText CommitText;
        public MgText CommitRelativeTimeText;

        public Sprite EditTypeSprite;
        public Sprite AddTypeSprite;
        public Sprite DeleteTypeSprite;
    }
}
