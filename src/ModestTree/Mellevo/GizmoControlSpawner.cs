/*
 * Maps each GizmoStyle to its own injected GizmoControl pool and spawns named, coloured controls
 * on a given render layer. Zenject chooses each constructor argument by the Inject Id that matches
 * its style.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
    public class GizmoControlSpawner
    {
        readonly Dictionary<GizmoStyle, GizmoControl.Pool> _pools;

        public GizmoControlSpawner(
            [Inject(Id = GizmoStyle.PanStyle)] GizmoControl.Pool panControlPool,
            [Inject(Id = GizmoStyle.PositionStyle)] GizmoControl.Pool positionControlPool,
            [Inject(Id = GizmoStyle.RotationStyle)] GizmoControl.Pool rotationControlPool,
            [Inject(Id = GizmoStyle.ScaleStyle)] GizmoControl.Pool scaleControlPool,
            [Inject(Id = GizmoStyle.SunStyle)] GizmoControl.Pool sunControlPool)
        {
            _pools = new Dictionary<GizmoStyle, GizmoControl.Pool>();

            _pools[GizmoStyle.PositionStyle] = positionControlPool;
            _pools[GizmoStyle.PanStyle] = panControlPool;
            _pools[GizmoStyle.RotationStyle] = rotationControlPool;
            _pools[GizmoStyle.ScaleStyle] = scaleControlPool;
            _pools[GizmoStyle.SunStyle] = sunControlPool;
        }

        public GizmoControl Spawn(string name, GizmoStyle style, Color normalColor, int renderLayer)
        {
            // A style without a registered pool makes the dictionary throw. The render layer goes
            // to GizmoControl.OnSpawned.
            var control = _pools[style].Spawn(renderLayer);

            // The active colour is shared through GizmoSettings, while the normal colour is set
            // per call. Both setters recolour only when the value changes.
            control.ActiveColor = GizmoSettings.ActiveColor;

            control.gameObject.name = name;
            control.NormalColor = normalColor;
            return control;
        }
    }
}
