/*
 * Holds the current MgViewport in a reactive property so subscribers see each change; Viewport
 * reads and writes that property's value.
 */
using UnityEngine;
using UniRx;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
	public class ExplorerPlayerViewport
	{
		public ExplorerPlayerViewport()
		{
			ViewportProperty = new ReactiveProperty<MgViewport>();
		}

		public ReactiveProperty<MgViewport> ViewportProperty { get; private set; }

		public MgViewport Viewport
		{
			get { return ViewportProperty.Value; }
			set { ViewportProperty.Value = value; }
		}
	}
}
