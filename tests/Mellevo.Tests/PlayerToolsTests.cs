using System;
using System.Collections.Generic;
using System.Linq;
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
        /// The player's services with its PC tool set, on a lesson of one state over a model
        /// "Engine" with a part "Piston".
        /// </summary>
        static DiContainer StartLesson(params StateData[] lesson)
        {
            var container = LessonScriptTests.StartPlayer();
            UiImporterInstaller.Install(container, "Explorer");
            PcPlayerToolsInstaller.Install(container);
            // As the global installer declares it, the player installer and its standalone
            // installer bind these.
            MguiInstaller.InstallFromResource(container);
            container.BindInterfacesAndSelfTo<SceneInteractionHandler>().AsSingle();
            container.DeclareSignal<MuteVideosSignal>();
            container.BindInterfacesAndSelfTo<VideoPlayerManager>().AsSingle();
            container.BindFactory<AssetHandle<VideoLoadResult>, GameObject, GameObject, bool, bool, int, VideoPlayerManager.VideoPlayerHandle,
                VideoPlayerManager.VideoPlayerHandle.Factory>().AsSingle();
            var states = container.Resolve<StateManager>();
            var scene = container.Resolve<SceneManager>();
            states.Initialize();
            scene.Initialize();

            var engine = new GameObject("Engine");
            var piston = new GameObject("Piston");
            piston.transform.SetParent(engine.transform);
            piston.AddComponent<MeshRenderer>();
            container.Resolve<ModelManager>().Reinitialize(new Dictionary<ModelLoadResult, int> { { new ModelLoadResult { RootObject = engine, InteractiveTransforms = new[] { piston.transform } }, 0 } });
            scene.Reinitialize();
            var publishData = new PublishData();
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

        static SceneObjectView Part(DiContainer container, string name)
        {
            return container.Resolve<SceneManager>().SceneObjectViews.Single(view => view.DisplayName == name);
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
            var piston = Part(container, "Piston");

            Click(piston);
            Assert.True(piston.IsHighlighted);

            tool.ToolOptionsModels[0].ToolOption.ClickAction();
            Assert.False(piston.IsHighlighted);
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
            var piston = Part(container, "Piston");

            Tool tool = Select<XRayToolHandler>(container, null);
            Click(piston);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.Overlay, piston.OverlayType);

            tool = Select<GlowToolHandler>(container, tool);
            Click(piston);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.Glow, piston.OverlayType);

            tool = Select<ColorToolHandler>(container, tool);
            Click(piston);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.ShadowHighlight, piston.OverlayType);

            tool = Select<ClearEffectToolHandler>(container, tool);
            Click(piston);
            Assert.Equal(SceneObjectChangeData.OverlayTypes.None, piston.OverlayType);

            tool = Select<VisibilityToolHandler>(container, tool);
            Click(piston);
            Assert.False(piston.IsVisible);
        }

        [Fact]
        public void ClickingAPartWithTheInteractToolRunsItsAction()
        {
            var intro = State("Intro");
            var engine = State("Engine");
            intro.GetSceneObjectChangeData(new Pid(0, "Piston"), true).ActionData =
                new ActionData { ActionType = ActionData.ActionTypes.ChangeState, StateId = engine.Id };
            var container = StartLesson(intro, engine);

            Select<InteractToolHandler>(container, null);
            Click(Part(container, "Piston"));

            Assert.Equal("Engine", container.Resolve<StateManager>().ActiveState.Name);
        }
    }
}
