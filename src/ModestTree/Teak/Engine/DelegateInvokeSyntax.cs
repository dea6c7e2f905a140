/*
 * Builds a call through a delegate value. The delegate expression is evaluated first, then each
 * argument left to right, and a single operation then rewrites the stack and runs the delegate's
 * invoker in place.
 */
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class DelegateInvokeSyntax : TeakSyntax
	{
		readonly TeakSyntax _instance;
		readonly TeakSyntax[] _parameters;

		public DelegateInvokeSyntax(
			TeakSyntax instance,
            TeakSyntax[] parameters)
		{
			_instance = instance;
            _parameters = parameters;
		}

		public override void BuildGet(TeakBytecode sb)
		{
            _instance.BuildEnter(sb);
            _instance.BuildGet(sb);
            _instance.BuildExit(sb);

            for (int i = 0; i < _parameters.Length; i++)
            {
                _parameters[i].BuildEnter(sb);
                _parameters[i].BuildGet(sb);
                _parameters[i].BuildExit(sb);
            }

            sb.EmitOp(OpInvoke);
		}

        /// <summary>
        /// With n arguments, the delegate value sits directly beneath them, in the slot addressed
        /// by _parameters.Length. For a static method that slot is removed. Otherwise it is
        /// replaced by the delegate's target, so the stack holds the target and then the arguments,
        /// which is the layout an instance invoker pops. The invoker is evaluated directly rather
        /// than emitted.
        /// </summary>
        void OpInvoke(TeakVm vm)
        {
            var method = vm.PeekSingleAt<TeakDelegate>(_parameters.Length);

            if (method.Method.IsStatic)
            {
                vm.PopSingleAt(_parameters.Length);
            }
            else
            {
                vm.ReplaceSingleAt(method.Target, _parameters.Length);
            }

            method.Invoker.Evaluate(vm);
        }

		public class Serializer : Serializer<DelegateInvokeSyntax>
		{
			public override DelegateInvokeSyntax DeserializeConstructor(
                int version, ISerializationReader serializer)
			{
				return new DelegateInvokeSyntax(
					serializer.Read<TeakSyntax>("Instance"),
					serializer.Read<TeakSyntax[]>("Parameters"));
			}

			public override void SerializeConstructor(
                DelegateInvokeSyntax value, ISerializationWriter serializer)
			{
                serializer.Write("Instance", value._instance);
                serializer.Write("Parameters", value._parameters);
			}
		}
	}
}
