/*
 * Decides whether an edit property gets a 3D gizmo and, if so, spawns a decorator for it. All
 * three optional UI and camera providers must be bound, or nothing is spawned. PopulateArgs
 * gathers contexts from hinted child properties, plus the camera, render layer, UI parent and
 * focus root. It then tests every gizmo mode against them. If no mode qualifies, the args are
 * disposed, which releases any wrappers already spawned into them, and null is returned.
 */
using System;
using UnityEngine;
using ModestTree.Util;
using Zenject;
using ModestTree;

namespace ModestTree.Mellevo
{
    public class GizmoPropertyDecoratorPool : EditPropertyDecoratorPool<GizmoPropertyDecorator>
    {
        readonly GizmoDecoratorUtil _gizmoDecoratorUtil;
        readonly ContextSpawner _contextSpawner;

        readonly IGizmoUiFocusRootProvider _focusRootProvider;
        readonly IGizmoUiParentContainerProvider _uiParentProvider;
        readonly IGizmoCameraProvider _cameraProvider;

        public GizmoPropertyDecoratorPool(
            [InjectOptional]
            IGizmoCameraProvider cameraProvider,
            [InjectOptional]
            IGizmoUiParentContainerProvider uiParentProvider,
            [InjectOptional]
            IGizmoUiFocusRootProvider focusRootProvider,
            ContextSpawner contextSpawner,
            GizmoDecoratorUtil gizmoDecoratorUtil)
        {
            _gizmoDecoratorUtil = gizmoDecoratorUtil;
            _contextSpawner = contextSpawner;
            _focusRootProvider = focusRootProvider;
            _uiParentProvider = uiParentProvider;
            _cameraProvider = cameraProvider;
        }

        public override IEditPropertyDecorator TrySpawn(
            EditProperty editProperty, PropertyEditor editor)
        {
            // These providers are optional injections, so a container without them simply gets no
            // gizmos.
            if (_uiParentProvider == null || _cameraProvider == null || _focusRootProvider == null)
            {
                return null;
            }

            var args = new Gizmo3dInputArgs();
            PopulateArgs(editProperty, args);

            // Disposing the args here releases the converter wrappers created while they were
            // filled.
            if (args.ValidModes.Count == 0)
            {
                args.Dispose();
                return null;
            }

            // Spawn runs the decorator's OnSpawned, and only then can SecondaryOnSpawned spawn the
            // facade with the args.
            var result = (GizmoPropertyDecorator)Spawn(editProperty, editor);
            result.SecondaryOnSpawned(editProperty, editor, args);
            return result;
        }

        void PopulateArgs(EditProperty property, Gizmo3dInputArgs args)
        {
            // The args are passed as the disposable collector, so they own every wrapper the
            // utility spawns.
            args.PositionContext = _gizmoDecoratorUtil.TryGetPositionContext(property, args);
            args.RotationContext = _gizmoDecoratorUtil.TryGetRotationContext(property, args);
            args.ScaleContext = _gizmoDecoratorUtil.TryGetScaleContext(property);
            args.FocusObject3d = property.Hints.TryGet<GameObject>("FocusGameObject");
            // The camera and render layer are written straight into args fields; the mode checks
            // below reject a null camera or a layer of 0.
            _cameraProvider.TryGetGizmoCamera(out args.Camera, out args.RenderLayer);
            args.Transform = property.Hints.TryGet<Transform>("Transform");
            args.ModeChangedCallback = property.Hints.TryGet<Action>("ModeChangeCallback");
            args.UiParent = _uiParentProvider.TryGetGizmoUiParent();
            args.FocusRoot = _focusRootProvider.TryGetGizmoFocusRoot();

            // A missing hinted child gives a null context here, not an error.
            args.LightTypeContext = TryGetContext(property.TryGetHintedChild("LightType"));

            args.CameraArgs.NearClipContext = TryGetContext(property.TryGetHintedChild("CameraNearClip"));
            args.CameraArgs.FarClipContext = TryGetContext(property.TryGetHintedChild("CameraFarClip"));
            args.CameraArgs.IsOrthographicContext = TryGetContext(property.TryGetHintedChild("CameraIsOrthographic"));
            args.CameraArgs.FovContext = TryGetContext(property.TryGetHintedChild("CameraFov"));
            args.CameraArgs.AspectContext = TryGetContext(property.TryGetHintedChild("CameraAspect"));

            // Every enum value is tested, so ValidModes lists the usable modes in enum order.
            foreach (var mode in EnumHelper.Iterate<Gizmo3dModes>())
            {
                if (CanUseMode(property, mode, args))
                {
                    args.ValidModes.Add(mode);
                }
            }
        }

        /// <summary>
        /// All modes need a camera and a nonzero render layer. Translate adds position, rotate adds
        /// rotation, and scale adds scale. Light needs the Light hint and a directional light type,
        /// and camera needs clip, FOV and orthographic contexts plus a nonzero readable aspect.
        /// </summary>
        bool CanUseMode(EditProperty property, Gizmo3dModes mode, Gizmo3dInputArgs args)
        {
            switch (mode)
            {
                case Gizmo3dModes.Translate:
                {
                    return args.Camera != null
                        && args.RenderLayer != 0
                        && args.PositionContext.IsValidForReadAndWrite();
                }
                case Gizmo3dModes.Rotate:
                {
                    return args.Camera != null
                        && args.RenderLayer != 0
                        && args.PositionContext.IsValidForReadAndWrite()
                        && args.RotationContext.IsValidForReadAndWrite();
                }
                case Gizmo3dModes.Scale:
                {
                    return args.Camera != null
                        && args.RenderLayer != 0
                        && args.PositionContext.IsValidForReadAndWrite()
                        && args.RotationContext.IsValidForReadAndWrite()
                        && args.ScaleContext.IsValidForReadAndWrite();
                }
                case Gizmo3dModes.Light:
                {
                    return property.Hints.Contains("Light")
                        && args.Camera != null
                        && args.RenderLayer != 0
                        && args.LightTypeContext.IsValidForReadAndWrite()
                        && args.LightTypeContext.GetValue<LightType>() == LightType.Directional
                        && args.PositionContext.IsValidForReadAndWrite()
                        && args.RotationContext.IsValidForReadAndWrite();
                }
                case Gizmo3dModes.Camera:
                {
                    return args.Camera != null
                        && args.RenderLayer != 0
                        && args.CameraArgs.FarClipContext.IsValidForReadAndWrite()
                        && args.CameraArgs.NearClipContext.IsValidForReadAndWrite()
                        && args.CameraArgs.FovContext.IsValidForReadAndWrite()
                        && args.PositionContext.IsValidForReadAndWrite()
                        && args.RotationContext.IsValidForReadAndWrite()
                        && args.CameraArgs.AspectContext.IsValidForRead()
                        && args.CameraArgs.IsOrthographicContext.IsValidForReadAndWrite()
                        && args.CameraArgs.AspectContext.GetValue<float>() != 0;
                }
                default:
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// This exists because TryGetHintedChild returns null when the hint is absent, and it turns
        /// that into a null context.
        /// </summary>
        IEditContext TryGetContext(EditProperty property)
        {
            if (property == null)
            {
                return null;
            }

            return property.Context;
        }
    }
}
