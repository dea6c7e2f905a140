using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    /// <summary>
    /// Compiles try/catch/finally. A catch whose Compare is true handles the error. If no catch
    /// matches, or a catch body throws, the finally runs and the unwind resumes.
    /// </summary>
    public class TrySyntax : TeakSyntax
    {
        readonly TeakSyntax _bodySyntax;
        readonly List<CatchInfo> _catchInfos;
        readonly TeakSyntax _finallySyntax;

        public TrySyntax(
            TeakSyntax bodySyntax, List<CatchInfo> catchInfos, TeakSyntax finallySyntax)
        {
            _bodySyntax = bodySyntax;
            _catchInfos = catchInfos;
            _finallySyntax = finallySyntax;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            var breakLabel = sb.MakeLocalLabel();
            var catchLabel = sb.MakeLocalLabel();
            var throwLabel = sb.MakeLocalLabel();

            // Only the body is covered. An unwind from inside it lands on the catch handlers.
            sb.PushUnwindLabel(catchLabel);

            // Execute body syntax
            _bodySyntax.BuildEnter(sb);
            _bodySyntax.BuildGet(sb);
            _bodySyntax.BuildExit(sb);

            sb.PopUnwindLabel();

            // Skip past the catch handlers
            sb.EmitOp(breakLabel.OpJump);

            // Start of catch EvalStack needs to be either empty state or only contain the catch argument
            sb.PinLabel(catchLabel);

            // Any value pushed onto the EvalStack during unwind must be cleaned up.
            // The EvalStack is discarded down to the stored eval index.
            sb.EmitOp(OpClearEval);

            foreach (var catchInfo in _catchInfos)
            {
                var afterBodyLabel = sb.MakeLocalLabel();

                catchInfo.Compare.BuildEnter(sb);
                catchInfo.Compare.BuildGet(sb);
                catchInfo.Compare.BuildExit(sb);

                // A catch whose test fails falls through to the next catch. After the last one,
                // control reaches throwLabel.
                sb.EmitOp(afterBodyLabel.OpBranchFalse);

                // Clear the unwind state.  This is necessary because
                // We will either:
                // - End with a resume, in which case the unwind state needs to be cleared
                //   in order for normal execution to proceed
                // - End this try block and fall through, in which case we DO want
                //   to clear the unwind state, because the exception was handled already
                sb.EmitOp(OpCatch);

                // Allow exceptions inside of the catch block to invoke
                // the finally block if there is one.
                sb.PushUnwindLabel(throwLabel);

                catchInfo.Body.BuildEnter(sb);
                catchInfo.Body.BuildGet(sb);
                catchInfo.Body.BuildExit(sb);

                sb.PopUnwindLabel();

                sb.EmitOp(breakLabel.OpJump);

                sb.PinLabel(afterBodyLabel);
            }

            // Shared by "no catch matched" and "a catch body threw". Both run the finally, then
            // carry on unwinding.
            sb.PinLabel(throwLabel);

            if (_finallySyntax != null)
            {
                _finallySyntax.BuildEnter(sb);
                _finallySyntax.BuildGet(sb);
                _finallySyntax.BuildExit(sb);
            }

            // Rethrow the current exception now that we've finished the finally block
            sb.EmitOp(OpThrow);

            // The normal path and the handled-catch path both reach here, so the finally also runs
            // on success.
            sb.PinLabel(breakLabel);

            if (_finallySyntax != null)
            {
                _finallySyntax.BuildEnter(sb);
                _finallySyntax.BuildGet(sb);
                _finallySyntax.BuildExit(sb);
            }
        }

        /// <summary>
        /// Drops everything above the saved eval index. For example, with EvalCount 7 and EvalIndex
        /// 5, two values are discarded.
        /// </summary>
        void OpClearEval(TeakVm vm)
        {
            Assert.That(vm.EvalCount >= vm.EvalIndex);
            vm.DiscardCount(vm.EvalCount - vm.EvalIndex);
        }

        void OpCatch(TeakVm vm)
        {
            vm.ClearUnwind();
        }

        void OpThrow(TeakVm vm)
        {
            vm.ResumeUnwind();
        }

#region Serialization

        public class CatchInfo
        {
            public TeakSyntax Compare;
            public TeakSyntax Body;
        }

        public new class Serializer : Serializer<TrySyntax>
        {
            public override TrySyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                var catches = new List<CatchInfo>();
                var bodySyntax = serializer.Read<TeakSyntax>("Body");
                serializer.ReadBlock<List<CatchInfo>>(
                    "Catch", catches, DeserializeCatch);
                var finallySyntax = serializer.Read<TeakSyntax>("Finally");
                return new TrySyntax(bodySyntax, catches, finallySyntax);
            }

            public override void SerializeConstructor(
                TrySyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Body", value._bodySyntax);
                serializer.WriteBlock<List<CatchInfo>>(
                    "Catch", value._catchInfos, value._catchInfos.Count, SerializeCatch);
                serializer.Write("Finally", value._finallySyntax);
            }

            void DeserializeCatch(
                List<CatchInfo> list, int index, int version, ISerializationReader serializer)
            {
                list.Add(new CatchInfo()
                {
                    Compare = serializer.Read<TeakSyntax>("Compare"),
                    Body = serializer.Read<TeakSyntax>("Body")
                });
            }

            void SerializeCatch(
                List<CatchInfo> list, int index, ISerializationWriter serializer)
            {
                var _catch = list[index];
                serializer.Write("Compare", _catch.Compare);
                serializer.Write("Body", _catch.Body);
            }
        }
#endregion
    }
}
