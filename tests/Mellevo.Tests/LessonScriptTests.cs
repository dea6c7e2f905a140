using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ModestTree;
using ModestTree.Common;
using ModestTree.Dalrelor;
using ModestTree.Mellevo;
using ModestTree.Mellevo.Explorer;
using ModestTree.Mellevo.Explorer.PlayerApi;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using ModestTree.Xapi;
using UniRx;
using UnityEngine;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    public class LessonScriptTests
    {
        internal static SymbolReference Ref(string name)
        {
            return new SymbolReference(new[] { new SymbolIndex("Lesson", name, name) });
        }

        internal static SymbolData Type(string name, Type systemType)
        {
            return new SymbolData
            {
                Assembly = "Lesson", RuntimeLabel = name, Name = name, SystemName = systemType.AssemblyQualifiedName,
                SymbolClass = SymbolClasses.ImportType, OpenTypes = new SymbolData[0],
            };
        }

        // A method of the script API, as the editor's compiler imports it.
        static SymbolData Import(string type, string name, string parameterName, string parameterType, string returnType, TeakCodegen codegen)
        {
            return new SymbolData
            {
                Assembly = "Lesson", RuntimeLabel = type + "." + name, Name = name,
                SymbolClass = SymbolClasses.ImportMethod, OpenTypes = new SymbolData[0],
                DeclaringType = Ref(type),
                ParameterNames = parameterName == null ? new string[0] : new[] { parameterName },
                ParameterTypes = parameterName == null ? new SymbolReference[0] : new[] { Ref(parameterType) }, ReturnType = Ref(returnType),
                Codegen = codegen,
            };
        }

        // What the editor's compiler writes for a lesson with five scripts:
        //   Entered() { Util.Log("entered"); }   Left() { Util.Log("left"); }   Clicked() { Util.Log("clicked"); }
        //   Housing() { Scene.Find(body).WaitForClick(); Util.Log("housing"); }
        //   AnyClick() { Scene.WaitForAnyClick(); Util.Log("anyclick"); }
        static TeakAssembly CompileLesson()
        {
            var assembly = new TeakAssembly("Lesson");
            var symbols = new List<SymbolData>
            {
                Type("object", typeof(object)), Type("void", typeof(void)), Type("bool", typeof(bool)), Type("Pid", typeof(Pid)),
                Type("TeakUtil", typeof(TeakUtil)), Type("TeakScene", typeof(TeakScene)), Type("TeakModel", typeof(TeakModel)),
                Import("TeakUtil", "Log", "message", "object", "void", new ImportMethodCodegen("Log", new[] { -1, 0 })),
                Import("TeakScene", "Find", "sceneId", "Pid", "object", new ImportMethodCodegen("Find", null)),
                Import("TeakModel", "WaitForClick", "captureMissedClicks", "bool", "bool",
                    new ImportCoroutineCodegen("WaitForClick", new[] { -3, 0 }, ImportCoroutineCodegen.CoroutineTypes.ValueAwaitableCall)),
                Import("TeakScene", "WaitForAnyClick", null, null, "object",
                    new ImportCoroutineCodegen("WaitForAnyClick", new[] { -3 }, ImportCoroutineCodegen.CoroutineTypes.ValueAwaitableCall)),
            };
            foreach (var name in new[] { "Entered", "Left", "Clicked", "Housing", "AnyClick" })
            {
                var statements = new List<TeakSyntax>
                {
                    new InvokeSyntax(Ref("TeakUtil.Log"), false, new ExternSyntax("Util"),
                        new TeakSyntax[] { new ConstSyntax(name.ToLowerInvariant()) }, null),
                };
                if (name == "Housing")
                {
                    var housing = new InvokeSyntax(Ref("TeakScene.Find"), false, new ExternSyntax("Scene"), new TeakSyntax[] { new ConstSyntax(PlayerLessonTests.Body) }, null);
                    statements.Insert(0, new DiscardSyntax(new InvokeSyntax(Ref("TeakModel.WaitForClick"), false, housing, new TeakSyntax[] { new ConstSyntax(false) }, null)));
                }
                if (name == "AnyClick")
                {
                    statements.Insert(0, new DiscardSyntax(new InvokeSyntax(Ref("TeakScene.WaitForAnyClick"), false, new ExternSyntax("Scene"), new TeakSyntax[0], null)));
                }
                symbols.Add(new SymbolData
                {
                    Assembly = "Lesson", RuntimeLabel = name, Name = name, IsStatic = true,
                    SymbolClass = SymbolClasses.TeakMethod, OpenTypes = new SymbolData[0],
                    ParameterNames = new string[0], ParameterTypes = new SymbolReference[0], ReturnType = Ref("void"),
                    NestedTypes = new SymbolReference[0], NestedProperties = new SymbolReference[0],
                    NestedMethods = new SymbolReference[0], NestedIndexers = new SymbolReference[0],
                    CallEntrypoint = new ScriptedMethodEntrypoint(new BlockSyntax(statements.ToArray()), true, 0, 0, true),
                    Codegen = new ScriptedMethodInvoke(),
                });
            }
            foreach (var symbol in symbols)
            {
                assembly.AddSymbolData(symbol);
                assembly.RegisterSymbolData(symbol);
            }
            assembly.FinalizeAssembly();
            return assembly;
        }

        /// <summary>
        /// The lesson's services, as the player manager's and the player's installers give them to
        /// the scripting installer.
        /// </summary>
        static DiContainer StartPlayer()
        {
            var container = PlayerTests.StartLessonServices();
            SignalBusInstaller.Install(container);
            FileSystemSerializersInstaller.Install(container);
            AssetManagmentInstaller.InstallFromResource(container);
            HttpAssetProviderInstaller.Install(container);
            XapiInstaller.Install(container);
            ModestTree.Xapi.Http.HttpXapiProtocolInstaller.Install(container);
            container.BindInterfacesAndSelfTo<TeakPersistentSettings>().AsSingle();
            // No installer binds it yet.
            container.BindInterfacesAndSelfTo<RenderingPipelineManager>().AsSingle();
            MaterialCacheInstaller.InstallFromResource(container);
            ExplorerCoreInstaller.Install(container);
            // The player's input, whose raycaster the main camera's prefab carries.
            MguiInstaller.InstallFromResource(container);
            ExplorerPlayerCameraInstaller.InstallFromResource(container);
            ExplorerPlayerSettingsInstaller.InstallFromResource(container);
            container.BindInterfacesAndSelfTo<ExplorerSceneController>().AsSingle();
            container.BindInterfacesAndSelfTo<ArDeviceController>().AsSingle();
            container.BindFactory<IArTracker, ArTrackerController, ArTrackerController.Factory>().AsSingle();
            CommonInstaller.Install(container);
            container.BindInstance(DispatchProxy.Create<ICommonPopupHandler, CommonStartTests.NoPopups>());
            MockArInstaller.InstallFromResource(container);
            container.Bind<ITeakVrController>().WithId("LeftTeakVrController").To<MockTeakVrController>().AsCached();
            container.Bind<ITeakVrController>().WithId("RightTeakVrController").To<MockTeakVrController>().AsCached();
            ExplorerTeakInstaller.Install(container);
            // As the player's base installer binds them.
            container.BindInterfacesAndSelfTo<PermissionsManager>().AsSingle();
            container.BindInterfacesAndSelfTo<MenuActionHandler>().AsSingle();
            return container;
        }

        static StateData State(string name, params string[] enterAndExitScripts)
        {
            var state = new StateData { Id = StateId.NewStateId(), Name = name, IsListable = true };
            if (enterAndExitScripts.Length > 0)
            {
                state.OnStateEnteredScripts = new List<ScriptCallSettings> { new ScriptCallSettings { Id = Guid.NewGuid(), Script = Ref(enterAndExitScripts[0]) } };
                state.OnStateExitedScripts = new List<ScriptCallSettings> { new ScriptCallSettings { Id = Guid.NewGuid(), Script = Ref(enterAndExitScripts[1]) } };
            }
            return state;
        }

        [Fact]
        public void AStatesScriptsRunWhenItIsEnteredAndLeft()
        {
            var container = StartPlayer();
            var states = container.Resolve<StateManager>();
            var scripts = container.Resolve<TeakExecutionManager>();
            states.Initialize();
            scripts.Initialize();

            var publishData = new PublishData();
            publishData.States.AddRange(new[] { State("Intro", "Entered", "Left"), State("Engine") });
            states.Reinitialize(publishData);
            scripts.StartPlayer(new TeakRuntime(CompileLesson()));
            scripts.IsActionsEnabled = true;
            var logged = new List<string>();
            var errors = new List<string>();
            scripts.ConsoleMessageAdded += args => logged.Add(args.Text);
            scripts.ErrorStream.Subscribe(message => errors.Add(message.ToString()));

            states.FirstState();
            scripts.Tick();
            Assert.Equal(new[] { "entered" }, logged);

            states.NextState();
            Assert.Equal(new[] { "entered", "left" }, logged);
            Assert.Empty(errors);
        }

        [Fact]
        public void AStateActionOfTheToolListRunsItsScript()
        {
            var action = new ActionData { Id = Guid.NewGuid(), ActionType = ActionData.ActionTypes.Script, Label = "Run",
                Scripts = new List<ScriptCallSettings> { new ScriptCallSettings { Id = Guid.NewGuid(), Script = Ref("Clicked") } } };
            // Given after the lesson is read back (the lesson services' serializers know no script
            // references).
            var lesson = PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro"));
            lesson.States[0].ToolActions = new List<ToolActionData> { new ToolActionData { Id = Guid.NewGuid(), ActionData = action } };
            using var built = PlayerLessonTests.BuildPlayer(lesson, new TeakRuntime(CompileLesson()));
            var logged = new List<string>();
            built.Resolve<TeakExecutionManager>().ConsoleMessageAdded += args => logged.Add(args.Text);

            // The state tool (the last in the tool list, scrolled down to) is chosen, then the action's option.
            var tool = built.Resolve<StateActionToolHandler>();
            PlayerToolsTests.Press(built, PlayerToolsTests.Option(PlayerToolsTests.Choose(built, tool.Type, -5), tool, 0));

            Assert.Equal(new[] { "clicked" }, logged);
        }

        // A wait for a click on the part, and a wait for any click, which a part's press ends too.
        [Theory]
        [InlineData("Housing")]
        [InlineData("AnyClick")]
        public void AStatesScriptWaitingForAClickOnThePartGoesOnWhenTheInteractToolPressesIt(string script)
        {
            // Given after the lesson is read back, as the tool action above.
            var lesson = PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro"));
            lesson.States[0].OnStateEnteredScripts = new List<ScriptCallSettings> { new ScriptCallSettings { Id = Guid.NewGuid(), Script = Ref(script) } };
            using var built = PlayerLessonTests.BuildPlayer(lesson, new TeakRuntime(CompileLesson()));
            var logged = new List<string>();
            built.Resolve<TeakExecutionManager>().ConsoleMessageAdded += args => logged.Add(args.Text);
            var view = PlayerToolsTests.Aim(built, built.Resolve<SceneManager>().GetSceneObjectView(PlayerLessonTests.Body));
            var center = MouseInput.ScreenPoint(view);
            var exceptions = new List<string>();
            var log = MultiplayerTests.RecordExceptions(exceptions);
            Application.logMessageReceived += log;

            // The lesson starts with the interact tool: a press beside the part, then one on it.
            MouseInput.Click(center - new Vector2(Screen.width / 4f, 0), MouseButtons.Left, () => built.Frames(2));
            Assert.Empty(logged);
            MouseInput.Click(center, MouseButtons.Left, () => built.Frames(2));
            Application.logMessageReceived -= log;

            Assert.Equal(new[] { script.ToLowerInvariant() }, logged);
            Assert.Empty(exceptions);
        }

        [Fact]
        public void AScriptsScaleCheckKeepsTheDepthOfAThreeDimensionalScale()
        {
            Vector3 scale = TeakUtil.ValidateScale(new Vector3(2f, 0f, 3f));

            Assert.Equal(new Vector3(2f, 1f, 3f), scale);
        }
    }
}
