/*
 * Shows a project prompt with a status line, a project line and three buttons whose labels the
 * caller sets. Zenject injects the appearance factory, the popup builds its view, and each
 * button's clicks are wired to ButtonClicked with a fixed action. A click stores the chosen
 * SelectedAction and then fires SelectedActionChosenSubject, which carries only Unit. Listeners
 * therefore read SelectedAction when they are notified.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using Zenject;
using UniRx;
using ModestTree.Util;

namespace ModestTree.Frontend
{
  public class ProjectPromptThreeButtonPopup : PopupBase
  {
    public readonly Subject SelectedActionChosenSubject = new Subject();

    public SelectedActions SelectedAction { get; protected set; }
    /// <summary>
    /// StatusText, ProjectText and the three label properties read and write the view's text
    /// directly. They work only after injection has built _view.
    /// </summary>
    public string StatusText
    {
      get { return _view.StatusText.text; }
      set { _view.StatusText.text = value; }
    }
    public string ProjectText
    {
      get { return _view.ProjectText.text; }
      set { _view.ProjectText.text = value; }
    }

    public string LeftButtonLabel
    {
      get { return _view.LeftButtonText.text; }
      set { _view.LeftButtonText.text = value; }
    }

    public string CenterButtonLabel
    {
      get { return _view.CenterButtonText.text; }
      set { _view.CenterButtonText.text = value; }
    }

    public string RightButtonLabel
    {
      get { return _view.RightButtonText.text; }
      set { _view.RightButtonText.text = value; }
    }

    protected UiObjectRegistry _uiRegistry;
    View _view;

    /// <summary>
    /// Zenject calls this after construction. It stores the registry before the parameterless
    /// overload builds the view from it.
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

      // Each lambda passes a fixed enum value, so all three buttons share one handler. AddTo(this)
      // ends the subscriptions when the popup is disposed.
      _view.LeftButton.MouseClickStream.Use().Subscribe(() => ButtonClicked(SelectedActions.Left))
        .AddTo(this);

      _view.CenterButton.MouseClickStream.Use().Subscribe(() => ButtonClicked(SelectedActions.Center))
      .AddTo(this);

      _view.RightButton.MouseClickStream.Use().Subscribe(() => ButtonClicked(SelectedActions.Right))
        .AddTo(this);
    }

    public override MgMonoControl PopupBody
    {
      get
      {
        return _view.Root;
      }
    }

    /// <summary>
    /// SelectedAction is set before the subject fires, so a listener that reads it during the
    /// notification sees the new choice. Only these button clicks set SelectedAction in this class.
    /// </summary>
    void ButtonClicked(SelectedActions selectedAction)
    {
      SelectedAction = selectedAction;
      SelectedActionChosenSubject.OnNext(Unit.Default);
    }

    public class Factory : PlaceholderFactory<ProjectPromptThreeButtonPopup>
    {
    }

    /// <summary>
    /// Right is the first member, so it is SelectedAction's value before any button is clicked.
    /// </summary>
    public enum SelectedActions
    {
      Right,
      Center,
      Left
    }

    private class View
    {
      [UiTagRoot]
      public MgMonoControl Root
      {
        get; protected set;
      }

      [UiTag("StatusText")]
      public MgText StatusText
      { get; protected set; }

      [UiTag("ProjectText")]
      public MgText ProjectText
      { get; protected set; }

      [UiTag("LeftButton")]
      public MgButton LeftButton
      { get; protected set; }

      [UiTag("LeftButtonText")]
      public MgText LeftButtonText
      { get; protected set; }

      [UiTag("CenterButton")]
      public MgButton CenterButton
      { get; protected set; }

      [UiTag("CenterButtonText")]
      public MgText CenterButtonText
      { get; protected set; }

      [UiTag("RightButton")]
      public MgButton RightButton
      { get; protected set; }

      [UiTag("RightButtonText")]
      public MgText RightButtonText
      { get; protected set; }
    }
  }
}
