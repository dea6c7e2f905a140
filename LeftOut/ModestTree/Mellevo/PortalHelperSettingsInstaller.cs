/*
 * Holds PortalHelper.Settings as serialized data on a ScriptableObject asset and, when installed,
 * binds that settings object into the Zenject container so other bindings can inject it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography;
using ModestTree;
using UniRx;
using Zenject;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ModestTree.Mellevo
{
    public class PortalHelperSettingsInstaller : ScriptableObjectInstaller<PortalHelperSettingsInstaller>
    {
        public PortalHelper.Settings PortalHelper;

        public override void InstallBindings()
        {
            Container.BindInstance(PortalHelper);
        }
    }
}
