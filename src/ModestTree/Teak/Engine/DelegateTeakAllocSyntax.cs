/*
 * Builds code that wraps a script method as a TeakDelegate holding an optional target, the
 * method's symbol and its invoker syntax, which are the fields DelegateInvokeSyntax reads. The
 * symbol and invoker are resolved at build time and captured in the emitted closures.
 */
using ModestTree.Mellevo;
using ModestTree.Teak.Engine;
using ModestTree.Util;

namespace ModestTree.Teak.Engine
{
	public class DelegateTeakAllocSyntax : TeakSyntax
	{
		readonly TeakSyntax _syntax;
        readonly SymbolReference _methodRef;
		
		public DelegateTeakAllocSyntax(
            TeakSyntax syntax,
            SymbolReference methodRef)
		{
            _syntax = syntax;
            _methodRef = methodRef;
		}

		public override void BuildGet(TeakBytecode sb)
		{
            var methodSymbol = sb.Resolve(_methodRef);
            var methodSyntax = sb.GetCodegenSyntax(_methodRef);

            // A static method needs no target, so its delegate gets null. Otherwise the instance
            // expression is built in full so that its value is on the stack for the emitted op to
            // pop and bind.
            if (methodSymbol.IsStatic)
            {
                sb.EmitOp(vm => vm.Push(new TeakDelegate(null, methodSymbol, methodSyntax)));
            }
            else
            {
                _syntax.BuildEnter(sb);
                _syntax.BuildGet(sb);
                _syntax.BuildExit(sb);

                sb.EmitOp(vm =>
                {
                    var instance = vm.PopSingle();
                    vm.Push(new TeakDelegate(instance, methodSymbol, methodSyntax));
                });
            }
		}

		public class Serializer : Serializer<DelegateTeakAllocSyntax>
		{
			public override DelegateTeakAllocSyntax DeserializeConstructor(
				int version, ISerializationReader serializer)
			{
				return new DelegateTeakAllocSyntax(
					serializer.Read<TeakSyntax>("Syntax"),
                    serializer.Read<SymbolReference>("Method"));
			}

			public override void SerializeConstructor(
				DelegateTeakAllocSyntax value, ISerializationWriter serializer)
			{
				serializer.Write("Syntax", value._syntax);
                serializer.Write("Method", value._methodRef);
			}
		}
	}
}
