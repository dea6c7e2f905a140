/*
 * Models one task queue row whose root is a button, with project and status texts, a progress
 * panel with slider and text, and a cancel button.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class TasksQueueListRowView : UiView
    {
        public MgButton Root;
        public MgText ProjectNameText;
        public MgText StatusText;

        public MgControl ProgressPanel;
        public MgSlider ProgressBarSlider;
        public MgText ProgressText;

        public MgButton CancelButton;
        
        /// <summary>
        /// Nothing here chooses among these three colors.
        /// </summary>
        public Color ProjectTitleColor;
        public Color StatusColor;
        public Color FailedColor;
    }
}
