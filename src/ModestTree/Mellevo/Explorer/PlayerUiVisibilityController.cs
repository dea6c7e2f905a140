/*
 * Tracks whether the local user is disconnected, an attendee or the presenter, and uses that state
 * with the publish data's hide settings to decide whether a UI key or category is shown.
 * Reinitialize stores the publish data and subscribes to connection and presenter changes, so the
 * state is recomputed whenever either changes. The key resolver asserts that Reinitialize has run
 * and that the state has left Uninitialized. UserStateUpdated lets listeners re-query visibility
 * after a state change.
 */
using System;
using ModestTree;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerUiVisibilityController : DisposableCollectorBase
    {
        public IObservableRx<Unit> UserStateUpdated
        {
            // Subscribers receive only a signal that the state changed, and must call the resolve
            // methods to learn the new visibility.
            get { return _userState.ChangedStream.DiscardParameter(); }
        }

        private readonly ExplorerClient _explorerClient;
        private PublishData _publishData;

        private readonly ReactiveProperty<HidePlayerUiData.UserState> _userState
            = new ReactiveProperty<HidePlayerUiData.UserState>();

        public PlayerUiVisibilityController(ExplorerClient explorerClient)
        {
            _explorerClient = explorerClient;
        }

        public void Reinitialize(PublishData publishData)
        {
            _publishData = publishData;

            // A change in either the connection flag or the presenter value re-derives the state,
            // and AddTo ties the subscription to this controller's disposal.
            _explorerClient.IsConnected.ParameterlessMerge<bool, string>(_explorerClient.Presenter)
                .Subscribe(RefreshUserState)
                .AddTo(this);
        }

        public bool ResolveUiKeyVisibility(string uiKey)
        {
            // A null key has no rule to look up, so it counts as visible.
            if (uiKey == null)
            {
                return true;
            }

            Assert.That(_publishData != null,
                "Has not been reinitialized before resolving '" + uiKey + "'");

            Assert.That(_userState.Value != HidePlayerUiData.UserState.Uninitialized,
                "Tried resolving '" + uiKey + "' but user state is not initialized");

            return HidePlayerUiData.Resolver.ResolveVisibility(
                _publishData.HidePlayerUiData, uiKey, _userState.Value);
        }

        /// <summary>
        /// Returns true when the resolver finds anything in the category visible for the current
        /// state.
        /// </summary>
        public bool ResolveUiCategoryVisibility(HidePlayerUiData.UiCategories category)
        {
            return HidePlayerUiData.Resolver.ResolveAnyVisibleInCategory(
                _publishData.HidePlayerUiData, category, _userState.Value);
        }

        /// <summary>
        /// The connection flag is checked first, so a disconnected client becomes NotConnected
        /// whatever its presenter flag says.
        /// </summary>
        private void RefreshUserState()
        {
            if (_explorerClient.IsConnected.Value)
            {
                if (_explorerClient.IsPresenter)
                {
                    _userState.Value = HidePlayerUiData.UserState.Presenter;
                }
                else
                {
                    _userState.Value = HidePlayerUiData.UserState.Attendee;
                }
            }
            else
            {
                _userState.Value = HidePlayerUiData.UserState.NotConnected;
            }
        }
    }
}
