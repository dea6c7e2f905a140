/*
 * Drives a popup that offers to download or update a project and then shows download progress.
 * Callers set plain properties, which write into ReactiveProperty fields. Subscriptions made
 * during injection push every change into the view's texts and panels. CurrentState switches the
 * layout between a two-button prompt and a one-button progress or message screen. The left button
 * raises StartDownloadSubject only while prompting, and both close buttons raise
 * ClosePopupSubject. The caller decides what to do with these signals and moves CurrentState
 * along.
 */
using System;
using ModestTree.Dalrelor;
using ModestTree.DorriZa;
using Zenject;
using UniRx;
using ModestTree.Util;
using System.IO;
using ModestTree.Mellevo;
using ModestTree;

namespace ModestTree.Frontend
{
  public class ProjectDownloaderPopup : PopupBase
  {
    public readonly Subject StartDownloadSubject = new Subject();
    public readonly Subject ClosePopupSubject = new Subject();

    protected UiObjectRegistry _uiRegistry;
    CursorManager _cursorManager;
    AsyncProcessor _asyncProcessor;
    VrSelectionHandler _vrSelectionHandler;

    View _view;

    string projectName;



    public override MgMonoControl PopupBody
    {
      get
      {
        return _view.Root;
      }
    }
    /// <summary>
    /// The setter writes straight into the view, so it can only be used after injection has built
    /// _view. For example, the name "Demo" is shown as "Demo?".
    /// </summary>
    public string ProjectName
    {
      get { return projectName; }
      set
      {
        projectName = value;
        _view.PromptProjectText.text = "{0}?".Fmt(projectName);
      }
    }

    /// <summary>
    /// false shows the download wording, and true shows the update wording.
    /// </summary>
    public bool UseUpdateText
    {
      get { return _useUpdateText.Value; }
      set { _useUpdateText.Value = value; }
    }

    public string Message
    {
      get { return _view.MessageField.text; }
      set { _view.MessageField.text = value; }
    }
    public string FileName
    {
      get { return _currentFileName.Value; }
      set { _currentFileName.Value = value; }
    }

    public long CurrentFileProgress
    {
      get { return _currentFileProgress.Value; }
      set { _currentFileProgress.Value = value; }
    }

    public long CurrentFileSize
    {
      get { return _currentFileSize.Value; }
      set { _currentFileSize.Value = value; }
    }

    public long DownloadRate
    {
      get { return _downloadRate.Value; }
      set { _downloadRate.Value = value; }
    }

    public State CurrentState
    {
      get { return _currentState.Value; }
      set { _currentState.Value = value; }
    }

    /// <summary>
    /// These are created before injection runs. UniRx's ReactiveProperty sends its current value on
    /// Subscribe, so each handler runs once during InitializeApearance and the view starts in
    /// PromptToStart with the download wording.
    /// </summary>
    ReactiveProperty<State> _currentState = new ReactiveProperty<State>(State.PromptToStart);
    ReactiveProperty<string> _currentFileName = new ReactiveProperty<string>();
    ReactiveProperty<long> _currentFileProgress = new ReactiveProperty<long>();
    ReactiveProperty<long> _currentFileSize = new ReactiveProperty<long>();
    ReactiveProperty<long> _downloadRate = new ReactiveProperty<long>();
    ReactiveProperty<bool> _useUpdateText = new ReactiveProperty<bool>();

    /// <summary>
    /// Zenject injection entry point. It stores the processor and the UI registry, then builds the
    /// view.
    /// </summary>
    [Inject]
    public void InitializeApearance(AsyncProcessor asyncProcessor, [Inject(Id="PopupAppearance")] IUiFactory uiFactory)
    {
      _asyncProcessor = asyncProcessor;
      _uiRegistry = uiFactory.Create();
      InitializeApearance();
    }
    
    protected virtual void InitializeApearance()
    {
      _view = _uiRegistry.CreateView<View>();

      // The message field only displays text. It cannot be edited or focused.
      _view.MessageField.interactable = false;
      _view.MessageField.IsFocusable = false;

      _view.LeftButton.MouseClickStream.Use().Subscribe(LeftButtonMouseClick)
        .AddTo(this);

      // Both the right button and the single button close the popup. The single button is labeled
      // Cancel or OK depending on the state.
      _view.RightButton.MouseClickStream.Use().Subscribe(CloseButtonMouseClick)
       .AddTo(this);

      _view.OneButton.MouseClickStream.Use().Subscribe(CloseButtonMouseClick)
       .AddTo(this);

      _currentState.Subscribe(OnStateChanged)
        .AddTo(this);

      _useUpdateText.Subscribe(UpdateTextChanged)
        .AddTo(this);

      _downloadRate.Subscribe(DownloadRateChanged)
        .AddTo(this);

      _currentFileName.Subscribe(CurrentFileNameChanged)
        .AddTo(this);

      // Merge emits whenever either the progress or the size changes, and each emission rebuilds
      // the whole "x of y" line. Because both properties emit on subscribe, this handler runs
      // twice at startup.
      _currentFileProgress.Merge(_currentFileSize)
        .Subscribe(_ => CurrentFileMetaDataChanged())
        .AddTo(this);
    }

    private void LeftButtonMouseClick()
    {
      // A click outside PromptToStart is ignored, so a download cannot be started twice from this
      // button.
      if (CurrentState == State.PromptToStart)
      {
        StartDownloadSubject.OnNext(Unit.Default);
      }
    }

    private void CloseButtonMouseClick()
    {
      ClosePopupSubject.OnNext(Unit.Default);
    }

    /// <summary>
    /// Panel visibility by state. In PromptToStart the prompt panel and two buttons are shown. In
    /// Downloading the progress panel and one button are shown. In Publishing and Complete only the
    /// one button and the message panel are shown.
    /// </summary>
    private void OnStateChanged()
    {
      _view.PromptDownloadPanel.gameObject.SetActive(CurrentState == State.PromptToStart);
      _view.DownloadProgressPanel.gameObject.SetActive(CurrentState == State.Downloading);
      _view.OneButtonsPanel.gameObject.SetActive(CurrentState != State.PromptToStart);
      _view.TwoButtonsPanel.gameObject.SetActive(CurrentState == State.PromptToStart);

      // This switch sets the message panel and the single button's label for each state.
      switch (CurrentState)
      {
        case State.PromptToStart:
          {
            _view.MessagePanel.gameObject.SetActive(false);
            break;
          }
        case State.Publishing:
          {
            _view.MessagePanel.gameObject.SetActive(true);
            _view.OneButtonText.text = "Cancel";
            break;
          }
        case State.Downloading:
          {
            _view.MessagePanel.gameObject.SetActive(false);
            _view.OneButtonText.text = "Cancel";
            break;
          }
        case State.Complete:
          {
            _view.MessagePanel.gameObject.SetActive(true);
            _view.OneButtonText.text = "OK";
            break;
          }
      }
    }

    private void UpdateTextChanged()
    {
      if (UseUpdateText)
      {
        _view.PromptStatusText.text = "Do you want to update the project";
        _view.LeftButtonText.text = "Update";
      }
      else
      {
        _view.PromptStatusText.text = "Do you want to download the project";
        _view.LeftButtonText.text = "Download";
      }

    }

    private void DownloadRateChanged()
    {
      // Example: a rate of 1500000 is shown as "1.50 megabytes/second".
      _view.DownloadSpeed.text = "{0}/second".Fmt(GetHumanReadableBytes(_downloadRate.Value, 2));
    }

    private void CurrentFileNameChanged()
    {
      _view.FileName.text = FileName;
    }

    private void CurrentFileMetaDataChanged()
    {
      // Both numbers are formatted separately. Progress 500000 of 2500000 is shown as "500.00
      // kilobytes of 2.50 megabytes".
      _view.FileProgress.text = "{0} of {1}".Fmt(GetHumanReadableBytes(CurrentFileProgress, 2), GetHumanReadableBytes(CurrentFileSize, 2));
    }

    /// <summary>
    /// Uses decimal units (powers of 1000) and rounds up to decimalPoint places with Math.Ceiling.
    /// For 1234567: 100 * 1234567 / 1000000 = 123.4567, the ceiling is 124, and 124 / 100 = 1.24,
    /// giving "1.24 megabytes". The format strings always print two decimals.
    /// </summary>
    private string GetHumanReadableBytes(long val, int decimalPoint)
    {
      double roundEadble = Math.Pow(10, decimalPoint);

      if (val > 1000000000)
      {
        return string.Format("{0:0.00} gigabytes", Math.Ceiling(roundEadble * val / 1000000000) / roundEadble);
      }
      else if (val == 1000000000)
      {
        return string.Format("{0:0.00} gigabyte", Math.Ceiling(roundEadble * val / 1000000000) / roundEadble);
      }
      else if (val > 1000000)
      {
        return string.Format("{0:0.00} megabytes", Math.Ceiling(roundEadble * val / 1000000) / roundEadble);
      }
      else if (val == 1000000)
      {
        return string.Format("{0:0.00} megabyte", Math.Ceiling(roundEadble * val / 1000000) / roundEadble);
      }
      else if (val > 1000)
      {
        return string.Format("{0:0.00} kilobytes", Math.Ceiling(roundEadble * val / 1000.0) / roundEadble);
      }
      else if (val == 1000)
      {
        return string.Format("{0:0.00} kilobyte", Math.Ceiling(roundEadble * val / 1000.0) / roundEadble);
      }
      else if (val > 1)
      {
        return string.Format("{0} bytes", val);
      }
      else if (val == 1)
      {
        return string.Format("{0} byte", val);
      }
      else if (val == 0)
      {
        return string.Format("{0} bytes", val);
      }
      else
      {
        return string.Format("Invalid byte count {0}", val);
      }
    }

    public class View
    {
      [UiTagRoot]
      public MgMonoControl Root
      { get; protected set; }

      /// <summary>
      /// This property has no UiTag, unlike every other property in View.
      /// </summary>
      public FrontendPopupList<PortalHelper.Project> ProjectList { get; set; }

      [UiTag("TwoButtonsPanel")]
      public MgMonoControl TwoButtonsPanel
      { get; protected set; }

      [UiTag("OneButtonsPanel")]
      public MgMonoControl OneButtonsPanel
      { get; protected set; }

      [UiTag("PromptDownloadPanel")]
      public MgMonoControl PromptDownloadPanel
      { get; protected set; }

      [UiTag("MessagePanel")]
      public MgMonoControl MessagePanel
      { get; protected set; }

      [UiTag("DownloadProgressPanel")]
      public MgMonoControl DownloadProgressPanel
      { get; protected set; }

      [UiTag("PromptStatusText")]
      public MgText PromptStatusText
      { get; protected set; }

      [UiTag("PromptProjectText")]
      public MgText PromptProjectText
      { get; protected set; }

      /// <summary>
      /// Bound to the element tagged "InputField_Input".
      /// </summary>
      [UiTag("InputField_Input")]
      public MgInputField MessageField
      { get; protected set; }

      [UiTag("FileName")]
      public MgText FileName
      { get; protected set; }

      [UiTag("FileProgress")]
      public MgText FileProgress
      { get; protected set; }

      [UiTag("DownloadSpeed")]
      public MgText DownloadSpeed
      { get; protected set; }

      [UiTag("LeftButton")]
      public MgButton LeftButton
      { get; protected set; }

      [UiTag("LeftButtonText")]
      public MgText LeftButtonText
      { get; protected set; }

      [UiTag("RightButton")]
      public MgButton RightButton
      { get; protected set; }

      [UiTag("RightButtonText")]
      public MgText RightButtonText
      { get; protected set; }

      [UiTag("OneButton")]
      public MgButton OneButton
      { get; protected set; }

      [UiTag("OneButtonText")]
      public MgText OneButtonText
      { get; protected set; }
    }

    public class Factory : PlaceholderFactory<ProjectDownloaderPopup>
    {
    }

    public enum State
    {
      /// <summary>
      /// PromptToStart is the state _currentState starts in.
      /// </summary>
      PromptToStart,
      Publishing,
      Downloading,
      Complete
    }
  }
}
