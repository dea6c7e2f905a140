/*
 * Draws a beacon as a set of animated light columns, one open cylinder mesh per configured
 * material, placed under LightCircleMeshParent. CreateLightCircleMesh builds the rings and meshes.
 * Each frame, while the lights are on or fading, Update scrolls every column's texture vertically
 * and pulses its horizontal scale, with phases offset by column index. ShowLights only sets a
 * target of 0 or 1, and the intensity moves linearly toward it over LightCircleFadeTime; lower
 * intensity shifts the texture offset upward. Construct must run first, since radius and mesh code
 * read Settings and the material cache it sizes. Pool clears the line and lights when a beacon is
 * returned.
 */
using System;
using System.Linq;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class BeaconView : MonoBehaviour
    {
        [SerializeField]
        public GameObject LightCircleMeshParent;
        [SerializeField]
        public LineRenderer Line;

        /// <summary>
        /// Starts empty so Update and ResetLightAnimations loop over nothing before the first mesh
        /// build.
        /// </summary>
        GameObject[] _lightCircle = new GameObject[0];
        /// <summary>
        /// Holds the renderer's per-instance material copies, so changing offsets affects one
        /// column and not the shared asset.
        /// </summary>
        Material[] _lightCircleCachedMaterials;
        Settings _settings;
        /// <summary>
        /// Extra x/z scale factor reached at the peak of each pulse.
        /// </summary>
        float _normalizedLightCircleDepth;
        float _lightCircleIntensity;
        float _lightCircleRadius;
        float _targetLightCircleIntensity;
        bool _showLights;
        bool _showBeacon;

        public float LightCircleRadius
        {
            get => _lightCircleRadius;
            set
            {
                _lightCircleRadius = value;
                // Dividing by three seems to get us as close as possible to what we want it to look it
                float currentReticleDepth = _settings.LightCircleDepth + _settings.LightCircleDepth * _lightCircleRadius / 3f;
                // Example: depth 0.3 and radius 3 give 0.3 + 0.3 = 0.6, normalized to 0.2, so
                // fully pulsed columns scale to 1.2 in x and z.
                _normalizedLightCircleDepth = currentReticleDepth / _lightCircleRadius;
            }
        }
        public bool ShowBeacon
        {
            get => _showBeacon;
            set
            {
                _showBeacon = value;
                // Deactivating the GameObject also stops Update, freezing the animation.
                gameObject.SetActive(_showBeacon);
            }
        }
        public bool ShowLights
        {
            get => _showLights;
            set
            {
                _showLights = value;
                // Only the target changes here; UpdatedCircleFade moves the actual intensity over
                // time.
                _targetLightCircleIntensity = _showLights ? 1 : 0;
            }
        }

        [Inject]
        public void Construct(Settings settings)
        {
            _settings = settings;

            // Starts with the lights targeted off.
            ShowLights = false;
            // Sized once from the material count; CreateLightCircleMesh fills one entry per
            // column.
            _lightCircleCachedMaterials = new Material[_settings.LightCircleMaterials.Length];
        }

        public void CreateLightCircleMesh(float radius)
        {
            // Set first because the ring point count and pulse depth below depend on the radius.
            LightCircleRadius = radius;

            // A rebuild destroys the previous columns before creating new ones.
            if (_lightCircle != null)
            {
                for (int i = 0; i < _lightCircle.Length; i++)
                {
                    Destroy(_lightCircle[i]);
                }
            }

            _lightCircle = new GameObject[_settings.LightCircleMaterials.Length];

            for (int i = 0; i < _lightCircle.Length; i++)
            {
                _lightCircle[i] = new GameObject();
                _lightCircle[i].name = "Beacon Column " + i;
                _lightCircle[i].AddComponent<MeshFilter>();
                _lightCircle[i].AddComponent<MeshRenderer>().material = _settings.LightCircleMaterials[i];
                _lightCircleCachedMaterials[i] = _lightCircle[i].GetComponent<MeshRenderer>().material;

                _lightCircle[i].transform.SetParent(LightCircleMeshParent.transform);
                _lightCircle[i].transform.localPosition = Vector3.zero;

                // Larger circles get more segments. For example, radius 2.7 gives 30 + 5 × 2 = 40
                // points per ring.
                var circleLineCount = 30 + 5 * Mathf.FloorToInt(LightCircleRadius);
                var bottomPointsLocations = GetCircle(new Vector3(0, 0, 0), circleLineCount, LightCircleRadius);
                // The top ring is the same circle raised by LightCircleHeight.
                var topPointsLocations = GetCircle(new Vector3(0, _settings.LightCircleHeight, 0), circleLineCount, LightCircleRadius);

                CreateCylinderMesh(_lightCircle[i], bottomPointsLocations, topPointsLocations);
            }

            LightCircleMeshParent.transform.localPosition = Vector3.zero;
        }

        public void ResetLightAnimations()
        {
            // Both values are zeroed so the next fade starts from dark instead of continuing from
            // the previous intensity.
            _targetLightCircleIntensity = 0;
            _lightCircleIntensity = 0;

            for (int i = 0; i < _lightCircle.Length; i++)
            {
                // Applies zero intensity immediately instead of waiting for Update, which moves
                // each texture offset one unit above its fully lit value.
                CycleLightCircleUVs(_lightCircle[i].transform, _lightCircleCachedMaterials[i], 0);
            }
        }

        void Update()
        {
            // Runs while fading in either direction or while lit; once faded fully out, the
            // columns stop animating.
            if (UpdatedCircleFade() || ShowLights)
            {
                for (int i = 0; i < _lightCircle.Length; i++)
                {
                    // Each column's phase is offset by its index. For example, 3 columns get
                    // offsets 0, 1/3 and 2/3 of π.
                    CycleLightCircleUVs(_lightCircle[i].transform, _lightCircleCachedMaterials[i], (float)i / (float)_lightCircle.Length);
                }
            }
        }

        bool UpdatedCircleFade()
        {
            if (_lightCircleIntensity != _targetLightCircleIntensity)
            {
                // The step is sized so a full 0-to-1 fade takes LightCircleFadeTime seconds, for
                // example about 0.033 per frame at 60 fps with a 0.5 s fade. Clamping lands
                // exactly on a target of 0 or 1, so the inequality above then stops the fade.
                var delta = (Time.deltaTime * Mathf.Sign(_targetLightCircleIntensity - _lightCircleIntensity)) / _settings.LightCircleFadeTime;
                _lightCircleIntensity = Mathf.Clamp01(_lightCircleIntensity + delta);

                return true;
            }

            return false;
        }

        void CycleLightCircleUVs(Transform lightWallTransform, Material lightWallMaterial, float timeOffset)
        {
            // The phase wraps at π, so yPos rises from 0 to 1 and back to 0 once per cycle.
            var yPos = Mathf.Sin((Time.time * _settings.TimeScale + timeOffset * Mathf.PI) % Mathf.PI);
            var offset = lightWallMaterial.mainTextureOffset;
            // At full intensity offset.y stays between 0 and 1; each unit of missing intensity
            // adds one more.
            offset.y = 1 - yPos + (1 - _lightCircleIntensity);
            lightWallMaterial.mainTextureOffset = offset;

            // Cosine is mapped to the 0–1 range. Over one cycle depthAmount falls from 1 to 0,
            // shrinking x/z scale from 1 + normalized depth to 1, then jumps back when the phase
            // wraps.
            var depthAmount = (Mathf.Cos((Time.time * _settings.TimeScale + timeOffset * Mathf.PI) % Mathf.PI) + 1) / 2;
            lightWallTransform.localScale = new Vector3(1 + depthAmount * _normalizedLightCircleDepth, 1, 1 + depthAmount * _normalizedLightCircleDepth);
        }

        Vector3[] GetCircle(Vector3 centerPoint, int pointCount, float circleRadius)
        {
            // Points are evenly spaced around the centre in the XZ plane. For example, 4 points
            // land at 0°, 90°, 180° and 270°.
            Vector3[] points = new Vector3[pointCount];
            for (int i = 0; i < pointCount; i++)
            {
                var angle = (float)i / (float)pointCount * 2 * Mathf.PI;
                var point = Vector3.zero + centerPoint;
                point.x += circleRadius * Mathf.Cos(angle);
                point.z += circleRadius * Mathf.Sin(angle);
                points[i] = point;
            }
            return points;
        }

        void CreateCylinderMesh(GameObject meshObject, Vector3[] bottomPoints, Vector3[] topPoints)
        {
            // Bottom ring vertices take indices 0..n-1 and top ring vertices n..2n-1.
            var vertices = bottomPoints.Concat(topPoints).ToArray();
            Vector2[] uvs = new Vector2[vertices.Length];

            // Holds 12 indices per vertex. Only n-1 side blocks and the final block are written;
            // the entries left at 0 form zero-area triangles.
            int[] triangles = new int[vertices.Length * 12];
            int mod = bottomPoints.Length;

            // Set up the triangles for the circle
            for (int i = 0; i < bottomPoints.Length - 1; i++)
            {
                // Each side quad gets its two triangles in both windings, so the wall renders from
                // inside and outside.
                int b = i * 12;
                /* | /*
                 * | A - - - B
                 * | /|       |
                 * |C |  face  |
                 * |  |       |
                 * |  |       |
                 */
                // Bottom 2 Triangles
                // AC B
                triangles[b] = i;
                triangles[b + 1] = i + 1;
                triangles[b + 2] = i + mod;
                // BC D
                triangles[b + 3] = i + 1;
                triangles[b + 4] = i + mod + 1;
                triangles[b + 5] = i + mod;
                // Top 2 Triangles
                // B AC
                triangles[b + 6] = i + 1;
                triangles[b + 7] = i;
                triangles[b + 8] = i + mod;
                // DC B
                triangles[b + 9] = i + 1;
                triangles[b + 10] = i + mod;
                triangles[b + 11] = i + mod + 1;
            }
            /* | /*
             * | A - - - B       - ——> | /
             *  \|       |       +      | /
             * C |   done|           B |/ |
             *  \|       |       +      | A
             *   D - - - E       - ——> D / |
             *  /|       |             /  E
             * F |       |
             *  /        |
             */
            // 2 Triangles to close the circle (abd, adb)
            int e = (vertices.Length - 1) * 12; // Last vertex
            // Bottom
            triangles[e + 0] = 0; // B
            // The closing quad joins bottom vertex 0, top vertex n, top vertex 2n-1 and bottom
            // vertex n-1. For example, n = 40 uses 0, 40, 79 and 39.
            triangles[e + 1] = bottomPoints.Length; // D
            triangles[e + 2] = (vertices.Length - 1); // E

            triangles[e + 3] = 0; // B
            triangles[e + 4] = (vertices.Length - 1); // E
            triangles[e + 5] = (vertices.Length - 1) - bottomPoints.Length; // C
            // Top
            triangles[e + 6] = 0; // B
            triangles[e + 7] = (vertices.Length - 1); // E
            triangles[e + 8] = bottomPoints.Length; // D

            triangles[e + 9] = 0; // B
            triangles[e + 10] = (vertices.Length - 1) - bottomPoints.Length; // C
            triangles[e + 11] = (vertices.Length - 1); // E

            // V runs from 0 on the bottom ring to 1 on the top ring; this is the axis the texture
            // offset animates.
            for (int i = 0; i < uvs.Length; i++)
            {
                // X is parallel to animation strip (left to right) so it has to be 0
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

        [Serializable]
        public class Settings
        {
            /// <summary>
            /// One column is built per material.
            /// </summary>
            public Material[] LightCircleMaterials;
            public float TimeScale;
            public float LightCircleHeight;
            public float LightCircleDepth;
            /// <summary>
            /// Seconds for a full fade between 0 and 1.
            /// </summary>
            public float LightCircleFadeTime;
        }

        public class Pool : MonoMemoryPool<BeaconView>
        {
            protected override void OnDespawned(BeaconView beacon)
            {
                // Clears the line and the lights target. Intensity is not reset here, but the next
                // placement sees ShowLights false and calls ResetLightAnimations.
                beacon.Line.positionCount = 0;
                beacon.ShowLights = false;
                base.OnDespawned(beacon);
            }
        }
    }
}
