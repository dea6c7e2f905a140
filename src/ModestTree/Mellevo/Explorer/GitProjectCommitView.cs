/*
 * Only declares the commit popup's references; the view never switches between CommitPanel and
 * PipelineProgressPanel itself, so the code driving it must show one and hide the other.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Commit popup; CommitPanel and PipelineProgressPanel are its two views.
    /// </summary>
    public class GitProjectCommitView : UiView
    {
        public MgControl Root;
        public MgControl CommitPanel;
        public MgControl PipelineProgressPanel;

        /// <summary>
        /// These fields only display data and take input; the class neither fills ChangesList nor
        /// reads the message field.
        /// </summary>
        public MgText ProjectNameText;
        public MgList ChangesList;
        public MgInputField CommitMessageInputField;
        public MgButton CommitButton;
        public MgButton CancelButton;
    }
}
