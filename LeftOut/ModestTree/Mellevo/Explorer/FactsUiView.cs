/*
 * Content window view whose initialization turns on the separator, label and content text, and
 * leaves the root panel hidden until it is shown. Factory builds the view for a given canvas and
 * parent transform.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class FactsUiView : PlayerUiContentWindowView
	{
		public override void InitializeView()
		{
			base.InitializeView();
			Separator.gameObject.SetActive(true);
			Label.gameObject.SetActive(true);
			Content.gameObject.SetActive(true);
			RootPanel.gameObject.SetActive(false);
		}

		public class Factory : PlaceholderFactory<MgCanvas, Transform, FactsUiView>
		{ }
	}
}
