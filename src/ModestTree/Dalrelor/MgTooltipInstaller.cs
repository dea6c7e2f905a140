/*
 * Zenject installer for the tooltip. It binds a Kernel so the interface-bound handler and
 * controller get their Initialize and Tick calls, and one MgTooltipModel that both share. The
 * input handler receives its own settings, and the view comes from a new instance of the tooltip
 * prefab.
 */
using System;
using Zenject;
using UnityEngine.Assertions;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public class MgTooltipInstaller : Installer<MgTooltipInstaller>
    {
        readonly Settings _settings;

        public MgTooltipInstaller(Settings settings)
        {
            _settings = settings;
        }

        public override void InstallBindings()
        {
            Container.Bind<Kernel>().AsSingle();

            Container.Bind<MgTooltipModel>().AsSingle();

            Container.BindInterfacesTo<MgTooltipInputHandler>().AsSingle().WithArguments(_settings.MgTooltipInputHandler);

            Container.BindInterfacesTo<MgTooltipController>().AsSingle();

            Container.Bind<MgTooltipView>().FromComponentInNewPrefab(_settings.TooltipCanvasPrefab).AsSingle();
        }

        [Serializable]
        public class Settings
        {
            public MgTooltipView TooltipCanvasPrefab;
            public MgTooltipInputHandler.Settings MgTooltipInputHandler;
        }
    }
}
