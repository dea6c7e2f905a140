/*
 * Shows a popup that asks whether to play single-player or multiplayer. Zenject injects the
 * appearance factory, and the popup builds its view and subscribes to both buttons. A button
 * click, Escape or Dispose first stores a SelectedAction and then fires
 * SelectedActionChosenSubject. The subject carries only Unit, so listeners must read
 * SelectedAction when the notification arrives.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using Zenject;
using UniRx;
using ModestTree.Util;

namespace ModestTree.Frontend
{
  public class MultiplayerPromptPopup : PopupBase
  {
    /// <summary>
    /// Fires after SelectedAction has been set. It carries no payload.
    /// </summary>
    public readonly Subject SelectedActionChosenSubject = new Subject();
    public SelectedActions SelectedAction { get; protected set; }

    protected UiObjectRegistry _uiRegistry;
    View _view;

    /// <summary>
    /// Zenject calls this after construction. The registry must be stored before the parameterless
    /// overload runs, because that overload builds the view from it.
    /// </summary>
    [Inject]
    public void InitializeApearance([Inject(Id="PopupAppearance")] IUiFactory uiFactory)
    {
      _uiRegistry = uiFactory.Create();
      InitializeApearance();
    }
    
    protected virtual void InitializeApearance()
    {
      _view = _uiRegistry.CreateView<View>();

      // AddTo(this) ties each subscription to the popup's lifetime, so the handlers stop when the
      // popup is disposed.
      _view.SinglePlayerButton.MouseClickStream.Use().Subscribe(SinglePlayerButtonClicked)
        .AddTo(this);

      _view.MultiPlayerButton.MouseClickStream.Use().Subscribe(MultiPlayerButtonClicked)
        .AddTo(this);

      // Hides the title, title background and background of the shared window, so only this
      // popup's body is visible.
      var base_view = GetPopupBaseView();
      base_view.Title.gameObject.SetActive(false);
      base_view.TitleBackground.gameObject.SetActive(false);
      base_view.Background.gameObject.SetActive(false);
    }

    public override MgMonoControl PopupBody
    {
      get
      {
        return _view.Root;
      }
    }

    protected override void OnKeyPress(MgKeyPressArgs args)
    {
      if (args.IsUsed)
      {
        return;
      }

      // Escape records Cancel, and the key is still passed to the base handler afterwards.
      if (args.KeyCode == UnityEngine.KeyCode.Escape)
      {
        CancelButtonClicked();
      }

      base.OnKeyPress(args);
    }

    public override void Dispose()
    {
      // Disposing also reports Cancel, so listeners hear from the popup even if no button was
      // clicked. If a choice was already made, this sends a second notification and replaces
      // SelectedAction with Cancel.
      base.Dispose();
      CancelButtonClicked();
    }

    void CancelButtonClicked()
    {
      SelectedAction = SelectedActions.Cancel;
      SelectedActionChosenSubject.OnNext(Unit.Default);
    }

    void SinglePlayerButtonClicked()
    {
      SelectedAction = SelectedActions.SinglePlayer;
      SelectedActionChosenSubject.OnNext(Unit.Default);
    }

    void MultiPlayerButtonClicked()
    {
      SelectedAction = SelectedActions.MultiPlayer;
      SelectedActionChosenSubject.OnNext(Unit.Default);
    }

    public class Factory : PlaceholderFactory<MultiplayerPromptPopup>
    {
    }

    public enum SelectedActions
    {
      /// <summary>
      /// Cancel is the first member, so it is also SelectedAction's value before any choice is
      /// made.
      /// </summary>
      Cancel,
      SinglePlayer,
      MultiPlayer,
    }

    private class View
    {
      [UiTagRoot]
      public MgMonoControl Root
      {
        get; protected set;
      }

      [UiTag("SinglePlayerButton")]
      public MgButton SinglePlayerButton
      {
        get; protected set;
      }

      [UiTag("MultiPlayerButton")]
      public MgButton MultiPlayerButton
      {
        get; protected set;
      }
    }
  }
}
