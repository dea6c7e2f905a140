/*
 * A poolable popup view whose tagged properties the UI factory fills. OnSpawned creates the popup
 * UI under the UiParent from the input args, fills this object's properties through PopulateView
 * and stretches the root to fill its parent. OnDespawned gives the view back to the factory.
 * Gizmo3dPopupHandler reads these properties, so this view must be spawned before the handler
 * reads its controls. Properties match their UI elements by tag string, not by property name; for
 * example, MoveSpace is tagged "SpaceType".
 */
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
	public class Gizmo3dPopupView : IPoolable
	{
		readonly Ref<Gizmo3dInputArgs> _inputArgs;
		readonly IUiFactory _uiFactory;

		public Gizmo3dPopupView(
			IUiFactory uiFactory,
			Ref<Gizmo3dInputArgs> inputArgs)
		{
			_inputArgs = inputArgs;
			_uiFactory = uiFactory;
		}

		[UiTagRoot]
		public MgMonoControl RootPanel
		{
			get;
			private set;
		}

		[UiTagRegistry]
		public UiObjectRegistry Registry
		{
			get;
			private set;
		}

		[UiTag("CameraPH")]
		public MgToggle CameraToggle
		{
			get;
			private set;
		}

		[UiTag("ColliderPH")]
		public MgToggle ColliderToggle
		{
			get;
			private set;
		}

        [UiTag("LightPH")]
        public MgToggle LightToggle
        {
            get;
            private set;
        }

        [UiTag("PivotPointPH")]
        public MgToggle PivotPointToggle
        {
            get;
            private set;
        }

		[UiTag("PositionPH")]
		public MgToggle PositionToggle
		{
			get;
			private set;
		}

		[UiTag("RotationPH")]
		public MgToggle RotationToggle
		{
			get;
			private set;
		}

		[UiTag("ScalePH")]
		public MgToggle ScaleToggle
		{
			get;
			private set;
		}

		[UiTag("CameraPanel")]
		public RectTransform CameraPanel
		{
			get;
			private set;
		}

        [UiTag("LightPanel")]
        public RectTransform LightPanel
        {
            get;
            private set;
        }

		[UiTag("ColliderPanel")]
		public RectTransform ColliderPanel
		{
			get;
			private set;
		}

		[UiTag("ScalePanel")]
		public RectTransform ScalePanel
		{
			get;
			private set;
		}

		[UiTag("RotationPanel")]
		public RectTransform RotationPanel
		{
			get;
			private set;
		}

		[UiTag("PositionPanel")]
		public RectTransform PositionPanel
		{
			get;
			private set;
		}

		[UiTag("SpaceType")]
		public MgDropdown MoveSpace
		{
			get;
			private set;
		}

		[UiTag("SpaceTypeR")]
		public MgDropdown RotateSpace
		{
			get;
			private set;
		}

        [UiTag("LightType")]
        public MgDropdown LightType
        {
            get;
            private set;
        }

        [UiTag("CameraType")]
        public MgDropdown CameraType
        {
            get;
            private set;
        }

        [UiTag("CenterTypeR")]
        public MgDropdown RotateCenterType
        {
            get;
            private set;
        }

		[UiTag("LockToggle")]
		public MgToggle ScaleUniformlyToggle
		{
			get;
			private set;
		}

		[UiTag("Snap")]
		public MgToggle SnapToggle
		{
			get;
			private set;
		}

		public void OnSpawned()
		{
			var popupParent = _inputArgs.Value.UiParent;
			// The input args must carry a UiParent before spawning.
			Assert.IsNotNull(popupParent);

			// Fills the tagged properties of this instance rather than creating a new view object.
			_uiFactory.Create(popupParent).PopulateView(this);
			RootPanel.RectTransform.FillToParent();
		}

		/// <summary>
		/// Hands the populated UI back to the factory that created it.
		/// </summary>
		public void OnDespawned()
		{
			_uiFactory.DespawnView(this);
		}
	}
}
