/*
 * Holds the UI references and styling assets for one row of a project list that shows two projects
 * side by side. Each slot has a project button, a name and its panel, a date, an author, status
 * and expand buttons with their images, and a selection outline. Controls are matched to the
 * prefab by UiTag names. The sprites, color blocks and colors are plain fields that code styling
 * the row can use for selection, disabled state, sync or download status, and expansion.
 */
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Unity;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.UI;

namespace ModestTree.Mellevo.Explorer
{
    public class ProjectRowView : UiView
    {
        [UiTagRoot]
        public MgControl RootPanel;

        [UiTag("Project1")]
        public MgButton Project1;

        /// <summary>
        /// The first slot's name label uses the tag txt_label with no number, while the second uses
        /// txt_label2; renaming either object in the prefab breaks the match.
        /// </summary>
        [UiTag("txt_label")]
        public MgText ProjectName1;

        [UiTag("TitlePanel1")]
        public MgControl ProjectNamePanel1;
        
        [UiTag("Date1")]
        public MgText LastModifiedDate1;

        [UiTag("Author1")]
        public MgText ProjectAuthor1;

        [UiTag("StatusButton1")]
        public MgButton StatusButton1;

        [UiTag("StatusImage1")]
        public MgImage StatusImage1;

        [UiTag("ExpandButton1")]
        public MgButton ExpandButton1;

        [UiTag("ExpandImage1")]
        public MgImage ExpandImage1;

        [UiTag("Outline1")]
        public MgImage SelectedBorder1;

        [UiTag("Project2")]
        public MgButton Project2;

        [UiTag("txt_label2")]
        public MgText ProjectName2;

        [UiTag("TitlePanel2")]
        public MgControl ProjectNamePanel2;

        [UiTag("Date2")]
        public MgText LastModifiedDate2;

        [UiTag("Author2")]
        public MgText ProjectAuthor2;

        [UiTag("StatusButton2")]
        public MgButton StatusButton2;

        [UiTag("StatusImage2")]
        public MgImage StatusImage2;

        [UiTag("ExpandButton2")]
        public MgButton ExpandButton2;

        [UiTag("ExpandImage2")]
        public MgImage ExpandImage2;

        [UiTag("Outline2")]
        public MgImage SelectedBorder2;

        public Sprite SyncIcon;
        public Sprite DownloadIcon;

        public Sprite ExpandedIcon;
        public Sprite CollapsedIcon;

        public MgColorBlock UnselectedColors;
        public MgColorBlock SelectedColors;
        public MgColorBlock DisabledColors;

        public Color UnselectedPrimaryColor;
        public Color SelectedPrimaryColor;

        public Color UnselectedSecondaryColor;
        public Color SelectedSecondaryColor;

        public Color DisabledColor;
    }
}
