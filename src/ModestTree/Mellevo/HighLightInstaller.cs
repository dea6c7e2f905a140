/*
 * Exposes inspector-editable highlight colours and a shader. Each colour goes only to
 * HighLightManager under an id matching its field name, and the shader goes only to HighLighter.
 */
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class HighLightInstaller : MonoInstaller<HighLightInstaller>
    {
        /// <summary>
        /// Colours are RGBA in 0 to 1. Mouse-over defaults to red 1, green 0.75, blue 0, with a
        /// 0.3-alpha fill and an opaque outline.
        /// </summary>
        public Color MouseOverFillColor = new Color(1.0f, 0.75f, 0.0f, 0.3f);
        public Color MouseOverOutlineColor = new Color(1.0f, 0.75f, 0.0f, 1.0f);

        /// <summary>
        /// Selection uses the same 0.3-alpha fill with an opaque outline, in red 0, green 0.75,
        /// blue 1.
        /// </summary>
        public Color SelectedFillColor = new Color(0.0f, 0.75f, 1f, 0.3f);
        public Color SelectedOutlineColor = new Color(0.0f, 0.75f, 1f, 1f);

        /// <summary>
        /// Mouse-over on an already selected object defaults to exactly the plain selection values.
        /// </summary>
        public Color MouseOverSelectedFillColor = new Color(0.0f, 0.75f, 1.0f, 0.3f);
        public Color MouseOverSelectedOutlineColor = new Color(0.0f, 0.75f, 1.0f, 1.0f);

        public Shader HighLightShader;

        public override void InstallBindings()
        {
            // Ids are literal strings, so renaming a field leaves its id unchanged.
            Container.Bind<Color>().WithId("MouseOverFillColor").FromInstance(MouseOverFillColor).WhenInjectedInto<HighLightManager>();
            Container.Bind<Color>().WithId("MouseOverOutlineColor").FromInstance(MouseOverOutlineColor).WhenInjectedInto<HighLightManager>();
            Container.Bind<Color>().WithId("SelectedFillColor").FromInstance(SelectedFillColor).WhenInjectedInto<HighLightManager>();
            Container.Bind<Color>().WithId("SelectedOutlineColor").FromInstance(SelectedOutlineColor).WhenInjectedInto<HighLightManager>();
            Container.Bind<Color>().WithId("MouseOverSelectedFillColor").FromInstance(MouseOverSelectedFillColor).WhenInjectedInto<HighLightManager>();
            Container.Bind<Color>().WithId("MouseOverSelectedOutlineColor").FromInstance(MouseOverSelectedOutlineColor).WhenInjectedInto<HighLightManager>();
            Container.Bind<Shader>().WithId("HighLightShader").FromInstance(HighLightShader).WhenInjectedInto<HighLighter>();
        }
    }
}
