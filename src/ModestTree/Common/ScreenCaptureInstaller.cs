/*
 * An installer asset that lets a project supply its own screen capture handler and otherwise binds
 * DefaultScreenCaptureHandler. It then binds the screenshot folder and sound clip for whichever
 * handler is in use.
 */
using System;
using Zenject;
using UnityEngine;

namespace ModestTree.Common
{
    [CreateAssetMenu(fileName = "ScreenCaptureInstaller", menuName = "Installers/Common/ScreenCaptureInstaller")]
    public class ScreenCaptureInstaller : ScriptableObjectInstaller<ScreenCaptureInstaller>
    {
        [SerializeField]
        string _screenshotFolderOverride;
        [SerializeField]
        AudioClip _screenshotSoundEffect;

        [NonSerialized, Inject]
        public ProductSceneSettings SceneSettings;

        public override void InstallBindings()
        {
            // Every installer asset found under this Resources path is injected and run, so such
            // assets take the place of the default handler.
            var installers = Resources.LoadAll<ScriptableObjectInstaller>(
                "Installers/ScreenCaptureHandlerInstaller");

            foreach (var installer in installers)
            {
                Container.Inject(installer);
                installer.InstallBindings();
            }

            if (installers.Length == 0)
            {
                // NonLazy creates the handler at startup, so its Initialize runs and it listens
                // for capture signals without anything requesting it.
                Container.BindInterfacesAndSelfTo<DefaultScreenCaptureHandler>().AsSingle().NonLazy();
            }

            string screenshotDirectory;

            // With no override, the folder is the user's Pictures folder plus the product name.
            if (String.IsNullOrEmpty(_screenshotFolderOverride))
            {
                screenshotDirectory = System.IO.Path.Combine(
                    GetBaseLocation(), SceneSettings.ProductInfo.Product.ToString());
            }
            else
            {
                screenshotDirectory = System.IO.Path.Combine(
                    GetBaseLocation(), _screenshotFolderOverride);
            }

            // Both instances are bound under ids and only for injection into IScreenCaptureHandler
            // implementations, so ordinary string or AudioClip requests elsewhere do not receive
            // them.
            Container.BindInstance(
                screenshotDirectory)
                .WithId("ScreenshotDirectory")
                .WhenInjectedInto<IScreenCaptureHandler>();

            Container.BindInstance(
                _screenshotSoundEffect)
                .WithId("ScreenshotSoundEffect")
                .WhenInjectedInto<IScreenCaptureHandler>();
            }

        string GetBaseLocation()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        }
    }
}
