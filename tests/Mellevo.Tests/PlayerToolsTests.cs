using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestTree;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using ModestTree.Xapi;
using UniRx;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;
using static Mellevo.Tests.PlayerLessonTests;

namespace Mellevo.Tests
{
    public class PlayerToolsTests
    {
        static SceneObjectView Part(BuiltPlayer built, Pid id)
        {
            return built.Resolve<SceneManager>().SceneObjectViews.Single(view => view.Id == id);
        }

        // The part's model has its collider, up to the camera's height (the art is not here): the
        // part stands in the middle of the view, where the mouse is pointed. The view is given back.
        internal static Component Aim(BuiltPlayer built, SceneObjectView view)
        {
            ((Component)view.Control).gameObject.AddComponent<BoxCollider>().size = new Vector3(1, 3, 1);
            return (Component)built.Resolve<ExplorerViewport>().Viewport;
        }

        static void Click(BuiltPlayer built, Component viewport)
        {
            MouseInput.Click(viewport, () => built.Frames(2));
        }

        // The user clicks the control with the mouse in the player's UI, where its layout puts it
        // (a list lays its rows out in the next frame).
        internal static void Press(BuiltPlayer built, object control)
        {
            built.Frames(1);
            MouseInput.Click((Component)control, () => built.Frames(2));
        }

        // The user opens the tool list with the current tool's button, scrolls it with the wheel
        // where the tools above fill the list's placeholder height, and clicks the tool's row; the
        // tool's options are listed beside it. The tool list is given back.
        internal static ToolList.ToolListView Choose(BuiltPlayer built, Tool.ToolType type, float scroll = 0)
        {
            var tools = built.Resolve<PlayerUiFacade>().PlayerUi.ToolList.View;
            if (!((Component)tools.ToolList).gameObject.activeInHierarchy)
            {
                Press(built, tools.CurrentToolButton);
            }
            if (scroll != 0)
            {
                MouseInput.Scroll((Component)tools.ToolList, scroll, () => built.Frames(2));
            }
            Press(built, tools.ToolList.Rows.Single(row => ((ToolList.ToolModel)row.Tags.MainTag).ToolData.Type == type).View.Root);
            return tools;
        }

        // The option's row in the tool's option list.
        internal static object Option(ToolList.ToolListView tools, ITool tool, int index)
        {
            return tools.ToolOptionList.Rows.Single(row => row.Tags.MainTag == tool.ToolOptionsModels[index]).View.Root;
        }

        [Fact]
        public void InOrbitTheMouseTurnsAndZoomsTheCameraAndWithTheDrawToolAPlaneIsAcceptedAndAStrokeLeavesADrawing()
        {
            // The lesson opens in Orbit.
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            built.Frames(120);
            var viewport = Aim(built, Part(built, Body));
            var camera = built.Resolve<PlayerCamera>().UnityCamera.transform;
            Action frames = () => built.Frames(2);
            var center = MouseInput.ScreenPoint(viewport);

            // A left drag beside the part turns the camera about it; the wheel takes it nearer.
            var aside = center - new Vector2(Screen.width / 4f, 0);
            MouseInput.Drag(viewport, aside, aside + new Vector2(Screen.width / 8f, 0), frames);
            built.Frames(60);
            Assert.True(Quaternion.Angle(Quaternion.identity, camera.rotation) > 1);
            var distance = camera.position.magnitude;
            MouseInput.Scroll(viewport, 1, frames);
            built.Frames(60);
            Assert.True(camera.position.magnitude < distance - 0.1f);

            Choose(built, Tool.ToolType.Draw);
            // Drawings an earlier player left in the scene are not this stroke's.
            var earlier = UnityEngine.Object.FindObjectsOfType<DrawShape>();
            // A right press on the empty view beside the part places no plane and throws nothing.
            var exceptions = new List<string>();
            var log = MultiplayerTests.RecordExceptions(exceptions);
            Application.logMessageReceived += log;
            MouseInput.Click(aside, MouseButtons.Right, frames);
            built.Frames(2);
            Application.logMessageReceived -= log;
            Assert.Empty(exceptions);
            Assert.DoesNotContain(viewport.GetComponentsInChildren<MgButton>(), button => button.name == "AcceptButton");
            // A right press on the part places the plane; its handles' accept button takes it.
            MouseInput.Click(center, MouseButtons.Right, frames);
            built.Frames(2);
            var accept = viewport.GetComponentsInChildren<MgButton>(true).Single(button => button.name == "AcceptButton");
            MouseInput.Click(accept, frames);
            Assert.False(accept.gameObject.activeInHierarchy);
            var (position, rotation) = (camera.position, camera.rotation);
            MouseInput.Drag(viewport, center, center + new Vector2(Screen.width / 4f, 0), frames, MouseButtons.Right);
            built.Frames(60);

            Assert.Single(UnityEngine.Object.FindObjectsOfType<DrawShape>().Except(earlier), shape => shape.Model.Points.Count > 1);
            Assert.True(Vector3.Distance(position, camera.position) < 0.01f && Quaternion.Angle(rotation, camera.rotation) < 0.1f);
        }

        [Fact]
        public void TheHighlightToolHighlightsAClickedPartAndItsClearButtonTakesItOff()
        {
            // The state's view shows the part low at its left, where the menu's mode options stand
            // when a mode is open (none is): the mouse clicks where the camera shows it.
            var intro = State("Intro");
            intro.CameraChange.Position = new Vector3(1.5f, 1.5f, -5);
            using var built = BuildPlayer(MakeLesson(intro));
            var body = Part(built, Body);
            Aim(built, body);
            var shown = built.Resolve<PlayerCamera>().UnityCamera.WorldToScreenPoint(((Component)body.Control).transform.position);

            // The tool is chosen from the tool list.
            var tools = Choose(built, Tool.ToolType.Highlight);
            MouseInput.Click(new Vector2(shown.x, shown.y), MouseButtons.Left, () => built.Frames(2));
            Assert.True(body.IsHighlighted);

            Press(built, Option(tools, built.Resolve<HighlightToolHandler>(), 0));
            Assert.False(body.IsHighlighted);
        }

        [Fact]
        public void EachEffectToolPutsItsOverlayOnAClickedPartAndTheClearToolTakesItOff()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            var body = Part(built, Body);
            var view = Aim(built, body);

            Choose(built, Tool.ToolType.XRay);
            Click(built, view);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.Overlay, body.OverlayType);

            Choose(built, Tool.ToolType.Glow, -4);
            Click(built, view);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.Glow, body.OverlayType);

            Choose(built, Tool.ToolType.Color);
            Click(built, view);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.ShadowHighlight, body.OverlayType);

            Choose(built, Tool.ToolType.ClearEffect);
            Click(built, view);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.None, body.OverlayType);

            Choose(built, Tool.ToolType.Visibility);
            Click(built, view);
            Assert.False(body.IsVisible);
        }

        [Fact]
        public void ClickingAPartWithTheInteractToolRunsItsAction()
        {
            var intro = State("Intro");
            var engine = State("Engine");
            intro.GetSceneObjectChangeData(Body, true).ActionData =
                new ActionData { ActionType = ActionData.ActionTypes.ChangeState, StateId = engine.Id };
            using var built = BuildPlayer(MakeLesson(intro, engine));
            var view = Aim(built, Part(built, Body));

            // The lesson starts with the interact tool.
            Click(built, view);

            Assert.Equal("Engine", built.Resolve<StateManager>().ActiveState.Name);
        }

        [Fact]
        public void APartThatTheCurrentToolCanActOnIsHoveredUnderThePointer()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            var body = Part(built, Body);
            var view = Aim(built, body);
            Choose(built, Tool.ToolType.Highlight);

            // The pointer is held over the part, then moved off it (to the view's corner).
            MouseInput.Hover(view, () => built.Frames(2));
            Assert.True(body.IsHovered);

            built.Frames(2);
            Assert.False(body.IsHovered);
        }

        [Fact]
        public void TheLaserPointerMarksTheClickedPartUntilItIsClickedAgain()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            var body = Part(built, Body);
            var view = Aim(built, body);

            // The part is marked, not the views that hold it.
            Choose(built, Tool.ToolType.LaserPointer);
            Click(built, view);
            Assert.Same(body, Assert.Single(built.Resolve<SceneManager>().SceneObjectViews, part => part.IsLasered));

            Click(built, view);
            Assert.False(body.IsLasered);
        }

        [Fact]
        public void TheBodysAnimationChosenInTheModesMenuIsScrubbedWithItsTimeSlider()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            var view = built.Resolve<PlayerUiFacade>().PlayerUi.View;
            built.Frames(1);

            // Modes pressed twice opens its expanded list; Animation's row shows its panel, where
            // the body and its animation are chosen from their lists.
            var modes = view.MenuBar.View.List.Rows
                .Single(row => ((MenuBar.MenuOptionModel)row.Tags.MainTag).Option == MenuBar.MenuOption.Modes).View.Root;
            Press(built, modes);
            Press(built, modes);
            Press(built, view.LeftContentList.Rows.Single(row => row.Tags.MainTag == view.FreePlayModeAnimationOption).View.Root);
            foreach (var (list, option) in new[] { (view.AnimationRootDropdown, "Body"), (view.AnimationDropdown, "Open") })
            {
                Press(built, list);
                Press(built, ((Component)list.ListControl).GetComponentsInChildren<MgText>().Single(text => text.text == option));
            }
            // The time slider, pressed at its middle and dragged on a quarter of its width, puts the
            // animation at three quarters of its time.
            var slider = view.AnimationTimeSlider;
            var middle = MouseInput.ScreenPoint((Component)slider);
            MouseInput.Drag((Component)slider, middle, middle + new Vector2(slider.RectTransform.rect.width / 4, 0), () => built.Frames(2));

            Assert.Equal(0.75f, Part(built, Body).Animator.AnimationTime.Value, 3);
        }

        [Fact]
        public void TheScreenshotToolsIncludeUiChoiceIsSavedForTheNextScreenshot()
        {
            using var built = BuildPlayer(MakeLesson(State("Intro")));
            var saved = built.Resolve<SavedSettingsHelper>();
            var captureUi = saved.GetSettings().ScreenCapture.CaptureUi;
            var captures = new List<ScreenCaptureSettings>();
            built.Resolve<DefaultScreenCaptureHandler>().ScreenshotInProgressStream.Where(settings => settings != null).Subscribe(captures.Add);
            try
            {
                Press(built, Option(Choose(built, Tool.ToolType.Screenshot, -3), built.Resolve<ScreenshotToolHandler>(), 1));

                // As the player's screenshot button asks for one, with the saved choices.
                var settings = new ScreenCaptureSettings(saved);
                settings.ReadFromPlayerPrefs();
                built.Resolve<SignalBus>().Fire(new CommonSignals.CaptureScreenshot(settings));
                built.Frames(5);

                Assert.Equal(!captureUi, Assert.Single(captures).CaptureUi.Value);
            }
            finally
            {
                saved.GetSettings().ScreenCapture.CaptureUi = captureUi;
                saved.SaveSettings();
            }
        }

        // Runs frames until the request is answered (its awaits go on in the player loop).
        static T Wait<T>(Task<T> task, BuiltPlayer built = null)
        {
            for (var frame = 0; frame < 500 && !task.IsCompleted; frame++)
            {
                if (built != null)
                {
                    built.Frames(1);
                }
                else
                {
                    PlayerLoop.RunFrame();
                }
                System.Threading.Thread.Sleep(10);
            }
            return task.GetAwaiter().GetResult();
        }

        [Fact]
        public void EnteringAStateSendsTheLessonsStatementToThePortalsLrs()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                var login = Wait(PlayerTests.StartLessonServices().Resolve<PortalHelper>().Login("alice", "alice-pass"));
                ApiHelper.AccessToken = login.AccessToken;
                ApiHelper.UserId = "alice";

                var lesson = MakeLesson(State("Intro"), State("Engine"));
                lesson.XapiLessonSettingsData = new XapiLessonSettingsData { SelectedLrs = XapiLessonSettingsData.LrsConfig.Portal, LessonId = "engine" };
                lesson.XapiAutomaticStatementSettings = new List<XapiAutomaticStatementSettings>
                {
                    new XapiAutomaticStatementSettings
                    {
                        TriggerType = XapiAutomaticStatementTriggerTypes.StateEnter, SelectAllStates = true,
                        Verb = new XapiVerb("experienced", "http://adlnet.gov/expapi/verbs/experienced"),
                        ActivityNameType = XapiAutomaticActivityNameType.State, DescriptionType = XapiAutomaticDescriptionType.State,
                    },
                };
                using var built = BuildPlayer(lesson);
                built.Frames(1);
                built.Resolve<StateManager>().NextState();
                built.Frames(1);

                // The player's sends and the store's answers go on in the player loop's frames; the
                // store is asked until both statements are in.
                var xapi = built.Resolve<XapiManager>();
                var clock = System.Diagnostics.Stopwatch.StartNew();
                GetStatementsLrsResponse stored;
                do
                {
                    stored = Wait(xapi.GetStatements(matchAgent: true), built);
                }
                while (stored.Statements?.Count != 2 && clock.Elapsed < TimeSpan.FromSeconds(20));
                Assert.Equal(new[] { "Engine", "Intro" }, stored.Statements
                    .Select(statement => ((ActivityData)statement.ObjectData).LanguageDisplayNamePairs["en-US"]).OrderBy(name => name));
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                ApiHelper.ApiUrl = string.Empty;
            }
        }
    }
}
