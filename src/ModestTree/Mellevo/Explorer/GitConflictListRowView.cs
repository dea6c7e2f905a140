/*
 * Describes one conflict row: selection checkbox, file and status texts, local and remote sizes
 * and remote date.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class GitConflictListRowView : UiView
    {
        public MgImage Background;
        public MgToggle SelectionCheckbox;
        public MgText ConflictFileText;
        public MgText StatusText;

        public MgText LocalSizeText;
        public MgText RemoteSizeText;
        public MgText RemoteDateText;

        /// <summary>
        /// Nothing here alternates these two row colors.
        /// </summary>
        public Color RowColor1;
        public Color RowColor2;
    }
}
