/*
 * Defines one workspace row: its name text, a nested projects list, and a toggle for selecting the
 * whole workspace.
 */
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Internal;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectsWorkspaceListRowView : UiView
    {
        public MgList ProjectsList;
        public MgText WorkspaceNameText;
        public MgToggle SelectAllWorkspaceToggle;
    }
}
