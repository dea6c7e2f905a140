/*
 * Holds the state and dependencies behind the player's in-scene UI menu. The constructor, which
 * Zenject calls with every service, slide command and tool signal it needs, only copies those
 * arguments into fields. Field initializers set up the rest: a menu-selection stream, groups of
 * subscriptions, the user and room lookups, undo and membership sets, and a fixed color palette.
 * All of these exist once the object is built. The class is registered for Zenject's per-frame and
 * late-frame updates through ITickable and ILateTickable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zenject;
using ModestTree.Util;
using ModestTree.Mellevo.CommonSignals;
using ModestTree.Dalrelor;
using ModestTree.Dalrelor.Layouts;
using ModestTree.Mellevo;
using ModestTree;
using UnityEngine;
using Types = ModestTree.Dalrelor.Types;
using LinqExtensions = ModestTree.LinqExtensions;
using Zenject.Internal;
using UniRx;
using PortalHelper = ModestTree.Mellevo.PortalHelper;
using UnityEngine.Video;
using VRTK;

namespace ModestTree.Mellevo.Explorer
{
    // Handles user interactions on the Player UI.
    public partial class PlayerUiMenuController : DisposableCollectorBase, ITickable, ILateTickable
    {
        /// <summary>
        /// As a const this text is substituted into each place that reads it at compile time, so it
        /// cannot vary at runtime.
        /// </summary>
        const string _kickedMessage = "You have been kicked from the room";

        /// <summary>
        /// These services are readonly and assigned only in the constructor, so no member can swap
        /// them out after construction.
        /// </summary>
        readonly ExplorerSceneController _sceneController;
        readonly DevicePermissionManager _devicePermissionManager;
        readonly FocusSelectedHandler _focusSelectedHandler;
        readonly PlayerUiErrorSignal _playerUiErrorSignal;
        readonly PlayerSettingsModel _playerSettingsModel;
        readonly PermissionsManager _permissionsManager;
        readonly MenuActionHandler _menuActionHandler;
        readonly TickableManager _tickManager;
        readonly ExplorerClient _explorerClient;
        readonly MgInputManager _inputManager;
        readonly AsyncProcessor _asyncProcessor;
        /// <summary>
        /// May be null: the matching constructor parameter is marked InjectOptional, so Zenject
        /// passes null when no PlayerCamera is bound, and any code that reads this field needs a
        /// null check.
        /// </summary>
        readonly PlayerCamera _playerCamera;
        readonly IAssetManager _assetManager;
        readonly PortalHelper _portalHelper;
        readonly SceneManager _sceneManager;
        readonly StateManager _stateManager;
        readonly PlayerUiView _view;
        readonly IVoipClient _voipClient;
        readonly IUiFactory _playerListAltRowFactoryInterface;
        readonly SignalBus _signalBus;

        /// <summary>
        /// Unlike the services above, these commands and signals are not readonly, so the compiler
        /// does not prevent later reassignment; the constructor sets each of them from its
        /// argument.
        /// </summary>
        PlayerUiCommand.NextSlide _nextSlideCommand;
        PlayerUiCommand.PrevSlide _prevSlideCommand;
        PlayerUiCommand.MoveSlide _moveSlideCommand;
        PlayerUiCommand.ToggleSceneObjectVisibility _toggleVisibilityCommand;
        PlayerUiCommand.ToggleSceneObjectHighlight _toggleHighlightCommand;
        PlayerUiCommand.ToggleSceneObjectEffect _toggleEffectCommand;
        CaptureScreenshot _captureScreenshot;
        PlayerToolState _playerToolState;
        FreeModeSignal _freeModeSignal;
        FreeModeTypeSignal _freeModeTypeSignal;
        FreeDrawSignal _freeDrawSignal;
        FreeDrawDrawModeSignal _freeDrawDrawModeSignal;
        FreeDrawLineThicknessSignal _freeDrawLineThicknessSignal;
        FreeDrawClearDrawingsSignal _freeDrawClearDrawingsSignal;
        PlaceBeaconEnabledSignal _placeBeaconEnabledSignal;
        BeaconLightsEnabledSignal _beaconLightsEnabledSignal;
        RemoveBeaconSignal _removeBeaconSignal;
        GroupTeleportEnabledSignal _groupTeleportEnabledSignal;
        GroupTeleportTypeSignal _groupTeleportTypeSignal;
        PlayerNotificationSignal _playerNotificationSignal;
        ShowMenuCommand _showMenuCommand;

        /// <summary>
        /// A UniRx Subject pushes each value given to OnNext to all current subscribers, and late
        /// subscribers do not get earlier values. It is created in its initializer, so it already
        /// exists before the constructor body runs.
        /// </summary>
        Subject<PlayerUiView.MainMenuItemOption> _selectedMenuOptionChanged = new Subject<PlayerUiView.MainMenuItemOption>();
        /// <summary>
        /// A list of pairs rather than a dictionary, so entries keep their insertion order and the
        /// same key may appear more than once.
        /// </summary>
        readonly List<KeyValuePair<string,string>> _questionAnswers = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Starts true, so the content area counts as collapsed until something sets this to false.
        /// </summary>
        bool _contentCollapsed = true;

        /// <summary>
        /// Each CompositeDisposable groups the subscriptions for one part of the UI. Clear disposes
        /// every subscription in the group and leaves it usable for new ones. Dispose also disposes
        /// them, but anything added afterwards is disposed at once. Keeping the groups separate
        /// lets one area be torn down without cutting the others' subscriptions.
        /// </summary>
        CompositeDisposable _leftContentSubscriptions = new CompositeDisposable();
        CompositeDisposable _leftContentSelectionSubscriptions = new CompositeDisposable();
        CompositeDisposable _rightContentSubscriptions = new CompositeDisposable();
        CompositeDisposable _collapsedSlideContentDropdownListSubscriptions = new CompositeDisposable();
        CompositeDisposable _currentToolSubscriptions = new CompositeDisposable();
        CompositeDisposable _toolDetailsSubscriptions = new CompositeDisposable();
        CompositeDisposable _expandRootSubscriptions = new CompositeDisposable();
        CompositeDisposable _animationRootSubscriptions = new CompositeDisposable();

        bool _freeDrawModeActive;

        /// <summary>
        /// An int field, so it starts at 0 until assigned.
        /// </summary>
        int _selectedSlide;

        /// <summary>
        /// These selection references start as null, which means nothing is selected yet.
        /// </summary>
        PlayerUiView.MainMenuItem _selectedMenu;
        PlayerUiView.MainMenuItemOption _selectedMenuOption;
        MgMonoControl _selectedCollapsedContentPanel;
        PlayerUiView.Tool _selectedTool;

        PlayerUiView.MainMenuItemOption _questionMenuItemOption;
        PlayerUiView.MainMenuItemOption _imageMenuItemOption;
        PlayerUiView.MainMenuItemOption _videoMenuItemOption;

        PlayerUiView.Tool _selectionTool;
        PlayerUiView.Tool _freeGrabTool;
        PlayerUiView.Tool _drawArrowTool;
        PlayerUiView.Tool _freeDrawTool;
        PlayerUiView.Tool _beaconTool;
        PlayerUiView.Tool _groupTeleportTool;
        PlayerUiView.Tool _laserPointerTool;

        PlayerUiView.Tool _highlightTool;
        PlayerUiView.Tool _xrayTool;
        PlayerUiView.Tool _colorTool;
        PlayerUiView.Tool _glowTool;

        List<PlayerUiView.ToolOption> _xrayToolOptions;
        List<PlayerUiView.ToolOption> _colorToolOptions;
        List<PlayerUiView.ToolOption> _highlightToolOptions;
        List<PlayerUiView.ToolOption> _glowToolOptions;

        PlayerUiView.ToolOption _solidColorToolOption;

        PlayerUiView.ToolOption _effectToolClearOption;

        List<PlayerUiView.ToolOption> _drawModeLineThicknessOptions;
        PlayerUiView.ToolOption _drawToolClearOption;

        List<PlayerUiView.ToolOption> _drawToolOptions;

        List<PlayerUiView.ToolOption> _beaconToolOptions;
        PlayerUiView.ToolOption _beaconRemoveOption;
        PlayerUiView.ToolOption _beaconLightsOption;

        List<PlayerUiView.ToolOption> _groupTeleportPatterns;

        Vector3 _savedExpandPoint;

        PlayerUiView.Tool _clearEffectsTool;

        PlayerUiView.Tool _visibilityTool;
        PlayerUiView.ToolOption _visibilityToolUndoOption;
        PlayerUiView.ToolOption _visibilityToolShowAllOption;

        bool _userInitialized;
        bool _isVr;
        IStateActionData _activeSlideContent;
        /// <summary>
        /// Nullable, so null, its starting value, stands for no key, as distinct from any actual
        /// Guid.
        /// </summary>
        Guid? _desiredAssetKey;
        /// <summary>
        /// A nullable bool has three states, and it starts at null, which is distinct from false.
        /// </summary>
        bool? _isPresenter;
        bool _lobbyUpdateQueued;
        bool _arSupported;
        /// <summary>
        /// Plain bool flags like this one start as false.
        /// </summary>
        bool _isDirty;

        ProductSceneSettings _talsalioSceneSettings;
        ScreenCaptureSettings _screenCaptureSettings;

        UiFactoryListRowFactory _playerListAltRowFactory;

        StateData _currentState;
        PortalHelper.ApiRoom _currentRoom;

        List<IStateActionData> _currentStateImageData;
        List<IStateActionData> _currentStateInfoData;
        List<IStateActionData> _currentStateVideoData;
        AssetHandle<Texture2D> _textureHandle;
        AssetHandle<VideoLoadResult> _videoHandle;

        /// <summary>
        /// The palette has nine options, listed in a fixed order. Each entry sets only Color, so
        /// every other ToolOption property keeps its default value.
        /// </summary>
        List<PlayerUiView.ToolOption> _colorOptions = new List<PlayerUiView.ToolOption>()
        {
            new PlayerUiView.ToolOption()
            {
                // Unity's Color.red is (1, 0, 0, 1). The entries given as Color32 are converted to
                // Color by dividing each byte by 255, so (240, 139, 24, 255) becomes about (0.941,
                // 0.545, 0.094, 1).
                Color = Color.red,
            },
            new PlayerUiView.ToolOption()
            {
                Color = new Color32(240, 139, 24, 255),
            },
            new PlayerUiView.ToolOption()
            {
                Color = new Color32(255, 255, 0, 255),
            },
            new PlayerUiView.ToolOption()
            {
                Color = new Color32(0, 176, 15, 255),
            },
            new PlayerUiView.ToolOption()
            {
                Color = new Color32(48, 255, 245, 255),
            },
            new PlayerUiView.ToolOption()
            {
                Color = Color.blue,
            },
            new PlayerUiView.ToolOption()
            {
                Color = new Color32(179, 48, 255, 255),
            },
            new PlayerUiView.ToolOption()
            {
                Color = Color.white,
            },
            new PlayerUiView.ToolOption()
            {
                Color = Color.black,
            },
        };

        /// <summary>
        /// Keyed by string. With Dictionary, Add throws on a duplicate key while the indexer
        /// overwrites the old value, so repeated keys must go through the indexer or be checked
        /// with ContainsKey or TryGetValue first.
        /// </summary>
        readonly Dictionary<string, PortalHelper.UserProfile> _projectUsers = new Dictionary<string, PortalHelper.UserProfile>();
        /// <summary>
        /// Keyed by the tool object itself, so a lookup finds an entry only when given a key the
        /// dictionary counts as equal.
        /// </summary>
        readonly Dictionary<PlayerUiView.Tool, bool> _toolPermissions = new Dictionary<PlayerUiView.Tool, bool>();

        readonly RxDictionary<string, UserModel> _roomUsers = new RxDictionary<string, UserModel>();

        /// <summary>
        /// Last-in, first-out: Pop returns the id most recently pushed. For example, pushing ids A
        /// then B makes the first Pop return B and the next return A. Pop on an empty stack throws,
        /// so check Count before popping.
        /// </summary>
        Stack<Pid> _objectHideUndoIdStack = new Stack<Pid>();
        /// <summary>
        /// HashSet keeps one copy of each string, so Add returns false and changes nothing when the
        /// name is already present.
        /// </summary>
        HashSet<string> _removedUsers = new HashSet<string>();
        HashSet<string> _kickedUsers = new HashSet<string>();
        HashSet<string> _invitedUsers = new HashSet<string>();

        /// <summary>
        /// Starts empty, so any index read before entries are added will throw.
        /// </summary>
        List<Vector2> _playerRowUiPositions = new List<Vector2>();

        Subject _playerRowMuteSilenceUpdateSubject = new Subject();

        public PlayerUiMenuController(
            PlayerUiView view,
            AsyncProcessor asyncProcessor,
            [InjectOptional] PlayerCamera playerCamera,
            TickableManager tickManager,
            FocusSelectedHandler focusSelectedHandler,
            PlayerUiCommand.NextSlide nextSlideCommand,
            PlayerUiCommand.PrevSlide prevSlideCommand,
            PlayerUiCommand.MoveSlide moveSlideCommand,
            PlayerUiCommand.ToggleSceneObjectVisibility toggleVisibilityCommand,
            PlayerUiCommand.ToggleSceneObjectHighlight toggleHighlightCommand,
            PlayerUiCommand.ToggleSceneObjectEffect toggleEffectCommand,
            CaptureScreenshot captureScreenshot,
            FreeModeSignal freeModeSignal,
            FreeModeTypeSignal freeModeTypeSignal,
            PlayerToolState playerToolState,
            FreeDrawSignal freeDrawSignal,
            FreeDrawDrawModeSignal freeDrawDrawModeSignal,
            FreeDrawLineThicknessSignal freeDrawLineThicknessSignal,
            FreeDrawClearDrawingsSignal freeDrawClearDrawingsSignal,
            PlaceBeaconEnabledSignal placeBeaconEnabled,
            BeaconLightsEnabledSignal beaconLightsEnabledSignal,
            RemoveBeaconSignal removeBeaconSignal,
            GroupTeleportEnabledSignal groupTeleportEnabledSignal,
            GroupTeleportTypeSignal groupTeleportTypeSignal,
            PlayerNotificationSignal playerNotificationSignal,
            ShowMenuCommand showMenuCommand,
            PlayerUiErrorSignal playerUiErrorSignal,
            PortalHelper portalHelper,
            PermissionsManager permissionsManager,
            IAssetManager assetManager,
            IUiFactory playerListAltRowFactoryInterface,
            ExplorerClient explorerClient,
            IVoipClient voipClient,
            PlayerSettingsModel playerSettingsModel,
            ExplorerSceneController sceneController,
            DevicePermissionManager devicePermissionManager,
            MenuActionHandler menuActionHandler,
            SceneManager sceneManager,
            StateManager stateManager,
            MgInputManager inputManager,
            SignalBus signalBus)
        {
            // The constructor only stores its arguments and makes no calls, so these assignments
            // can be reordered freely. Nothing that depends on another service is set up here.
            _devicePermissionManager = devicePermissionManager;
            _view = view;
            _asyncProcessor = asyncProcessor;
            // This is stored as given, which may be null because of InjectOptional.
            _playerCamera = playerCamera;
            _tickManager = tickManager;
            _focusSelectedHandler = focusSelectedHandler;
            _nextSlideCommand = nextSlideCommand;
            _prevSlideCommand = prevSlideCommand;
            _moveSlideCommand = moveSlideCommand;
            _toggleVisibilityCommand = toggleVisibilityCommand;
            _toggleHighlightCommand = toggleHighlightCommand;
            _toggleEffectCommand = toggleEffectCommand;
            _captureScreenshot = captureScreenshot;
            _freeModeSignal = freeModeSignal;
            _freeModeTypeSignal = freeModeTypeSignal;
            _playerToolState = playerToolState;
            _freeDrawSignal = freeDrawSignal;
            _freeDrawDrawModeSignal = freeDrawDrawModeSignal;
            _freeDrawLineThicknessSignal = freeDrawLineThicknessSignal;
            _freeDrawClearDrawingsSignal = freeDrawClearDrawingsSignal;
            _placeBeaconEnabledSignal = placeBeaconEnabled;
            _beaconLightsEnabledSignal = beaconLightsEnabledSignal;
            _removeBeaconSignal = removeBeaconSignal;
            _groupTeleportEnabledSignal = groupTeleportEnabledSignal;
            _groupTeleportTypeSignal = groupTeleportTypeSignal;
            _playerNotificationSignal = playerNotificationSignal;
            _showMenuCommand = showMenuCommand;
            _playerUiErrorSignal = playerUiErrorSignal;
            _portalHelper = portalHelper;
            _permissionsManager = permissionsManager;
            _assetManager = assetManager;
            _playerListAltRowFactoryInterface = playerListAltRowFactoryInterface;

            // The remaining assignments follow the same pattern, with each argument going into the
            // readonly field of the same role.
            _explorerClient = explorerClient;
            _voipClient = voipClient;
            _playerSettingsModel = playerSettingsModel;
            _sceneController = sceneController;
            _menuActionHandler = menuActionHandler;
            _sceneManager = sceneManager;
            _stateManager = stateManager;
            _inputManager = inputManager;
            _signalBus = signalBus;
        }
    }
}
