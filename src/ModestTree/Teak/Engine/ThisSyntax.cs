/*
 * Pushes the current receiver. At lambda depth 0 it reads the VM's This. Otherwise it walks
 * outward through frames linked by This and pushes the This of the frame it reaches.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ThisSyntax : TeakSyntax
    {
        /// <summary>
        /// Shared depth-0 instance. The deserializer returns it instead of building a new object
        /// for depth 0.
        /// </summary>
        public static readonly ThisSyntax Instance = new ThisSyntax(0);

        readonly int _lambdaDepth;

        public ThisSyntax(int lambdaDepth)
        {
            _lambdaDepth = lambdaDepth;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            sb.EmitOp(_lambdaDepth == 0 ? OpGetDirect : OpGetLambda);
        }

        /// <summary>
        /// Static because it needs no depth.
        /// </summary>
        static void OpGetDirect(TeakVm vm)
        {
            vm.Push(vm.This);
        }

        void OpGetLambda(TeakVm vm)
        {
            var frame = vm.TopFrame;

            // For example, depth 1 casts TopFrame.This to a CallFrame and then pushes that frame's
            // This.
            for (int i = 0; i < _lambdaDepth; ++i)
            {
                frame = (TeakVm.CallFrame)frame.This;
            }

            vm.Push(frame.This);
        }

        public new class Serializer : Serializer<ThisSyntax>
        {
            public override ThisSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                var lambdaDepth = serializer.Read<int>("LambdaDepth");

                if (lambdaDepth == 0)
                {
                    return ThisSyntax.Instance;
                }

                return new ThisSyntax(lambdaDepth);
            }

            public override void SerializeConstructor(ThisSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("LambdaDepth", value._lambdaDepth);
            }
        }
    }
}
