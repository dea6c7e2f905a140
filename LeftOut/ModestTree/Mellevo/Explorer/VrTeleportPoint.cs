using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using VRTK;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Teleport marker that tints itself from the lesson data, shows one icon per media kind
    /// present on the stop, and turns its hover cursor toward the headset.
    /// </summary>
    public class VrTeleportPoint : VRTK_DestinationPoint
    {
        [Header("Custom Settings")]
        [SerializeField]
        private GameObject imageIcon;

        [SerializeField]
        private GameObject videoIcon;

        [SerializeField]
        private GameObject factsIcon;

        [SerializeField]
        private GameObject colorIcon;

        [SerializeField]
        private GameObject animeIcon;

        [SerializeField]
        private GameObject directionIndicator;

        [SerializeField]
        private Text lessonTitle;

        private Transform _head;

        private MaterialCache _materialCache;
        private VrTeleportHandler.TeleportPointData _teleportData;
        private SortedList<string, object>[] _materialProperties;
        private Material[] _originalMaterials;
        private Material[] _currentMaterials;
        private Renderer[] _renderers;

        /// <summary>
        /// Setting the data re-applies the colour, icons, title and rotation mode together, so
        /// assign a fully filled object; a null value throws here on the first member access.
        /// </summary>
        public VrTeleportHandler.TeleportPointData TeleportData
        {
            get { return _teleportData; }
            set
            {
                _teleportData = value;
                SetMaterialProperty("_Color", _teleportData.Color);
                ApplyMaterials();

                imageIcon.gameObject.SetActive(_teleportData.HasImage);
                videoIcon.gameObject.SetActive(_teleportData.HasVideo);
                factsIcon.gameObject.SetActive(_teleportData.HasFacts);
                colorIcon.gameObject.SetActive(_teleportData.HasColor);
                animeIcon.gameObject.SetActive(_teleportData.HasAnime);
                directionIndicator.gameObject.SetActive(_teleportData.SetDirection);

                lessonTitle.text = _teleportData.SlideName;
                // With a set direction the player is turned to the point's facing on arrival;
                // otherwise their heading is kept.
                snapToRotation = _teleportData.SetDirection ? RotationTypes.RotateWithNoHeadsetOffset : RotationTypes.NoRotation;
            }
        }

        /// <summary>
        /// Runs on instantiation, before any TeleportData is assigned, so the renderer list and
        /// original materials are captured from the prefab as it was built.
        /// </summary>
        [Inject]
        public void Constructor(MaterialCache materialCache)
        {
            _materialCache = materialCache;
            _renderers = gameObject.GetComponentsInChildren<Renderer>();
            _materialProperties = new SortedList<string, object>[_renderers.Length];
            _originalMaterials = new Material[_renderers.Length];
            _currentMaterials = new Material[_renderers.Length];

            for (int i = 0; i < _renderers.Length; i++)
            {
                _originalMaterials[i] = _renderers[i].sharedMaterial;
                _currentMaterials[i] = _renderers[i].sharedMaterial;
                _materialProperties[i] = new SortedList<string, object>();
            }
        }

        /// <summary>
        /// Each renderer holds at most one cache reference at a time: the previous palette is
        /// returned before a new one is fetched and marked in use. Original materials are never
        /// returned or marked, since the cache did not hand them out.
        /// </summary>
        private void ApplyMaterials()
        {
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_currentMaterials[i] != null && _currentMaterials[i] != _originalMaterials[i])
                {
                    _materialCache.ReturnMaterial(_currentMaterials[i]);
                }

                _currentMaterials[i] = null;

                if (_originalMaterials[i] != null)
                {
                    // No properties means no tint, so the shared original is used and no cache
                    // entry is made.
                    if (_materialProperties[i].Count > 0)
                    {
                        _currentMaterials[i] = _materialCache.GetPalette(
                            _originalMaterials[i], _materialProperties[i]);
                    }
                    else
                    {
                        _currentMaterials[i] = _originalMaterials[i];
                    }
                }

                if (_currentMaterials[i] != null && _currentMaterials[i] != _originalMaterials[i])
                {
                    _materialCache.UseMaterial(_currentMaterials[i]);
                }

                _renderers[i].sharedMaterial = _currentMaterials[i];
            }
        }

        /// <summary>
        /// The same key and value go to every renderer, so all of them are tinted alike; an
        /// existing key is overwritten rather than duplicated.
        /// </summary>
        private void SetMaterialProperty(string key, object value)
        {
            for (int i = 0; i < _materialProperties.Length; i++)
            {
                _materialProperties[i][key] = value;
            }
        }
        // NOTE: I'm using Start here instead of trying to cache the head transform inside Constructor because
        // Constructor will be called when we are instantiating this prefab.  Then in some cases we will position
        // the prefab after it is instantiated.  This means the head will be in the wrong position
        private void Start()
        {
            _head = VRTK_DeviceFinder.HeadsetTransform();
        }

        private void LateUpdate()
        {
            // The hover cursor is turned only about the vertical axis, because its own height is
            // used as the target height.
            if(hoverCursorObject.activeSelf)
            {
                // Look at player's head to face cursor towards player
                hoverCursorObject.transform.LookAt(new Vector3(_head.position.x, hoverCursorObject.transform.position.y, _head.transform.position.z), Vector3.up);
            }
        }

        protected override void EnablePoint()
        {
            base.EnablePoint();
            directionIndicator.gameObject.SetActive(_teleportData.SetDirection);
        }

        protected override void DisablePoint()
        {
            base.DisablePoint();
            directionIndicator.gameObject.SetActive(false);
        }

        protected override void ResetPoint()
        {
            // The indicator is hidden while this point is the current destination, and also when
            // teleporting is off.
            base.ResetPoint();

            // Teleport data can be null sometimes, in which event the teleport point is destroyed after
            // some very brief period of time.  When the teleport point is reset and re-enabled (because it
            // was just previously destroyed) the direction indicator has a chance to appear briefly depending
            // on how fast the point is disabled and re-enabled
            directionIndicator.gameObject.SetActive(_teleportData != null && enableTeleport && TeleportData.SetDirection && currentDestinationPoint != this);
        }
    }
}
