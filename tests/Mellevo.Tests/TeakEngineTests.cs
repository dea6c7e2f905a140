/*
 * Runs the Teak engine on hand-built symbol data and syntax trees. Symbols are added and
 * registered in a TeakAssembly, given global names and finalized, then wrapped in a TeakRuntime
 * that looks methods up by name. They are run through TeakImmediateThread, a hand-driven TeakVm or
 * a TeakThreadManager. The tests cover a binary round trip, injected constructor arguments and
 * replacing a method's invoker. They also cover saving and restoring a VM stopped at a yield,
 * refusing a yield where the caller cannot wait, and reporting a script error with its source
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using ModestTree.Util;
using UniRx;
using Xunit;
using Zenject;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    public class TeakEngineTests
    {
        /// <summary>
        /// Combines the general serialization bindings with the Teak serializer, so a whole
        /// TeakAssembly can go through the binary format.
        /// </summary>
        static SerializationManager StartSerialization()
        {
            var container = new DiContainer();
            SerializationInstaller.Install(container);
            TeakSerializerInstaller.Install(container);
            return container.Resolve<SerializationManager>();
        }

        /// <summary>
        /// Every parameter and return type that Method gives is this reference to the "int" symbol
        /// of assembly Lesson. Each test therefore adds an "int" type symbol to its assembly.
        /// </summary>
        static readonly SymbolReference IntType = new SymbolReference(new[] { new SymbolIndex("Lesson", "int", "int") });

        /// <summary>
        /// Makes a static scripted method with parameters p0 to pN-1. In the uses below, local
        /// slots 0 to parameterCount-1 hold the arguments and slots past them are locals, so
        /// scopeSize counts both: Score has 2 parameters and scope 3, with slot 2 holding sum.
        /// </summary>
        static SymbolData Method(string name, int parameterCount, int scopeSize, TeakSyntax body)
        {
            var names = new string[parameterCount];
            var types = new SymbolReference[parameterCount];
            for (var i = 0; i < parameterCount; i++)
            {
                names[i] = "p" + i;
                types[i] = IntType;
            }

            return new SymbolData
            {
                Assembly = "Lesson",
                RuntimeLabel = name,
                Name = name,
                IsStatic = true,
                SymbolClass = SymbolClasses.TeakMethod,
                OpenTypes = new SymbolData[0],
                ParameterNames = names,
                ParameterTypes = types,
                ReturnType = IntType,
                NestedTypes = new SymbolReference[0],
                NestedProperties = new SymbolReference[0],
                NestedMethods = new SymbolReference[0],
                NestedIndexers = new SymbolReference[0],
                CallEntrypoint = new ScriptedMethodEntrypoint(body, true, parameterCount, scopeSize, true),
                Codegen = new ScriptedMethodInvoke(),
            };
        }

        // What the editor's compiler writes for:
        //   Score(a, b) { var sum = a + b; return Math.Max(sum, 10); }
        // with Math.Max bound from the system library.
        static TeakAssembly CompileLesson()
        {
            // Score stores slot 0 plus slot 1 in slot 2 and returns Math.Max of that and 10.
            // Inside a block the operands come first and the primitive add follows, taking them as
            // its inputs.
            var assembly = new TeakAssembly("Lesson");
            var mathType = LessonScriptTests.Type("Math", typeof(Math));
            // An imported method: its codegen names "Max" as the member to call on the .NET type
            // that the Math symbol binds.
            var max = new SymbolData
            {
                Assembly = "Lesson", RuntimeLabel = "Math.Max", Name = "Max", IsStatic = true,
                SymbolClass = SymbolClasses.ImportMethod, OpenTypes = new SymbolData[0],
                DeclaringType = LessonScriptTests.Ref("Math"),
                ParameterNames = new[] { "val1", "val2" }, ParameterTypes = new[] { IntType, IntType }, ReturnType = IntType,
                Codegen = new ImportMethodCodegen("Max", null),
            };
            var score = Method("Score", 2, 3, new BlockSyntax(new TeakSyntax[]
            {
                new AssignSyntax(new LocalVariableSyntax(2, 0), new BlockSyntax(new TeakSyntax[]
                {
                    new LocalVariableSyntax(0, 0), new LocalVariableSyntax(1, 0), new PrimativeMethodSyntax("Add_Int32_Int32"),
                }), false),
                new ReturnSyntax(new InvokeSyntax(
                    new SymbolReference(new[] { new SymbolIndex("Lesson", "Math.Max", "Max") }), false, null,
                    new TeakSyntax[] { new LocalVariableSyntax(2, 0), new ConstSyntax(10) }, null), null),
            }));
            // Step(start) { var count = start; yield null; count = count + 1; return count; }
            var step = Method("Step", 1, 2, new BlockSyntax(new TeakSyntax[]
            {
                new AssignSyntax(new LocalVariableSyntax(1, 0), new LocalVariableSyntax(0, 0), false),
                new YieldSyntax(new ConstSyntax(null)),
                new AssignSyntax(new LocalVariableSyntax(1, 0), new BlockSyntax(new TeakSyntax[]
                {
                    new LocalVariableSyntax(1, 0), new ConstSyntax(1), new PrimativeMethodSyntax("Add_Int32_Int32"),
                }), false),
                new ReturnSyntax(new LocalVariableSyntax(1, 0), null),
            }));
            // The int symbol goes in alongside the rest because IntType refers to it by the label
            // "int".
            var intType = LessonScriptTests.Type("int", typeof(int));
            foreach (var symbol in new[] { intType, mathType, max, score, step })
            {
                assembly.AddSymbolData(symbol);
                assembly.RegisterSymbolData(symbol);
            }
            // Only these two names are global, and they are the names the tests look up; Math.Max
            // is reached through its symbol reference in Score's body.
            assembly.AddGlobalReference("Score");
            assembly.AddGlobalReference("Step");
            assembly.FinalizeAssembly();
            return assembly;
        }

        [Fact]
        public void ACompiledAssemblyIsLoadedAndItsFunctionRunsInTheVm()
        {
            var serialization = StartSerialization();
            // The runtime is built from the deserialized copy, so the test shows that what
            // survives the binary format can still run.
            var bytes = serialization.SerializeToBinaryArray(CompileLesson());
            var loaded = serialization.DeserializeFromBinary<TeakAssembly>(bytes);

            var runtime = new TeakRuntime(loaded);
            Assert.True(runtime.TryLookupGlobalMethodByName("Score", out var method));

            // An immediate thread runs one method to its end; ExecuteValue takes the arguments in
            // parameter order.
            var thread = new TeakImmediateThread(runtime, null, method, method.GetRuntimeSyntax(runtime), null);

            // 2 + 3 = 5 and Max(5, 10) = 10; then 7 + 8 = 15, which is above 10.
            Assert.Equal(10, thread.ExecuteValue(2, 3));
            Assert.Equal(15, thread.ExecuteValue(7, 8));
        }

        [Fact]
        public void AnImportedConstructorIsGivenTheValuesItsBindingInjectsBesideTheScriptArguments()
        {
            // Track() { return new WeakReference(true); } with the constructor bound to
            // WeakReference(object, bool) and the running VM injected as its first argument.
            var assembly = new TeakAssembly("Lesson");
            var boolType = LessonScriptTests.Type("bool", typeof(bool));
            var weakType = LessonScriptTests.Type("WeakReference", typeof(WeakReference));
            var weakRef = LessonScriptTests.Ref("WeakReference");
            // Per the assertions below, -1 puts the running VM in the constructor's first argument
            // and 0 puts script argument 0 (the bool) in the second.
            var constructor = new SymbolData
            {
                Assembly = "Lesson", RuntimeLabel = "WeakReference.ctor", Name = "ctor", IsStatic = true,
                SymbolClass = SymbolClasses.ImportMethod, OpenTypes = new SymbolData[0], DeclaringType = weakRef,
                ParameterNames = new[] { "trackResurrection" },
                ParameterTypes = new[] { LessonScriptTests.Ref("bool") },
                ReturnType = weakRef, Codegen = new ImportConstructorCodegen(new[] { -1, 0 }),
            };
            var track = Method("Track", 0, 0, new ReturnSyntax(new InvokeSyntax(
                new SymbolReference(new[] { new SymbolIndex("Lesson", "WeakReference.ctor", "ctor") }), false, null,
                new TeakSyntax[] { new ConstSyntax(true) }, null), null));
            // Method sets an int return type; Track returns the constructed WeakReference, so the
            // type is replaced.
            track.ReturnType = weakRef;
            foreach (var symbol in new[] { boolType, weakType, constructor, track })
            {
                assembly.AddSymbolData(symbol);
                assembly.RegisterSymbolData(symbol);
            }
            assembly.AddGlobalReference("Track");
            assembly.FinalizeAssembly();
            var runtime = new TeakRuntime(assembly);
            Assert.True(runtime.TryLookupGlobalMethodByName("Track", out var method));

            var made = (WeakReference)new TeakImmediateThread(runtime, null, method, method.GetRuntimeSyntax(runtime), null).ExecuteValue();

            // Target is the VM injected at position -1, and TrackResurrection is the script's
            // constant true.
            Assert.IsType<TeakVm>(made.Target);
            Assert.True(made.TrackResurrection);
        }

        [Fact]
        public void AMethodWhoseInvokerWasClearedIsGivenANewOne()
        {
            var runtime = new TeakRuntime(CompileLesson());
            Assert.True(runtime.TryLookupGlobalMethodByName("Score", out var method));

            // The invoker is cleared first, and the result of clearing is not checked. The new
            // entrypoint keeps Score's 2 parameters and scope 3, but its body returns the constant
            // 5, so (2, 3) gives 5 instead of 10.
            runtime.SetMethodInvoker(method, null);
            Assert.True(runtime.SetMethodInvoker(method, new ScriptedMethodEntrypoint(new ReturnSyntax(new ConstSyntax(5), null), true, 2, 3, true)));

            var thread = new TeakImmediateThread(runtime, null, method, method.GetRuntimeSyntax(runtime), null);
            Assert.Equal(5, thread.ExecuteValue(2, 3));
        }

        [Fact]
        public void AScriptSuspendedAtAYieldIsSavedAndRestoredToRunAgainFromThere()
        {
            // The state object that saves and restores a VM comes from the Teak state
            // serialization bindings.
            var container = new DiContainer();
            TeakStateSerializationInstaller.Install(container);
            var state = container.Resolve<TeakState.Factory>().Create();

            var runtime = new TeakRuntime(CompileLesson());
            Assert.True(runtime.TryLookupGlobalMethodByName("Step", out var method));
            // The VM is driven by hand: reset it, push the argument 10, put Step's runtime syntax
            // onto the VM, and run until Step's yield. The yielded value is then popped before
            // saving.
            var vm = new TeakVm(runtime, null, null);
            vm.Reset();
            vm.PushParam(10);
            method.GetRuntimeSyntax(runtime).Evaluate(vm);
            vm.Continue();
            Assert.Equal(TeakVm.States.Yield, vm.State);
            vm.PopSingle();

            // Saving sits between BeginSave and CompleteSave, and restoring between BeginRestore
            // and CompleteRestore.
            state.BeginSave();
            state.SaveObject(vm);
            state.CompleteSave();

            // Running on from the yield gives count = 10 + 1 = 11 and completes the VM, so the
            // live state now differs from the saved one.
            vm.State = TeakVm.States.Continue;
            vm.Continue();
            Assert.Equal(TeakVm.States.Complete, vm.State);
            Assert.Equal(11, vm.PopSingle());

            state.BeginRestore();
            state.RestoreObject(vm);
            state.CompleteRestore();

            // The restore brings back the saved yield at call depth 1, so the earlier increment is
            // undone and a second run yields 11 again, not 12.
            Assert.Equal(TeakVm.States.Yield, vm.State);
            Assert.Equal(1, vm.CallDepth);
            vm.State = TeakVm.States.Continue;
            vm.Continue();
            Assert.Equal(11, vm.PopSingle());
        }

        [Fact]
        public void AScriptThatYieldsIsRefusedWhereTheCallerCannotWait()
        {
            var runtime = new TeakRuntime(CompileLesson());
            Assert.True(runtime.TryLookupGlobalMethodByName("Step", out var method));
            // Step yields, and an immediate thread has no way to suspend, so its run fails with an
            // exception whose message names Yield.
            var thread = new TeakImmediateThread(runtime, null, method, method.GetRuntimeSyntax(runtime), null);

            var error = Assert.ThrowsAny<Exception>(() => thread.ExecuteValue(1));
            Assert.Contains("Yield", error.Message);
        }

        [Fact]
        public void AScriptErrorIsReportedWithTheLineOfItsSourceAndStopsTheProgramBeforeTheNextScriptRuns()
        {
            // What the compiler writes for line 3 of Door.teak, "return dor.Open();", when "dor"
            // names nothing: the error stands in the code and is raised where it runs. A second
            // script, Close, is started after it.
            var source = new TeakFileSource(Guid.NewGuid(), "Door.teak", 3, 12, 3, 15);
            var open = Method("Open", 0, 0, new BlockSyntax(new TeakSyntax[]
            {
                new SourceSyntax(source, new ReturnSyntax(new InvalidSyntax(null, "the name 'dor' does not exist"), null)),
            }));
            var close = Method("Close", 0, 0, new ReturnSyntax(new ConstSyntax(1), null));
            var intType = LessonScriptTests.Type("int", typeof(int));
            var assembly = new TeakAssembly("Lesson");
            foreach (var symbol in new[] { intType, open, close })
            {
                assembly.AddSymbolData(symbol);
                assembly.RegisterSymbolData(symbol);
            }
            assembly.AddGlobalReference("Open");
            assembly.AddGlobalReference("Close");
            assembly.FinalizeAssembly();
            var runtime = new TeakRuntime(assembly);
            Assert.True(runtime.TryLookupGlobalMethodByName("Open", out var method));
            Assert.True(runtime.TryLookupGlobalMethodByName("Close", out var closeMethod));

            // The program is loaded before it is started, and the exception stream is subscribed
            // before any fork runs, so an early error is not missed. Open is forked before Close.
            var threads = new TeakThreadManager();
            threads.LoadProgram(runtime);
            TeakFork reported = null;
            threads.UncaughtExceptionStream.Subscribe(fork => reported = fork);
            threads.StartProgram(true);
            threads.StartRootFork(new TeakDelegate(null, method, method.GetRuntimeSyntax(runtime)));
            var closing = threads.StartRootFork(new TeakDelegate(null, closeMethod, closeMethod.GetRuntimeSyntax(runtime)));
            // Five advances at most, so the test ends even if no error is ever reported.
            for (var i = 0; i < 5 && reported == null; i++)
            {
                threads.AdvanceTeakExecution();
            }

            Assert.NotNull(reported);
            Assert.Contains("'dor'", reported.LastException.Message);
            // Exactly one file source is attached to the exception, and its start line is the 3
            // given to the SourceSyntax.
            Assert.Equal(3, Assert.Single(reported.LastExceptionSources.OfType<TeakFileSource>()).StartLine);
            // The uncaught error in Open stops the program before the later Close fork finishes.
            Assert.False(closing.IsThreadFinished);
        }
    }
}
