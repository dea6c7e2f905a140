/*
 * Draws a beacon as a particle light pillar plus one open cylinder mesh per configured material,
 * all the same size. Each cylinder's texture offset and sideways scale are animated every frame
 * with staggered phases. Construct must run first, because CreateLightCircleMesh and the animation
 * use the settings and the per-ring material cache it sets up. ShowLights sets a target intensity
 * that Update fades toward at a fixed rate, and the nested pool clears the line renderer and turns
 * the lights off when a beacon is despawned.
 */
using UnityEngine;
using Zenject;
using System;
using System.Linq;

namespace ModestTree.Mellevo.Explorer
{
    public class BeaconView : MonoBehaviour
    {
        public class Pool : MonoMemoryPool<BeaconView>
        {
            protected override void OnDespawned(BeaconView beacon)
            {
                // Reset on despawn so a reused beacon starts with no line points and its lights
                // off.
                beacon.Line.positionCount = 0;
                beacon.ShowLights = false;
                base.OnDespawned(beacon);
            }
        }

        [Serializable]
        public class Settings
        {
            public Material[] LightCircleMaterials;
            public float TimeScale;
            public float LightCircleHeight;
            public float LightCircleDepth;
            public float LightCircleFadeTime;
        }

        public ParticleSystem LightPillarParticleSystem;
        public GameObject LightCircleMeshParent;
        public LineRenderer Line;

        Settings _settings;
        Material[] _lightCircleCachedMaterials;
        /// <summary>
        /// Starts empty so Update and ResetLightAnimations can loop over it before any mesh is
        /// built.
        /// </summary>
        GameObject[] _lightCircle = new GameObject[0];

        private float _normalizedLightCircleDepth;
        private float _lightPillarHeight, _lightCircleIntensity, _lightCircleRadius;
        private float _targetLightCircleIntensity;
        private bool _showLights;
        private bool _showBeacon;

        public float LightCircleRadius
        {
            set
            {
                _lightCircleRadius = value;
                // The extra depth grows with the radius and is stored as a fraction of it. With
                // LightCircleDepth 0.3 and radius 3, the depth is 0.3 + 0.9/3 = 0.6 and the
                // fraction is 0.2, so at full swing a ring scales to 1.2 times its radius.
                var currentLightCircleDepth = _settings.LightCircleDepth + ((_settings.LightCircleDepth * _lightCircleRadius)/3f);
                _normalizedLightCircleDepth = currentLightCircleDepth / _lightCircleRadius;
            }
            get { return _lightCircleRadius; }
        }

        public bool ShowBeacon
        {
            get { return _showBeacon; }
            set
            {
                _showBeacon = value;
                // Deactivating the object also stops Update, which freezes the ring animation
                // while hidden.
                gameObject.SetActive(_showBeacon);
            }
        }

        public bool ShowLights
        {
            set
            {
                _showLights = value;
                var emission = LightPillarParticleSystem.emission;
                emission.enabled = _showLights;
                // Only the target changes here; UpdatedCircleFade moves the actual intensity
                // toward it over LightCircleFadeTime.
                _targetLightCircleIntensity = _showLights ? 1 : 0;
            }

            get { return _showLights; }
        }

        [Inject]
        public void Construct(Settings settings)
        {
            _settings = settings;
            ShowLights = false;

            // Sized to match the materials so CreateLightCircleMesh can store one renderer
            // material per ring by index.
            _lightCircleCachedMaterials = new Material[_settings.LightCircleMaterials.Length];
        }

        public void SetLightPillarHeight(float lightHeight)
        {
            _lightPillarHeight = lightHeight;
            var main = LightPillarParticleSystem.main;
            main.startSize3D = true;
            // With startSize3D, each axis is sized separately. Y is randomized per particle
            // between a quarter and a half of the height, for example 1.5 to 3 for a height of 6.
            main.startSizeY = new ParticleSystem.MinMaxCurve(_lightPillarHeight / 4, _lightPillarHeight / 2);
        }

        public void CreateLightCircleMesh(float radius)
        {
            LightCircleRadius = radius;

            // Old rings are destroyed so repeated calls, such as one per new placement, don't
            // stack meshes.
            if (_lightCircle != null)
            {
                for (int i = 0; i < _lightCircle.Length; ++i)
                {
                    Destroy(_lightCircle[i]);
                }
            }

            _lightCircle = new GameObject[_settings.LightCircleMaterials.Length];
            
            for (int i = 0; i < _lightCircle.Length; ++i)
            {
                _lightCircle[i] = new GameObject();
                _lightCircle[i].name = "Beacon Column " + i;
                _lightCircle[i].AddComponent<MeshFilter>();
                _lightCircle[i].AddComponent<MeshRenderer>().material = _settings.LightCircleMaterials[i];
                // Reading renderer.material gives this renderer its own material instance, so the
                // per-frame offset changes affect only this ring and not the shared asset.
                _lightCircleCachedMaterials[i] = _lightCircle[i].GetComponent<MeshRenderer>().material;

                _lightCircle[i].transform.SetParent(LightCircleMeshParent.transform);
                _lightCircle[i].transform.localPosition = Vector3.zero;

                // Larger rings get more sides: a radius of 2.7 floors to 2, giving 30 + 10 = 40
                // sides.
                var sides = 30 + 5 * Mathf.FloorToInt(LightCircleRadius);
                var bottomCircleVerticies = GetCircle(new Vector3(0, 0, 0), sides, LightCircleRadius);
                var topCircleVerticies = GetCircle(new Vector3(0, _settings.LightCircleHeight, 0), sides, LightCircleRadius);

                CreateCylinderMesh(_lightCircle[i], bottomCircleVerticies, topCircleVerticies);
            }
            LightCircleMeshParent.transform.localPosition = Vector3.zero;

        }

        public void ResetLightAnimations()
        {
            _targetLightCircleIntensity = 0f;
            _lightCircleIntensity = 0f;
            LightPillarParticleSystem.Clear();
            // Applying offset 0 shows the zero intensity at once, so the rings appear fully faded
            // even before Update runs.
            for (int i = 0; i < _lightCircle.Length; ++i)
            {
                CycleLightCircleUVs(_lightCircle[i].transform, _lightCircleCachedMaterials[i], 0);
            }
        }

        void Update()
        {
            // Rings keep animating while the lights are on; once the lights are off, they animate
            // only until the fade-out reaches zero.
            if(UpdatedCircleFade() || ShowLights)
            {
                for (int i = 0; i < _lightCircle.Length; ++i)
                {
                    // Each ring gets a phase offset of i/n, so with four rings the cycles are
                    // shifted by 0, π/4, π/2 and 3π/4.
                    CycleLightCircleUVs(_lightCircle[i].transform, _lightCircleCachedMaterials[i], (float)i/ (float)_lightCircle.Length);
                }
            }
        }

        private bool UpdatedCircleFade()
        {
            if(_lightCircleIntensity != _targetLightCircleIntensity)
            {
                // Steps by 1/LightCircleFadeTime per second toward the target; a fade time of 0.5
                // at 60 fps moves about 0.033 per frame. Targets are only 0 or 1 and the value is
                // clamped to that range, so it lands exactly on the target and the fade stops.
                float diff = Time.deltaTime * Mathf.Sign(_targetLightCircleIntensity - _lightCircleIntensity) / _settings.LightCircleFadeTime;
                _lightCircleIntensity = Mathf.Clamp01(_lightCircleIntensity + diff);
                return true;
            }
            return false;
        }

        private void CycleLightCircleUVs(Transform lightWallTransform, Material lightWallMaterial, float timeOffset)
        {
            // The phase wraps in [0, π), so the sine rises from 0 to 1 and back each cycle. The V
            // offset is 0 at the peak with full intensity, and lower intensity pushes it up by as
            // much as 1 more.
            var sinLerp = Mathf.Sin((Time.time * _settings.TimeScale + timeOffset * Mathf.PI ) % Mathf.PI);
            var currentMaterialOffset = lightWallMaterial.mainTextureOffset;
            currentMaterialOffset.y = 1 - sinLerp + (1 - _lightCircleIntensity);
            lightWallMaterial.mainTextureOffset = currentMaterialOffset;

            // The cosine over the same phase is mapped from 1 down to 0. Each cycle a ring
            // therefore starts widened by the normalized depth and shrinks back to its base radius
            // in X and Z.
            var cosLerp = (Mathf.Cos((Time.time * _settings.TimeScale + timeOffset * Mathf.PI) % Mathf.PI) + 1f) / 2f;
            lightWallTransform.localScale = new Vector3(1 + cosLerp * _normalizedLightCircleDepth, 1, 1 + cosLerp * _normalizedLightCircleDepth);
        }

        private Vector3[] GetCircle(Vector3 centerPoint, int pointCount, float circleRadius)
        {
            var points = new Vector3[pointCount];

            for (int i = 0; i < pointCount; ++i)
            {
                // Points are spaced evenly around the XZ plane at the center's height; four points
                // land at angles 0, π/2, π and 3π/2.
                var sample = (float)i / (float)pointCount * 2.0f * Mathf.PI;

                var pos = Vector3.zero + centerPoint;
                pos.x += circleRadius * Mathf.Cos(sample);
                pos.z += circleRadius * Mathf.Sin(sample);

                points[i] = pos;
            }
            return points;
        }

        private void CreateCylinderMesh(GameObject meshObject, Vector3[] bottomPoints, Vector3[] topPoints)
        {
            // The bottom ring takes indices 0 to n-1 and the top ring n to 2n-1, so the top vertex
            // above bottom vertex i is i + n.
            Vector3[] vertices = bottomPoints.Concat(topPoints).ToArray();

            var uvs = new Vector2[vertices.Length];

            // The buffer holds twelve indices per vertex and each side quad uses twelve. Slots the
            // code doesn't fill stay 0 and give triangles with no area.
            var triangles = new int[vertices.Length * 12];
            var offsetIndex = bottomPoints.Length;

            //do tris
            for(int i = 0; i < bottomPoints.Length - 1; ++i)
            {
                // Each quad between columns i and i+1 gets two triangles in one winding and the
                // same two in the reverse winding, so the wall is visible from both inside and
                // outside.
                int tIndex = i * 12;
                triangles[tIndex + 0 ] = i;
                triangles[tIndex + 1 ] = i + 1;
                triangles[tIndex + 2 ] = i + offsetIndex;

                triangles[tIndex + 3] = i + 1;
                triangles[tIndex + 4] = i + offsetIndex + 1;
                triangles[tIndex + 5] = i + offsetIndex;

                triangles[tIndex + 6] = i + 1;
                triangles[tIndex + 7] = i;
                triangles[tIndex + 8] = i + offsetIndex;

                triangles[tIndex + 9] = i + 1;
                triangles[tIndex + 10] = i + offsetIndex;
                triangles[tIndex + 11] = i + offsetIndex + 1;
            }

            // The stitch closes the gap between the last column and column 0, using the last top
            // vertex (2n-1) and the last bottom vertex (n-1). It is written into the buffer's
            // final twelve slots.
            var stitchIndex = vertices.Length - 1;
            triangles[stitchIndex * 12 + 0] = 0;
            triangles[stitchIndex * 12 + 1] = bottomPoints.Length;
            triangles[stitchIndex * 12 + 2] = stitchIndex;
            triangles[stitchIndex * 12 + 3] = 0;
            triangles[stitchIndex * 12 + 4] = stitchIndex;
            triangles[stitchIndex * 12 + 5] = stitchIndex - bottomPoints.Length;
            
            triangles[stitchIndex * 12 + 6] = 0;
            triangles[stitchIndex * 12 + 7] = stitchIndex;
            triangles[stitchIndex * 12 + 8] = bottomPoints.Length;
            triangles[stitchIndex * 12 + 9] = 0;
            triangles[stitchIndex * 12 + 10] = stitchIndex - bottomPoints.Length;
            triangles[stitchIndex * 12 + 11] = stitchIndex;
            
            for(int i = 0; i < uvs.Length; ++i)
            {
                // V runs from 0 at the bottom to 1 at the top, so scrolling mainTextureOffset.y
                // moves the texture up and down the wall; U stays 0.
                uvs[i] = new Vector2(0, vertices[i].y / _settings.LightCircleHeight);
            }

            var mesh = new Mesh();
            mesh.name = "Cylinder";
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uvs;
            mesh.RecalculateNormals();

            meshObject.GetComponent<MeshFilter>().mesh = mesh;
        }
    }
}
