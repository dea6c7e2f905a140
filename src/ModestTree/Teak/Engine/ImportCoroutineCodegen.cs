/*
 * Binds a script symbol to a host method returning a task, an enumerator or an ITeakAwaitable, and
 * emits bytecode that calls the method and then waits for it across VM frames. GetSyntax resolves
 * the declaring type, generic arguments and parameter types, returning InvalidSyntax if any is
 * missing, and finds the method. For value kinds it also records the script return type. The call
 * op leaves the returned object in the VM's syntax tag. The pump or awaitable ops that follow read
 * that tag and rerun on later frames until the work is finished, then clear the tag and push a
 * result where there is one. Awaitables get extra handler blocks for resuming, pausing and
 * aborting alongside their enclosing procedure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class ImportCoroutineCodegen : TeakCodegen
	{
		private readonly string _methodName;
		private readonly int[] _autoParameters;
		private readonly CoroutineTypes _coroutineType;

		public ImportCoroutineCodegen(string methodName, int[] autoParameters, CoroutineTypes coroutineType)
		{
			_methodName = methodName;
			_autoParameters = autoParameters;
			_coroutineType = coroutineType;
		}

		public override TeakSyntax GetSyntax(TeakRuntime runtime, SymbolInfo method)
		{
			var declaringType = method.GetDeclaringType().GetSystemType();
			var templateArgumentTypes = method.GetTemplateArguments()
				.Select(cur => cur.GetSystemType()).ToArray();
			var paramTypes = method.GetParameterTypes()
				.Select(cur => cur.GetSystemType()).ToArray();

			if (declaringType == null
				|| templateArgumentTypes.Any(cur => cur == null)
				|| paramTypes.Any(cur => cur == null))
			{
				return new InvalidSyntax(null, "failed to get system member for '{0}'".Fmt(method));
			}

			var platformMethod = ImportUtil.FindMethod(declaringType, _methodName, _autoParameters, templateArgumentTypes, paramTypes);

			// Stays null for void kinds; GetPumpMethod is only reached for the value task and
			// value enumerator kinds, which use it as the type argument.
			Type pumpedType = null;

			if (_coroutineType == CoroutineTypes.ValueEnumeratorCall
				|| _coroutineType == CoroutineTypes.ValueTaskCall
				|| _coroutineType == CoroutineTypes.ValueAwaitableCall)
			{
				pumpedType = method.GetReturnType().GetSystemType();
			}

			return new Syntax(
				platformMethod,
				pumpedType,
				_autoParameters,
				paramTypes.Length,
				_coroutineType);
		}

		public class Syntax : TeakSyntax
		{
			private readonly MethodInfo _systemInfo;
			private readonly Type _pumpedType;
			private readonly int _paramCount;
			private readonly int[] _autoParameters;
			private readonly CoroutineTypes _coroutineType;

			public Syntax(MethodInfo systemInfo, Type pumpedType, int[] autoParameters, int paramCount, CoroutineTypes coroutineType)
			{
				_systemInfo = systemInfo;
				_pumpedType = pumpedType;
				_paramCount = paramCount;
				_autoParameters = autoParameters;
				_coroutineType = coroutineType;
			}
			
			public override void BuildGet(TeakBytecode sb)
			{
				// Both call ops store the return value in the syntax tag rather than on the stack,
				// and every case of the switch below reads it from there.
				if(_systemInfo.IsStatic)
				{
					sb.EmitOp(OpImportedMethodGetStatic);
				}
				else
				{
					sb.EmitOp(OpImportedMethodGetInstance);
				}

				switch (_coroutineType)
				{
					case CoroutineTypes.VoidTaskCall:
						sb.EmitOp(OpPumpVoidTask);
						break;
					case CoroutineTypes.VoidEnumeratorCall:
						sb.EmitOp(OpPumpVoidEnumerator);
						break;
					case CoroutineTypes.ValueTaskCall:
						// T is only known as a runtime Type, so the closed generic op is built by
						// reflection and emitted with this instance as its target.
						sb.EmitOp(this, GetPumpMethod("OpPumpValueTask", _pumpedType));
						break;
					case CoroutineTypes.ValueEnumeratorCall:
						sb.EmitOp(this, GetPumpMethod("OpPumpValueEnumerator", _pumpedType));
						break;
					case CoroutineTypes.VoidAwaitableCall:
					case CoroutineTypes.ValueAwaitableCall:
						{
							// The main path runs Start, Enter, an Advance/Check loop, Exit and
							// Complete, then jumps over three handler blocks: resume at
							// labelStart, pause at labelEnd and abort at labelAbort.
							var labelDone = sb.MakeLocalLabel();
							var labelStart = sb.MakeLocalLabel();
							var labelEnd = sb.MakeLocalLabel();
							var labelAbort = sb.MakeLocalLabel();

							// labelAbort is registered as the unwind target for the code emitted
							// until PopUnwindLabel; its block aborts the awaitable and then
							// resumes unwinding.
							sb.PushUnwindLabel(labelAbort);
							sb.EmitOp(OpStartAwaitable);
							sb.EmitOp(OpEnterAwaitable);
							// Advance/Check is bracketed as a procedure whose entry and exit
							// handlers are labelStart and labelEnd; when Check wants another pass
							// it jumps back one op to Advance.
							sb.PushProcedure(labelStart, labelEnd);
							sb.EmitOp(OpAdvanceAwaitable);
							sb.EmitOp(OpCheckAwaitable);
							sb.PopProcedure();
							sb.EmitOp(OpExitAwaitable);
							sb.PopUnwindLabel();

							if (_coroutineType == CoroutineTypes.VoidAwaitableCall)
							{
								sb.EmitOp(OpCompleteVoidAwaitable);
							}
							else if (_coroutineType == CoroutineTypes.ValueAwaitableCall)
							{
								sb.EmitOp(OpCompleteValueAwaitable);
							}
							else
							{
								throw Assert.CreateException("unhandled coroutine type");
							}

							// Without this jump, the completed path would fall straight into the
							// resume handler.
							sb.EmitOp(labelDone.OpJump);

							// Resume the awaitable, first resuming the parent procedure
							sb.PinLabel(labelStart);
							// If an enclosing procedure has a resume handler, it is called before
							// this awaitable's Enter. The pause block mirrors this: it calls Exit
							// first and the parent's pause handler after.
							var parentResume = sb.PeekEnterProcedure();
							if (parentResume != null)
							{
								sb.EmitOp(vm =>
								{
									vm.CallImmediate(sb, vm.TopFrame, parentResume.Address);
								});
							}
							sb.EmitOp(OpEnterAwaitable);
							sb.EmitOp(vm => vm.Return());

							// Pause the awaitable, first pausing the parent procedure
							sb.PinLabel(labelEnd);
							sb.EmitOp(OpExitAwaitable);
							var parentPause = sb.PeekExitProcedure();
							if (parentPause != null)
							{
								sb.EmitOp(vm =>
								{
									vm.CallImmediate(sb, vm.TopFrame, parentPause.Address);
								});
							}
							sb.EmitOp(vm => vm.Return());

							// Abort the awaitable, then resume unwinding
							sb.PinLabel(labelAbort);
							sb.EmitOp(OpAbortAwaitable);
							sb.EmitOp(vm => vm.ResumeUnwind());

							sb.PinLabel(labelDone);
						}
						break;
					default:
						throw Assert.CreateException("unhandled coroutine type");
				}
			}

			/// <summary>
			/// GetMethod finds the private generic definition by name, and MakeGenericMethod closes
			/// it over pumpedType.
			/// </summary>
			static MethodInfo GetPumpMethod(string name, Type pumpedType)
			{
				var pumpMethod = typeof(Syntax)
					.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
					.MakeGenericMethod(pumpedType);
				Assert.That(pumpMethod != null);
				return pumpMethod;
			}

			[Preserve]
			void OpImportedMethodGetStatic(TeakVm vm)
			{
				var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount);
				// Static methods are invoked with a null target; the instance variant pops the
				// arguments first and then the target, so the target must be pushed before the
				// arguments.
				var result = _systemInfo.Invoke(null, parameters);
				vm.SetSyntaxTag(result);
				vm.FreeObjectArray(parameters);
			}


			[Preserve]
			void OpImportedMethodGetInstance(TeakVm vm)
			{
				var parameters = ImportUtil.PopParameters(vm, _autoParameters, _paramCount);
				var target = vm.PopSingle();
				var result = _systemInfo.Invoke(target, parameters);
				vm.SetSyntaxTag(result);
				vm.FreeObjectArray(parameters);
			}

			[Preserve]
			void OpPumpValueEnumerator<T>(TeakVm vm)
			{
				var enm = vm.GetSyntaxTag<IEnumerator<T>>();

				// A null yield means wait: the op jumps to its own index and the VM moves to the
				// next frame. For example, an enumerator yielding null, null, 5 waits two frames
				// and pushes 5 on the third. Any other outcome clears the tag and pushes Current.
				if (enm.MoveNext() && enm.Current == null)
				{
					vm.Goto(vm.TopFrame.CurrentOp);
					vm.State = TeakVm.States.NextFrame;
					return;
				}

				vm.ClearSyntaxTag();
				vm.Push(enm.Current);
			}

			[Preserve]
			void OpPumpVoidEnumerator(TeakVm vm)
			{
				var enm = vm.GetSyntaxTag<IEnumerator>();

				// Same waiting rule as the value form, but nothing is pushed when it ends.
				if (enm.MoveNext() && enm.Current == null)
				{
					vm.Goto(vm.TopFrame.CurrentOp);
					vm.State = TeakVm.States.NextFrame;
					return;
				}

				vm.ClearSyntaxTag();
			}

			[Preserve]
			void OpPumpValueTask<T>(TeakVm vm)
			{
				var task = vm.GetSyntaxTag<Task<T>>();

				// Canceled and faulted tasks also report IsCompleted, so they are tested first;
				// otherwise reading Result on a faulted task would throw inside the op.
				if (task.IsCanceled)
				{
					vm.ClearSyntaxTag();
					// The VM unwinds with a new OperationCanceledException, not one taken from the
					// task.
					vm.BeginUnwind(new OperationCanceledException());
					return;
				}

				if (task.IsFaulted)
				{
					vm.ClearSyntaxTag();
					// task.Exception is the AggregateException holding the task's failures.
					vm.BeginUnwind(task.Exception);
					return;
				}

				if (task.IsCompleted)
				{
					vm.ClearSyntaxTag();
					vm.Push(task.Result);
					return;
				}

				// Still running: this op reruns on the next frame until the task settles.
				vm.Goto(vm.TopFrame.CurrentOp);
				vm.State = TeakVm.States.NextFrame;
			}

			[Preserve]
			void OpPumpVoidTask(TeakVm vm)
			{
				var task = vm.GetSyntaxTag<Task>();

				if (task.IsCanceled)
				{
					vm.ClearSyntaxTag();
					vm.BeginUnwind(new OperationCanceledException());
					return;
				}

				if (task.IsFaulted)
				{
					vm.ClearSyntaxTag();
					vm.BeginUnwind(task.Exception);
					return;
				}

				if (task.IsCompleted)
				{
					vm.ClearSyntaxTag();
					return;
				}

				vm.Goto(vm.TopFrame.CurrentOp);
				vm.State = TeakVm.States.NextFrame;
			}

			[Preserve]
			void OpStartAwaitable(TeakVm vm)
			{
				vm.GetSyntaxTag<ITeakAwaitable>().Start(vm);
			}

			[Preserve]
			void OpEnterAwaitable(TeakVm vm)
			{
				vm.GetSyntaxTag<ITeakAwaitable>().Enter(vm);
			}

			[Preserve]
			void OpExitAwaitable(TeakVm vm)
			{
				vm.GetSyntaxTag<ITeakAwaitable>().Exit(vm);
			}

			[Preserve]
			void OpAdvanceAwaitable(TeakVm vm)
			{
				vm.GetSyntaxTag<ITeakAwaitable>().Advance(vm);
			}

			[Preserve]
			void OpCheckAwaitable(TeakVm vm)
			{
				// Continue reruns Advance at once by jumping to the op just before this one.
				// Blocking, Animating and Sleeping set a VM state and then take the same jump, so
				// Advance reruns when the VM picks the frame up again. Complete falls through to
				// Exit.
				switch (vm.GetSyntaxTag<ITeakAwaitable>().State)
				{
					case TeakAwaitableStates.Continue:
						{
							// Process again
							vm.Goto(vm.TopFrame.CurrentOp - 1);
						}
						break;
					case TeakAwaitableStates.Blocking:
						{
							// Process again next logics frame
							vm.State = TeakVm.States.Block;
							goto case TeakAwaitableStates.Continue;
						}
					case TeakAwaitableStates.Animating:
						{
							// Process again next animate frame
							vm.State = TeakVm.States.NextTick;
							goto case TeakAwaitableStates.Continue;
						}
					case TeakAwaitableStates.Sleeping:
						{
							// Process again next presentation frame
							vm.State = TeakVm.States.NextFrame;
							goto case TeakAwaitableStates.Continue;
						}
					case TeakAwaitableStates.Complete:
						{
							// Keep going
						}
						break;
					default:
						throw Assert.CreateException("unhandled awaitable state");

				}
			}

			[Preserve]
			void OpAbortAwaitable(TeakVm vm)
			{
				var awaitable = vm.GetSyntaxTag<ITeakAwaitable>();
				vm.ClearSyntaxTag();
				// The tag is cleared before Abort, which receives the exception of the unwind
				// already in progress.
				awaitable.Abort(vm, vm.Unwind.Exception);
			}

			[Preserve]
			void OpCompleteValueAwaitable(TeakVm vm)
			{
				var awaitable = vm.GetSyntaxTag<ITeakAwaitable>();
				// Result is pushed before the tag is cleared and Complete is called.
				vm.Push(awaitable.Result);
				vm.ClearSyntaxTag();
				awaitable.Complete(vm);
			}

			[Preserve]
			void OpCompleteVoidAwaitable(TeakVm vm)
			{
				var awaitable = vm.GetSyntaxTag<ITeakAwaitable>();
				vm.ClearSyntaxTag();
				awaitable.Complete(vm);
			}
		}

		public class Serializer : ModestTree.Util.Serializer<ImportCoroutineCodegen>
		{
			public override ImportCoroutineCodegen DeserializeConstructor(int version, ISerializationReader reader)
			{
				return new ImportCoroutineCodegen(
					reader.Read<string>("MethodName"),
					reader.Read<int[]>("AutoParameters"),
					reader.Read<CoroutineTypes>("CoroutineType"));
			}

			public override void SerializeConstructor(ImportCoroutineCodegen value, ISerializationWriter writer)
			{
				writer.Write("MethodName", value._methodName);
				writer.Write("AutoParameters", value._autoParameters);
				writer.Write("CoroutineType", value._coroutineType);
			}
		}

		/// <summary>
		/// Void kinds push nothing. Value kinds push one result: Current for enumerators, Result
		/// for tasks and awaitables.
		/// </summary>
		public enum CoroutineTypes
		{
			VoidTaskCall = 0,
			ValueTaskCall,
			VoidEnumeratorCall,
			ValueEnumeratorCall,
			VoidAwaitableCall,
			ValueAwaitableCall,
		}
	}
}
