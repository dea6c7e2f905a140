// Replacement of the DI container the program was written for: installers, the classes whose
// InstallBindings adds bindings to a container. Plain installers are built by the container
// (so they get [Inject] members and arguments); MonoInstallers live on game objects, and
// ScriptableObjectInstallers are assets loaded from Resources.
using System.Collections.Generic;
using UnityEngine;

namespace Zenject
{
    public interface IInstaller
    {
        void InstallBindings();
    }

    public abstract class InstallerBase : IInstaller
    {
        [Inject]
        DiContainer _container = null;

        protected DiContainer Container
        {
            get { return _container; }
        }

        public abstract void InstallBindings();
    }

    public abstract class Installer : InstallerBase
    {
    }

    public abstract class Installer<TDerived> : InstallerBase
        where TDerived : Installer<TDerived>
    {
        public static void Install(DiContainer container)
        {
            container.Instantiate<TDerived>().InstallBindings();
        }
    }

    public abstract class Installer<TParam1, TDerived> : InstallerBase
        where TDerived : Installer<TParam1, TDerived>
    {
        public static void Install(DiContainer container, TParam1 param1)
        {
            container.InstantiateExplicit<TDerived>(InjectUtil.CreateArgListExplicit(param1)).InstallBindings();
        }
    }

    public abstract class Installer<TParam1, TParam2, TDerived> : InstallerBase
        where TDerived : Installer<TParam1, TParam2, TDerived>
    {
        public static void Install(DiContainer container, TParam1 param1, TParam2 param2)
        {
            container.InstantiateExplicit<TDerived>(InjectUtil.CreateArgListExplicit(param1, param2)).InstallBindings();
        }
    }

    public abstract class MonoInstallerBase : MonoBehaviour, IInstaller
    {
        [Inject]
        DiContainer _container = null;

        protected DiContainer Container
        {
            get { return _container; }
        }

        public abstract void InstallBindings();

        internal static T LoadFromResource<T>(DiContainer container, List<TypeValuePair> args)
            where T : MonoInstallerBase
        {
            var path = "Installers/" + typeof(T).Name;
            var prefab = Resources.Load<GameObject>(path);
            if (prefab == null)
            {
                throw new ZenjectException("Could not find the installer prefab at resource path '" + path + "'");
            }
            var gameObject = UnityEngine.Object.Instantiate(prefab);
            // A prefab without a T component on its root gets one added here; Zenject instead
            // searches the prefab and its children and fails unless it finds exactly one installer
            // of that type.
            var installer = gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
            container.InjectMembers(installer, installer.GetType(), args, null);
            return installer;
        }
    }

    public abstract class MonoInstaller : MonoInstallerBase
    {
    }

    public abstract class MonoInstaller<TDerived> : MonoInstaller
        where TDerived : MonoInstaller<TDerived>
    {
        public static void InstallFromResource(DiContainer container)
        {
            LoadFromResource<TDerived>(container, new List<TypeValuePair>()).InstallBindings();
        }
    }

    public abstract class MonoInstaller<TParam1, TDerived> : MonoInstallerBase
        where TDerived : MonoInstaller<TParam1, TDerived>
    {
        public static void InstallFromResource(DiContainer container, TParam1 param1)
        {
            LoadFromResource<TDerived>(container, InjectUtil.CreateArgListExplicit(param1)).InstallBindings();
        }
    }

    // Abstract, so loading "any installer" from Resources finds only real installer assets.
    public abstract class ScriptableObjectInstallerBase : ScriptableObject, IInstaller
    {
        [Inject]
        DiContainer _container = null;

        protected DiContainer Container
        {
            get { return _container; }
        }

        public abstract void InstallBindings();
    }

    public abstract class ScriptableObjectInstaller : ScriptableObjectInstallerBase
    {
    }

    public abstract class ScriptableObjectInstaller<TDerived> : ScriptableObjectInstaller
        where TDerived : ScriptableObjectInstaller<TDerived>
    {
        /// <summary>
        /// Loads the installer asset "Installers/TypeName" from Resources, injects it and
        /// installs its bindings.
        /// </summary>
        public static void InstallFromResource(DiContainer container)
        {
            var path = "Installers/" + typeof(TDerived).Name;
            var installer = Resources.Load<TDerived>(path);
            if (installer == null)
            {
                throw new ZenjectException("Could not find the installer asset at resource path '" + path + "'");
            }
            container.Inject(installer);
            installer.InstallBindings();
        }
    }
}
