/*
 * Declares payload classes for explorer navigation messages: loading a lesson or the front end,
 * quitting, stepping through tools and states, toggling their lists, and switching to a given
 * tool. Values are set once in constructors and exposed through private setters. The empty classes
 * carry no data and act only by their type.
 */
using ModestTree;
using ModestTree.Mellevo;

namespace ModestTree.Mellevo.Explorer
{
  public class LoadLessonSignal
  {
    public SourceKey LessonKey { get; private set; }
    public StateId? StateId { get; private set; }
    public string ProjectPath { get; private set; }

    public LoadLessonSignal(SourceKey lessonKey, StateId? stateId, string projectPath = null)
    {
      this.LessonKey = lessonKey;
      this.StateId = stateId;
      this.ProjectPath = projectPath;
    }

    /// <summary>
    /// Equivalent to the three-argument constructor with no state id and no project path.
    /// </summary>
    public LoadLessonSignal(SourceKey lessonKey)
    {
      this.LessonKey = lessonKey;
      this.StateId = null;
      this.ProjectPath = null;
    }
  }

    public class LoadFrontendSignal
  {
      public bool ResetUser { get; private set; }
      public bool ResetProject { get; private set; }

        public bool ClearDeepLink { get; private set; }

        /// <summary>
        /// ClearDeepLink stays false here; only the three-argument overload can set it.
        /// </summary>
        public LoadFrontendSignal(bool resetUser, bool resetProject)
    {
      this.ResetUser = resetUser;
      this.ResetProject = resetProject;
            this.ClearDeepLink = false;
    }

    public LoadFrontendSignal(bool resetUser, bool resetProject, bool clearDeepLink)
        {
            this.ResetUser = resetUser;
            this.ResetProject = resetProject;
            this.ClearDeepLink = clearDeepLink;
        }
    }
  public class QuitSignal
  {
    public bool Confirm { get; private set; }
    public QuitSignal(bool confirm)
    {
      this.Confirm = confirm;
    }
  }
  public class GoToQuitSignal { }
  public class PlayerUiResetSignal { }

  public class NextToolSignal { }
  public class PreviousToolSignal { }
  public class FirstToolSignal { }
  public class LastToolSignal { }

  public class NextStateSignal { }
  public class PreviousStateSignal { }

  public class ToggleToolListSignal { }
  public class ToggleStateListSignal { }

  public class ChangeToolSignal
  {
    public Tool.ToolType Tool { get; private set; }

    public ChangeToolSignal(Tool.ToolType tool)
    {
      this.Tool = tool;
    }
  }
}
