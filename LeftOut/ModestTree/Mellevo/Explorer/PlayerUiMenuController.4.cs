/*
 * Drives the tool and menu side of the player UI: it picks a tool from the tool list, shows and
 * acts on that tool's options, applies tool effects to clicked scene objects, and keeps the left
 * menu, collapsed panel and animation controls in step with state changes. SelectTool stores the
 * choice in _selectedTool and fires the signals that switch free-draw, free-mode type, laser,
 * beacon and group teleport state. ShowToolDetails then rebuilds the option rows, and clicks on
 * those rows go to ToolDetailOptionClicked. Scene object clicks become toggle commands in
 * ToolSceneObjectClicked, and the Toggle methods build SceneObjectChangeData from the object's
 * current view state and hand it to _stateManager.ApplyChange. _selectedMenu, _selectedMenuOption
 * and _contentCollapsed decide whether a menu change fills the right content or the collapsed
 * content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util.Unity;
using ModestTree.Util.PropertyDrawer;
using ModestTree.PropertyManagement;
using Zenject;
using UniRx;
using UnityEngine.UI;
using UiImporter.Builders.Mgui;
using UnityEngine.Events;
using ModestTree.Util.Html;
using ModestTree.FrontendCommon;
using Galmelia.Frontend.Website.Controller;
using ModestTree.Mellevo.Explorer.LocalState;

namespace ModestTree.Mellevo.Explorer
{
    public partial class PlayerUiMenuController : DisposableCollectorBase, ITickable, ILateTickable
    {
        /// <summary>
        /// Finds the tool list row whose MainTag is this tool. A disabled row stops the selection,
        /// so a greyed-out tool can't be chosen by a click or by the Previous/Next buttons.
        /// </summary>
        void SelectTool(PlayerUiView.Tool tool)
        {
            var row = _view.ToolList.Rows
                .Where(x => x.MainTag as PlayerUiView.Tool == tool)
                .FirstOrDefault();

            if (!row.IsEnabled)
            {
                return;
            }

            // Picking the tool that is already selected only re-shows its option panel, and none
            // of the mode signals below fire again.
            if (tool == _selectedTool)
            {
                ShowToolDetails();
                return;
            }

            _selectedTool = tool;

            // The current tool button takes the new tool's icon, tinted with the highlight color.
            _view.CurrentToolButtonIcon.sprite = tool.Icon;
            _view.CurrentToolButtonIcon.color = _view.HighlightedIconColor;

            HighlightTool(row);

            // The free draw and arrow tools share one free-draw mode. The mode signal fires only
            // when that mode actually turns on, so switching between these two tools only changes
            // the draw mode: Shape for arrows, AddPointsWhilePressed for free draw.
            if (tool == _freeDrawTool || tool == _drawArrowTool)
            {
                if (!_freeDrawModeActive)
                {
                    _freeDrawModeActive = true;
                    _freeDrawSignal.Fire(_freeDrawModeActive);
                }

                if (tool == _drawArrowTool)
                {
                    _freeDrawDrawModeSignal.Fire(DrawMode.Shape);
                }
                else if (tool == _freeDrawTool)
                {
                    _freeDrawDrawModeSignal.Fire(DrawMode.AddPointsWhilePressed);
                }
            }
            else if (_freeDrawModeActive)
            {
                // Leaving both draw tools turns free-draw mode off, and the signal fires only if
                // the mode was on.
                _freeDrawModeActive = false;
                _freeDrawSignal.Fire(_freeDrawModeActive);
            }

            // The grab tool sets the Move free mode type and resets the model state. Every other
            // tool first sets None, and the effect checks below may then fire their own type in
            // the same call.
            if (tool == _freeGrabTool)
            {
                _freeModeTypeSignal.Fire(FreeModeType.Move);
                _stateManager.ApplyChange(new StateData(){ ModelState = StateData.ModelStates.Reset });
            }
            else
            {
                _freeModeTypeSignal.Fire(FreeModeType.None);
            }

            if (tool == _selectionTool && _selectedMenu == _view.FreePlayModeMenuItem)
            {
                // Choosing the selection tool while the free play menu is open switches the main
                // menu to state details.
                SelectMainMenuOption(MenuBar.MenuOption.StateDetails, false);
            }

            if (tool == _xrayTool)
            {
                _freeModeTypeSignal.Fire(FreeModeType.Xray);
            }

            if (tool == _colorTool)
            {
                _freeModeTypeSignal.Fire(FreeModeType.SolidColor);
            }

            if (tool == _glowTool)
            {
                _freeModeTypeSignal.Fire(FreeModeType.Glow);
            }

            if (tool == _clearEffectsTool)
            {
                _freeModeTypeSignal.Fire(FreeModeType.NoEffect);
            }

            if (tool == _highlightTool)
            {
                _freeModeTypeSignal.Fire(FreeModeType.Highlight);
            }

            if (tool == _visibilityTool)
            {
                _freeModeTypeSignal.Fire(FreeModeType.Visibility);
            }

            // A tool that needs free play turns free mode on and opens the Modes menu. A Custom
            // tool also picks the custom free play option, passing a null row so that
            // MenuItemOptionPressed skips the left row highlight.
            if (tool.RequiresFreeplayMode != PlayerUiView.Tool.RequiredFreeplayMode.NotRequired)
            {
                _freeModeSignal.Fire(true);
                SelectMainMenuOption(MenuBar.MenuOption.Modes, false);

                if (tool.RequiresFreeplayMode == PlayerUiView.Tool.RequiredFreeplayMode.Custom)
                {
                    MenuItemOptionPressed(null, _view.FreePlayModeCustomOption);
                }
            }
            else if (_selectedMenu != _view.FreePlayModeMenuItem)
            {
                // Any other tool turns free mode off, unless the free play menu is the selected
                // menu, in which case free mode stays as it is.
                _freeModeSignal.Fire(false);
            }

            // The laser flag is set only for the laser tool, and it is written back to false only
            // when it was on.
            if (tool == _laserPointerTool)
            {
                _playerToolState.LaserToolEnabled = true;
            }
            else if (_playerToolState.LaserToolEnabled)
            {
                _playerToolState.LaserToolEnabled = false;
            }

            // Beacon placement and group teleport are each enabled only while their own tool is
            // selected. Every selection fires both signals, with true or false.
            if (tool == _beaconTool)
            {
                _placeBeaconEnabledSignal.Fire(true);
                ShowToolDetails();
            }
            else
            {
                _placeBeaconEnabledSignal.Fire(false);
            }

            if (tool == _groupTeleportTool)
            {
                _groupTeleportEnabledSignal.Fire(true);
            }
            else
            {
                _groupTeleportEnabledSignal.Fire(false);
            }

            // Shows the option panel for the new tool, or hides the panel if the tool has no
            // options.
            ShowToolDetails();
        }

        void ShowToolDetails()
        {
            // A missing tool, or a null or empty option list, hides the panel and leaves the old
            // rows in place.
            if (_selectedTool == null || _selectedTool.ToolOptions == null || _selectedTool.ToolOptions.Count == 0)
            {
                _view.HideToolDetailsPanel();
                return;
            }

            _view.ShowToolDetailsPanel();

            // The subscriptions from the previous rows are dropped before those rows are cleared,
            // so old rows can no longer call back into this controller.
            _toolDetailsSubscriptions.Clear();
            _view.ToolDetailsPanelOptions.ClearRows();

            foreach (var option in _selectedTool.ToolOptions)
            {
                var row = _view.ToolDetailsPanelOptions.AddRow(option);

                // A row is styled only once its view is attached, in ToolDetailAdded. Both
                // subscriptions go into _toolDetailsSubscriptions so that the next rebuild removes
                // them.
                row.ViewAttachedStream.Subscribe(() => ToolDetailAdded(row, option)).AddTo(_toolDetailsSubscriptions);
                row.MouseClickStream.Use().Subscribe(() => ToolDetailOptionClicked(row, option)).AddTo(_toolDetailsSubscriptions);

                // A hidden option still gets a row and its subscriptions; the row just isn't
                // shown.
                row.IsVisible = !option.Hidden;
            }

            // Showing tool details always collapses the content panels, and collapsing also fills
            // the collapsed content.
            CollapseContentPanels();
        }

        void ToolListExpanded()
        {
            // Expanding the tool list rebuilds the current tool's option panel.
            ShowToolDetails();
        }

        void SelectEffectToolColor(PlayerUiView.ToolOption toolOption)
        {
            // The color is stored in the shared player tool state, which ToggleSceneObjectEffect
            // reads when it applies an overlay.
            _playerToolState.ToolColor = toolOption.Color;
        }

        void OnToolColorChanged(Color toolColor)
        {
            // Lookup a tool that has the same color and select it
            // This is so that when you change the color in the player UI, it shows the currently
            // selected tool as highlighted in all of the effect tools that use colored options
            var toolOption = _colorOptions.Where(tool => tool.Color == toolColor).FirstOrDefault();

            // A color picked in the scene matches an option only if the two colors are exactly
            // equal; with no match, no tool's selection changes.
            if (toolOption == null)
            {
                // Selected color from scene does not have an option
                return;
            }

            // The same option object is selected in all five color-using tools, so their panels
            // show the same highlighted color.
            _xrayTool.SelectOption(toolOption);
            _colorTool.SelectOption(toolOption);
            _glowTool.SelectOption(toolOption);
            _freeDrawTool.SelectOption(toolOption);
            _drawArrowTool.SelectOption(toolOption);
        }

        void ToolDetailOptionClicked(MgList.RowModel row, PlayerUiView.ToolOption toolOption)
        {
            // An option's own MouseClickAction, when set, replaces all of the handling below.
            if (toolOption.MouseClickAction != null)
            {
                toolOption.MouseClickAction(row, toolOption);
                return;
            }

            // Beacon tool
            if (_selectedTool == _beaconTool && toolOption == _beaconLightsOption)
            {
                // The lights option works as a toggle. When it is already selected, its slot in
                // SelectedOptions is set to null, which clears it without changing the list's
                // length; otherwise it is selected. The signal then reports whether the option is
                // now in the list.
                if (_beaconTool.SelectedOptions.Contains(toolOption))
                {
                    _beaconTool.SelectedOptions[_beaconTool.SelectedOptions.IndexOf(toolOption)] = null;
                }
                else
                {
                    _selectedTool.SelectOption(toolOption);
                }

                _beaconLightsEnabledSignal.Fire(_beaconTool.SelectedOptions.Contains(toolOption));
                UpdateSelectedToolOption();
                return;
            }

            // Color effect tool
            if (_selectedTool == _colorTool && toolOption == _solidColorToolOption)
            {
                // The solid color option on the color tool toggles in the same way.
                // ToggleSceneObjectEffect checks this option to choose SolidColor over Color.
                if (_selectedTool.SelectedOptions.Contains(_solidColorToolOption))
                {
                    _selectedTool.SelectedOptions[_selectedTool.SelectedOptions.IndexOf(toolOption)] = null;
                }
                else
                {
                    _selectedTool.SelectOption(toolOption);
                }

                UpdateSelectedToolOption();
                return;
            }

            // Every other option is selected on the current tool and the row highlights are
            // refreshed before the tool-specific actions below run.
            SetSelectedToolOption(toolOption);

            // Beacon placement is handled differently which is why it doesn't use
            // RequiresFreePlayModeTool
            if (_selectedTool == _beaconTool && toolOption == _beaconRemoveOption)
            {
                // The remove option fires the beacon removal signal at once when clicked.
                _removeBeaconSignal.Fire();
            }

            if (_selectedTool == _groupTeleportTool && _groupTeleportPatterns.Contains(toolOption))
            {
                // A teleport pattern option carries its pattern in Tag. The direct cast below
                // would throw for any other tag type, so the type is asserted first.
                Assert.That(toolOption.Tag is GroupTeleportClientHandler.TeleportPatterns,
                    "Beacon placement options must have a tag of type GroupTeleportController.TeleportPatterns");

                _groupTeleportTypeSignal.Fire((GroupTeleportClientHandler.TeleportPatterns) toolOption.Tag);
                SetSelectedToolOption(toolOption);
            }

            if (_selectedTool == _colorTool)
            {
                if (toolOption == _effectToolClearOption)
                {
                    // Clearing with the color tool removes both plain and solid color overlays.
                    // Every scene object view whose overlay is either type gets OverlayType None
                    // in a single ApplyChange.
                    List<SceneObjectChangeData.OverlayTypes> overlayTypes = new List<SceneObjectChangeData.OverlayTypes>()
                    {
                        SceneObjectChangeData.OverlayTypes.Color,
                        SceneObjectChangeData.OverlayTypes.SolidColor
                    };

                    var sceneObjectIds = GetSceneObjectsForEffectClear(overlayTypes);
                    var data = new SceneObjectChangeData() {OverlayType = SceneObjectChangeData.OverlayTypes.None };

                    _stateManager.ApplyChange(sceneObjectIds, data);
                }
                else if (_colorOptions.Contains(toolOption))
                {
                    SelectEffectToolColor(toolOption);
                }
            }

            if (_selectedTool == _glowTool)
            {
                if (toolOption == _effectToolClearOption)
                {
                    // The glow clear touches only views whose overlay is Glow; the xray clear
                    // below likewise touches only Xray overlays.
                    var sceneObjectIds = GetSceneObjectsForEffectClear(SceneObjectChangeData.OverlayTypes.Glow);
                    var data = new SceneObjectChangeData() { OverlayType = SceneObjectChangeData.OverlayTypes.None };

                    _stateManager.ApplyChange(sceneObjectIds, data);
                }
                else if (_colorOptions.Contains(toolOption))
                {
                    SelectEffectToolColor(toolOption);
                }
            }

            if (_selectedTool == _xrayTool)
            {
                if (toolOption == _effectToolClearOption)
                {
                    var sceneObjectIds = GetSceneObjectsForEffectClear(SceneObjectChangeData.OverlayTypes.Xray);
                    var data = new SceneObjectChangeData() { OverlayType = SceneObjectChangeData.OverlayTypes.None };

                    _stateManager.ApplyChange(sceneObjectIds, data);
                }
                else if (_colorOptions.Contains(toolOption))
                {
                    SelectEffectToolColor(toolOption);
                }
            }

            if (_selectedTool == _highlightTool)
            {
                if (toolOption == _effectToolClearOption)
                {
                    // A single change with Pid.Empty as its id, rather than one object's id,
                    // clears highlights; the show-all option below uses the same form for
                    // visibility.
                    var data = new SceneObjectChangeData() { Id = Pid.Empty, IsHighlighted = false };
                    _stateManager.ApplyChange(data);
                }
            }

            // Both draw tools share the clear, line thickness and color options.
            if (_selectedTool == _freeDrawTool || _selectedTool == _drawArrowTool)
            {
                if (toolOption == _drawToolClearOption)
                {
                    _freeDrawClearDrawingsSignal.Fire();
                }
                else if (_drawModeLineThicknessOptions.Contains(toolOption))
                {
                    // A thickness picked in either draw tool is selected in both, so they stay
                    // matched. The Tag must be a boxed float, because `as float?` gives null for
                    // any other type, and the assert catches that before .Value is read.
                    _freeDrawTool.SelectOption(toolOption);
                    _drawArrowTool.SelectOption(toolOption);

                    var lineThickness = toolOption.Tag as float?;
                    Assert.IsNotNull(lineThickness, "Line thickness option needs a float value tag");
                    _freeDrawLineThicknessSignal.Fire(lineThickness.Value);
                }
                else if (_colorOptions.Contains(toolOption))
                {
                    SelectEffectToolColor(toolOption);
                }
            }
            else if (toolOption == _visibilityToolUndoOption)
            {
                // Opposite of the clear option
                if (_objectHideUndoIdStack.Count > 0)
                {
                    var id = _objectHideUndoIdStack.Pop();
                    var data = new SceneObjectChangeData() { Id = id, IsVisible = true };
                    _stateManager.ApplyChange(data);
                }
            }
            else if (toolOption == _visibilityToolShowAllOption)
            {
                var data = new SceneObjectChangeData() { Id = Pid.Empty, IsVisible = true };
                _stateManager.ApplyChange(data);
            }
        }

        List<Pid> GetSceneObjectsForEffectClear(SceneObjectChangeData.OverlayTypes overlayType)
        {
            // Wraps the single overlay type in a one-item list for the overload below.
            return GetSceneObjectsForEffectClear(new List<SceneObjectChangeData.OverlayTypes>() { overlayType });
        }

        List<Pid> GetSceneObjectsForEffectClear(List<SceneObjectChangeData.OverlayTypes> overlayTypes)
        {
            // Scans every scene object view and returns the ids whose current overlay is in the
            // list. For example, [Color, SolidColor] picks views with either overlay, and an empty
            // list is returned when none match.
            var ids = new List<Pid>();

            foreach (var view in _sceneManager.SceneObjectViews)
            {
                if (overlayTypes.Contains(view.OverlayType))
                {
                    ids.Add(view.Id);
                }
            }

            return ids;
        }

        void ToggleSceneObjectVisibility(Pid id)
        {
            var data = new SceneObjectChangeData();
            var sceneObject = _sceneManager.GetSceneObjectView(id);

            // The id is pushed for undo whichever way the visibility flips. Undo later always
            // makes that object visible.
            _objectHideUndoIdStack.Push(id);

            data.Id = id;
            // The new visibility is the opposite of what the object's view shows now.
            data.IsVisible = !sceneObject.IsVisible;

            _stateManager.ApplyChange(data);
        }

        void ToggleSceneObjectHighlight(Pid id)
        {
            var data = new SceneObjectChangeData();
            var sceneObject = _sceneManager.GetSceneObjectView(id);

            data.Id = id;
            // The new highlight is the opposite of the view's current highlight state.
            data.IsHighlighted = !sceneObject.IsHighlighted;

            _stateManager.ApplyChange(data);
        }

        void ToggleSceneObjectEffect(Pid id)
        {
            // None stays the effect for any tool other than color, glow or xray, which means that
            // tool's click clears the overlay.
            var effect = SceneObjectChangeData.OverlayTypes.None;

            var data = new SceneObjectChangeData();
            var sceneObject = _sceneManager.GetSceneObjectView(id);

            data.Id = id;

            if (_selectedTool == _colorTool)
            {
                // The color tool applies SolidColor while its solid color option is selected, and
                // plain Color otherwise.
                if (_selectedTool.SelectedOptions.Contains(_solidColorToolOption))
                {
                    effect = SceneObjectChangeData.OverlayTypes.SolidColor;
                }
                else
                {
                    effect = SceneObjectChangeData.OverlayTypes.Color;
                }
            }
            else if (_selectedTool == _glowTool)
            {
                effect = SceneObjectChangeData.OverlayTypes.Glow;
            }
            else if (_selectedTool == _xrayTool)
            {
                effect = SceneObjectChangeData.OverlayTypes.Xray;
            }

            if (_selectedTool == _clearEffectsTool)
            {
                // The clear effects tool also removes the highlight, and because its effect stays
                // None the overlay is cleared too.
                data.IsHighlighted = false;
            }

            // Clicking again with the same effect and the same color removes the overlay. For
            // example, an object with a red Glow clicked with the glow tool set to red gets None,
            // but with blue it gets Glow in blue. OverlayColor is left unset when the overlay is
            // cleared.
            if (effect == SceneObjectChangeData.OverlayTypes.None
                || (sceneObject.OverlayType == effect && sceneObject.OverlayColor == _playerToolState.ToolColor))
            {
                data.OverlayType = SceneObjectChangeData.OverlayTypes.None;
            }
            else
            {
                data.OverlayType = effect;
                data.OverlayColor = _playerToolState.ToolColor;
            }

            _stateManager.ApplyChange(data);
        }

        void ToolDetailAdded(MgList.RowModel row, PlayerUiView.ToolOption toolOption)
        {
            // Runs once a row's view is attached. SelectedOptions may be null, in which case no
            // option is shown as selected.
            bool isSelected = _selectedTool.SelectedOptions != null && _selectedTool.SelectedOptions.Contains(toolOption);

            _view.SetUpToolDetailRow(row, toolOption, isSelected, toolOption.LabelText);
        }

        void SetSelectedToolOption(PlayerUiView.ToolOption toolOption)
        {
            // Requires a selected tool; the option is then recorded on that tool and the
            // highlights are redrawn.
            Assert.That(_selectedTool != null);
            _selectedTool.SelectOption(toolOption);

            UpdateSelectedToolOption();
        }

        void UpdateSelectedToolOption()
        {
            // Re-derives every option row's highlight from the current tool's SelectedOptions, so
            // a selection made elsewhere shows up on all rows.
            foreach (var row in _view.ToolDetailsPanelOptions.Rows)
            {
                var option = row.MainTag as PlayerUiView.ToolOption;

                bool isSelected = _selectedTool != null && _selectedTool.SelectedOptions != null && _selectedTool.SelectedOptions.Contains(option);

                _view.SetHighlightForToolDetailRow(row, isSelected);
            }
        }

        void PreviousToolPressed()
        {
            // Lists the enabled, visible tools in list order and steps back one, wrapping around.
            // With 4 tools and the first selected, Repeat(-1, 4) gives 3, the last tool. When the
            // current tool isn't in the list, IndexOf returns -1 and the result is Repeat(-2, 4),
            // which is 2.
            var toolsList = _view.ToolList.Rows
                .Where(row => row.IsEnabled && row.IsVisible)
                    .Select(row => (PlayerUiView.Tool) row.MainTag).ToList();

            var index = toolsList.IndexOf(_selectedTool);
            index = (int)Mathf.Repeat(index - 1, toolsList.Count);

            SelectTool(toolsList[index]);
        }

        void NextToolPressed()
        {
            var toolsList = _view.ToolList.Rows
                .Where(row => row.IsEnabled && row.IsVisible)
                    .Select(row => (PlayerUiView.Tool) row.MainTag).ToList();

            // Steps forward with wrap-around. When the selected tool isn't in the list, -1 + 1
            // gives 0, the first tool; from the last of 4 tools, Repeat(4, 4) gives 0.
            var index = toolsList.IndexOf(_selectedTool);
            index = (int)Mathf.Repeat(index + 1, toolsList.Count);

            SelectTool(toolsList[index]);
        }

        public void ToggleToolsList()
        {
            // The list counts as collapsed whenever its GameObject is inactive, so each call flips
            // it to the other state.
            var expand = !_view.ToolList.gameObject.activeSelf;

            if (expand)
            {
                _view.ExpandToolsList();
            }
            else
            {
                _view.CollapseToolsList();
            }
        }

        void ToolSceneObjectClicked(SceneObjectView view)
        {
            // Only interactable objects react, and only to the highlight, effect, clear effects
            // and visibility tools. The color, glow, xray and clear effects tools all fire the
            // same toggle effect command, and ToggleSceneObjectEffect then derives the overlay
            // from the selected tool.
            if (_selectedTool != null && _sceneManager.IsInteractable(view))
            {
                if (_selectedTool == _highlightTool)
                {
                    _toggleHighlightCommand.Fire(view.Id);
                }
                else if (_selectedTool == _colorTool)
                {
                    _toggleEffectCommand.Fire(view.Id);
                }
                else if (_selectedTool == _glowTool)
                {
                    _toggleEffectCommand.Fire(view.Id);
                }
                else if (_selectedTool == _xrayTool)
                {
                    _toggleEffectCommand.Fire(view.Id);
                }
                else if (_selectedTool == _clearEffectsTool)
                {
                    _toggleEffectCommand.Fire(view.Id);
                }
                else if (_selectedTool == _visibilityTool)
                {
                    _toggleVisibilityCommand.Fire(view.Id);
                }
            }
        }

        void CollapsedPreviousButtonPressed()
        {
            // Steps backwards through the menu options, wrapping and skipping any option without
            // collapsed content. With 5 options, the current one at index 1 and only index 3
            // having collapsed content, the loop visits 0 and 4 and stops at 3. The loop needs at
            // least one option with collapsed content in order to end.
            Assert.That(_selectedMenu != null && _selectedMenuOption != null, "Collapsed content should not be shown without selecting menu options");

            var index = _selectedMenu.LeftContentOptions.IndexOf(_selectedMenuOption);

            do
            {
                index = (int)Mathf.Repeat(index-1, _selectedMenu.LeftContentOptions.Count);
            }
            while (_selectedMenu.LeftContentOptions[index].CollapsedContent == null);

            // A null row skips the left row highlight, since no left row was clicked.
            MenuItemOptionPressed(null, _selectedMenu.LeftContentOptions[index]);
            FillCollapsedContent();
        }

        void CollapsedNextButtonPressed()
        {
            Assert.That(_selectedMenu != null && _selectedMenuOption != null, "Collapsed content should not be shown without selecting menu options");

            var index = _selectedMenu.LeftContentOptions.IndexOf(_selectedMenuOption);

            // Find the next option with collapsed content
            // This is so that we can have many menu options that don't have collapsed content and it
            // will just skip between the ones that do have collapsed content
            do
            {
                // Wraps forward in the same way; when the current option is the only one with
                // collapsed content, the loop comes back to it.
                index = (int)Mathf.Repeat(index+1, _selectedMenu.LeftContentOptions.Count);
            }
            while (_selectedMenu.LeftContentOptions[index].CollapsedContent == null);

            MenuItemOptionPressed(null, _selectedMenu.LeftContentOptions[index]);
            FillCollapsedContent();
        }

        void RefreshContent()
        {
            // Rebuilds the left rows first, then either the collapsed content or the right
            // content, depending on _contentCollapsed.
            FillLeftContentRows();

            if (_contentCollapsed)
            {
                FillCollapsedContent();
                return;
            }

            FillRightContent();
        }

        void MenuItemOptionPressed(MgList.RowModel row, PlayerUiView.MainMenuItemOption menuOption)
        {
            // Programmatic calls pass a null row and leave the left list's highlight unchanged.
            if (row != null)
            {
                HighlightLeftRow(row);
            }

            _selectedMenuOption = menuOption;
            // Listeners are told about the new option before any content is filled.
            _selectedMenuOptionChanged.OnNext(_selectedMenuOption);

            if (_contentCollapsed)
            {
                FillCollapsedContent();
                return;
            }

            FillRightContent();
        }

        void HighlightTool(MgList.RowModel row)
        {
            // Only rows that have a button are touched; the given row is highlighted and every
            // other one is cleared.
            foreach (var item in _view.ToolList.Rows)
            {
                if (item.GetRow().View.Button != null)
                {
                    _view.SetHighlightForToolRow(item, item == row);
                }
            }
        }

        void HighlightLeftRow(MgList.RowModel row)
        {
            // Matches rows by identity with the clicked row, which toggles both the RowSelected
            // image and the label color.
            foreach (var item in _view.LeftContentList.Rows)
            {
                var row2 = item.GetRow();

                if (row2.View.Button != null)
                {
                    var selected = item == row;
                    row2.View.Registry.Get<MgImage>("RowSelected").gameObject.SetActive(selected);
                    row2.View.Label.color = (selected) ? _view.HighlightedTextColor : _view.DefaultTextColor;
                }
            }
        }

        void HighlightSelectedLeftRow()
        {
            // Matches rows by their MainTag option rather than by row object, so the highlight
            // survives a rebuild of the left rows.
            foreach (var item in _view.LeftContentList.Rows)
            {
                var row2 = item.GetRow();

                if (row2.View.Button != null)
                {
                    var option = item.MainTag as PlayerUiView.MainMenuItemOption;
                    var selected = option == _selectedMenuOption;

                    row2.View.Label.color = (selected) ? _view.HighlightedTextColor : _view.DefaultTextColor;
                    row2.View.Registry.Get<MgImage>("RowSelected").gameObject.SetActive(selected);
                }
            }
        }

        void UpdateFreeModeUi()
        {
            // Works on the selected views inside the free play root, or on all of them when none
            // are selected. The visibility toggle is on when any of those views is hidden, and the
            // highlight toggle is on when all are highlighted. An empty set gives All() == true,
            // so visibility ends up off and highlight on. The pooled list goes back to the pool at
            // the end.
            var selected = ListPool<SceneObjectView>.Instance.Spawn();
            PopulateSelected(selected);

            _view.VisibilityToggle.isOn = !selected.All(x => x.IsVisible); // Inverted compared to other tools to show the right icon
            _view.HighlightToggle.isOn = (selected.All(x => x.IsHighlighted));
            ListPool<SceneObjectView>.Instance.Despawn(selected);
        }

        bool PopulateSelected(List<SceneObjectView> selected)
        {
            // Returns true when at least one relevant view is selected. The caller must pass an
            // empty list, since the fallback to all views only runs when the list is still empty.
            bool allSelected = false;

            var allRelevantViews = ListPool<SceneObjectView>.Instance.Spawn();

            foreach (var view in _sceneManager.SceneObjectViews)
            {
                // A view counts as relevant when its ViewIsParentOrSelf check against the current
                // free play root view passes.
                if (view.ViewIsParentOrSelf(_sceneManager.FreePlayRootView.Value))
                {
                    allRelevantViews.Add(view);
                }
            }

            foreach (var view in allRelevantViews)
            {
                if (view.IsSelected)
                {
                    allSelected = true;
                    selected.Add(view);
                }
            }

            if (selected.Count == 0)
            {
                selected.AddRange(allRelevantViews);
            }

            ListPool<SceneObjectView>.Instance.Despawn(allRelevantViews);

            return allSelected;
        }

        void ExpandContentPanels()
        {
            // Expanding hides the tool details panel and switches from the collapsed panel to the
            // left and right panels.
            _view.HideToolDetailsPanel();

            _view.LeftContentPanel.gameObject.SetActive(true);
            _view.RightContentPanel.gameObject.SetActive(true);
            _view.CollapsedContentPanel.gameObject.SetActive(false);
            _view.ExpandContentPanelButton2.gameObject.SetActive(false);
            _contentCollapsed = false;

            // Falls back to the default option when the current option is missing, isn't in the
            // current menu, or has empty text, since such an option has no left row to show.
            // _selectedMenu is read here and must be set whenever an option is.
            if (_selectedMenuOption == null
                || !_selectedMenu.LeftContentOptions.Contains(_selectedMenuOption)
                || string.IsNullOrEmpty(_selectedMenuOption.OptionText))
            {
                SelectDefaultMenuOption();
            }

            FillLeftContentRows();
            FillRightContent();
        }

        void CollapseContentPanels()
        {
            _view.LeftContentPanel.gameObject.SetActive(false);
            _view.RightContentPanel.gameObject.SetActive(false);
            _contentCollapsed = true;

            // The collapsed view needs an option with collapsed content, so the default option is
            // picked otherwise.
            if (_selectedMenuOption == null
                || !_selectedMenu.LeftContentOptions.Contains(_selectedMenuOption)
                || _selectedMenuOption.CollapsedContent == null)
            {
                SelectDefaultMenuOption();
            }

            FillCollapsedContent();
        }

        void UpdateCollapseSlidesPosition()
        {
            var slidesCollapsedLocalPos = _view.CollapseSlideListButton.RectTransform.localPosition;

            // When the list's content is shorter than its rect, the collapse button moves up by
            // the unused height. For example, with an original Y of 0, a rect height of 400 and
            // content of 250, y becomes 0 - 400 + 250 = -150. Otherwise the button returns to its
            // original Y.
            if (_view.SlideList.LayoutTotalHeight < _view.SlideList.RectTransform.rect.height)
            {
                slidesCollapsedLocalPos.y = (_view.CollapseSlideListButtonOriginalY - _view.SlideList.RectTransform.rect.height) + _view.SlideList.LayoutTotalHeight;
            }
            else
            {
                slidesCollapsedLocalPos.y = _view.CollapseSlideListButtonOriginalY;
            }

            _view.CollapseSlideListButton.RectTransform.localPosition = slidesCollapsedLocalPos;
        }

        void UpdateCollapseToolsPosition()
        {
            var toolsCollapsedLocalPos = _view.CollapseToolListButton.RectTransform.localPosition;

            // Uses the same rule as the slide button: with a rect of 300 and content of 120 rows,
            // the button moves up by 180 from its original Y.
            if (_view.ToolList.LayoutTotalHeight < _view.ToolList.RectTransform.rect.height)
            {
                toolsCollapsedLocalPos.y = (_view.CollapseToolListButtonOriginalY - _view.ToolList.RectTransform.rect.height) + _view.ToolList.LayoutTotalHeight;
            }
            else
            {
                toolsCollapsedLocalPos.y = _view.CollapseToolListButtonOriginalY;
            }

            _view.CollapseToolListButton.RectTransform.localPosition = toolsCollapsedLocalPos;
        }

        void OnIsPausedChanged(bool isPaused)
        {
            // The toggle is on while the animation plays.
            _view.CollapsedAnimationPlayStateToggle.isOn = !isPaused;
        }

        void OnAnimationNameChanged(string name)
        {
            // First() throws when no dropdown option has this text. Both dropdowns get the same
            // index, so they must list the animations in the same order.
            var animation = _view.AnimationDropdown.options.First(x => x.text == name);
            var index = _view.AnimationDropdown.options.IndexOf(animation);
            _view.AnimationDropdown.value = index;
            _view.CollapsedAnimationDropdown.value = index;
        }

        void OnAnimationPlaySpeedChanged(float speed)
        {
            // Speeds are matched by exact float equality against the constants; a speed with no
            // match leaves the dropdown unchanged.
            for (int i = 0; i < ExplorerPlayerConstants.AnimationSpeeds.Count; i++)
            {
                if (ExplorerPlayerConstants.AnimationSpeeds[i].Value == speed)
                {
                    _view.AnimationPlaySpeedDropdown.value = i;
                }
            }
        }

        void OnAnimationPlayModeChanged(AnimationData.AnimationPlayModes mode)
        {
            // The dropdown's option order has to follow the enum's integer values.
            _view.AnimationPlayModeDropdown.value = (int)mode;
        }

        void OnAnimationNormalizedTimeChanged(float normalizedTime)
        {
            // Only update the slider value if the user isn't changing the value
            if (!_view.AnimationTimeSlider.ModifiedStream.Value)
            {
                _view.AnimationTimeSlider.value = normalizedTime;
            }
        }
    }
}
