/*
 * Compiles a switch statement. The value is evaluated once and popped into the local slot
 * _frameIndex, then a chain of compare expressions is emitted, each followed by a branch to its
 * case label when true. After the chain comes a jump to the default case if there is one,
 * otherwise to the end. Case bodies are then laid out in list order with no jumps between them, so
 * a body with no break falls into the next one. A "$break" scoped label is opened for the whole
 * build, so nested break statements jump to the end.
 */
using System.Collections.Generic;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class SwitchSyntax : TeakSyntax
    {
        readonly TeakSyntax _value;
        readonly List<CaseInfo> _caseInfos;
        readonly int _frameIndex;

        public SwitchSyntax(
            TeakSyntax value, List<CaseInfo> caseInfos, int frameIndex)
        {
            Assert.That(value != null);
            // Individual Compare values may be null; a null Compare marks the default case.
            Assert.That(caseInfos != null && caseInfos.All(cur => cur != null));

            _value = value;
            _caseInfos = caseInfos;
            _frameIndex = frameIndex;
        }

        public override void BuildGet(TeakBytecode sb)
        {
            var breakLabel = sb.OpenScopedLabel("$break");

            // Index of the default case; at most one is allowed, which the assert in the loop
            // enforces.
            int? defaultIndex = null;
            var caseLabels = new TeakLabel[_caseInfos.Count];

            for (int i = 0; i < _caseInfos.Count; i++)
            {
                // Every case gets a label, the default included, because the layout loop pins a
                // label for each one.
                caseLabels[i] = sb.MakeLocalLabel();

                if (_caseInfos[i].Compare == null)
                {
                    Assert.That(defaultIndex == null);
                    defaultIndex = i;
                }
            }

            _value.BuildEnter(sb);
            _value.BuildGet(sb);
            _value.BuildExit(sb);

            // The value is stored once into the local slot here, so the compare expressions do not
            // evaluate it again.
            sb.EmitOp(OpStoreValue);

            // Set up a chain of if comparisons to find the corresponding code
            for (int i = 0; i < _caseInfos.Count; i++)
            {
                // Comparing int with int? is false when defaultIndex is null, so every case is
                // compared when there is no default.
                if (i == defaultIndex)
                {
                    continue;
                }

                _caseInfos[i].Compare.BuildEnter(sb);
                _caseInfos[i].Compare.BuildGet(sb);
                _caseInfos[i].Compare.BuildExit(sb);

                // A true result jumps straight to the case body; a false one goes on to the next
                // compare. Example: cases [A, default, B] compare A then B, then jump to the
                // default label.
                sb.EmitOp(caseLabels[i].OpBranchTrue);
            }

            if (defaultIndex != null)
            {
                // Done with if comparisons
                // Jump to default handler if present
                sb.EmitOp(caseLabels[defaultIndex.Value].OpJump);
            }
            else
            {
                // Otherwise just exit the switch statement
                sb.EmitOp(breakLabel.OpJump);
            }

            // Lay out the case code
            for (int i = 0; i < _caseInfos.Count; i++)
            {
                // Bodies follow one another in list order, so in the [A, default, B] example the
                // default body falls into B unless it breaks.
                sb.PinLabel(caseLabels[i]);

                // A case with no body is only a label, so matching it runs the next case's body.
                if (_caseInfos[i].Body != null)
                {
                    _caseInfos[i].Body.BuildEnter(sb);
                    _caseInfos[i].Body.BuildGet(sb);
                    _caseInfos[i].Body.BuildExit(sb);
                }

                // Don't need to jump, automatically going to sequentially follow
            }

            sb.PinLabel(breakLabel);
            // Closing after pinning keeps "$break" resolvable for every nested statement built
            // above.
            sb.CloseScopedLabel(breakLabel);
        }

        /// <summary>
        /// Pops the switch value into the frame local at _frameIndex.
        /// </summary>
        void OpStoreValue(TeakVm vm)
        {
            vm.Locals[_frameIndex] = vm.PopSingle();
        }

#region Serialization

        /// <summary>
        /// A null Compare marks the default case; a null Body is allowed.
        /// </summary>
        public class CaseInfo
        {
            public TeakSyntax Compare;
            public TeakSyntax Body;
        }

        public new class Serializer : Serializer<SwitchSyntax>
        {
            /// <summary>
            /// Fields are read in the same order they are written: Value, the Case block, then
            /// FrameIndex.
            /// </summary>
            public override SwitchSyntax DeserializeConstructor(int version, ISerializationReader serializer)
            {
                var caseInfos = new List<CaseInfo>();
                var value = serializer.Read<TeakSyntax>("Value");
                serializer.ReadBlock<List<CaseInfo>>(
                    "Case", caseInfos, DeserializeCase);
                var frameIndex = serializer.Read<int>("FrameIndex");
                return new SwitchSyntax(value, caseInfos, frameIndex);
            }

            public override void SerializeConstructor(
                SwitchSyntax value, ISerializationWriter serializer)
            {
                serializer.Write("Value", value._value);
                serializer.WriteBlock<List<CaseInfo>>(
                    "Case", value._caseInfos, value._caseInfos.Count, SerializeCase);
                serializer.Write("FrameIndex", value._frameIndex);
            }

            void DeserializeCase(
                List<CaseInfo> list, int index, int version, ISerializationReader serializer)
            {
                // Each block entry adds one case to the list, so case order on read matches the
                // written order.
                list.Add(new CaseInfo()
                {
                    Compare = serializer.Read<TeakSyntax>("Compare"),
                    Body = serializer.Read<TeakSyntax>("Body")
                });
            }

            void SerializeCase(
                List<CaseInfo> list, int index, ISerializationWriter serializer)
            {
                var caseInfo = list[index];
                serializer.Write("Compare", caseInfo.Compare);
                serializer.Write("Body", caseInfo.Body);
            }
        }

#endregion
    }
}
