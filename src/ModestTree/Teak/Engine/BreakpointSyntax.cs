/*
 * Wraps another syntax node with debugger breakpoint checks. BuildEnter pushes the node's source,
 * emits a before-execute check, then builds the wrapped node's enter. BuildExit builds the wrapped
 * node's exit, emits an after-execute check and pops the source, so the push and pop bracket the
 * wrapped node's code. Get, set, peek and evaluate pass straight through to the wrapped node. A
 * null wrapped syntax is tolerated everywhere and leaves only the source bracketing and the two
 * checks.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class BreakpointSyntax : TeakSyntax
	{
		readonly ISource _source;
		readonly TeakSyntax _syntax;
		
		public BreakpointSyntax(
			ISource source,
			TeakSyntax syntax)
		{
			_source = source;
			_syntax = syntax;
		}

		public override void BuildEnter(TeakBytecode sb)
		{
            sb.PushSource(_source);

            sb.EmitOp(vm =>
            {
                OpCheckEnterBreakpoint(
                    vm, TeakVm.BreakpointTimings.BeforeExecute);
            });

			_syntax?.BuildEnter(sb);
		}

		public override void BuildExit(TeakBytecode sb)
		{
			_syntax?.BuildExit(sb);

            sb.EmitOp(vm =>
            {
                OpCheckEnterBreakpoint(
                    vm, TeakVm.BreakpointTimings.AfterExecute);
            });

            sb.PopSource();
		}

		public override void BuildGet(TeakBytecode sb)
		{
            _syntax?.BuildGet(sb);
		}

		public override void BuildSet(TeakBytecode sb)
		{
			_syntax?.BuildSet(sb);
		}

		public override void BuildPeek(TeakBytecode sb)
		{
			_syntax?.BuildPeek(sb);
		}

        public override void Evaluate(TeakVm vm)
        {
            _syntax?.Evaluate(vm);
        }

        /// <summary>
        /// Runs when the VM executes the op. It moves the VM into the Break state only when the VM
        /// is not already debugging and reports a breakpoint for this source at the given timing;
        /// otherwise the state is left as it was.
        /// </summary>
        void OpCheckEnterBreakpoint(TeakVm vm, TeakVm.BreakpointTimings timing)
        {
            if (!vm.IsDebugging && vm.CheckBreakpoint(_source, timing))
            {
                vm.State = TeakVm.States.Break;
            }
        }

        public class Serializer : Serializer<BreakpointSyntax>
        {
            public override BreakpointSyntax DeserializeConstructor(
                int version, ISerializationReader serializer)
            {
                return new BreakpointSyntax(
                    serializer.Read<ISource>("Source"),
                    serializer.Read<TeakSyntax>("Syntax"));
            }

            public override void SerializeConstructor(
                BreakpointSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Source", value._source);
                serializer.Write("Syntax", value._syntax);
            }
        }
	}
}
