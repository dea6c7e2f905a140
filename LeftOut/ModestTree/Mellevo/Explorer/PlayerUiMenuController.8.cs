/*
 * Keeps one player-list row's widgets in step with the state of the user it shows. HookupView
 * finds the row's controller and then looks up named widgets and colors from its view registry. It
 * subscribes to presenter, mute, profile and button-state streams, and each handler shows, hides,
 * positions or recolors those widgets. Presenter changes drive two things: the button layout,
 * which places an ordered button list into the _positions slots, and a push on _updateSubject,
 * which recomputes the aggregate "mute all" and "silence" toggles. Subscriptions are added to
 * _currentRowSubscriptions or CurrentRowSubscriptions, and _currentRowSubscriptions is cleared
 * when the row view detaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Mellevo.PortalHelper;
using ModestTree.Signals;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using Zenject;
using UnityEngine;
using Data;
using Mellevo.Multiplayer;
using Random = UnityEngine.Random;

namespace ModestTree.Mellevo.Explorer
{
    public partial class PlayerUiMenuController : DisposableCollectorBase, ITickable, ILateTickable
    {
        public partial class UserModel : DisposableCollectorBase
        {
            /// <summary>
            /// Each model gets its own controllers, these are responsible for showing and hiding
            /// buttons depending on what the corresponding model user is allowed to do
            /// </summary>
            public void HookupView(MgList.RowModel rowModel)
            {
                // GetRow can return null, and then the row gets no widgets, no subscriptions and
                // no detach handling.
                var controller = UiListStandardController.GetRow(rowModel);

                if(controller == null)
                {
                    return;
                }

                // This detach handler is added to the collection it clears, so it is cleared along
                // with every other row subscription held there.
                rowModel.ViewDetachedStream
                    .Subscribe(_ => {
                        _currentRowSubscriptions.Clear();
                    })
                    .AddTo(_currentRowSubscriptions);


                // Each lookup is by string key, so every key here must exist in the row view's
                // registry under the requested type.
                var highlight = controller.View.Registry.Get<MgImage>("RowSelect");
                var muteToggle = controller.View.Registry.Get<MgToggle>("Mute");
                var mutedIcon = controller.View.Registry.Get<MgImage>("MutedIcon");
                var unmutedIcon = controller.View.Registry.Get<MgImage>("UnmutedIcon");
                var muteLabel = controller.View.Registry.Get<MgText>("muteLabelText");

                var muteAllToggle = controller.View.Registry.Get<MgToggle>("MuteAll");
                var mutedAllIcon = controller.View.Registry.Get<MgImage>("MutedAllIcon");
                var unmutedAllIcon = controller.View.Registry.Get<MgImage>("UnmutedAllIcon");
                var muteAllLabel = controller.View.Registry.Get<MgText>("muteAllLabelText");

                var silenceToggle = controller.View.Registry.Get<MgToggle>("SilenceUser");
                var silenceIcon = controller.View.Registry.Get<MgImage>("SilenceUserDisabledIcon");
                var unsilenceIcon = controller.View.Registry.Get<MgImage>("SilenceUserEnabledIcon");
                var silenceLabel = controller.View.Registry.Get<MgText>("SilenceUserLabelText");
                var forceMutedIcon = controller.View.Registry.Get<MgImage>("ForceMutedImage");
                var selfMutedIcon = controller.View.Registry.Get<MgImage>("SelfMutedImage");
                var noMuteIcon = controller.View.Registry.Get<MgImage>("UnmutedImage");

                var kickButton = controller.View.Registry.Get<MgButton>("Kick");
                var kickIcon = controller.View.Registry.Get<MgImage>("KickIcon");
                var kickLabel = controller.View.Registry.Get<MgText>("kickLabelText");

                var setPresenterToggle = controller.View.Registry.Get<MgToggle>("ChangePresenter");
                var presenterIcon = controller.View.Registry.Get<MgImage>("PresenterIcon");
                var setPresenterLabel = controller.View.Registry.Get<MgText>("ChangePresenterLabelText");

                var defaultTextColor = controller.View.Registry.Get<Color>("DefaultText");
                var defaultIconColor = controller.View.Registry.Get<Color>("DefaultIcon");
                var checkedTextColor = controller.View.Registry.Get<Color>("CheckedText");
                var checkedIconColor = controller.View.Registry.Get<Color>("CheckedIcon");

                // The presenter toggle swaps between these two blocks. The checked block's
                // disabled color reuses CheckedNormal, so a checked toggle that is not
                // interactable still looks like a normal checked toggle.
                MgColorBlock toggleDefaultColorBlock = default(MgColorBlock);
                toggleDefaultColorBlock.normalColor = controller.View.Registry.Get<Color>("DefaultNormal");
                toggleDefaultColorBlock.highlightedColor = controller.View.Registry.Get<Color>("DefaultHighlighted");
                toggleDefaultColorBlock.pressedColor = controller.View.Registry.Get<Color>("DefaultClicked");
                toggleDefaultColorBlock.disabledColor = controller.View.Registry.Get<Color>("Disabled");
                MgColorBlock toggleCheckedColorBlock = default(MgColorBlock);
                toggleCheckedColorBlock.normalColor = controller.View.Registry.Get<Color>("CheckedNormal");
                toggleCheckedColorBlock.highlightedColor = controller.View.Registry.Get<Color>("CheckedHighlighted");
                toggleCheckedColorBlock.pressedColor = controller.View.Registry.Get<Color>("CheckedClicked");
                toggleCheckedColorBlock.disabledColor = controller.View.Registry.Get<Color>("CheckedNormal");

                // These starting colors and unchecked states hold until the subscriptions below
                // first push values.
                kickIcon.color = defaultIconColor;
                kickLabel.color = defaultTextColor;

                mutedIcon.color = checkedIconColor;
                unmutedIcon.color = defaultIconColor;
                muteToggle.State = MgToggle.States.Unchecked;
                muteAllToggle.State = MgToggle.States.Unchecked;
                silenceToggle.State = MgToggle.States.Unchecked;

                //Wait for an update on presenter
                _explorerClient.PresenterStream
                    .Subscribe(presenter => {

                        //order dependent list
                        var buttons = ListPool<MgSelectable>.Instance.Spawn();
                        var allButtons = ListPool<MgSelectable>.Instance.Spawn();
                        // allButtons holds every button the layout manages, so any button not
                        // picked below is hidden and disabled.
                        allButtons.AddRange(new MgSelectable[] { muteAllToggle, kickButton, muteToggle, silenceToggle, setPresenterToggle });

                        // The order of adds sets each button's slot. If the local client is
                        // presenter and this row is its own: mute all, mute, silence, presenter.
                        // If the local client is presenter and this row is another user: kick,
                        // mute, silence, presenter. Otherwise: silence, then mute only on the
                        // local user's row, then presenter only on the presenter's row.
                        if(presenter == _explorerClient.UserId)
                        {
                            if (UserId == presenter)
                            {
                                buttons.Add(muteAllToggle);

                            }
                            else
                            {
                                buttons.Add(kickButton);
                            }
                            buttons.Add(muteToggle);
                            buttons.Add(silenceToggle);
                            buttons.Add(setPresenterToggle);
                        }
                        else
                        {
                            buttons.Add(silenceToggle);
                            if (UserId == _explorerClient.UserId)
                            {
                                buttons.Add(muteToggle);
                            }
                            if (UserId == presenter)
                            {
                                buttons.Add(setPresenterToggle);
                            }
                        }
                        // Everything is hidden and disabled first, so a button dropped by a
                        // presenter change does not stay visible from the previous layout.
                        foreach(var button in allButtons)
                        {
                            button.gameObject.SetActive(false);
                            button.interactable = false;
                        }

                        int i = 0;
                        foreach (var button in buttons)
                        {
                            // Buttons past the number of slots stay hidden. With three positions
                            // in the presenter case, the presenter toggle is never shown.
                            if(_positions.Count <= i)
                            {
                                break;
                            }
                            button.gameObject.SetActive(true);
                            button.interactable = true;
                            // Slot i takes its x offset from _positions[i], measured from the left
                            // edge.
                            button.RectTransform.SetRect(HorzAnchor.Left, HorzEdge.Left, _positions[i].x);
                            i++;
                        }
                        // Both pooled lists go back to the pool here, after the loops have
                        // finished with them.
                        ListPool<MgSelectable>.Instance.Despawn(allButtons);
                        ListPool<MgSelectable>.Instance.Despawn(buttons);
                    }).AddTo(_currentRowSubscriptions);
                
                Highlight
                    .Subscribe(isHighlighted => {
                        highlight.gameObject.SetActive(isHighlighted);
                    })
                    .AddTo(_currentRowSubscriptions);

                // The handler recomputes two aggregates over all users except this row's user.
                // isMuted stays true only if every other user is force-muted, and isSilenced only
                // if every other user is locally muted. If there are no other users, both stay
                // true. The loop stops early once both are false.
                _updateSubject
                    .Subscribe(_ => {
                    //Only do things as presenter
                    if(_explorerUser.IsPresenter.Value || _explorerUser.UserId == _explorerClient.UserId)
                        {
                            bool isSilenced = true;
                            bool isMuted = true;
                            foreach (var user in _explorerClient.UserDictionary)
                            {
                                if(user.Value.UserId == UserId)
                                {
                                    continue;
                                }
                                if (!user.Value.IsForceMuted.Value)
                                {
                                    isMuted = false;
                                }
                                if (!user.Value.IsLocallyMuted.Value)
                                {
                                    isSilenced = false;
                                }
                                if(!isSilenced && !isMuted)
                                {
                                    break;
                                }
                            }

                            // Only the local user's own row reflects the aggregate silence state,
                            // and mute all is updated only when _explorerUser is presenter.
                            if (UserId == _explorerClient.UserId)
                            {
                                silenceToggle.State = isSilenced ? MgToggle.States.Checked : MgToggle.States.Unchecked;
                            }
                            if (_explorerUser.IsPresenter.Value)
                            {
                                muteAllToggle.State = isMuted ? MgToggle.States.Checked : MgToggle.States.Unchecked;
                            }
                        }
                    }).AddTo(_currentRowSubscriptions);

                //If we are presenter trigger an update
                if (_explorerUser.IsPresenter.Value || _explorerUser.UserId == _explorerClient.UserId)
                {
                    // This triggers one immediate recompute, so the toggles match the current
                    // state without waiting for a later presenter change.
                    _updateSubject.OnNext(Unit.Default);
                }


                //Wait for profile to get filled in.
                UserProfile
                    .Subscribe(userData =>
                    {
                        // A null profile shows placeholder text until a filled profile arrives on
                        // the same stream.
                        if(userData == null)
                        {
                            controller.View.Label.text = "Fetching user data...";
                            return;
                        }
                        controller.View.Label.text = userData.name;
                    })
                    .AddTo(_currentRowSubscriptions);

                //Any mute state updates
                ObservableEx.ParameterlessMerge(ForceMuted, SelfMuted, _explorerClient.PresenterStream)
                    .Subscribe(_ =>
                    {
                        // ForceMuted takes priority over SelfMuted, and exactly one of the three
                        // icons is shown. If a user is both force-muted and self-muted, only the
                        // force-muted icon appears. When force-muted, the mute toggle is checked
                        // only if the local client is presenter, and otherwise its state is left
                        // as it was.
                        if(ForceMuted.Value)
                        {
                            forceMutedIcon.gameObject.SetActive(true);
                            selfMutedIcon.gameObject.SetActive(false);
                            noMuteIcon.gameObject.SetActive(false);
                            if (_explorerClient.IsPresenter)
                            {
                                muteToggle.State = MgToggle.States.Checked;
                            }
                        }
                        else if (SelfMuted.Value )
                        {
                            forceMutedIcon.gameObject.SetActive(false);
                            selfMutedIcon.gameObject.SetActive(true);
                            noMuteIcon.gameObject.SetActive(false);
                            // A self-mute checks the toggle only on the local user's own row, and
                            // other users' rows show it unchecked.
                            if(UserId == _explorerClient.UserId)
                            {
                                muteToggle.State = MgToggle.States.Checked;
                            }
                            else
                            {
                                muteToggle.State = MgToggle.States.Unchecked;
                            }
                        }
                        else
                        {
                            forceMutedIcon.gameObject.SetActive(false);
                            selfMutedIcon.gameObject.SetActive(false);
                            noMuteIcon.gameObject.SetActive(true);
                            muteToggle.State = MgToggle.States.Unchecked;
                        }
                    })
                    .AddTo(_currentRowSubscriptions);

                // The silence toggle follows LocallyMuted unless both the local client and this
                // row's explorer user are presenters.
                LocallyMuted.Subscribe(value =>
                {
                    //Presenter should not turn off their own mute
                    if(!_explorerClient.IsPresenter || !_explorerUser.IsPresenter.Value)
                    {
                        silenceToggle.State = value ? MgToggle.States.Checked : MgToggle.States.Unchecked;
                    }
                })
                    .AddTo(_currentRowSubscriptions);

                // Mute all is visible only on the local user's own row while the local client is
                // presenter. This handler also sets visibility that the layout handler sets, so
                // the result depends on which handler ran last. It also requests an aggregate
                // recompute.
                _explorerClient.PresenterStream
                    .Subscribe(_ =>
                    {
                        muteAllToggle.gameObject.SetActive(_explorerClient.IsPresenter && UserId == _explorerClient.UserId);
                        _updateSubject.OnNext(Unit.Default);
                    })
                    .AddTo(_currentRowSubscriptions);

                // This handler, like the two after it, changes properties of the presenter toggle
                // that the layout handler also changes, so the last value pushed wins.
                IsPresenterStream
                    .Subscribe(presenter => {
                        setPresenterToggle.gameObject.SetActive(presenter);
                    })
                    .AddTo(_currentRowSubscriptions);

                PresenterToggleInteractable
                    .Subscribe(interactable => {
                        setPresenterToggle.interactable = interactable;
                    })
                    .AddTo(_currentRowSubscriptions);

                // The isOn value selects the color block, the label color and the icon color
                // together, so the toggle, its text and its icon always change as a set.
                PresenterToggleIsOn.
                    Subscribe(isOn => {
                        setPresenterToggle.isOn = isOn;
                        setPresenterToggle.colors = isOn ? toggleCheckedColorBlock : toggleDefaultColorBlock;
                        setPresenterLabel.color = isOn ? checkedTextColor : defaultTextColor;
                        presenterIcon.color = isOn ? checkedIconColor : defaultIconColor;
                    })
                    .AddTo(_currentRowSubscriptions);

                // Kick visibility and interactability are also set by the presenter layout, and
                // whichever stream emits last decides the result.
                KickButtonActive
                    .Subscribe(active => {
                        kickButton.gameObject.SetActive(active);
                    })
                    .AddTo(_currentRowSubscriptions);

                KickButtonInteractable
                    .Subscribe(interactable => {
                        kickButton.interactable = interactable;
                    })
                    .AddTo(_currentRowSubscriptions);

                // On the local user's own row, the mute toggle is always shown, whatever
                // MuteButtonActive says.
                MuteButtonActive
                    .Subscribe(active => {
                        if (UserId != _explorerClient.UserId)
                        {
                            muteToggle.gameObject.SetActive(active);
                        }
                        else
                        {
                            muteToggle.gameObject.SetActive(true);
                        }
                    })
                    .AddTo(_currentRowSubscriptions);
                
                // These icon-swap handlers are added to CurrentRowSubscriptions, while the
                // handlers above use _currentRowSubscriptions.
                muteToggle.ValueChangeStream
                    .Subscribe(state => {
                        UpdateToggleIcon(mutedIcon, unmutedIcon, state);
                    })
                    .AddTo(CurrentRowSubscriptions);

                muteAllToggle.ValueChangeStream
                    .Subscribe(state => {
                    UpdateToggleIcon(mutedAllIcon, unmutedAllIcon, state);
                    })
                    .AddTo(CurrentRowSubscriptions);

                silenceToggle.ValueChangeStream
                    .Subscribe(state => {
                        UpdateToggleIcon(silenceIcon, unsilenceIcon, state);
                    })
                    .AddTo(CurrentRowSubscriptions);

            }

            //Actually switch toggle graphics
            void UpdateToggleIcon(MgImage activeIcon, MgImage inactiveIcon, bool active)
            {
                // Exactly one of the pair is visible: the first icon when active is true, the
                // second when it is false.
                activeIcon.gameObject.SetActive(active);
                inactiveIcon.gameObject.SetActive(!active);
            }
        }

        /// <summary>
        /// Zenject placeholder factory that creates a PlayerUiMenuController from a PlayerUiView
        /// argument.
        /// </summary>
        public class Factory : PlaceholderFactory<PlayerUiView, PlayerUiMenuController> {}
    }
}
