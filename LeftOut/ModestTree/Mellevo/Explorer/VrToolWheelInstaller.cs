/*
 * Scriptable-object installer holding the wheel's segment prefab and tool icons, bound as one
 * settings instance injected only into VrToolWheel.
 */
using System;
using ModestTree.Mellevo;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    [CreateAssetMenu(fileName = "VrToolWheelInstaller", 
        menuName = "Installers/Explorer/VrToolWheelInstaller")]
    public class VrToolWheelInstaller : ScriptableObjectInstaller<VrToolWheelInstaller>
    {
        [SerializeField]
        Settings _settings;

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// Each segment is instantiated from this prefab; WheelSegment reads its children by
            /// index, so their order matters.
            /// </summary>
            public GameObject ToolSegmentPrefab;

            public Sprite TeleportIcon;
            public Sprite ScreenshotIcon;
            public Sprite PushToTalkIcon;
        }

        public override void InstallBindings()
        {
            Container.BindInstance(_settings).AsSingle().WhenInjectedInto<VrToolWheel>();
        }
    }
}
