/*
 * Registers with Zenject the factories for image annotation: drawing controllers, image layers,
 * drawing providers, the annotations controller and its UI window.
 */
using ModestTree;
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;
using Zenject;
using Vector2 = UnityEngine.Vector2;

namespace ModestTree.Dalrelor
{
	public class ImageAnnotationsInstaller : Installer<ImageAnnotationsInstaller>
	{
		public override void InstallBindings()
		{
			Container
				.BindFactory<ITextureDrawingProvider, Draw2dController, Draw2dController.Factory>()
				.AsSingle();

			// The provider factory is bound only for ImageAnnotationsController, so other classes
			// cannot resolve it.
			Container
				.BindFactory<ImageAnnotationsController.UiWindow, ImageDrawingProvider, ImageDrawingProvider.Factory>()
				.WhenInjectedInto<ImageAnnotationsController>();

			Container
				.BindFactory<ImageLayer, ImageLayer.Factory>()
				.AsSingle();
            
			// Builds the UI from the named view resource, and only for UiWindow.
			Container
				.BindUiFactory("ImageAnnotationsView@ImageAnnotationsPopup")
				.WhenInjectedInto<ImageAnnotationsController.UiWindow>();
            
			// The controller factory takes two bool arguments at creation.
			Container
				.BindFactory<bool, bool, ImageAnnotationsController, ImageAnnotationsController.Factory>()
				.AsSingle();

			Container
				.BindFactory<ImageAnnotationsController.UiWindow, ImageAnnotationsController.UiWindow.Factory>()
				.AsSingle();
		}
	}
}
