/*
 * Reads and writes a local variable slot by index. At lambda depth 0 the ops use the VM's current
 * locals directly. At greater depths they first walk outward through enclosing call frames, each
 * reached through the previous frame's This. The op is chosen once at build time from the depth,
 * and the get and peek ops push the same value.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class LocalVariableSyntax : TeakSyntax
    {
        /// <summary>
        /// Index into the locals of the frame the op ends up on.
        /// </summary>
        readonly int _frameIndex;
        /// <summary>
        /// Number of frame hops. 0 means the variable belongs to the current frame.
        /// </summary>
        readonly int _lambdaDepth;

        public LocalVariableSyntax(int frameIndex, int lambdaDepth)
        {
            _frameIndex = frameIndex;
            _lambdaDepth = lambdaDepth;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(_lambdaDepth == 0 ? OpGetDirect : OpGetLambda);
        }

        public override void BuildSet(TeakBytecode sb)
        {
            sb.EmitOp(_lambdaDepth == 0 ? OpSetDirect : OpSetLambda);
        }

        public override void BuildPeek(TeakBytecode sb)
        {
            sb.EmitOp(_lambdaDepth == 0 ? OpPeekDirect : OpPeekLambda);
        }

        void OpGetDirect(TeakVm vm)
        {
            vm.Push(vm.Locals[_frameIndex]);
        }

        void OpSetDirect(TeakVm vm)
        {
            // Pops the value being assigned, so the setter expects it on top of the stack.
            vm.Locals[_frameIndex] = vm.PopSingle();
        }

        void OpPeekDirect(TeakVm vm)
        {
            vm.Push(vm.Locals[_frameIndex]);
        }

        void OpGetLambda(TeakVm vm)
        {
            var frame = vm.TopFrame;
                
            // Each hop casts frame.This to a CallFrame, so every frame on the path must hold its
            // enclosing frame there. For example, depth 2 reads TopFrame.This.This.
            for (int i = 0; i < _lambdaDepth; ++i)
            {
                frame = (TeakVm.CallFrame)frame.This;
            }
                
            vm.Push(frame.Locals[_frameIndex]);
        }

        void OpSetLambda(TeakVm vm)
        {
            var frame = vm.TopFrame;

            for (int i = 0; i < _lambdaDepth; ++i)
            {
                frame = (TeakVm.CallFrame)frame.This;
            }

            var value = vm.PopSingle();
            frame.Locals[_frameIndex] = value;
        }

        void OpPeekLambda(TeakVm vm)
        {
            var frame = vm.TopFrame;
                
            for (int i = 0; i < _lambdaDepth; ++i)
            {
                frame = (TeakVm.CallFrame)frame.This;
            }
                
            vm.Push(frame.Locals[_frameIndex]);
        }

        public new class Serializer : Serializer<LocalVariableSyntax>
        {
            public override LocalVariableSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                return new LocalVariableSyntax(
                    serializer.Read<int>("FrameIndex"),
                    serializer.Read<int>("LambdaDepth"));
            }

            public override void SerializeConstructor(LocalVariableSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("FrameIndex", value._frameIndex);
                serializer.Write("LambdaDepth", value._lambdaDepth);
            }
        }
    }
}
