/*
 * Checks that UiRegistry.CreateView fills a field from its UiTag2 path by walking named children
 * from the root object, rather than taking the first object that has the control's name.
 */
using ModestTree.Util;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Mellevo.Tests
{
    public class CoreUtilsUiRegistryTests
    {
        class OkView
        {
            [UiTag2("Panel", "Ok")]
            public Button Ok = null;
        }

        static GameObject Add(string name, Transform parent, params System.Type[] components)
        {
            var gameObject = new GameObject(name, components);
            gameObject.transform.SetParent(parent, false);
            return gameObject;
        }

        [Fact]
        public void TagPathFindsTheControlInsideTheNamedPart()
        {
            var screen = new GameObject("Screen", typeof(RectTransform));
            // A decoy "Ok" button sits straight under the screen and is added before the real one,
            // so a lookup by the last name alone would return it.
            Add("Ok", screen.transform, typeof(RectTransform), typeof(Button));
            var panel = Add("Panel", screen.transform, typeof(RectTransform));
            var ok = Add("Ok", panel.transform, typeof(RectTransform), typeof(Button));

            var view = new UiRegistry(screen).CreateView<OkView>();

            // Same checks identity, so the field must hold the button under Panel.
            Assert.Same(ok.GetComponent<Button>(), view.Ok);
        }
    }
}
