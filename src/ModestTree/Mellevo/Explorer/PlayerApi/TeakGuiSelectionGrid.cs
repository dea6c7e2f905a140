using UnityEngine;

namespace ModestTree.Mellevo.Explorer.PlayerApi
{
    /// <summary>
    /// GUI element, that works similar to the <see cref="TeakGuiToolbar">Toolbar</see> element but placing elements in a Grid. 
    /// </summary> 
    /// <example>
    /// <code>
    /// int selectionGrid = 0;
    /// string[] selectionStrings = new string[] {"Grid 1", "Grid 2", "Grid 3", "Grid 4"};
    /// 
    /// // viewRectangle defines the surface area of the grid in pixels
    /// GuiRect viewRectangle = new GuiRect(0.0f , 0.0f, guiCamera._screenWidth / 2, guiCamera._screenHeight / 2);
    /// GuiRect viewRectangle = new GuiRect(0.0f , 0.0f, 300, 200);
    /// 
    /// void OnGUI() 
    /// {
    /// 	selectionGrid = GUI.SelectionGrid (viewRectangle, selectionGrid, selectionStrings, 2);
    /// }
    /// </code>
    /// </example>
    public class TeakGuiSelectionGrid : TeakGuiToolbar
    {
        /// <summary>
        /// Number of cells per row passed to the grid.
        /// </summary>
        public int HorizontalCount { get; set; }

        [TeakIgnore]
        public override void Render()
        {
            var lastSelected = SelectedIndex;

            // Contents win over Images, and Images over Texts; with none of them nothing draws and
            // the selection stays.
            if (Contents != null && Contents.Length > 0)
            {
                SelectedIndex = GUI.SelectionGrid(Rect, SelectedIndex, Contents, HorizontalCount);
            }
            else if (Images != null && Images.Length > 0)
            {
                SelectedIndex = GUI.SelectionGrid(Rect, SelectedIndex, Images, HorizontalCount);
            }
            else if (Texts != null && Texts.Length > 0)
            {
                SelectedIndex = GUI.SelectionGrid(Rect, SelectedIndex, Texts, HorizontalCount);
            }

            // A change of selection counts as a click for the toolbar's click handling.
            if (lastSelected != SelectedIndex)
            {
                _clicked = true;
            }
        }
    }
}
