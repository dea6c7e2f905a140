/*
 * Passes inspector-set assets into the gizmo managers. The trail material and this installer's own
 * GameObject go to GizmoManager, and the handle prefabs and root go to GizmoHandleManager under
 * string ids. A factory taking a Camera is bound for each position, rotation, scale, pivot,
 * collider, light and camera drawer, and for MtCamera.
 */
using UnityEngine;
using System;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoInstaller : MonoInstaller<GizmoInstaller>
    {
        public Settings GizmoSettings;

        public override void InstallBindings()
        {
            //GizmoRoot
            Container.Bind<Material>().FromInstance(GizmoSettings.GizmoTrailMaterial).WhenInjectedInto<GizmoManager>();
            // GizmoRoot is bound again for GizmoHandleManager further down. Each binding is
            // conditioned on its consumer, so the two do not conflict.
            Container.Bind<GameObject>().WithId("GizmoRoot").FromInstance(gameObject).WhenInjectedInto<GizmoManager>();
            //GizmoHandle
            Container.Bind<GameObject>().WithId("PositionArrow").FromInstance(GizmoSettings.GizmoPositionPrefab).WhenInjectedInto<GizmoHandleManager>();
            Container.Bind<GameObject>().WithId("RotationArrow").FromInstance(GizmoSettings.GizmoRotationPrefab).WhenInjectedInto<GizmoHandleManager>();
            Container.Bind<GameObject>().WithId("ScaleArrow").FromInstance(GizmoSettings.GizmoScalePrefab).WhenInjectedInto<GizmoHandleManager>();
            Container.Bind<GameObject>().WithId("SunArrow").FromInstance(GizmoSettings.GizmoSunPrefab).WhenInjectedInto<GizmoHandleManager>();
            Container.Bind<GameObject>().WithId("PanArrow").FromInstance(GizmoSettings.GizmoPanPrefab).WhenInjectedInto<GizmoHandleManager>();
            Container.Bind<GameObject>().WithId("GizmoRoot").FromInstance(gameObject).WhenInjectedInto<GizmoHandleManager>();
            //Drawing factories
            Container.BindFactory<Camera, DrawPositionLocal, DrawPositionLocal.Factory>();
            // Each drawing factory creates its drawer from a Camera argument passed at Create
            // time.
            Container.BindFactory<Camera, DrawPositionWorld, DrawPositionWorld.Factory>();
            Container.BindFactory<Camera, DrawRotationLocal, DrawRotationLocal.Factory>();
            Container.BindFactory<Camera, DrawRotationWorld, DrawRotationWorld.Factory>();
            Container.BindFactory<Camera, DrawScale, DrawScale.Factory>();
            Container.BindFactory<Camera, DrawPivotPoint, DrawPivotPoint.Factory>();
            //Colliders
            Container.BindFactory<Camera, DrawBoxCollider, DrawBoxCollider.Factory>();
            Container.BindFactory<Camera, DrawCapsuleCollider, DrawCapsuleCollider.Factory>();
            Container.BindFactory<Camera, DrawSphereCollider, DrawSphereCollider.Factory>();
            Container.BindFactory<Camera, DrawMeshCollider, DrawMeshCollider.Factory>();
            //Lights
            Container.BindFactory<Camera, DrawDirectionalLight, DrawDirectionalLight.Factory>();
            Container.BindFactory<Camera, DrawPointLight, DrawPointLight.Factory>();
            Container.BindFactory<Camera, DrawSpotLight, DrawSpotLight.Factory>();
            //Cameras
            Container.BindFactory<Camera, DrawOrthographicCamera, DrawOrthographicCamera.Factory>();
            Container.BindFactory<Camera, DrawPerspectiveCamera, DrawPerspectiveCamera.Factory>();
            Log.Trace("TODO");
            // Binding the interfaces as well lets GizmoHandleManager be resolved through any
            // interface it implements.
            Container.BindInterfacesAndSelfTo<GizmoHandleManager>().AsSingle();
            // This binding has no WhenInjectedInto, so any class asking for a GameObject with this
            // id receives the camera object.
            Container.Bind<GameObject>().WithId("GizmoCamera").FromInstance(GizmoSettings.GizmoCamera);
            Container.BindFactory<Camera, MtCamera, MtCamera.Factory>();
        }

        /// <summary>
        /// Each field feeds one binding above, and GizmoCamera is the only one not tied to a single
        /// consumer.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public Material GizmoTrailMaterial;
            public GameObject GizmoPositionPrefab;
            public GameObject GizmoRotationPrefab;
            public GameObject GizmoScalePrefab;
            public GameObject GizmoSunPrefab;
            public GameObject GizmoPanPrefab;
            public GameObject GizmoCamera;
        }
    }
}
