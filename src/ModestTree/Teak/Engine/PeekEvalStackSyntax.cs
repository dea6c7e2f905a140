/*
 * Pushes again the VM stack entry found _peekDepth slots down, leaving the original entry in
 * place.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class PeekEvalStackSyntax : TeakSyntax
    {
        readonly int _peekDepth;

        public PeekEvalStackSyntax(int peekDepth)
        {
            _peekDepth = peekDepth;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(OpGet);
        }

        void OpGet(TeakVm vm)
        {
            vm.Push(vm.PeekSingleAt(_peekDepth));
        }
    }
}
