/*
 * Content window view that adds a white MgRawImage to the raw image object for previewing a
 * texture. It shows grey, bottom-aligned, best-fit content text and starts with the root panel
 * hidden.
 */
using ModestTree.Dalrelor;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class ImageUiView : PlayerUiContentWindowView
	{
		public MgRawImage ImagePreview { get; private set; }

		public override void InitializeView()
		{
			base.InitializeView();
			ImagePreview = RawImage.gameObject.AddComponent<MgRawImage>();
			ImagePreview.color = Color.white;
			Content.gameObject.SetActive(true);
			Content.color = Color.gray;
			Content.alignment = TextAnchor.LowerCenter;
			Content.resizeTextForBestFit = true;
			RootPanel.gameObject.SetActive(false);
		}

		public override void Hide()
		{
			// Drops the texture reference so the hidden window holds no image.
			ImagePreview.texture = null;
			base.Hide();
		}

		public class Factory : PlaceholderFactory<MgCanvas, Transform, ImageUiView>
		{ }
	}
}
