/*
 * Registers serialization support with a Zenject container through two installers.
 * TeakStateSerializationInstaller binds the TeakState factory and adds one TeakState.Binding
 * record per contract type. Each record pairs a contract with the serializer type that handles it,
 * and the binding is scoped so that only TeakState receives it. TeakSerializerInstaller registers
 * engine types, enums and source kinds through DiContainer extension methods, passing a name
 * string and an integer with each type. A private method marked [Preserve] references a handful of
 * decimal and string members so that Unity's stripping keeps them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Zenject;
using ModestTree;
using ModestTree.Util;

using ModestTree.Teak;
using ModestTree.Teak.Engine.StateSerializers;
using ModestTree.Mellevo;

using UniRx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// Binds what TeakState needs to save and restore values. Its Binding records are visible only
    /// when the container injects into TeakState, not into any other type.
    /// </summary>
    public class TeakStateSerializationInstaller : Installer<TeakStateSerializationInstaller>
    {
        public override void InstallBindings()
        {
            // A single TeakState.Factory is shared across the container (AsSingle), so every
            // TeakState made through it is built from this container's bindings.
            Container.BindFactory<TeakState, TeakState.Factory>().AsSingle();

            // These four Unity struct registrations use the default exactMatch of true, which sets
            // IsExactContractMatch on each stored Binding record.
            InstallSerializer<Vector2, Vector2StateSerializer>(Container);
            InstallSerializer<Vector3, Vector3StateSerializer>(Container);
            InstallSerializer<Vector4, Vector4StateSerializer>(Container);
            InstallSerializer<Quaternion, QuaternionStateSerializer>(Container);
            // IList and IDictionary are interfaces from System.Collections. These three contracts
            // are registered with exactMatch false, so their records carry IsExactContractMatch =
            // false. How that flag affects serializer selection is decided inside TeakState.
            InstallSerializer<ITeakRestorable, RestorableStateSerializer>(Container, false);
            InstallSerializer<IList, ListStateSerializer>(Container, false);
            InstallSerializer<IDictionary, DictionaryStateSerializer>(Container, false);
        }

        /// <summary>
        /// Builds a plain TeakState.Binding record and adds it as one more binding for the same
        /// contract, so repeated calls add records rather than replace them. Zenject keeps every
        /// Bind&lt;TeakState.Binding&gt;, so a TeakState that injects a list of them receives all
        /// of them. Nothing here checks that serializerType suits contractType.
        /// </summary>
        public static void InstallSerializer(DiContainer container, Type contractType, Type serializerType, bool exactMatch = true)
        {
            var binding = new TeakState.Binding
            {
                Container = container,
                ContractType = contractType,
                SerializerType = serializerType,
                IsExactContractMatch = exactMatch,
            };

            // FromInstance with AsCached hands out this one record object, and
            // WhenInjectedInto<TeakState> keeps it from being injected anywhere else in the
            // container.
            container.Bind<TeakState.Binding>().FromInstance(binding).AsCached().WhenInjectedInto<TeakState>();
        }

        /// <summary>
        /// Typed shortcut that forwards typeof of both type arguments. For example,
        /// InstallSerializer&lt;Vector2, Vector2StateSerializer&gt;(c) is the same as
        /// InstallSerializer(c, typeof(Vector2), typeof(Vector2StateSerializer)).
        /// </summary>
        public static void InstallSerializer<TContract, TSerializer>(DiContainer container, bool exactMatch = true)
        {
            InstallSerializer(container, typeof(TContract), typeof(TSerializer), exactMatch);
        }
    }

    /// <summary>
    /// Registers a serializer for each engine type through extension methods on DiContainer,
    /// supplying a name string and an integer for every type.
    /// </summary>
    public class TeakSerializerInstaller : Installer<TeakSerializerInstaller>
    {
        public override void InstallBindings()
        {
            // Enums go through InstallSerializerEnum and need no Serializer class. The string and
            // integer in each call are passed exactly as written, so editing either one changes
            // what is registered for that type.
            Container.InstallSerializerEnum<SymbolClasses>("SymbolClasses", 1541439138);
            Container.InstallSerializerEnum<TeakVm.States>("TeakVmStates", 1166965354);
            Container.InstallSerializerEnum<TeakAwaitableStates>("TeakAwaitableStates", 1795936558);
            Container.InstallSerializerEnum<TeakProcedureStates>("TeakProcedureStates", 1985779582);
            // TeakSyntax is abstract, so no instance of it can exist. It is therefore registered
            // through InstallSerializerInvalid without a Serializer class, and ISource further
            // down is registered the same way.
            Container.InstallSerializerInvalid<TeakSyntax>("TeakSyntax", 680242612);
            // Each concrete type supplies its own nested Serializer, and the name string is given
            // explicitly rather than derived from the type.
            Container.InstallSerializer<AccessSyntax, AccessSyntax.Serializer>("AccessSyntax", 874754368);
            Container.InstallSerializer<EnumeratorInvokeCodegen, EnumeratorInvokeCodegen.Serializer>("EnumeratorInvokeCodegen", 1593785723);
            Container.InstallSerializer<ScriptedPropertyCodegen, ScriptedPropertyCodegen.Serializer>("ScriptedPropertyCodegen", 1192579001);
            Container.InstallSerializer<SwitchSyntax, SwitchSyntax.Serializer>("SwitchSyntax", 2000044424);
            Container.InstallSerializer<UnwindExceptionSyntax, UnwindExceptionSyntax.Serializer>("UnwindExceptionSyntax", 2018448503);
            Container.InstallSerializer<ImportDefaultValueSyntax, ImportDefaultValueSyntax.Serializer>("ImportDefaultValueSyntax", 1743983023);
            Container.InstallSerializer<SymbolData, SymbolData.Serializer>("SymbolData", 1847552819);
            Container.InstallSerializer<SymbolIndex, SymbolIndex.Serializer>("SymbolIndex", 1721928938);
            Container.InstallSerializer<SymbolReference, SymbolReference.Serializer>("SymbolReference", 406074105);
            Container.InstallSerializer<SystemTypeInfo, SystemTypeInfo.Serializer>("SystemTypeInfo", 421404023);
            Container.InstallSerializer<WhileSyntax, WhileSyntax.Serializer>("WhileSyntax", 1066205285);
            Container.InstallSerializer<ProcedureSyntax, ProcedureSyntax.Serializer>("ProcedureSyntax", 1391538537);
            Container.InstallSerializer<ReturnSyntax, ReturnSyntax.Serializer>("ReturnSyntax", 1262971129);
            Container.InstallSerializer<LabelSyntax, LabelSyntax.Serializer>("LabelSyntax", 1698712189);
            Container.InstallSerializer<IfSyntax, IfSyntax.Serializer>("IfSyntax", 1005630610);
            Container.InstallSerializer<GotoSyntax, GotoSyntax.Serializer>("GotoSyntax", 752977867);
            Container.InstallSerializer<ForSyntax, ForSyntax.Serializer>("ForSyntax", 605462753);
            Container.InstallSerializer<DiscardSyntax, DiscardSyntax.Serializer>("DiscardSyntax", 1235566500);
            Container.InstallSerializer<ContinueSyntax, ContinueSyntax.Serializer>("ContinueSyntax", 1102233252);
            Container.InstallSerializer<BreakSyntax, BreakSyntax.Serializer>("BreakSyntax", 13335366);
            Container.InstallSerializer<BlockSyntax, BlockSyntax.Serializer>("BlockSyntax", 1257125950);
            Container.InstallSerializer<TrySyntax, TrySyntax.Serializer>("TrySyntax", 1992412813);
            Container.InstallSerializer<ChangeStateSyntax, ChangeStateSyntax.Serializer>("ChangeStateSyntax", 561963348);
            Container.InstallSerializer<YieldSyntax, YieldSyntax.Serializer>("YieldSyntax", 1028135071);
            Container.InstallSerializer<AssignSyntax, AssignSyntax.Serializer>("AssignSyntax", 465661449);
            Container.InstallSerializer<PeekSyntax, PeekSyntax.Serializer>("PeekSyntax", 2018516816);
            Container.InstallSerializer<PeekAtSyntax, PeekAtSyntax.Serializer>("PeekAtSyntax", 1952194648);
            Container.InstallSerializer<ThisSyntax, ThisSyntax.Serializer>("ThisSyntax", 1367406119);
            Container.InstallSerializer<TopFrameSyntax, TopFrameSyntax.Serializer>("TopFrameSyntax", 1001789131);
            Container.InstallSerializer<LogicalOrSyntax, LogicalOrSyntax.Serializer>("LogicalOrSyntax", 581084158);
            Container.InstallSerializer<LogicalAndSyntax, LogicalAndSyntax.Serializer>("LogicalAndSyntax", 808280665);
            Container.InstallSerializer<LocalVariableSyntax, LocalVariableSyntax.Serializer>("LocalVariableSyntax", 1588302683);
            Container.InstallSerializer<IsSyntax, IsSyntax.Serializer>("IsSyntax", 326146796);
            Container.InstallSerializer<InvokeSyntax, InvokeSyntax.Serializer>("InvokeSyntax", 230335144);
            Container.InstallSerializer<IndexSyntax, IndexSyntax.Serializer>("IndexSyntax", 1504388278);
            Container.InstallSerializer<ConstSyntax, ConstSyntax.Serializer>("ConstSyntax", 132406986);
            Container.InstallSerializer<ExternSyntax, ExternSyntax.Serializer>("ExternSyntax", 2019762607);
            Container.InstallSerializer<ConditionalSyntax, ConditionalSyntax.Serializer>("ConditionalSyntax", 36427221);
            Container.InstallSerializer<AsSyntax, AsSyntax.Serializer>("AsSyntax", 1443981716);
            Container.InstallSerializer<ScriptedConstructorSyntax, ScriptedConstructorSyntax.Serializer>("ScriptedConstructorSyntax", 1981572906);
            // From here on, several name strings differ from their type names. For example,
            // ScriptedMethodEntrypoint is registered as "ScriptedMethodSyntax" and
            // ImportPropertyCodegen as "ImportPropertySyntax". Renaming a type leaves its string
            // untouched, because the string is what gets registered.
            Container.InstallSerializer<ScriptedMethodEntrypoint, ScriptedMethodEntrypoint.Serializer>("ScriptedMethodSyntax", 38830378);
            Container.InstallSerializer<ScriptedMethodInvoke, ScriptedMethodInvoke.Serializer>("ScriptedInvokeSyntax", 1797756764);
            Container.InstallSerializer<ScriptedFieldCodegen, ScriptedFieldCodegen.Serializer>("ScriptedFieldSyntax", 1050736679);
            Container.InstallSerializer<ConstantCodegen, ConstantCodegen.Serializer>("ConstantCodegen", 1325648938);
            Container.InstallSerializer<SourceSyntax, SourceSyntax.Serializer>("SourceSyntax", 2652292);
            Container.InstallSerializer<BreakpointSyntax, BreakpointSyntax.Serializer>("BreakpointSyntax", 641074732);
            Container.InstallSerializer<RuntimeErrorSyntax, RuntimeErrorSyntax.Serializer>("RuntimeErrorSyntax", 1465373053);
            Container.InstallSerializer<PrimativeMethodSyntax, PrimativeMethodSyntax.Serializer>("PrimativeMethodSyntax", 1908036933);
            Container.InstallSerializer<ParamsArraySyntax, ParamsArraySyntax.Serializer>("ParamsArraySyntax", 397579853);
            Container.InstallSerializer<InvalidSyntax, InvalidSyntax.Serializer>("InvalidSyntax", 847334666);
            Container.InstallSerializer<DelegateInvokeSyntax, DelegateInvokeSyntax.Serializer>("DelegateInvokeSyntax", 1484361233);
            Container.InstallSerializer<DelegateTeakAllocSyntax, DelegateTeakAllocSyntax.Serializer>("DelegateTeakAllocSyntax", 205788436);
            Container.InstallSerializer<DelegateImportAllocSyntax, DelegateImportAllocSyntax.Serializer>("DelegateImportAllocSyntax", 2012308750);
            Container.InstallSerializer<ImportPropertyCodegen, ImportPropertyCodegen.Serializer>("ImportPropertySyntax", 1943610136);
            Container.InstallSerializer<ImportMethodCodegen, ImportMethodCodegen.Serializer>("ImportMethodSyntax", 13997019);
            Container.InstallSerializer<ImportCoroutineCodegen, ImportCoroutineCodegen.Serializer>("ImportCoroutineSyntax", 832189565);
            // The nested CoroutineTypes enum gets its own registration next to the
            // ImportCoroutineCodegen that owns it. TeakAttribute.Types and TeakMessage.Severities
            // below follow the same pattern.
            Container.InstallSerializerEnum<ImportCoroutineCodegen.CoroutineTypes>("ImportCoroutineTypes", 666179811);
            Container.InstallSerializer<ImportIndexerCodegen, ImportIndexerCodegen.Serializer>("ImportIndexerSyntax", 1414460581);
            Container.InstallSerializer<ImportFieldCodegen, ImportFieldCodegen.Serializer>("ImportFieldSyntax", 629918900);
            Container.InstallSerializer<ImportConstructorCodegen, ImportConstructorCodegen.Serializer>("ImportConstructorSyntax", 241361639);
            Container.InstallSerializer<ArrayIndexerSyntax, ArrayIndexerSyntax.Serializer>("ArrayIndexerSyntax", 1297544243);
            Container.InstallSerializer<ArrayConstructorCodegen, ArrayConstructorCodegen.Serializer>("ArrayConstructorSyntax", 131368121);
            Container.InstallSerializer<TeakAttribute, TeakAttribute.Serializer>("TeakAttribute", 560018248);
            Container.InstallSerializerEnum<TeakAttribute.Types>("TeakAttributeTypes", 2006393845);
            Container.InstallSerializer<TeakAssembly, TeakAssembly.Serializer>("TeakAssembly", 1660813381);
            Container.InstallSerializer<TeakMessage, TeakMessage.Serializer>("TeakMessage", 1010361058);
            Container.InstallSerializerEnum<TeakMessage.Severities>("TeakMessageSeverities", 521759133);
            Container.InstallSerializerInvalid<ISource>("TeakSource", 537868667);
            Container.InstallSerializer<TeakFileSource, TeakFileSource.Serializer>("TeakFileSource", 44556187);
            Container.InstallSerializer<TeakGraphSource, TeakGraphSource.Serializer>("TeakGraphSource", 1735696512);
            Container.InstallSerializer<TeakSystemSource, TeakSystemSource.Serializer>("TeakSystemSource", 699699953);
        }

        /// <summary>
        /// Ensures these members are kept by Unity's stripper.
        /// </summary>
        [Preserve]
        private void PreserveHack()
        {
            // These calls only need to exist as references, so the stripper treats these
            // decimal.ToString and string.LastIndexOf/LastIndexOfAny overloads as used. Their
            // results are discarded.
            decimal d = 0;
            d.ToString();
            d = 0.0M;
            d.ToString("0.0");

            ("").LastIndexOf(' ');
            ("").LastIndexOf(" ", 0);
            ("").LastIndexOfAny(new char[] { ' ' }, 0);
            ("").LastIndexOfAny(new char[] { ' ' }, 0, 0);
        }
    }
}
