/*
 * Stands in for the highlight manager without drawing anything: every lifecycle method is empty,
 * and ApplyImageEffect copies the camera image straight through with Graphics.Blit.
 */
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Mock version of a test highlight manager
    /// </summary>
    public class MockHighlightManager : DisposableCollectorBase, IInitializable, ICameraImageEffect, IHighlightManager
    {
        public bool IsSelectionHighlightEnabled { get; set; }

        public void Initialize() { }

        public override void Dispose()
        {
            Cleanup();

            base.Dispose();
        }

        public void Reinitialize() { }

        public void Cleanup() { }

        public void ApplyImageEffect(RenderTexture source, RenderTexture destination)
        {
            Graphics.Blit(source, destination);
        }
    }
}
