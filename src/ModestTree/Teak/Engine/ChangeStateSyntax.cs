/*
 * Syntax node whose get emits a single operation that sets the VM's state to the value fixed at
 * construction. It pushes nothing onto the evaluation stack, and that state is the only value
 * serialized.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
    public class ChangeStateSyntax : TeakSyntax
    {
        readonly TeakVm.States _state;
		
		public ChangeStateSyntax(TeakVm.States state)
		{
			_state = state;
		}

		public override void BuildGet(TeakBytecode sb)
		{
            sb.EmitOp(OpGet);
		}
        
        void OpGet(TeakVm vm)
        {
            vm.State = _state;
        }

		public class Serializer : Serializer<ChangeStateSyntax>
		{
			public override ChangeStateSyntax DeserializeConstructor(
                int version, ISerializationReader serializer)
			{
				return new ChangeStateSyntax(
					serializer.Read<TeakVm.States>("State"));
			}

			public override void SerializeConstructor(
				ChangeStateSyntax value, ISerializationWriter serializer)
			{
				serializer.Write("State", value._state);
			}
		}
	}
}
