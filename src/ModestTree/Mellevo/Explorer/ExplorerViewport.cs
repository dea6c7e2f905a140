/*
 * Keeps the current viewport in a reactive property, so subscribers are told when it changes.
 */
using ModestTree.Dalrelor;
using UniRx;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerViewport
	{
		public ExplorerViewport()
		{
			ViewportProperty = new ReactiveProperty<IMgViewport>();
		}

		public ReactiveProperty<IMgViewport> ViewportProperty { get; private set; }

		public IMgViewport Viewport
		{
			get { return ViewportProperty.Value; }
			// Writing goes through the reactive property, which notifies its observers.
			set { ViewportProperty.Value = value; }
		}
	}
}
