/*
 * Keeps a stack of full-canvas UI layers, each a child of the canvas with a CanvasGroup and an
 * MgGraphic. The constructor creates a root layer first, with its raycast event turned off, so it
 * is the first group in the list. Later layers go on top of it and are destroyed by passing their
 * GameObject. Every create or destroy reapplies blocksRaycasts on all groups.
 */
using System.Collections.Generic;
using ModestTree;
using Zenject;
using UnityEngine;
using UnityEngine.UI;
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo
{
    public class ModalLayerStack
    {
        readonly MgCanvas _canvas;
        readonly GameObject _rootLayer;
        readonly List<CanvasGroup> _groups = new List<CanvasGroup>();

        [Inject]
        public ModalLayerStack(MgCanvas canvas)
        {
            _canvas = canvas;
            // Creating the root through CreateLayer adds its CanvasGroup to _groups, so it is
            // counted like any other layer.
            _rootLayer = CreateLayer("CanvasRootLayer");
            _rootLayer.GetComponent<MgGraphic>().UseRaycastEvent = false;
        }

        public GameObject RootLayer
        {
            get
            {
                return _rootLayer;
            }
        }

        /// <summary>
        /// Includes the root layer, so a fresh stack reports 1.
        /// </summary>
        public int NumLayers
        {
            get
            {
                return _groups.Count;
            }
        }

        public GameObject CreateLayer(string name)
        {
            var layer = new GameObject(name);
            // Passing false keeps the layer's local values instead of preserving its world
            // position under the canvas.
            layer.transform.SetParent(_canvas.transform, false);
            var canvasGroup = layer.AddComponent<CanvasGroup>();
            _groups.Add(canvasGroup);
            layer.AddComponent<MgGraphic>().UseRaycastEvent = true;

            var rect = layer.GetComponent<RectTransform>();
            // Anchors 0..1 with zero size delta and position stretch the layer over the whole
            // canvas; on an 800x600 canvas it covers 800x600.
            rect.pivot = new Vector2(0, 0);
            rect.sizeDelta = new Vector2(0, 0);
            rect.anchorMin = new Vector2(0, 0);
            rect.anchorMax = new Vector2(1, 1);
            rect.anchoredPosition = new Vector2(0, 0);

            UpdateGroups();
            return layer;
        }

        public void DestroyLayer(GameObject gameObject)
        {
            // Searches from the top of the stack; the first match is removed, destroyed and the
            // groups refreshed, and a GameObject that is not a layer throws.
            for (int i = _groups.Count - 1; i >= 0; i--)
            {
                if (_groups[i].gameObject == gameObject)
                {
                    _groups.RemoveAt(i);
                    GameObject.Destroy(gameObject);
                    UpdateGroups();
                    return;
                }
            }
            throw Assert.CreateException("gameobject is not a modal group panel");
        }

        void UpdateGroups()
        {
            // Sets blocksRaycasts on every group below the top, then on the top group; with an
            // empty list nothing runs.
            for (int i = 0; i < _groups.Count - 1; i++)
            {
                _groups[i].blocksRaycasts = true;
            }
            if (_groups.Count > 0)
            {
                _groups[_groups.Count - 1].blocksRaycasts = true;
            }
        }
    }
}
