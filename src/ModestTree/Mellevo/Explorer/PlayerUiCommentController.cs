/*
 * Runs the in-player comment flow. The screenshot, image annotation and comment editor screens are
 * created once, hidden, and then shown one at a time by a nested controller that subscribes to
 * each screen's events while it is visible. Opening a flow marks the root panel visible and turns
 * off player hotkeys. Both nested controllers report leaving through exit streams, which are
 * merged so that either one restores hotkeys and hides the panel. Initialize must run before any
 * Open method, because it creates the screens and controllers.
 */
using System;
using System.Threading.Tasks;
using UniRx;
using ModestTree.Util;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using ModestTree.Common;
using TaskSystem = ModestTree.Util.AsyncProcessor;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Owns the three comment screens and the two flow controllers, and disposes them as a unit.
    /// Subscriptions added with AddTo(this) are left to the base class's Dispose.
    /// </summary>
    public class PlayerUiCommentController : DisposableCollectorBase
    {
        /// <summary>
        /// Zenject factory that takes the parent Transform under which the screenshot and comment
        /// editor screens are created.
        /// </summary>
        public class Factory : PlaceholderFactory<Transform, PlayerUiCommentController>
        {
        }

        private readonly PlayerUiCommentScreenshotScreen.Factory _screenshotScreenFactory;
        private readonly ImageAnnotationsController.Factory _imageAnnotationsFactory;
        private readonly PlayerUiCommentEditorScreen.Factory _commentEditorFactory;
        private readonly ExplorerPlayerContext _explorerPlayerContext;
        private readonly ExplorerPlayerHotkeyHandler _hotkeyHandler;
        private readonly ICommonPopupHandler _popupHandler;
        private readonly CommentManager _commentManager;
        private readonly TaskSystem _asyncProcessor;
        private readonly SceneManager _sceneManager;
        private readonly StateManager _stateManager;
        private readonly SignalBus _signalBus;

        private readonly Transform _parent;

        private PlayerUiCommentScreenshotScreen _screenshotScreen;
        private ImageAnnotationsController _imageAnnotationScreen;
        private PlayerUiCommentEditorScreen _commentEditorScreen;

        private ScreenshotCommentController _screenshotCommentController;
        private CommentOverviewController _commentOverviewController;

        /// <summary>
        /// Starts false. OpenScreenshotScreen and OpenCommentOverview set it to true, and
        /// OnStateExit sets it back to false, so observers can show or hide the surrounding panel.
        /// </summary>
        private readonly ReactiveProperty<bool> _isRootPanelVisible = new ReactiveProperty<bool>(false);

        public IReadOnlyReactiveProperty<bool> IsRootPanelVisible { get {return _isRootPanelVisible;} }
        /// <summary>
        /// Reads the screenshot screen created in Initialize, so this is only usable after
        /// Initialize has run.
        /// </summary>
        public bool IsScreenshotMode { get { return _screenshotScreen.IsVisible; } }

        public PlayerUiCommentController(
            PlayerUiCommentScreenshotScreen.Factory screenshotScreenFactory,
            ImageAnnotationsController.Factory imageAnnotationsFactory,
            PlayerUiCommentEditorScreen.Factory commentEditorFactory,
            ExplorerPlayerContext explorerPlayerContext,
            ExplorerPlayerHotkeyHandler hotkeyHandler,
            ICommonPopupHandler popupHandler,
            CommentManager commentManager,
            TaskSystem asyncProcessor,
            SceneManager sceneManager,
            StateManager stateManager,
            SignalBus signalBus,
            Transform parent)
        {
            _screenshotScreenFactory = screenshotScreenFactory;
            _imageAnnotationsFactory = imageAnnotationsFactory;
            _commentEditorFactory = commentEditorFactory;
            _explorerPlayerContext = explorerPlayerContext;
            _hotkeyHandler = hotkeyHandler;
            _popupHandler = popupHandler;
            _commentManager = commentManager;
            _asyncProcessor = asyncProcessor;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _signalBus = signalBus;

            _parent = parent;
        }

        /// <summary>
        /// Zenject calls this injected method after construction, so the screens and controllers
        /// exist before the Open methods or Dispose are used. The attribute silences the
        /// unused-member warning.
        /// </summary>
        [Inject]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0051:Remove unused private members", Justification = "Required for Zenject")]

        public void Initialize()
        {
            // The screens must exist before the controller below is built, because it receives
            // them by reference.
            CreateScreens();

            _screenshotCommentController = new ScreenshotCommentController(
                _screenshotScreen,
                _imageAnnotationScreen,
                _commentEditorScreen,
                _explorerPlayerContext,
                _popupHandler,
                _commentManager,
                _asyncProcessor,
                _sceneManager,
                _stateManager,
                _signalBus
            );
            _commentOverviewController = new CommentOverviewController();

            // Both exit streams feed one handler, so leaving either flow re-enables hotkeys and
            // hides the root panel in the same way.
            _screenshotCommentController.ExitStream
                .ParameterlessMerge(_commentOverviewController.ExitStream)
                .Subscribe(_ => OnStateExit())
                .AddTo(this);
        }

        /// <summary>
        /// The screens are disposed before the controllers that drive them. base.Dispose comes last
        /// and releases the exit subscription added in Initialize.
        /// </summary>
        public override void Dispose()
        {
            _screenshotScreen.Dispose();
            _imageAnnotationScreen.Dispose();
            _commentEditorScreen.Dispose();

            _screenshotCommentController.Dispose();
            _commentOverviewController.Dispose();

            base.Dispose();
        }

        void CreateScreens()
        {
            // Each screen is created and hidden at once, and the flow shows only the one it needs.
            _screenshotScreen = _screenshotScreenFactory.Create(_parent);
            _screenshotScreen.Hide();

            _imageAnnotationScreen = _imageAnnotationsFactory.Create(false, false);
            _imageAnnotationScreen.Hide();

            _imageAnnotationScreen.UiView.NextButton.GetComponentInChildren<IMgText>().Color = Color.black;

            _commentEditorScreen = _commentEditorFactory.Create(_parent);
            _commentEditorScreen.Hide();
        }

        /// <summary>
        /// Forwards publish data straight to the editor screen, without going through the
        /// screenshot controller.
        /// </summary>
        public void PopulateView(PublishData publishData)
        {
            this._commentEditorScreen.PopulateView(publishData);
        }
        /// <summary>
        /// Hotkeys stay off until the flow exits, so player shortcuts do not fire while the user
        /// captures or types.
        /// </summary>
        public void OpenScreenshotScreen()
        {
            _isRootPanelVisible.Value = true;

            _hotkeyHandler.Enabled = false;
            _screenshotCommentController.Enter();
        }

        /// <summary>
        /// Uses the same panel and hotkey setup as OpenScreenshotScreen, and OnStateExit undoes
        /// both.
        /// </summary>
        public void OpenCommentOverview()
        {
            _isRootPanelVisible.Value = true;
            
            _hotkeyHandler.Enabled = false;
            _commentOverviewController.Enter();
        }



        /// <summary>
        /// Runs when either nested controller exits, and reverses what the Open methods set.
        /// </summary>
        void OnStateExit()
        {
            _hotkeyHandler.Enabled = true;
            _isRootPanelVisible.Value = false;
        }


        /// <summary>
        /// Runs the screenshot comment flow as a chain of screens: capture, then annotation, then
        /// editor, with side trips back to capture or annotation from the editor. Each step flushes
        /// _screenDisposables, hides the current screen and subscribes to the next, so only the
        /// visible screen's events are handled. A successful upload or a confirmed discard returns
        /// to a fresh capture screen. Only Back on the first capture screen leaves the flow.
        /// </summary>
        class ScreenshotCommentController : IDisposable
        {
            private readonly Subject<Unit> _exitStream = new Subject<Unit>();
            public IObservableRx<Unit> ExitStream { get { return _exitStream; } }

            readonly PlayerUiCommentScreenshotScreen _screenshotScreen;
            readonly ImageAnnotationsController _imageAnnotationsScreen;
            readonly PlayerUiCommentEditorScreen _commentEditorScreen;
            readonly ExplorerPlayerContext _explorerPlayerContext;
            readonly ICommonPopupHandler _popupHandler;
            readonly CommentManager _commentManager;
            readonly TaskSystem _asyncProcessor;
            readonly SceneManager _sceneManager;
            readonly StateManager _stateManager;
            readonly SignalBus _signalBus;

            /// <summary>
            /// The texture the flow currently holds, or null. It is destroyed through
            /// ClearScreenshotTexture whenever it is replaced or dropped, so a non-null value here
            /// means a texture that still needs destroying.
            /// </summary>
            Texture2D _screenshotTexture;
            /// <summary>
            /// Holds the subscriptions of whichever screen is showing. Flushing it before each
            /// screen switch stops the old screen's handlers.
            /// </summary>
            private readonly DisposeGroup _screenDisposables = new DisposeGroup();

            public ScreenshotCommentController(
                PlayerUiCommentScreenshotScreen screenshotScreen, 
                ImageAnnotationsController imageAnnotations, 
                PlayerUiCommentEditorScreen commentEditor,
                ExplorerPlayerContext explorerPlayerContext,
                ICommonPopupHandler popupHandler,
                CommentManager commentManager,
                TaskSystem asyncProcessor,
                SceneManager sceneManager,
                StateManager stateManager,
                SignalBus signalBus)
            {
                _screenshotScreen = screenshotScreen;
                _imageAnnotationsScreen = imageAnnotations;
                _commentEditorScreen = commentEditor;
                _explorerPlayerContext = explorerPlayerContext;
                _popupHandler = popupHandler;
                _commentManager = commentManager;
                _asyncProcessor = asyncProcessor;
                _sceneManager = sceneManager;
                _stateManager = stateManager;
                _signalBus = signalBus;
            }

            /// <summary>
            /// Releases the screen subscriptions and destroys any held texture when the owner is
            /// disposed partway through the flow.
            /// </summary>
            public void Dispose()
            {
                _screenDisposables.Flush();

                //For instances where screenshot is not yet passed to commentEditor
                if (_screenshotTexture != null)
                {
                    ClearScreenshotTexture();
                }
            }
            public void Enter()
            {
                ShowInitialScreenshotScreen();
            }
           
            /// <summary>
            /// Reached only from Back on the initial screenshot screen. The texture is cleared
            /// before the exit is signalled, so the owner sees a finished flow.
            /// </summary>
            private void Exit()
            {
                _screenDisposables.Flush();
                //For instances where screenshot is not yet passed to commentEditor
                if (_screenshotTexture != null)
                {
                    ClearScreenshotTexture();
                }

                _exitStream.OnNext(Unit.Default);
            }
            /// <summary>
            /// Precondition: a texture is held. Callers that cannot be sure of this check for null
            /// first.
            /// </summary>
            private void ClearScreenshotTexture()
            {
                Assert.IsNotNull(_screenshotTexture);

                UnityEngine.Object.Destroy(_screenshotTexture);
                _screenshotTexture = null;
            }

            void ShowInitialScreenshotScreen()
            {
                _screenshotScreen.Show();
                // Back here leaves the whole flow. This differs from the screenshot screen opened
                // from the editor, whose Back returns to the editor.
                _screenshotScreen.BackPressed.Subscribe( _ => OnInitialScreenshotQuit()).AddTo(_screenDisposables);
                _screenshotScreen.ScreenshotCaptured.Subscribe(OnInitialScreenshotCaptured).AddTo(_screenDisposables);
            }
           

            void OnInitialScreenshotQuit()
            {
                _screenDisposables.Flush();
                
                _screenshotScreen.Hide();
                Exit();
            }

            /// <summary>
            /// The texture slot must be empty at this point. Every path back to the initial
            /// screenshot screen clears it first.
            /// </summary>
            void OnInitialScreenshotCaptured(Texture2D screenshotTexture)
            {
                _screenDisposables.Flush();
                _screenshotScreen.Hide();

                Assert.IsNull(_screenshotTexture);
                _screenshotTexture = screenshotTexture;

                ShowInitialImageAnnotationScreen();
            }

            void ShowInitialImageAnnotationScreen()
            {
                // The screen is shown before it is given the image to annotate.
                Assert.IsNotNull(_screenshotTexture);

                _imageAnnotationsScreen.Show();
                _imageAnnotationsScreen.SetAnnotationsImage(_screenshotTexture);
                _imageAnnotationsScreen.ResultStream.Subscribe(OnInitialImageAnnotationResult).AddTo(_screenDisposables);
            }
            

            /// <summary>
            /// A null result means the annotation was abandoned, so the user goes back to capture.
            /// Otherwise the annotated texture takes the slot. The original texture is destroyed in
            /// both cases.
            /// </summary>
            void OnInitialImageAnnotationResult(Texture2D resultTexture)
            {
                _screenDisposables.Flush();
                
                _imageAnnotationsScreen.Hide();
                ClearScreenshotTexture();

                if (resultTexture == null)
                {
                    ShowInitialScreenshotScreen();
                    return;
                }

                _screenshotTexture = resultTexture;

                // The editor starts with one state entry, mapping the active state's Id to its
                // resolved name, plus the annotated image.
                var commentEditorData = new PlayerUiCommentEditorScreen.CommentEditorData();

                string stateName;
                StateData.Resolvers.Name.GetStateValue(_stateManager.ActiveState, out stateName);
                commentEditorData.StateIdNamePairs.Add(_stateManager.ActiveState.Id, stateName);

                commentEditorData.Image = resultTexture;

                _commentEditorScreen.PopulateCommentEditor(commentEditorData);
                ShowCommentEditorScreen();
            }

            /// <summary>
            /// Called again after every capture or annotation side trip, so all five editor
            /// subscriptions are rebuilt after each flush.
            /// </summary>
            void ShowCommentEditorScreen()
            {
                _commentEditorScreen.Show();

                _commentEditorScreen.SavePressed.Subscribe(OnCommentEditorSavePressed).AddTo(_screenDisposables);
                _commentEditorScreen.CancelPressed.Subscribe(_ => OnCommentEditorCancelPressed()).AddTo(_screenDisposables);
                _commentEditorScreen.AddScreenshotPressed.Subscribe(_ => OnCommentEditorAddScreenshotPressed()).AddTo(_screenDisposables);
                _commentEditorScreen.EditScreenshotPressed.Subscribe(_ => OnCommentEditorEditScreenshotPressed()).AddTo(_screenDisposables);
                _commentEditorScreen.DeleteScreenshotPressed.Subscribe(_ => OnCommentEditorDeleteScreenshotPressed()).AddTo(_screenDisposables);
            }

            void OnCommentEditorSavePressed(PlayerUiCommentEditorScreen.CommentEditorData commentData)
            {
                // The checks run in order and stop at the first failure. For example, with no
                // states and an empty title, only the state error toast appears, and nothing is
                // uploaded.
                if (commentData.StateIdNamePairs.Count == 0)
                {
                    var notification = new PlayerNotificationSignal(ToastHandler.Types.Error, "Comment Submission Failed", "Please select at least one state to proceed");
                    _signalBus.Fire(notification);
                    return;
                }

                if (string.IsNullOrEmpty(commentData.Keyword))
                {
                    var notification = new PlayerNotificationSignal(ToastHandler.Types.Error, "Comment Submission Failed", "A title is required to proceed");
                    _signalBus.Fire(notification);
                    return;
                }

                // Hands the upload to the async processor, so this handler returns at once.
                _asyncProcessor.Process(UploadComments(commentData));
            }

            async Task UploadComments(PlayerUiCommentEditorScreen.CommentEditorData commentData)
            {
                // Blocks editor input during the upload. OnCommentsUploadComplete turns the
                // blocker off on both success and failure.
                _commentEditorScreen.SetClickBlockerEnabled(true);
                
                // The null-conditional chain falls back to the origin and the identity rotation
                // when the scene manager, the camera property or its value is missing.
                var cameraPos = _sceneManager?.SceneCamera?.Value?.Position ?? Vector3.zero;
                var cameraRot = _sceneManager?.SceneCamera?.Value?.Rotation ?? Quaternion.identity;
                // Appends the .exl suffix, so "Intro" becomes "Intro.exl".
                var lessonName = $"{_explorerPlayerContext.LessonName}.exl";
                
                var isSuccessful = await _commentManager.UploadNewComments(commentData.Keyword, commentData.Description, cameraPos, cameraRot, lessonName, commentData.StateIdNamePairs, commentData.Image);
                OnCommentsUploadComplete(isSuccessful);
            }

            private void OnCommentsUploadComplete(bool isSuccessful)
            {
                _commentEditorScreen.SetClickBlockerEnabled(false);

                // On failure the editor stays open with its subscriptions intact, so Save can be
                // pressed again.
                if (!isSuccessful)
                {
                    var notification = new PlayerNotificationSignal(ToastHandler.Types.Error, "Comment Error", "An issue occured while sending comments to the server, check your connection and try again");
                    _signalBus.Fire(notification);
                    return;
                }

                // On success the flow restarts at capture instead of exiting, so several comments
                // can be sent in one session.
                _screenDisposables.Flush();
                _commentEditorScreen.Hide();

                //For instances where screenshot is not yet passed to commentEditor
                if (_screenshotTexture != null)
                {
                    ClearScreenshotTexture();
                }

                var uploadSuccessSignal = new PlayerNotificationSignal(ToastHandler.Types.Success, "Comment Sent", "Your comment has been successfully sent to the server");
                _signalBus.Fire(uploadSuccessSignal);

                ShowInitialScreenshotScreen();
            }

            /// <summary>
            /// Cancel does not close the editor right away; it asks for confirmation first.
            /// </summary>
            void OnCommentEditorCancelPressed()
            {
                _asyncProcessor.Process(PromptForCancelingCommentEditorChanges());
            }

            async Task PromptForCancelingCommentEditorChanges()
            {
                const string keep = "Discard";
                var choice = await _popupHandler.GetChoiceAsync("Unsaved Comment", "Are you sure you want to discard this new comment? Changes you made will not be saved", new[] { keep, "Cancel" });
                // Index 0 is the first option, labelled by the keep constant. Any other answer,
                // including Cancel, leaves the editor as it was.
                if (choice != 0)
                {
                    return;
                }
                _screenDisposables.Flush();
                _commentEditorScreen.Hide();

                //For instances where screenshot is not yet passed to commentEditor
                if (_screenshotTexture != null)
                {
                    ClearScreenshotTexture();
                }

                ShowInitialScreenshotScreen();
            }

            /// <summary>
            /// Add screenshot side trip. The editor is only hidden, not repopulated, before the
            /// capture screen opens.
            /// </summary>
            void OnCommentEditorAddScreenshotPressed()
            {
                _screenDisposables.Flush();
                _commentEditorScreen.Hide();
                ShowScreenshotScreenForExistingComment();
            }

            void ShowScreenshotScreenForExistingComment()
            {
                _screenshotScreen.Show();

                // Back here returns to the editor instead of leaving the flow.
                _screenshotScreen.BackPressed.Subscribe(_ => OnAddScreenshotQuit()).AddTo(_screenDisposables);
                _screenshotScreen.ScreenshotCaptured.Subscribe(OnAddScreenshotCaptured).AddTo(_screenDisposables);
            }

            void OnAddScreenshotQuit()
            {
                _screenDisposables.Flush();
                
                _screenshotScreen.Hide();
                ShowCommentEditorScreen();
            }

            /// <summary>
            /// The assert requires that no texture is held, so adding a screenshot needs the
            /// previous one deleted first. The editor is shown and its subscriptions rebuilt before
            /// SetImage receives the new texture.
            /// </summary>
            void OnAddScreenshotCaptured(Texture2D texture)
            {
                _screenDisposables.Flush();

                _screenshotScreen.Hide();

                Assert.IsNull(_screenshotTexture);
                _screenshotTexture = texture;

                ShowCommentEditorScreen();
                _commentEditorScreen.SetImage(texture);
            }


            /// <summary>
            /// Editing needs a held texture. The annotation screen is shown first and then given
            /// that texture as its image.
            /// </summary>
            void OnCommentEditorEditScreenshotPressed()
            {
                _screenDisposables.Flush();
                _commentEditorScreen.Hide();
                
                Assert.IsNotNull(_screenshotTexture);
                
                ShowImageAnnotationScreenForExistingComment();
                _imageAnnotationsScreen.SetAnnotationsImage(_screenshotTexture);
            }

            /// <summary>
            /// Destroys the held texture, which leaves the slot empty for a later Add screenshot.
            /// ClearScreenshotTexture asserts that a texture is held.
            /// </summary>
            void OnCommentEditorDeleteScreenshotPressed ()
            {
                ClearScreenshotTexture();
            }

            void ShowImageAnnotationScreenForExistingComment()
            {
                _imageAnnotationsScreen.Show();
                _imageAnnotationsScreen.ResultStream.Subscribe(OnExistingImageAnnotationResult).AddTo(_screenDisposables);
            }

            /// <summary>
            /// The editor returns in both cases. A null result keeps the current texture. A
            /// non-null result destroys the old texture and puts the annotated one into the slot
            /// and into the editor.
            /// </summary>
            void OnExistingImageAnnotationResult(Texture2D result)
            {
                _screenDisposables.Flush();

                _imageAnnotationsScreen.Hide();
                ShowCommentEditorScreen();

                if (result != null)
                {
                    ClearScreenshotTexture();

                    _screenshotTexture = result;

                    _commentEditorScreen.SetImage(_screenshotTexture);
                }
            }
        }

        /// <summary>
        /// Follows the screenshot controller's pattern of an exit stream plus a screen-disposables
        /// group, so the owner can merge both exit streams and dispose both controllers alike.
        /// </summary>
        class CommentOverviewController : IDisposable
        {
            private readonly Subject<Unit> _exitStream = new Subject<Unit>();
            public IObservableRx<Unit> ExitStream { get { return _exitStream; } }
            private readonly DisposeGroup _screenDisposables = new DisposeGroup();

            public void Dispose()
            {
                _screenDisposables.Flush();
            }
            public void Enter()
            {
            }
            private void Exit()
            {
                _screenDisposables.Flush();
                _exitStream.OnNext(Unit.Default);
            }
        }
    }
}
