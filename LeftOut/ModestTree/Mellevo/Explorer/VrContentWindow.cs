/*
 * Shows the content of menu actions on a floating VR canvas. Each action from MenuActionHandler
 * first tears down whatever is shown. It then loads a video through VideoPlayerManager, loads an
 * image through the asset manager, or fills the facts view with a multiple-choice title and
 * description; actions marked for the world get no content here. Loaded images and prepared videos
 * both go through OnTextureContentChanged, which fills the image view, sizes the canvas to it and
 * places the window in front of the camera if nothing was showing before. The shown view's close
 * and scale buttons are rewired on every show, and dragging the scale button with a triggered
 * controller resizes the content at a fixed aspect ratio.
 */
using System;
using UnityEngine;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class VrContentWindow : DisposableCollectorBase, IInitializable
    {
        public VideoUiView VideoPreview { get; private set; }
        public ImageUiView ImagePreview { get; private set; }
        public FactsUiView QuestionPreview { get; private set; }
        public Vector3 ShowPosition { get; set; }
        public Quaternion ShowOrientation { get; set; }
        public bool MenuVisible { get; set; }

        /// <summary>
        /// Distances in world units from the camera, used by ResetContentWindowPosition.
        /// </summary>
        private const float _displayDistance = 0.75f;
        private const float _contentVerticalOffset = 0.25f;
        private readonly VrInteractable _contentWindowInteractable;

        /// <summary>
        /// Holds only the current view's button subscriptions; it is cleared before each rewire and
        /// on hide.
        /// </summary>
        private CompositeDisposable _contentWindowSubscriptions = new CompositeDisposable();
        private MenuActionHandler _menuActionHandler;
        private VideoPlayerManager _videoPlayerManager;
        private FactsUiView.Factory _factsFactory;
        private ImageUiView.Factory _imageFactory;
        private VideoUiView.Factory _videoFactory;
        private IAssetManager _assetManager;

        private MgCanvas _canvas;
        private Transform _canvasTransform;
        private IMtCamera _camera;
        /// <summary>
        /// Converts controller movement in world units into UI size units, so moving the hand 0.1
        /// units adds 100 to the content size.
        /// </summary>
        private float _vrDragSensitivity = 1000f;
        private Transform _videoRoot;
        private Vector3 _handleOffset;
        private Vector3 _handleLocalPosition;
        private BoxCollider _collider;
        private VrControllerHandler _rightController;
        private VrControllerHandler _leftController;
        /// <summary>
        /// The view being shown; null means the window is hidden, and that decides whether the next
        /// show recenters the window in front of the camera.
        /// </summary>
        private ContentWindowView _activeView;
        private VrControllerHandler _activeController;
        /// <summary>
        /// The grab-anchor position, content size and height-to-width ratio are captured at resize
        /// drag start; each tick measures from these values, not from the previous tick.
        /// </summary>
        private Vector3 _controllerStart;
        private Vector2 _contentStartSize;
        private float _contentAspectRatio;

        /// <summary>
        /// Handles for the current image or video. Every hide disposes and nulls them, so at most
        /// one of each is held at a time.
        /// </summary>
        private AssetHandle<Texture2D> _textureHandle;
        private VideoPlayerManager.VideoPlayerHandle _videoPlayerHandle;

        public VrContentWindow(
            MgCanvas vrContentWindowCanvas,
            IMtCamera camera,
            MenuActionHandler menuActionHandler,
            VideoPlayerManager videoPlayerManager,
            FactsUiView.Factory factsFactory,
            ImageUiView.Factory imageFactory,
            VideoUiView.Factory videoFactory,
            IAssetManager assetManager,
            [Inject(Id = "RightController")] VrControllerHandler rightController,
            [Inject(Id = "LeftController")] VrControllerHandler leftController)
        {
            // Adds a grab component to the canvas so the window itself can be grabbed; the resize
            // handle turns it off while hovered.
            _contentWindowInteractable = vrContentWindowCanvas.gameObject.AddComponent<VrInteractable>();
            _menuActionHandler = menuActionHandler;
            // Menu streams are subscribed here in the constructor, before Initialize creates the
            // views they use.
            _menuActionHandler.ActionTriggeredStream.Subscribe(OnActionTriggered).AddTo(this);
            _menuActionHandler.HideDisplayStream.Subscribe(OnHideDisplay).AddTo(this);
            _videoPlayerManager = videoPlayerManager;
            _canvas = vrContentWindowCanvas;
            _camera = camera;
            _canvasTransform = vrContentWindowCanvas.transform;
            _factsFactory = factsFactory;
            _imageFactory = imageFactory;
            _videoFactory = videoFactory;
            _assetManager = assetManager;
            _rightController = rightController;
            _leftController = leftController;
            // Parent for the video player objects; it is aligned to the canvas when a video starts
            // and destroyed in Dispose.
            _videoRoot = new GameObject("VideoRoot").transform;
        }

        public void Initialize()
        {
            // This BoxCollider is resized together with the canvas, so its hit area matches the
            // content.
            _collider = _canvas.GetComponent<BoxCollider>();
            ImagePreview = _imageFactory.Create(_canvas, _canvas.Transform);
            VideoPreview = _videoFactory.Create(_canvas, _canvas.Transform);
            QuestionPreview = _factsFactory.Create(_canvas, _canvas.Transform);
            ImagePreview.CreateCloseButtonCollider();
            VideoPreview.CreateCloseButtonCollider();
            QuestionPreview.CreateCloseButtonCollider();
        }

        public override void Dispose()
        {
            // Unity's bool conversion skips the root if its object has already been destroyed.
            if (_videoRoot)
            {
                GameObject.Destroy(_videoRoot.gameObject);
                _videoRoot = null;
            }

            _textureHandle?.Dispose();
            _videoPlayerHandle?.Dispose();

            base.Dispose();
        }

        private void OnActionTriggered(MenuActionHandler.InteractionInfo info)
        {
            // Captured before HidePreviewWindows clears the active view. Replacing content that is
            // already shown keeps the window where the user left it; only a show from hidden
            // recenters it.
            bool previousViewNull = _activeView == null;
            HidePreviewWindows();

            // This action goes to world window
            if (info.DisplayInWorld)
            {
                // Returning after the hide means a world action also closes this window.
                return;
            }

            switch (info.Data.ActionType.Value)
            {
                case ActionData.ActionTypes.Video:
                {
                    // A null file id becomes Guid.Empty. The subscription is attached to the
                    // handle, so disposing the handle on hide ends it.
                    _videoPlayerHandle = _videoPlayerManager.GetVideoPlayer(info.Data.FileId ?? Guid.Empty, _videoRoot.gameObject, info.Data.MediaSettings);
                    _videoPlayerHandle.IsPrepared.Subscribe(OnVideoIsPrepared).AddTo(_videoPlayerHandle);
                    break;
                }
                case ActionData.ActionTypes.Image:
                {
                    _textureHandle = _assetManager.Load<Texture2D>(info.Data.FileId ?? Guid.Empty);
                    _textureHandle.Content.Subscribe(OnTextureContentChanged).AddTo(_textureHandle);
                    break;
                }
                case ActionData.ActionTypes.MultipleChoice:
                {
                    // Facts content is shown at once, since nothing has to load.
                    _activeView = QuestionPreview;
                    QuestionPreview.Label.text = info.Data.Title;
                    QuestionPreview.Content.text = info.Data.Description;
                    QuestionPreview.Show();
                    _canvas.gameObject.SetActive(true);
                    SubscribeToButtonsOnView(QuestionPreview);
                    CenterContentOnWindow();
                    Show(true);
                    if (previousViewNull)
                    {
                        ResetContentWindowPosition();
                    }
                    break;
                }
            }
        }

        private void OnTextureContentChanged(Texture texture)
        {
            // A null texture only clears the image and leaves the rest of the window state as it
            // was.
            if (texture == null)
            {
                ImagePreview.ImagePreview.texture = null;
                return;
            }

            bool previousViewNull = _activeView == null;
            // Videos arrive here too, so a prepared video is shown through the image view using
            // the player's texture.
            _activeView = ImagePreview;
            ImagePreview.Resize(texture.width, texture.height, true);
            ImagePreview.ImagePreview.texture = texture;
            ImagePreview.Show();
            _canvas.gameObject.SetActive(true);
            SubscribeToButtonsOnView(ImagePreview);
            CenterContentOnWindow();
            Show(true);
            if (previousViewNull)
            {
                ResetContentWindowPosition();
            }
        }

        private void OnVideoIsPrepared(bool isPrepared)
        {
            if (!isPrepared)
            {
                return;
            }

            OnTextureContentChanged(_videoPlayerHandle.VideoTexture);
            _videoPlayerHandle.Play();

            // Once the video is playing, the video root is moved to the canvas pose.
            _videoRoot.position = _canvasTransform.position;
            _videoRoot.rotation = _canvasTransform.rotation;
        }

        private void SubscribeToButtonsOnView(ContentWindowView view)
        {
            // Clearing first drops the previous view's button handlers, so closing or resizing
            // only ever acts on the current view.
            _contentWindowSubscriptions.Clear();
            view.CloseButton.MouseClickStream.Use().Subscribe(_ => CloseContentWindow()).AddTo(_contentWindowSubscriptions);
            view.RootPanel.UseRaycastEvent = false;

            view.ScaleButton.MouseEnterStream.Use().Subscribe(_ => OnResizeMouseEnter()).AddTo(_contentWindowSubscriptions);
            view.ScaleButton.DragSourceStartStream.Use().Subscribe(_ => OnResizeDragStart(_)).AddTo(_contentWindowSubscriptions);
            view.ScaleButton.DragSourceTickStream.Subscribe(_ => OnResizeDragTick(_)).AddTo(_contentWindowSubscriptions);
            view.ScaleButton.MouseExitStream.Subscribe(_ => OnResizeMouseExit()).AddTo(_contentWindowSubscriptions);
        }

        private void CloseContentWindow()
        {
            _menuActionHandler.HideDisplay();
        }

        private void OnResizeMouseEnter()
        {
            // Hovering the scale button turns off and releases the window grab, so a drag there
            // resizes the window rather than moving it; leaving the button restores the grab.
            _contentWindowInteractable.enabled = false;
            _contentWindowInteractable.Release();
        }

        private void OnResizeDragStart(MgDragStartArgs args)
        {
            _activeController = null;
            // The right controller wins when both triggers are held. With neither held, the active
            // controller stays null and every tick of this drag is ignored.
            if (_rightController.IsConnected && _rightController.CurrentInputs.TriggerPressed)
            {
                _activeController = _rightController;
            }
            else if (_leftController.IsConnected && _leftController.CurrentInputs.TriggerPressed)
            {
                _activeController = _leftController;
            }
            else
            {
                return;
            }

            _controllerStart = _activeController.GetAttachTransform(VrControllerAttachPoint.GrabAnchor).position;
            _contentStartSize = _activeView.RootPanel.RectTransform.sizeDelta;
            // Height over width: content of 800 by 600 gives 0.75.
            _contentAspectRatio = _contentStartSize.y / _contentStartSize.x;
        }

        private void OnResizeDragTick(MgDragTickArgs args)
        {
            if (_activeController == null || _activeView == null)
            {
                return;
            }
            Vector3 grabState = _activeController.GetAttachTransform(VrControllerAttachPoint.GrabAnchor).position;
            // Movement since drag start is flattened onto the canvas plane and turned into the
            // canvas frame, so x runs along the window's right and y along its up.
            Vector3 directionFromController = Quaternion.Inverse(Quaternion.LookRotation(_canvasTransform.forward, _canvasTransform.up)) * Vector3.ProjectOnPlane(grabState - _controllerStart, -_canvasTransform.forward);
            float deltaX = directionFromController.x * _vrDragSensitivity;
            // Negated so that moving the hand down enlarges the content.
            float deltaY = -directionFromController.y * _vrDragSensitivity;

            // Picks the dominant axis measured in width units and keeps the aspect ratio. Example:
            // from 800 by 600 with ratio 0.75, moving 0.1 right and 0.03 down gives deltaX 100 and
            // deltaY 30; 30 / 0.75 = 40 is less than 100, so the size becomes 900 by 675.
            if (Mathf.Abs(deltaX) > (Mathf.Abs(deltaY) / _contentAspectRatio))
            {
                _activeView.RootPanel.RectTransform.sizeDelta = _contentStartSize + new Vector2(
                    deltaX,
                    deltaX * _contentAspectRatio);
            }
            else
            {
                _activeView.RootPanel.RectTransform.sizeDelta = _contentStartSize + new Vector2(
                    deltaY / _contentAspectRatio,
                    deltaY);
            }

            // Re-centering also resizes the canvas and collider to the new content size.
            CenterContentOnWindow();
        }

        private void OnResizeMouseExit()
        {
            _contentWindowInteractable.enabled = true;
        }

        private void OnHideDisplay()
        {
            HidePreviewWindows();
            // Also drops the button handlers, which hiding alone does not do.
            _contentWindowSubscriptions.Clear();
        }

        public void Show(bool show = true)
        {
            // The canvas transform's object is the same one that HidePreviewWindows deactivates.
            _canvasTransform.gameObject.SetActive(show);
        }

        public void ResetContentWindowPosition()
        {
            // Only move the canvas if it is visible and not grabbed
            if (_canvasTransform.gameObject.activeSelf && !_contentWindowInteractable.IsGrabbedStream.Value)
            {
                // Position uses the camera's full up and forward, but rotation uses only its yaw.
                // A camera at (0, 1.6, 0) looking level along +z puts the window at (0, 1.85,
                // 0.75) facing +z, and the window stays upright when the head tilts.
                Transform camTransform = _camera.GameObject.transform;
                Quaternion orientation = Quaternion.Euler(0, camTransform.rotation.eulerAngles.y, 0);
                _canvasTransform.position = camTransform.position + camTransform.up * _contentVerticalOffset + camTransform.forward * _displayDistance;
                _canvasTransform.rotation = orientation;
            }
        }

        private void CenterContentOnWindow()
        {
            if (_activeView == null)
            {
                return;
            }

            // Reads the content's current size and pins it to the center of its parent with that
            // size and zero offset. It then sizes the canvas to match, so the canvas always wraps
            // the content exactly.
            RectTransform contentTransform = _activeView.RootPanel.RectTransform;
            var rectTransformLocals = contentTransform.GetLocals();

            float contentWidth = rectTransformLocals.GetRect().width;
            float contentHeight = rectTransformLocals.GetRect().height;

            rectTransformLocals.SetRect(VertAnchor.Center, VertEdge.Center, 0f, contentHeight);
            rectTransformLocals.SetRect(HorzAnchor.Center, HorzEdge.Center, 0f, contentWidth);
            contentTransform.SetLocals(rectTransformLocals);

            ResizeContentCanvas(contentWidth, contentHeight);
        }

        public void ResizeContentCanvas(float width, float height)
        {
            _canvas.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            _canvas.RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            // Collider depth is fixed at 1, while width and height follow the content.
            _collider.size = new Vector3(width, height, 1f);
        }

        public void HidePreviewWindows()
        {
            VideoPreview.Hide();
            ImagePreview.Hide();
            QuestionPreview.Hide();

            // Disposing the handles also ends the subscriptions attached to them; nulling them
            // keeps Dispose from disposing them again.
            _videoPlayerHandle?.Dispose();
            _textureHandle?.Dispose();
            _videoPlayerHandle = null;
            _textureHandle = null;

            _activeView = null;
            // Deactivating the canvas with no active view is what lets the next show reposition
            // the window.
            _canvas.gameObject.SetActive(false);
        }
    }
}
