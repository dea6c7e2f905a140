/*
 * Colors a control's images and message text by input status. The message text shows only when a
 * message is set, and the error graphics show only while the status is Error. Focus events from
 * the sibling MgControl set an internal Active or None status, and a CurrentStatus set from code
 * overrides it until it is set back to null. Start subscribes to focus and records each image's
 * normal color. Every status, message or focus change repaints through UpdateUis.
 */
using ModestTree;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgControlUserInputStatus : MonoBehaviour
    {
        [SerializeField] private Color ActiveColor = Color.white;
        [SerializeField] private Color ErrorColor = new Color32(238, 45, 45, 255);
        [SerializeField] private Color SuccessColor = Color.green;
        [SerializeField] private Color NormalColor = Color.white;
        [SerializeField] private MgImage[] TargetImages;
        [SerializeField] private MgText TargetErrorField;
        [SerializeField] private bool OverwriteNormalColor;
        [SerializeField] private UnityEngine.UI.Graphic[] ErrorGraphics;

        /// <summary>
        /// Holds the focus subscriptions until OnDestroy disposes them.
        /// </summary>
        private CompositeDisposable _disposables = new CompositeDisposable();
        /// <summary>
        /// Status set from code; null means the focus-driven _status decides.
        /// </summary>
        private Status? _userSetStatus;
        private Status _status;
        private string _userMessage;
        /// <summary>
        /// The color each image returns to in the None status, filled in Start and indexed in step
        /// with TargetImages.
        /// </summary>
        private Color[] _defaultColors;
        private MgControl _control;

        public Status? CurrentStatus
        {
            get { return _userSetStatus; }
            set
            {
                _userSetStatus = value;
                UpdateUis();
            }
        }

        public string CurrentMessage
        {
            get { return _userMessage; }
            set
            {
                _userMessage = value;
                UpdateUis();
            }
        }

        public void Reset()
        {
            // Each setter repaints, so after Reset the display follows focus alone and the message
            // text is hidden.
            CurrentStatus = null;
            CurrentMessage = null;
        }

        protected void Start()
        {
            _control = GetComponent<MgControl>();
            Assert.IsNotNull(_control, string.Format("{0} requires component {1}: {2}", nameof(MgControlUserInputStatus), nameof(MgControl), _control));
            _control.Events.FocusGained.Subscribe(OnInputFieldFocusGained).AddTo(_disposables);
            _control.Events.FocusLost.Subscribe(OnInputFieldFocusLost).AddTo(_disposables);
            _defaultColors = new Color[TargetImages.Length];
            for (var i = 0; i < TargetImages.Length; i++)
            {
                // With OverwriteNormalColor set, every image returns to NormalColor; otherwise
                // each returns to the color it had at Start.
                _defaultColors[i] = OverwriteNormalColor ? NormalColor : TargetImages[i].color;
            }

            UpdateUis();
        }

        protected void OnDestroy()
        {
            _disposables.Dispose();
            _disposables = null;
        }

        private void OnInputFieldFocusGained(IMgFocusGainedArgs args)
        {
            _status = Status.Active;
            UpdateUis();
        }

        private void OnInputFieldFocusLost(IMgFocusLostArgs args)
        {
            _status = Status.None;
            UpdateUis();
        }

        private void UpdateUis()
        {
            // The code-set status wins. For example, a focused control (Active) with CurrentStatus
            // Error paints Error, and setting CurrentStatus back to null shows Active again.
            var status = _userSetStatus ?? _status;
            for (var index = 0; index < TargetImages.Length; index++)
            {
                TargetImages[index].color = GetColorForStatus(status, index);
            }

            // Called without an index, so in the None status the message text turns white rather
            // than taking any image's normal color.
            var statusColor = GetColorForStatus(status);
            TargetErrorField.color = statusColor;
            TargetErrorField.SetActive(!string.IsNullOrEmpty(_userMessage));
            TargetErrorField.text = _userMessage ?? string.Empty;

            // A null ErrorGraphics array skips the error graphics entirely, leaving them as they
            // are.
            if (ErrorGraphics == null)
            {
                return;
            }

            var showError = status == Status.Error;
            foreach (var item in ErrorGraphics)
            {
                item.SetActive(showError);
            }
        }

        private Color GetColorForStatus(Status status, int? index = null)
        {
            switch (status)
            {
                case Status.Active:
                    return ActiveColor;
                case Status.Error:
                    return ErrorColor;
                case Status.Success:
                    return SuccessColor;
                default:
                    // With an index this returns that image's recorded normal color; without one
                    // it returns white.
                    return index != null ? _defaultColors[index.Value] : Color.white;
            }
        }

        /// <summary>
        /// Focus only ever produces None or Active; Error and Success come only from CurrentStatus.
        /// </summary>
        public enum Status
        {
            None,
            Active,
            Error,
            Success,
        }
    }
}
