using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ModestTree.Common;
using ModestTree.Mellevo.Explorer;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Xunit;
using Zenject;

namespace Mellevo.Tests
{
    public class PlayerTests
    {
        [Fact]
        public async Task AReviewCommentIsSentForEachStateOnTheSharedLink()
        {
            using var servers = Servers.Host.Start("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "data"));
            var container = new DiContainer();
            ProductSceneSettingsInstaller.Install(container);
            CommonGlobalInstaller.InstallFromResource(container);
            UnityUtilInstaller.InstallFromResource(container);
            PortalHelperInstaller.Install(container);
            container.Bind<CommentManager>().AsSingle();
            container.Resolve<ProductSceneSettings>().DeepLink.Options = new Dictionary<string, string> { { "sharedlink", "SAMPLELINK" } };

            try
            {
                ApiHelper.ApiUrl = servers.ApiUrl;
                var login = await container.Resolve<PortalHelper>().Login("alice", "alice-pass");
                ApiHelper.AccessToken = login.AccessToken;

                var states = new Dictionary<Guid, string> { { Guid.NewGuid(), "Intro" }, { Guid.NewGuid(), "Engine" } };
                var sent = await container.Resolve<CommentManager>().UploadNewComments(
                    "Label", "The label is cut off", Vector3.one, Quaternion.identity, "Lesson1", states, new Texture2D(4, 4));

                Assert.True(sent);
                Assert.Equal(new[] { "Intro", "Engine" }, servers.Data.Comments["SAMPLELINK"].ConvertAll(c => (string)c["lessonState"]));
            }
            finally
            {
                ApiHelper.AccessToken = string.Empty;
            }
        }

        /// <summary>
        /// The project-wide services and the lesson's serializers and multiplayer client, as the
        /// player manager's installer gives them to the player.
        /// </summary>
        internal static DiContainer StartLessonServices()
        {
            var container = new DiContainer();
            ProductSceneSettingsInstaller.Install(container);
            CommonGlobalInstaller.InstallFromResource(container);
            UnityUtilInstaller.InstallFromResource(container);
            PortalHelperInstaller.Install(container);
            SerializationInstaller.Install(container);
            UnitySerializationInstaller.Install(container);
            ExplorerPlayerDataInstaller.Install(container);
            ExplorerMultiplayerInstaller.Install(container);
            return container;
        }

        static StateManager StartStates(params StateData[] states)
        {
            var container = StartLessonServices();
            ExplorerCoreInstaller.Install(container);

            var stateManager = container.Resolve<StateManager>();
            stateManager.Initialize();
            var publishData = new PublishData();
            publishData.States.AddRange(states);
            stateManager.Reinitialize(publishData);
            return stateManager;
        }

        static StateData State(string name, bool listable = true)
        {
            return new StateData { Id = StateId.NewStateId(), Name = name, IsListable = listable };
        }

        [Fact]
        public void NextPreviousAndJumpMoveThroughTheListedStates()
        {
            var intro = State("Intro");
            var hidden = State("Hidden", listable: false);
            var engine = State("Engine");
            var states = StartStates(intro, hidden, engine);

            states.FirstState();
            Assert.Equal("Intro", states.ActiveState.Name);

            states.NextState();
            Assert.Equal("Engine", states.ActiveState.Name);

            states.NextState();
            Assert.Equal("Intro", states.ActiveState.Name);

            states.PreviousState();
            Assert.Equal("Engine", states.ActiveState.Name);

            states.SetState(hidden.Id);
            Assert.Equal("Hidden", states.ActiveState.Name);

            states.PreviousState();
            Assert.Equal("Intro", states.ActiveState.Name);
        }

        [Fact]
        public void ASoundObjectChangeMadeOfflineLandsOnTheActiveState()
        {
            var states = StartStates(State("Intro"));
            states.FirstState();
            var speaker = new Pid(0, "Speaker");
            StateData changed = null;
            states.StateDataChangedStream.Subscribe(args => changed = args.StateData);

            states.ApplyChange(new SoundObjectData { Id = speaker, Autoplay = false });

            Assert.False(states.ActiveState.GetSoundObjectChangeData(speaker).Autoplay.Value);
            Assert.NotNull(changed.GetSoundObjectChangeData(speaker));
        }

        class PenTool : Tool
        {
            public override void OnSelected() { }
            public override void OnDeselected() { }
        }

        [Fact]
        public void AToolKeepsOneSelectedOptionPerGroup()
        {
            var tool = new PenTool();
            var thin = new ToolOption { SelectionGroup = 0 };
            var thick = new ToolOption { SelectionGroup = 0 };
            tool.SetToolOptions(new List<ToolOption> { thin, thick });

            tool.SelectOption(thin);
            tool.SelectOption(thick);
            Assert.False(thin.IsSelected);

            // Unselecting the option that lost its group leaves the group's new choice alone.
            tool.UnselectOption(thin);
            Assert.True(thick.IsSelected);
            Assert.Same(thick, tool.SelectedOptions[0]);
        }

        [Fact]
        public void ThePlayerManagerInstallerStartsTheRenderPipelineThatTheSceneViewsWatch()
        {
            var container = StartLessonServices();
            ExplorerPlayerManagerInstaller.InstallFromResource(container);

            // The scene views of the player resolve it from the runner's container.
            var pipelines = container.Resolve<ModestTree.RenderingPipelineManager>();
            pipelines.Initialize();
            pipelines.UpdatePipeline(null, null);
            Assert.Equal(ModestTree.RenderPipelineType.BuiltIn, pipelines.ActivePipeline);
        }
}
}
