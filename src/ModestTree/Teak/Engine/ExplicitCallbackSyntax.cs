/*
 * Wraps one VM op, so BuildGet emits it into bytecode and Evaluate runs the same op directly.
 */
namespace ModestTree.Teak.Engine
{
	public class ExplicitCallbackSyntax : TeakSyntax
	{
		readonly TeakVm.Op _get;

		public ExplicitCallbackSyntax(
			TeakVm.Op get)
		{
			_get = get;
		}

		public override void BuildGet(
			TeakBytecode sb)
		{
			sb.EmitOp(_get);
		}

		public override void Evaluate(
			TeakVm vm)
		{
			_get(vm);
		}
	}
}
