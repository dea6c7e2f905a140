/*
 * Builds code that creates a delegate for an imported method. At build time it resolves the method
 * reference to symbol info, gets the method's invoker syntax from the codegen, and resolves the
 * delegate type to a system type. These are captured in an Operations object whose methods become
 * the emitted operations. At run time a TeakImmediateThread is made over the method, the invoker
 * and an optional target, and the delegate it creates is pushed onto the evaluation stack.
 */
using System;

using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class DelegateImportAllocSyntax : TeakSyntax
	{
		readonly TeakSyntax _instance;
		readonly SymbolReference _methodReference;
		readonly SymbolReference _delegateTypeReference;

		public DelegateImportAllocSyntax(
			TeakSyntax instance,
			SymbolReference method,
			SymbolReference delegateType)
		{
			_instance = instance;
			_methodReference = method;
			_delegateTypeReference = delegateType;
		}

		public override void BuildGet(TeakBytecode sb)
		{
            var methodInfo = sb.Resolve(_methodReference);
            var methodInvoker = sb.GetCodegenSyntax(_methodReference);
            var delegateType = sb.Resolve(_delegateTypeReference).GetSystemType();

            // All resolution happens once per build, so the emitted ops do no lookup when they
            // run.
            var operations = new Operations(methodInfo, methodInvoker, delegateType);

            if (methodInfo.IsStatic)
            {
                sb.EmitOp(operations.OpGetStatic);
            }
            else
            {
                // The instance expression is built in full (enter, get, exit) so that its value is
                // left on the stack for OpGetInstance to pop.
                _instance.BuildEnter(sb);
                _instance.BuildGet(sb);
                _instance.BuildExit(sb);

                sb.EmitOp(operations.OpGetInstance);
            }
		}

        class Operations
        {
            readonly SymbolInfo _method;
            readonly TeakSyntax _invoker;
            readonly Type _delegateType;

            public Operations(SymbolInfo method, TeakSyntax invoker, Type delegateType)
            {
                _method = method;
                _invoker = invoker;
                _delegateType = delegateType;
            }

            public void OpGetStatic(TeakVm vm)
            {
                var methodThread = new TeakImmediateThread(vm.Program, vm.Fork, _method, _invoker, null);
                vm.Push(methodThread.CreateDelegate(_delegateType));
            }

            public void OpGetInstance(TeakVm vm)
            {
                var instance = vm.PopSingle();
    
                var methodThread = new TeakImmediateThread(
                    vm.Program, vm.Fork, _method, _invoker, instance);
    
                vm.Push(methodThread.CreateDelegate(_delegateType));
            }
        }

		public class Serializer : Serializer<DelegateImportAllocSyntax>
		{
			public override DelegateImportAllocSyntax DeserializeConstructor(
                int version, ISerializationReader serializer)
			{
				return new DelegateImportAllocSyntax(
					serializer.Read<TeakSyntax>("Syntax"),
					serializer.Read<SymbolReference>("Method"),
					serializer.Read<SymbolReference>("DelegateType"));
			}

			/// <summary>
			/// The instance syntax is stored under the key "Syntax", and DeserializeConstructor
			/// reads the same keys, so the names on both sides must stay in step.
			/// </summary>
			public override void SerializeConstructor(
                DelegateImportAllocSyntax value, ISerializationWriter serializer)
			{
                serializer.Write("Syntax", value._instance);
                serializer.Write("Method", value._methodReference);
                serializer.Write("DelegateType", value._delegateTypeReference);
			}
		}
	}
}
