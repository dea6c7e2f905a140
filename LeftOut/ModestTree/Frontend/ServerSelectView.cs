/*
 * Builds and drives a server-selection window whose controls are filled in by a UI registry and
 * exposed as reactive streams. A Zenject-injected Construct call populates the tagged properties,
 * then wires button presses, field focus and field submits to private handlers. Every handler
 * checks a shared _allowInput flag, which SetInteractableState sets, before pushing a Unit into a
 * subject that a presenter can observe. Construct must run before the merged streams or any tagged
 * control is used, because until then they are null.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using ModestTree.Util.UI;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using UniRx;
using UnityEngine.UI;

namespace ModestTree.Frontend
{
    public class ServerSelectView : WindowBase
    {
        /// <summary>
        /// Outgoing event sources. _continueSubject has two producers, the Continue button and a
        /// submit in any of the three fields.
        /// </summary>
        readonly Subject _resetServerSubject = new Subject();
        readonly Subject _continueSubject = new Subject();
        readonly Subject _proxySubject = new Subject();

        readonly IUiFactory _uiFactory;
        readonly ProductSceneSettings _sceneSettings;

        /// <summary>
        /// These stay null until Construct runs, so subscribing to ValueChangedStream or
        /// IsModifiedStream before that would dereference null.
        /// </summary>
        IObservableRx<Unit> _anyValueChangedStream;
        IObservableRx<Unit> _anyIsModifiedStream;
        IObservableRx<Unit> _anySubmitStream;

        /// <summary>
        /// Assigned by PopulateView via its tag attribute. MainPanel, Show and Dispose all go
        /// through this root.
        /// </summary>
        [UiTagRoot]
        public IMgControl Root
        {
            get; private set;
        }

        [UiTag("NoInternetSprite")]
        public Sprite NoConnectionSprite { get; private set; }

        [UiTag("UnsecureConnectionSprite")]
        public Sprite UnsecureConnectionSprite { get; private set; }

        [UiTag("SecureConnectionSprite")]
        public Sprite SecureConnectionSprite { get; private set; }

        [UiTag("DefaultBorderColor")]
        public Color DefaultBorderColor { get; private set; }

        [UiTag("FocusedBorderColor")]
        public Color FocusedBorderColor { get; private set; }

        [UiTag("Status")]
        public IMgText Status { get; private set; }

        [UiTag("StatusDefaultColor")]
        public Color StatusDefaultColor { get; private set; }

        [UiTag("StatusErrorColor")]
        public Color StatusErrorColor { get; private set; }

        [UiTag("OptionsPosition1Panel")]
        public IMgControl OptionPosition1Panel { get; private set; }

        [UiTag("OptionsPosition2Panel")]
        public IMgControl OptionPosition2Panel { get; private set; }

        [UiTag("OptionsPanel")]
        public IMgControl OptionPanel { get; private set; }

        [UiTag("ServerUrlPanel")]
        public IMgControl ServerUrlPanel { get; private set; }

        [UiTag("ServerApiPanel")]
        public IMgControl ServerApiPanel { get; private set; }

        [UiTag("ServerPortPanel")]
        public IMgControl ServerPortPanel { get; private set; }

        [UiTag("ServerUrlField")]
        public IMgInputField ServerUrlField { get; private set; }

        [UiTag("ServerUrlBorder")]
        public IMgImage ServerUrlBorder { get; private set; }

        [UiTag("ServerStatusImage")]
        public IMgImage ServerStatusImage { get; private set; }

        [UiTag("ServerApiField")]
        public IMgInputField ServerApiField { get; private set; }

        [UiTag("ServerApiBorder")]
        public IMgImage ServerApiBorder { get; private set; }

        [UiTag("ServerPortField")]
        public IMgInputField ServerPortField { get; private set; }

        [UiTag("ServerPortBorder")]
        public IMgImage ServerPortBorder { get; private set; }

        [UiTag("ExpandFieldButton")]
        public IMgButton AdvancedFieldButton { get; private set; }

        [UiTag("ExpandFieldIcon")]
        public IMgImage AdvancedFieldIcon { get; private set; }

        [UiTag("ResetServerButton")]
        public IMgButton ResetServerButton { get; private set; }

        [UiTag("ContinueButton")]
        public IMgButton ContinueButton { get; private set; }

        [UiTag("ProxyButton")]
        public IMgButton ProxyButton { get; private set; }

        [UiTag("Logo")]
        public IMgImage Logo { get; private set; }

        [UiTag("VersionInfo")]
        public IMgText VersionInfo { get; private set; }

        [UiTag("DefaultIconColor")]
        public Color DefaultIconColor { get; private set; }

        [UiTag("SelectedIconColor")]
        public Color SelectedIconColor { get; private set; }

        [UiTag("DefaultColors")]
        public ColorBlock DefaultColorBlock { get; set; }

        [UiTag("SelectedColors")]
        public ColorBlock SelectedColorBlock { get; set; }

        public IObservableRx<Unit> ResetServerStream
        {
            get { return _resetServerSubject; }
        }

        public IObservableRx<Unit> ContinueStream
        {
            get { return _continueSubject; }
        }

        public IObservableRx<Unit> ProxyStream
        {
            get { return _proxySubject; }
        }

        /// <summary>
        /// Returns the merged stream built in Construct, or null if Construct has not run yet.
        /// </summary>
        public IObservableRx<Unit> ValueChangedStream
        {
            get { return _anyValueChangedStream; }
        }

        public IObservableRx<Unit> IsModifiedStream
        {
            get { return _anyIsModifiedStream; }
        }

        /// <summary>
        /// Resolves through Root, so it is only valid after PopulateView has filled Root in.
        /// </summary>
        public override RectTransform MainPanel
        {
            get { return Root.RectTransform; }
        }

        public IUiRegistry UiRegistry
        {
            get { return _uiRegistry; }
        }

        /// <summary>
        /// Only stores dependencies. The UI is not created or populated until the injected
        /// Construct method runs.
        /// </summary>
        public ServerSelectView(
            IUiFactory uiFactory,
            ProductSceneSettings sceneSettings)
        {
            _uiFactory = uiFactory;
            _sceneSettings = sceneSettings;
        }

        IUiRegistry _uiRegistry;

        /// <summary>
        /// The order matters here: PopulateView must fill every tagged property before the buttons,
        /// fields and colors below are touched.
        /// </summary>
        [Inject]
        public void Construct()
        {
            _uiRegistry = _uiFactory.Create(null);
            _uiRegistry.PopulateView(this);

            Root.RectTransform.FillToParent();

            ResetServerButton.Events.ControlPress.Subscribe(
                (args) => ResetServerButtonPressed()).AddTo(this);
            ContinueButton.Events.ControlPress.Subscribe(
                (args) => ContinueButtonPressed()).AddTo(this);
            ProxyButton.Events.ControlPress.Subscribe(
                (args) => ProxyButtonPressed()).AddTo(this);

            // Each call also resets that border to DefaultBorderColor, which PopulateView has
            // already set at this point.
            SetControlFocusSubscriptions(ServerUrlField, ServerUrlBorder);
            SetControlFocusSubscriptions(ServerApiField, ServerApiBorder);
            SetControlFocusSubscriptions(ServerPortField, ServerPortBorder);
            // Combines the same stream from all three fields into one Unit stream, so a subscriber
            // hears a change in any field without knowing which one changed.
            _anyValueChangedStream = ServerUrlField.ValueChangeStream.ParameterlessMerge(
                ServerApiField.ValueChangeStream, ServerPortField.ValueChangeStream);
            _anyIsModifiedStream = ServerUrlField.IsModifiedStream.ParameterlessMerge(
                ServerApiField.IsModifiedStream, ServerPortField.IsModifiedStream);
            _anySubmitStream = ServerUrlField.SubmitStream.ParameterlessMerge(
                ServerApiField.SubmitStream, ServerPortField.SubmitStream);
            
            // Pressing submit in any field is treated like the Continue button, through
            // OnInputSubmit.
            _anySubmitStream.Subscribe((args) => OnInputSubmit()).AddTo(this);
        }

        /// <summary>
        /// Root is null if PopulateView never ran. In that case only the base disposal happens.
        /// </summary>
        public override void Dispose()
        {
            if (Root != null)
            {
                UnityEngine.Object.Destroy(Root.gameObject);
            }

            base.Dispose();
        }

        /// <summary>
        /// Toggles the whole window by activating or deactivating the root GameObject.
        /// Subscriptions stay in place.
        /// </summary>
        public void Show(bool show = true)
        {
            Root.gameObject.SetActive(show);
        }

        /// <summary>
        /// Stores the flag that every handler checks and toggles the interactable state of five
        /// controls. ProxyButton's interactable state is left unchanged, but its presses are still
        /// dropped by the flag check in ProxyButtonPressed.
        /// </summary>
        public void SetInteractableState(bool allowInput)
        {
            _allowInput = allowInput;
            ResetServerButton.interactable = allowInput;
            ContinueButton.interactable = allowInput;
            ServerUrlField.interactable = allowInput;
            ServerApiField.interactable = allowInput;
            ServerPortField.interactable = allowInput;
        }

        /// <summary>
        /// Pairs one input field with its border image: gaining focus paints the border
        /// FocusedBorderColor and losing focus paints it DefaultBorderColor.
        /// </summary>
        void SetControlFocusSubscriptions(IMgInputField inputField, IMgImage image)
        {
            inputField.Events.FocusGained.Subscribe((args) =>
            {
                OnControlGainedFocus(image);
            }).AddTo(this);
            inputField.Events.FocusLost.Subscribe((args) =>
            {
                OnControlLostFocus(image);
            }).AddTo(this);

            image.Color = DefaultBorderColor;
        }

        /// <summary>
        /// The handlers in this group share one pattern. Each drops the event while input is
        /// disabled and otherwise emits Unit.Default on its subject.
        /// </summary>
        void ResetServerButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }
            _resetServerSubject.OnNext(Unit.Default);
        }

        void ContinueButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }
            _continueSubject.OnNext(Unit.Default);
        }

        void ProxyButtonPressed()
        {
            if (!_allowInput)
            {
                return;
            }
            _proxySubject.OnNext(Unit.Default);
        }

        /// <summary>
        /// Uses the same subject as the Continue button, so ContinueStream subscribers cannot tell
        /// a field submit from a button press.
        /// </summary>
        void OnInputSubmit()
        {
            if (!_allowInput)
            {
                return;
            }
            _continueSubject.OnNext(Unit.Default);
        }

        void OnControlGainedFocus(IMgImage image)
        {
            image.Color = FocusedBorderColor;
        }

        void OnControlLostFocus(IMgImage image)
        {
            image.Color = DefaultBorderColor;
        }

        /// <summary>
        /// Defaults to false, so every button and submit handler ignores events until
        /// SetInteractableState(true) is called.
        /// </summary>
        bool _allowInput;

        /// <summary>
        /// Zenject placeholder factory, so instances are created through the container and
        /// Construct is injected.
        /// </summary>
        public class Factory : PlaceholderFactory<ServerSelectView>
        {}
    }
}
