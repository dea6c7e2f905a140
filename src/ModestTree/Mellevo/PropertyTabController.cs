/*
 * Rebuilds the properties tab whenever the selection changes and keeps its status text in line
 * with what is shown. Selection changes are coalesced to one rebuild per tick. Each rebuild tears
 * down the previous editor, property and subscriptions, then classifies the selection as empty,
 * mixed or of one common type. For a common type it aggregates one edit context per selected
 * object into a root property, spawns an editor handler for it in the view's content panel, and
 * updates that handler every tick.
 */
using System.Collections.Generic;
using Zenject;
using System.Linq;
using ModestTree.Util;
using System;
using UniRx;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class PropertyTabController : DisposableCollectorBase, IInitializable, ITickable
    {
        enum States
        {
            NothingSelected,
            MixedTypesSelected,
            Selected,
        }

        readonly SelectionManager _selectionManager;
        readonly PropertyTabView _view;
        readonly TickableManager _tickManager;

        readonly ContextSpawner _contextSpawner;
        readonly EditPropertySpawner _editPropertySpawner;
        readonly CommonPropertyEditorHandler.Pool _propertyEditorHandlerPool;
        readonly EditPropertyDecoratorManager _decoratorManager;

        /// <summary>
        /// Subscriptions tied to the current root editor; they are flushed in ClearContentEditor so
        /// none outlives the editor it watches.
        /// </summary>
        readonly DisposeGroup _contentSubscriptions = new DisposeGroup();

        States _state;
        EditProperty _rootProperty;
        Type _commonType;
        /// <summary>
        /// Non-null exactly while a content editor exists; ClearContentEditor and Tick use it as
        /// that flag, and _rootProperty is set and cleared alongside it.
        /// </summary>
        CommonPropertyEditorHandler _rootPropertyEditorHandler;

        public PropertyTabController(
            SelectionManager selectionManager, PropertyTabView view,
            ContextSpawner contextSpawner, EditPropertySpawner editPropertySpawner,
            CommonPropertyEditorHandler.Pool propertyEditorHandlerPool,
            EditPropertyDecoratorManager decoratorManager,
            TickableManager tickManager)
        {
            _tickManager = tickManager;
            _decoratorManager = decoratorManager;
            _propertyEditorHandlerPool = propertyEditorHandlerPool;
            _editPropertySpawner = editPropertySpawner;
            _contextSpawner = contextSpawner;
            _view = view;
            _selectionManager = selectionManager;
        }

        public void Initialize()
        {
            // StartWith emits once immediately, so the tab is built for the selection present at
            // startup; Sample on the tick stream then yields at most one rebuild per tick, however
            // many changes arrive within it.
            _selectionManager.SelectionChangeStream.DiscardParameter().StartWith()
                .Sample(_tickManager.TickStream).Subscribe(_ => OnSelectionChanged()).AddTo(this);
        }

        public override void Dispose()
        {
            // Clearing first returns the editor to its pool; base.Dispose then disposes the
            // collected selection subscription.
            ClearContentEditor();

            base.Dispose();
        }

        public void ClearContentEditor()
        {
            if (_rootPropertyEditorHandler != null)
            {
                // The editor is despawned before the property it displays is disposed, and the
                // content subscriptions are flushed last.
                _rootPropertyEditorHandler.Despawn();
                _rootPropertyEditorHandler = null;

                Assert.IsNotNull(_rootProperty);
                _rootProperty.Dispose();
                _rootProperty = null;

                _contentSubscriptions.Flush();
            }

            // Checked even when no editor existed, so any decorator left after clearing fails the
            // assert.
            Assert.IsEqual(_decoratorManager.NumDecorators, 0);
        }

        void OnSelectionChanged()
        {
            ClearContentEditor();
            _commonType = null;

            var selectedObjects = _selectionManager.Selected.ToList();

            if (selectedObjects.Count == 0)
            {
                _state = States.NothingSelected;
            }
            else
            {
                _commonType = PropertiesUtil.TryGetCommonType(selectedObjects);

                if (_commonType == null)
                {
                    _state = States.MixedTypesSelected;
                }
                else
                {
                    _state = States.Selected;
                    CreateContentEditor(_commonType, selectedObjects);
                }
            }

            UpdateStateText();
        }

        void CreateContentEditor(Type commonType, List<object> editObjects)
        {
            Assert.That(_contentSubscriptions.IsEmpty);
            Assert.IsNull(_rootProperty);

            // Each context is spawned for the common type so the aggregate can edit them together;
            // three selected objects of one type give three contexts feeding one composite value.
            var contextValues = editObjects
                .Select(x => _contextSpawner.SpawnForValue(commonType, x, false)).ToList();

            var compositeValue = _contextSpawner.SpawnAggregate(contextValues);

            _rootProperty = _editPropertySpawner
                .SpawnProperty("root", "Root", compositeValue, null);

            // These hints force the root onto ObjectEditor without indentation and hand it the
            // view.
            _rootProperty.Hints.Add("EditorType", typeof(ObjectEditor));
            _rootProperty.Hints.Add(ObjectEditor.Hints.EnableIndent, false);
            _rootProperty.Hints.Add("PropertyView", _view);

            _rootPropertyEditorHandler = _propertyEditorHandlerPool.Spawn(
                false, _rootProperty, _view.ContentPanel.RectTransform);

            // Highlight changes are handled at most once per late tick by restarting the alternate
            // row highlight from the root with true.
            _rootPropertyEditorHandler.Editor.HighlightChanged.StartWith().Sample(_tickManager.LateTickStream)
                .Subscribe(_ => OnHighlightChanged()).AddTo(_contentSubscriptions);

            // Starting with the current IsVisible value makes the status text correct before the
            // first visibility change arrives.
            _rootProperty.IsVisibleStream.StartWith(_rootProperty.IsVisible)
                .Sample(_tickManager.LateTickStream)
                .Subscribe(_ => UpdateStateText()).AddTo(_contentSubscriptions);
        }

        void OnHighlightChanged()
        {
            _rootPropertyEditorHandler.Editor.AlternateHighlight(true);
        }

        void UpdateStateText()
        {
            switch (_state)
            {
                case States.NothingSelected:
                {
                    _view.ShowStatusText("Nothing selected");
                    break;
                }
                case States.MixedTypesSelected:
                {
                    _view.ShowStatusText("Multiple object types selected");
                    break;
                }
                case States.Selected:
                {
                    // With one type selected, text appears only if the root property is not
                    // visible, for example when the type has no editable properties.
                    if (_rootProperty.IsVisible)
                    {
                        _view.HideStatusText();
                    }
                    else
                    {
                        _view.ShowStatusText("No properties found for the selected type\n'{0}'"
                            .Fmt(StringUtil.PrettifyId(_commonType.PrettyName())));
                    }
                    break;
                }
                default:
                {
                    throw Assert.CreateException();
                }
            }
        }

        public void Tick()
        {
            if (_rootPropertyEditorHandler != null)
            {
                _rootPropertyEditorHandler.Update();
            }
        }
    }
}
