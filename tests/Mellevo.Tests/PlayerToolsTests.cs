using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Xapi;
using UniRx;
using ModestTree;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    public class PlayerToolsTests : IDisposable
    {
        // The init handler sets the lesson's defaults version when it loads it and clears it when
        // the lesson is left.
        public void Dispose()
        {
            DefaultsVersion.SetCurrentValue(null);
        }

        /// <summary>
        /// The player's services with its PC tool set, on a lesson of the given states (one if
        /// none) over the test model.
        /// </summary>
        static DiContainer StartLesson(params StateData[] lesson)
        {
            return StartLesson(new PublishData(), lesson);
        }

        static DiContainer StartLesson(PublishData publishData, params StateData[] lesson)
        {
            var container = LessonScriptTests.StartPlayer();
            UiImporterInstaller.Install(container, "Explorer");
            PcPlayerToolsInstaller.Install(container);
            // As the global installer declares it, the player installer and its standalone
            // installer bind these.
            MguiInstaller.InstallFromResource(container);
            container.BindInterfacesAndSelfTo<SceneInteractionHandler>().AsSingle();
            container.BindInterfacesAndSelfTo<LaserPointerManager>().AsSingle();
            container.BindInterfacesAndSelfTo<SceneObjectTransformSyncManager>().AsSingle();
            container.BindInterfacesAndSelfTo<LessonXapiManager>().AsSingle();
            container.BindInterfacesAndSelfTo<LessonXapiStatementController>().AsSingle();
            container.BindInterfacesAndSelfTo<ExplorerPlayerBenchmarkRunner>().AsSingle();
            container.DeclareSignal<MuteVideosSignal>();
            SignalExtensionsOld.DeclareSignalOld<CurrentToolSignal>(container);
            container.BindInterfacesAndSelfTo<VideoPlayerManager>().AsSingle();
            container.BindFactory<AssetHandle<VideoLoadResult>, GameObject, GameObject, bool, bool, int, VideoPlayerManager.VideoPlayerHandle,
                VideoPlayerManager.VideoPlayerHandle.Factory>().AsSingle();
            var states = container.Resolve<StateManager>();
            var scene = container.Resolve<SceneManager>();
            states.Initialize();
            scene.Initialize();

            container.Resolve<ModelManager>().Reinitialize(new Dictionary<ModelLoadResult, int> { { PlayerLessonTests.MakeModel(), 0 } });
            scene.Reinitialize();
            publishData.States.AddRange(lesson.Length > 0 ? lesson : new[] { State("Intro") });
            DefaultsVersion.SetCurrentValue(publishData.DefaultsVersion);
            states.Reinitialize(publishData);
            states.FirstState();
            return container;
        }

        static StateData State(string name)
        {
            return new StateData { Id = StateId.NewStateId(), Name = name, IsListable = true };
        }

        static SceneObjectView Part(DiContainer container, Pid id)
        {
            return container.Resolve<SceneManager>().SceneObjectViews.Single(view => view.Id == id);
        }

        static void Click(SceneObjectView view)
        {
            MgInputDispatcherUtil.Execute((Component)view.Control, MgControlEventsEnum.PointerClick,
                new MgPointerClickArgs { Button = MouseButtons.Left, RawEventData = new ModestTree.Dalrelor.Unity.ExtendedPointerEventData(null) });
        }

        [Fact]
        public void TheHighlightToolHighlightsAClickedPartAndItsClearButtonTakesItOff()
        {
            var container = StartLesson();
            var tool = container.Resolve<HighlightToolHandler>();
            tool.Initialize();
            tool.OnSelected();
            var body = Part(container, PlayerLessonTests.Body);

            Click(body);
            Assert.True(body.IsHighlighted);

            tool.ToolOptionsModels[0].ToolOption.ClickAction();
            Assert.False(body.IsHighlighted);
        }

        /// <summary>
        /// As the tool list changes the current tool: the one before is deselected.
        /// </summary>
        static T Select<T>(DiContainer container, Tool current) where T : Tool, IInitializable
        {
            current?.OnDeselected();
            var tool = container.Resolve<T>();
            tool.Initialize();
            tool.OnSelected();
            return tool;
        }

        [Fact]
        public void EachEffectToolPutsItsOverlayOnAClickedPartAndTheClearToolTakesItOff()
        {
            var container = StartLesson();
            var body = Part(container, PlayerLessonTests.Body);

            Tool tool = Select<XRayToolHandler>(container, null);
            Click(body);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.Overlay, body.OverlayType);

            tool = Select<GlowToolHandler>(container, tool);
            Click(body);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.Glow, body.OverlayType);

            tool = Select<ColorToolHandler>(container, tool);
            Click(body);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.ShadowHighlight, body.OverlayType);

            tool = Select<ClearEffectToolHandler>(container, tool);
            Click(body);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.None, body.OverlayType);

            tool = Select<VisibilityToolHandler>(container, tool);
            Click(body);
            Assert.False(body.IsVisible);
        }

        [Fact]
        public void ClickingAPartWithTheInteractToolRunsItsAction()
        {
            var intro = State("Intro");
            var engine = State("Engine");
            intro.GetSceneObjectChangeData(PlayerLessonTests.Body, true).ActionData =
                new ActionData { ActionType = ActionData.ActionTypes.ChangeState, StateId = engine.Id };
            var container = StartLesson(intro, engine);

            Select<InteractToolHandler>(container, null);
            Click(Part(container, PlayerLessonTests.Body));

            Assert.Equal("Engine", container.Resolve<StateManager>().ActiveState.Name);
        }

        [Fact]
        public void TheLaserPointerMarksTheClickedPartUntilItIsClickedAgain()
        {
            var container = StartLesson();
            var lasers = container.Resolve<LaserPointerManager>();
            lasers.Initialize();
            var body = Part(container, PlayerLessonTests.Body);

            Select<LaserPointerToolHandler>(container, null);
            Click(body);
            lasers.Tick();
            Assert.True(body.IsLasered);

            Click(body);
            lasers.Tick();
            Assert.False(body.IsLasered);
        }

        [Fact]
        public void TheScreenshotToolsIncludeUiChoiceIsSavedForTheNextScreenshot()
        {
            var container = StartLesson();
            var saved = container.Resolve<SavedSettingsHelper>();
            var captureUi = saved.GetSettings().ScreenCapture.CaptureUi;
            var captures = new List<ScreenCaptureSettings>();
            var capturer = container.Resolve<DefaultScreenCaptureHandler>();
            capturer.Initialize();
            capturer.ScreenshotInProgressStream.Where(settings => settings != null).Subscribe(captures.Add);
            try
            {
                var tool = Select<ScreenshotToolHandler>(container, null);
                tool.ToolOptionsModels[1].ToolOption.ClickAction();

                // As the player's screenshot button asks for one, with the saved choices.
                var settings = new ScreenCaptureSettings(saved);
                settings.ReadFromPlayerPrefs();
                container.Resolve<SignalBus>().Fire(new CommonSignals.CaptureScreenshot(settings));
                PlayerLessonTests.Frames(5);

                Assert.Equal(!captureUi, Assert.Single(captures).CaptureUi.Value);
            }
            finally
            {
                saved.GetSettings().ScreenCapture.CaptureUi = captureUi;
                saved.SaveSettings();
            }
        }

        [Fact]
        public async Task EnteringAStateSendsTheLessonsStatementToThePortalsLrs()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                var login = await PlayerTests.StartLessonServices().Resolve<PortalHelper>().Login("alice", "alice-pass");
                ApiHelper.AccessToken = login.AccessToken;
                ApiHelper.UserId = "alice";

                var lesson = new PublishData
                {
                    XapiLessonSettingsData = new XapiLessonSettingsData { SelectedLrs = XapiLessonSettingsData.LrsConfig.Portal, LessonId = "engine" },
                    XapiAutomaticStatementSettings = new List<XapiAutomaticStatementSettings>
                    {
                        new XapiAutomaticStatementSettings
                        {
                            TriggerType = XapiAutomaticStatementTriggerTypes.StateEnter, SelectAllStates = true,
                            Verb = new XapiVerb("experienced", "http://adlnet.gov/expapi/verbs/experienced"),
                            ActivityNameType = XapiAutomaticActivityNameType.State, DescriptionType = XapiAutomaticDescriptionType.State,
                        },
                    },
                };
                var container = StartLesson(lesson, State("Intro"), State("Engine"));
                var statements = container.Resolve<LessonXapiStatementController>();
                statements.Initialize();
                // As the init handler starts the lesson's xAPI on its publish data.
                var lessonKey = Guid.NewGuid();
                container.Resolve<LessonXapiManager>().Reinitialize(lessonKey, lesson, new FileManifest(
                    new List<FileManifestSource> { new FileManifestSource((SourceKey)lessonKey, (SourceKey)lessonKey, "Lessons/Engine lesson.xpub") },
                    new List<FileManifestEntry>(), EntryKey.Empty, false));

                container.Resolve<StateManager>().NextState();
                container.Resolve<TickableManager>().LateUpdate();
                var xapi = container.Resolve<XapiManager>();
                var stored = await xapi.GetStatements(matchAgent: true);
                for (var frame = 0; frame < 100 && stored.Statements.Count == 0; frame++)
                {
                    PlayerLoop.RunFrame();
                    await Task.Delay(20);
                    stored = await xapi.GetStatements(matchAgent: true);
                }
                var statement = Assert.Single(stored.Statements);
                Assert.Equal("Engine", ((ActivityData)statement.ObjectData).LanguageDisplayNamePairs["en-US"]);
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
                ApiHelper.UserId = string.Empty;
                ApiHelper.ApiUrl = string.Empty;
            }
        }

        [Fact]
        public void TheBenchmarkVisitsEachStateOnceThenGivesTheInputBack()
        {
            var container = StartLesson(State("Intro"), State("Engine"), State("Valve"));
            var visited = new List<string>();
            container.Resolve<StateManager>().ActiveStateChangedStream.Subscribe(args => visited.Add(args.StateData.Name));

            PlayerLessonTests.Run(container.Resolve<ExplorerPlayerBenchmarkRunner>().RunBenchmark(0.01f));

            Assert.Equal(new[] { "Engine", "Valve" }, visited);
            Assert.False(container.Resolve<MgInputManager>().IsPaused);
        }

        [Fact]
        public void APartThatTheCurrentToolCanActOnIsHoveredUnderThePointer()
        {
            var container = StartLesson();
            Select<HighlightToolHandler>(container, null);
            // As the init handler starts it on the lesson's scene.
            container.Resolve<SceneInteractionHandler>().Reinitialize();
            var body = Part(container, PlayerLessonTests.Body);
            var pointer = new ModestTree.Dalrelor.Unity.ExtendedPointerEventData(null);

            MgInputDispatcherUtil.Execute((Component)body.Control, MgControlEventsEnum.PointerEnter, new MgPointerEnterArgs { RawEventData = pointer });
            Assert.True(body.IsHovered);

            MgInputDispatcherUtil.Execute((Component)body.Control, MgControlEventsEnum.PointerExit, new MgPointerExitArgs { RawEventData = pointer });
            Assert.False(body.IsHovered);
        }
    }
}
