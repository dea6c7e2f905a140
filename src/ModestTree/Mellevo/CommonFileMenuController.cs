/*
 * Drives the file drop-down menu. It wires the view's New, Open, Save and Save As buttons to the
 * operation handler's popups and shows the build version in the view. It opens or closes the menu
 * by toggling the view's blocker. An accepted button click closes the menu before showing its
 * popup, and a click on the blocker itself also closes it.
 */
using System;
using ModestTree.Dalrelor;
using UniRx;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class CommonFileMenuController : DisposableCollectorBase
    {
        private readonly FileMenuOperationHandler _operationHandler;
        private readonly CommonFileMenuView _view;

        private bool _isMenuActive;

        public CommonFileMenuController(
            CommonFileMenuView view, 
            FileMenuOperationHandler operationHandler)
        {
            _operationHandler = operationHandler;
            _view = view;
        }

        public bool IsOpen
        {
            get { return _isMenuActive; }
        }

        public CommonFileMenuView View
        {
            get { return _view; }
        }

        [Inject]
        public void Initialize()
        {
            _view.NewButton.MouseClickStream.Use().Subscribe(OnNewClicked).AddTo(this);
            _view.OpenButton.MouseClickStream.Use().Subscribe(OnOpenClicked).AddTo(this);
            _view.SaveButton.MouseClickStream.Use().Subscribe(OnSaveClicked).AddTo(this);
            _view.SaveAsButton.MouseClickStream.Use().Subscribe(OnSaveAsClicked).AddTo(this);
            _view.Blocker.MouseClickStream.Use().Subscribe(CloseMenu).AddTo(this);

            // With no build time only the version text shows; otherwise a relative age is appended
            // as " (built " followed by the relative text and ")".
            var versionText = BuildVersionHelper.VersionInfo.NullSafeToString();
            if (BuildVersionHelper.BuildTimeUtc != null)
            {
                versionText += ($" (built {DateTimeUtil.FormatPastDateAsRelative(BuildVersionHelper.BuildTimeUtc.Value)})");
            }

            _view.Version.text = versionText;
        }
        
        private void OnNewClicked()
        {
            CloseMenu();
            _operationHandler.DisplayNewPopup();
        }

        private void OnOpenClicked()
        {
            CloseMenu();
            _operationHandler.DisplayOpenPopup();
        }

        private void OnSaveClicked()
        {
            // A non-interactable Save button ignores the click and leaves the menu open; New and
            // Open make no such check.
            if (!_view.SaveButton.interactable)
            {
                return;
            }

            CloseMenu();
            _operationHandler.DisplaySavePopup();
        }

        private void OnSaveAsClicked()
        {
            if (!_view.SaveAsButton.interactable)
            {
                return;
            }

            CloseMenu();
            _operationHandler.DisplaySaveAsPopup();
        }

        public void ShowMenu(Vector2 position)
        {
            // Closing first resets the state, so showing a menu that is already open just moves
            // it.
            CloseMenu();

            // Because the view gives the panel a top-left pivot and zero anchors, position sets
            // where the menu's top-left corner sits, measured from the blocker's bottom-left
            // corner.
            _view.RootPanel.RectTransform.anchoredPosition = position;

            _view.Blocker.gameObject.SetActive(true);

            _isMenuActive = true;
        }

        public void CloseMenu()
        {
            if (_isMenuActive)
            {
                _isMenuActive = false;
            }

            // The blocker is hidden even when the flag was already false, so closing an already
            // closed menu still leaves the blocker hidden.
            _view.Blocker.gameObject.SetActive(false);
        }

        private void OnFileClick(MgMouseClickArgs args, RecentFile file)
        {
            throw Assert.CreateException("TODO");
        }

        public class RecentFile
        {
            public string FileName;
            public Guid FileId;
        }
    }
}
