/*
 * Keeps the gizmo popup's controls and Gizmo3dUserSettings in sync in both directions. OnSpawned
 * pairs each gizmo mode with its toggle and panel in pooled ModeInfo records. It hides the toggles
 * for modes that the input args don't allow, and it fills the dropdowns. It then subscribes both
 * to view events, which write the model, and to model streams, which write back to the view, and
 * finally syncs the view once. OnDespawned returns the records to the pool and flushes every
 * subscription, so spawn and despawn must alternate.
 */
using UniRx;
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using System.Linq;
using Zenject;

namespace ModestTree.Mellevo
{
	 public class Gizmo3dPopupHandler : IPoolable
	 {
		readonly Gizmo3dUserSettings _gizmoModel;
		readonly GizmoModeChangeHandler _modeChangeHandler;
		readonly Ref<Gizmo3dInputArgs> _inputArgs;
		readonly Gizmo3dPopupView _view;

		/// <summary>
		/// All subscriptions made by one OnSpawned; emptied by OnDespawned.
		/// </summary>
		readonly DisposeGroup _subs = new DisposeGroup();
		readonly List<ModeInfo> _modeInfos = new List<ModeInfo>();

		public Gizmo3dPopupHandler(
			Gizmo3dPopupView view,
			Ref<Gizmo3dInputArgs> inputArgs,
			GizmoModeChangeHandler modeChangeHandler,
			Gizmo3dUserSettings gizmoModel)
		{
			_gizmoModel = gizmoModel;
			_modeChangeHandler = modeChangeHandler;
			_view = view;
			_inputArgs = inputArgs;
		}

		public void OnDespawned()
		{
			foreach (var info in _modeInfos)
			{
				ModeInfo.Pool.Despawn(info);
			}

			_modeInfos.Clear();
			_subs.Flush();
		}

		public void OnSpawned()
		{
			// A second OnSpawned without an OnDespawned between them fails these checks.
			Assert.That(_modeInfos.Count == 0);
			Assert.That(_subs.IsEmpty);

			_modeInfos.Add(ModeInfo.Pool.Spawn(Gizmo3dModes.Translate, _view.PositionToggle, _view.PositionPanel));
			_modeInfos.Add(ModeInfo.Pool.Spawn(Gizmo3dModes.Rotate, _view.RotationToggle, _view.RotationPanel));
			_modeInfos.Add(ModeInfo.Pool.Spawn(Gizmo3dModes.Scale, _view.ScaleToggle, _view.ScalePanel));
			_modeInfos.Add(ModeInfo.Pool.Spawn(Gizmo3dModes.Camera, _view.CameraToggle, _view.CameraPanel));
			_modeInfos.Add(ModeInfo.Pool.Spawn(Gizmo3dModes.Collider, _view.ColliderToggle, _view.ColliderPanel));
            // Pivot point has no panel, so OnModeChanged skips its null Popup.
            _modeInfos.Add(ModeInfo.Pool.Spawn(Gizmo3dModes.PivotPoint, _view.PivotPointToggle, null));
            _modeInfos.Add(ModeInfo.Pool.Spawn(Gizmo3dModes.Light, _view.LightToggle, _view.LightPanel));

			foreach (var info in _modeInfos)
			{
				var toggle = info.Toggle;
				// The toggle does not flip itself on click. Its isOn is set only from the model in
				// OnModeChanged, so the visual state follows whatever mode the handler actually
				// sets.
				toggle.ToggleOnClick = false;
				toggle.gameObject.SetActive(_inputArgs.Value.ValidModes.Contains(info.Mode));
				// A foreach variable is fresh on each iteration, so each lambda captures its own
				// info.Mode.
				toggle.MouseClickStream.Use().Subscribe(_ => _modeChangeHandler.TrySetMode(info.Mode)).AddTo(_subs);
			}

			_view.ScaleUniformlyToggle.ToggleOnClick = false;

			// An option's index is cast directly to and from the enum, for example index 2 becomes
			// (Gizmo3dSpaces)2. This holds only while the enum values run 0..n-1 in the order that
			// EnumHelper.Iterate returns them.
			_view.MoveSpace.options = EnumHelper.Iterate<Gizmo3dSpaces>().Select(x => new MgDropdown.OptionData(x.ToString())).ToList();
			_view.MoveSpace.value = (int)_gizmoModel.MoveSpace;

            _view.RotateSpace.options = EnumHelper.Iterate<Gizmo3dSpaces>().Select(x => new MgDropdown.OptionData(x.ToString())).ToList();
            _view.RotateSpace.value = (int)_gizmoModel.RotateSpace;

            _view.RotateCenterType.options = EnumHelper.Iterate<Gizmo3dRotateCenterTypes>().Select(x => new MgDropdown.OptionData(x.ToString())).ToList();
            _view.RotateCenterType.value = (int)_gizmoModel.RotateCenterType;
            _view.RotateCenterType.SelectedItemChangeStream.Subscribe(x => OnRotateCenterTypeChanged(x.Index)).AddTo(_subs);

			_view.ScaleUniformlyToggle.MouseClickStream.Use().Subscribe(_ => OnClickedScaleUniformlyToggle()).AddTo(_subs);
			_view.SnapToggle.MouseClickStream.Use().Subscribe(_ => OnClickedSnapToggle()).AddTo(_subs);

			_view.MoveSpace.SelectedItemChangeStream.Subscribe(x => OnChangedMoveSpace(x.Index)).AddTo(_subs);
			_view.RotateSpace.SelectedItemChangeStream.Subscribe(x => OnChangedRotateSpace(x.Index)).AddTo(_subs);

			// The light and camera type dropdowns get fixed option lists, but nothing here
			// subscribes to their selections.
			_view.LightType.options = new List<MgDropdown.OptionData>()
			{
				new MgDropdown.OptionData("Directional"),
				new MgDropdown.OptionData("Spot"),
				new MgDropdown.OptionData("Point")
			};

			_view.CameraType.options = new List<MgDropdown.OptionData>()
			{
				new MgDropdown.OptionData("Perspective"),
				new MgDropdown.OptionData("Orthographic")
			};

			// Stop clicks from propagating down in our popup to Gizmo
			_view.RootPanel.MouseClickStream.Subscribe(x => x.Use()).AddTo(_subs);

			// Model changes flow back to the view. A toggle click therefore flips the model, the
			// model stream fires, and the handler then sets isOn.
			_gizmoModel.ModeChangeStream.Subscribe(_ => OnModeChanged()).AddTo(_subs);
			_gizmoModel.MoveSpaceStream.Subscribe(_ => OnMoveSpaceChanged()).AddTo(_subs);
			_gizmoModel.RotateSpaceStream.Subscribe(_ => OnRotateSpaceChanged()).AddTo(_subs);
            _gizmoModel.RotateCenterTypeStream.Subscribe(_ => OnRotateCenterChanged()).AddTo(_subs);
			_gizmoModel.ScaleUniformlyStream.Subscribe(_ => OnScaleUniformlyChanged()).AddTo(_subs);
			_gizmoModel.AngleSnapStream.Subscribe(_ => OnSnapChanged()).AddTo(_subs);

			// Initial sync for the mode and the two toggles; the dropdown values were already set
			// above.
			OnModeChanged();
			OnScaleUniformlyChanged();
			OnSnapChanged();
		}

		void OnMoveSpaceChanged()
		{
			_view.MoveSpace.value = (int)_gizmoModel.MoveSpace;
		}

		void OnRotateSpaceChanged()
		{
			_view.RotateSpace.value = (int)_gizmoModel.RotateSpace;
		}

        void OnRotateCenterChanged()
        {
            _view.RotateCenterType.value = (int)_gizmoModel.RotateCenterType;
        }

		void OnChangedMoveSpace(int selected)
		{
			_gizmoModel.MoveSpace = (Gizmo3dSpaces)selected;
		}

		void OnChangedRotateSpace(int selected)
		{
			_gizmoModel.RotateSpace = (Gizmo3dSpaces)selected;
		}

        void OnRotateCenterTypeChanged(int selected)
        {
            _gizmoModel.RotateCenterType = (Gizmo3dRotateCenterTypes)selected;
        }

		/// <summary>
		/// Only the model changes here; the toggle updates through ScaleUniformlyStream.
		/// </summary>
		void OnClickedScaleUniformlyToggle()
		{
			_gizmoModel.ScaleUniformly = !_gizmoModel.ScaleUniformly;
		}

		void OnScaleUniformlyChanged()
		{
			_view.ScaleUniformlyToggle.isOn = _gizmoModel.ScaleUniformly;
		}

		void OnClickedSnapToggle()
		{
			_gizmoModel.AngleSnap = !_gizmoModel.AngleSnap;
		}

		void OnSnapChanged()
		{
			_view.SnapToggle.isOn = _gizmoModel.AngleSnap;
		}

		/// <summary>
		/// Turns on only the toggle and panel that match the model's mode. If the mode matches no
		/// ModeInfo, for example None, every toggle is off and every panel is hidden.
		/// </summary>
		void OnModeChanged()
		{
			foreach (var modeInfo in _modeInfos)
			{
				var active = (modeInfo.Mode == _gizmoModel.Mode);
				modeInfo.Toggle.isOn = active;

				if (modeInfo.Popup != null)
				{
					modeInfo.Popup.gameObject.SetActive(active);
				}
			}
		}

		/// <summary>
		/// A pooled record that pairs a mode with its toggle and its optional panel. OnDespawned
		/// resets it to None and nulls, so a pooled instance holds no UI references.
		/// </summary>
		public class ModeInfo
		{
			public Gizmo3dModes Mode
			{
				get;
				private set;
			}

			public MgToggle Toggle
			{
				get;
				private set;
			}

			public RectTransform Popup
			{
				get;
				private set;
			}

			static void OnSpawned(Gizmo3dModes mode, MgToggle toggle, RectTransform popup, ModeInfo that)
			{
				that.Mode = mode;
				that.Toggle = toggle;
				that.Popup = popup;
			}

			static void OnDespawned(ModeInfo that)
			{
				that.Mode = Gizmo3dModes.None;
				that.Toggle = null;
				that.Popup = null;
			}

			/// <summary>
			/// The pool is static, so every handler shares it.
			/// </summary>
			public static readonly StaticMemoryPool<Gizmo3dModes, MgToggle, RectTransform, ModeInfo> Pool
				= new StaticMemoryPool<Gizmo3dModes, MgToggle, RectTransform, ModeInfo>(OnSpawned, OnDespawned);
		}
	}
}
