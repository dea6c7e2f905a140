/*
 * Extends the Unity UI image so it can be used through IMgImage. Its properties pass straight
 * through to the base image fields. Fill method and image type are converted between the two enum
 * sets. Mouse-down and drag events are forwarded to an MgMonoControl on the same object, which is
 * looked up or added the first time it is needed.
 */
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor.Unity;
using UnityEngine;
using MU = ModestTree.Util;

namespace ModestTree.Dalrelor
{
    [AddComponentMenu("MGUI/Mg Image", 11)]
    public class MgImage : UnityEngine.UI.Image, IMgImage
    {
        [SerializeField]
        private MgElementImpl _impl = new MgElementImpl();

        MgElementImpl IMgElementBase.Impl => _impl;

        /// <summary>
        /// Built on the first read of MouseClickStream over a new MgControlImpl for this image,
        /// then reused for every later read.
        /// </summary>
        MgMouseClickStream _mouseClicks;

        /// <summary>
        /// Every pointer click on the image (any button) as mouse click arguments.
        /// </summary>
        public UniRx.IObservableRx<MgMouseClickArgs> MouseClickStream
            => (_mouseClicks ?? (_mouseClicks = new MgMouseClickStream(this, new MgControlImpl(this).Events))).Stream;
        public RectTransform RectTransform => _impl.GetRectTransform(this);

        MgMonoControl _monoControl;

        /// <summary>
        /// The control that the input manager raises this image's mouse and drag events on, and
        /// that keeps its tags: an MgMonoControl on the same object, added on first ask.
        /// </summary>
        public MgMonoControl MonoControl
            => _monoControl != null ? _monoControl : (_monoControl = gameObject.GetOrAddComp<MgMonoControl>());

        /// <summary>
        /// A null image converts to null rather than throwing.
        /// </summary>
        public static implicit operator MgMonoControl(MgImage image) => image != null ? image.MonoControl : null;

        public event System.Action<MgMouseDownArgs> MouseDown
        {
            // Adding a handler reaches MonoControl, so it can attach an MgMonoControl component to
            // the object.
            add => MonoControl.MouseDown += value;
            remove => MonoControl.MouseDown -= value;
        }

        public UniRx.IObservableRx<MgDragEnterArgs> DragDestEnterStream => MonoControl.DragDestEnterStream;

        public float FillAmount
        {
            get => fillAmount;
            set => fillAmount = value;
        }

        MgImageFillMethod IMgImage.FillMethod
        {
            // Converted on each access; the stored value is always the Unity UI enum.
            get => fillMethod.ToMgui();
            set => fillMethod = value.ToUgui();
        }
        
        public bool PreserveAspect
        {
            get => preserveAspect;
            set => preserveAspect = value;
        }
        
        MgImageType IMgImage.Type
        {
            get => type.ToMgui();
            set => type = value.ToUgui();
        }
        
        public Sprite OverrideSprite
        {
            get => overrideSprite;
            set => overrideSprite = value;
        }

        public Sprite Sprite
        {
            get => sprite;
            set => sprite = value;
        }

        public Color Color
        {
            // Reads and writes the Graphic color directly.
            get => base.color;
            set => base.color = value;
        }

        public Canvas Canvas => canvas;
    }
}
