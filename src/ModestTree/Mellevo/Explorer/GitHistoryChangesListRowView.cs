/*
 * Only declares references for a changed-file row inside a history entry; the row has no logic, so
 * code outside it fills them.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// One changed file inside a history entry.
    /// </summary>
    public class GitHistoryChangesListRowView : UiView
    {
        public MgControl Root;
        public MgText ChangeText;
        public MgImage ChangeTypeImage;

        /// <summary>
        /// Serialized sprite slots set in the inspector; nothing in this class assigns them to
        /// ChangeTypeImage.
        /// </summary>
        public Sprite EditTypeSprite;
        public Sprite AddTypeSprite;
        public Sprite DeleteTypeSprite;
    }
}
