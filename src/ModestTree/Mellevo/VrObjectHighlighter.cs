using System;
using ModestTree;
using UnityEngine;
using VRTK;
using VRTK.Highlighters;

namespace ModestTree.Mellevo
{
    /// <summary>
    /// Outline highlighter that builds the outline copy from a readable mesh renderer, a mesh
    /// collider, a box collider or a sphere collider, in that order of preference.
    /// </summary>
    public class VrObjectHighlighter : VRTK_OutlineObjectCopyHighlighter
    {
        static bool IsMeshRendererHighlightSupported(GameObject obj)
        {
            var renderer = obj.GetComponent<MeshRenderer>();
            var meshFilter = obj.GetComponent<MeshFilter>();
            // Reading meshFilter.mesh gives an instance of the mesh; a non-readable mesh cannot be
            // copied or combined, so those objects fall through to the collider paths.
            return renderer != null && meshFilter != null && meshFilter.mesh.isReadable;
        }

        static bool IsMeshColliderHighlightSupported(GameObject obj)
        {
            var collider = obj.GetComponent<MeshCollider>();
            return collider != null && collider.sharedMesh != null;
        }

        /// <summary>
        /// Same checks, in the same order, as CreateHighlightModel, so a true result here means a
        /// highlight model can be built.
        /// </summary>
        public static bool IsHighlightSupported(GameObject obj)
        {
            return IsMeshRendererHighlightSupported(obj) ||
                   IsMeshColliderHighlightSupported(obj) ||
                   obj.GetComponent<BoxCollider>() != null ||
                   obj.GetComponent<SphereCollider>() != null;
        }

        public GameObject[] HighlightModels
        {
            get
            {
                return highlightModels;
            }
        }

        /// <summary>
        /// Changes the render queue of the shared stencil outline material, so it affects every
        /// model that uses it.
        /// </summary>
        public int RenderQueue
		{
			get
			{
				return this.stencilOutline.renderQueue;
			}
			set
			{
				this.stencilOutline.renderQueue = value;
			}
		}

		protected override GameObject CreateHighlightModel(GameObject givenOutlineModel, string givenOutlineModelPath)
        {
            if (givenOutlineModel != null)
            {
                //If the givenOutlineModel is not null then set the outline model to that. Checks if the given model is the outline model already if not tries to find a child with the renderer on it.
                givenOutlineModel = (givenOutlineModel.GetComponent<Renderer>() ? givenOutlineModel : givenOutlineModel.GetComponentInChildren<Renderer>().gameObject);
            }
            else if (givenOutlineModelPath != "")
            {
                //Otherwise check if a resource path is given and try to get the GameObject from the path.
                var pathedModel = this.transform.Find(givenOutlineModelPath);
                givenOutlineModel = (pathedModel ? pathedModel.gameObject : null);
            }

            var usedOutlineModel = givenOutlineModel;

            //If no outline model can be found then attempt to use the GameObject this script is attached to.
            if (usedOutlineModel == null)
            {
                usedOutlineModel = this.gameObject;
            }

            //If there is still no outline model established then fail out as there is nothing to use.
            if (usedOutlineModel == null)
            {
                VRTK_Logger.Error(VRTK_Logger.GetCommonMessage(VRTK_Logger.CommonMessageKeys.REQUIRED_COMPONENT_MISSING_FROM_GAMEOBJECT, "VRTK_OutlineObjectCopyHighlighter", "Renderer", "the same or child", " to add the highlighter to"));
                return null;
            }

            var boxCollider = usedOutlineModel.GetComponent<BoxCollider>();
            var sphereCollider = usedOutlineModel.GetComponent<SphereCollider>();
            // The first supported source wins, so an object with both a readable mesh and a box
            // collider is outlined by its mesh.
            GameObject newHightlightModel = null;
            if (IsMeshRendererHighlightSupported(usedOutlineModel))
            {
                newHightlightModel = CloneMeshRenderer(usedOutlineModel, usedOutlineModel.GetComponent<MeshRenderer>());
            }
            else if (IsMeshColliderHighlightSupported(usedOutlineModel))
            {
                newHightlightModel = CloneMeshCollider(usedOutlineModel, usedOutlineModel.GetComponent<MeshCollider>());
            }
            else if (boxCollider != null)
            {
                newHightlightModel = CloneBoxCollider(usedOutlineModel, boxCollider);
            }
            else if (sphereCollider != null)
            {
                newHightlightModel = CloneSphereCollider(usedOutlineModel, sphereCollider);
            }

            if (newHightlightModel == null)
            {
                VRTK_Logger.Error(VRTK_Logger.GetCommonMessage(VRTK_Logger.CommonMessageKeys.REQUIRED_COMPONENT_MISSING_FROM_GAMEOBJECT, "VRTK_OutlineObjectCopyHighlighter", "Renderer", "the same or child", " to add the highlighter to"));
                return null;
            }

            // Built hidden; the highlighter shows it only while highlighting, and it is tagged as
            // a highlighter player object.
            newHightlightModel.SetActive(false);
            VRTK_PlayerObject.SetPlayerObject(newHightlightModel, VRTK_PlayerObject.ObjectTypes.Highlighter);
            return newHightlightModel;
        }

        private GameObject CloneMeshRenderer(GameObject copyModel, MeshRenderer renderer)
        {
            var newModel = new GameObject(this.name + "_HighlightModel");
            // Placed under the source's parent first so the local values copied next mean the same
            // space, then moved under this object while keeping its world pose.
            newModel.transform.SetParent(copyModel.transform.parent, false);
            newModel.transform.localPosition = copyModel.transform.localPosition;
            newModel.transform.localRotation = copyModel.transform.localRotation;
            newModel.transform.localScale = copyModel.transform.localScale;
            newModel.transform.SetParent(this.transform);

            //Copy all the components from the given model that are required
            foreach (Component component in copyModel.GetComponents<Component>())
            {
                string type = component.GetType().ToString();
                if (System.Array.IndexOf(copyComponents, type) >= 0)
                {
                    VRTK_SharedMethods.CloneComponent(component, newModel);
                }
            }

            MeshFilter originalMesh = copyModel.GetComponent<MeshFilter>();
            var targetMesh = newModel.GetComponent<MeshFilter>();

            if(targetMesh)
            {
                //Copy the mesh from the given model to the new model.
                if (enableSubmeshHighlight && originalMesh.mesh.subMeshCount > 1)
                {
                    //Enabling submeshes calls for all the separate submeshes in the mesh to be added to a CombineInstance list
                    var combinedMesh = new System.Collections.Generic.List<CombineInstance>();
                    for (int a = 0; a < originalMesh.mesh.subMeshCount; a++)
                    {
                        var newCombine = new CombineInstance();
                        newCombine.mesh = originalMesh.mesh;
                        newCombine.subMeshIndex = a;
                        // The submeshes are combined in the mesh's own space, as the model applies
                        // its own transform.
                        newCombine.transform = Matrix4x4.identity;
                        combinedMesh.Add(newCombine);

                    }
                    // finally combine all the separate meshes into one to be used in the object's copied mesh
                    targetMesh.mesh = new Mesh();
                    targetMesh.mesh.CombineMeshes(combinedMesh.ToArray(), true, false);
                }
                else
                {
                    //If enable submesh is false then just directly copy the original mesh.
                    targetMesh.mesh = originalMesh.mesh;
                }

                // Only the outline material is used, replacing whatever materials the copied
                // renderer carried.
                newModel.GetComponent<Renderer>().material = stencilOutline;
            }


            return newModel;
        }

		private GameObject CloneMeshCollider(GameObject copyModel, MeshCollider collider)
		{
            var newModel = new GameObject(this.name + "_HighlightModel");
            newModel.transform.SetParent(copyModel.transform.parent, false);
            newModel.transform.localPosition = copyModel.transform.localPosition;
            newModel.transform.localRotation = copyModel.transform.localRotation;
            newModel.transform.localScale = copyModel.transform.localScale;
            newModel.transform.SetParent(this.transform);

			//Copy all the components from the given model that are required
			foreach (Component component in copyModel.GetComponents<Component>())
			{
				string type = component.GetType().ToString();
				if (System.Array.IndexOf(copyComponents, type) >= 0)
				{
					VRTK_SharedMethods.CloneComponent(component, newModel);
				}
			}

            // The collider's shape becomes the outline mesh, so objects without a usable renderer
            // still get an outline.
            newModel.GetOrAddComp<MeshFilter>().mesh           = collider.sharedMesh;
            newModel.GetOrAddComp<MeshRenderer>().material     = stencilOutline;

            return newModel;
		}

		private GameObject CloneBoxCollider(GameObject copyModel, BoxCollider collider)
		{
			//Create a new GameObject
			var newModel = GameObject.CreatePrimitive(PrimitiveType.Cube);
			// The collider of the primitive is removed so the outline cannot be hit or pushed by
			// physics.
			GameObject.Destroy(newModel.GetComponent<Collider>());
			newModel.name = this.name + "_HighlightModel";

			//Copy the transform
			newModel.transform.SetParent(copyModel.transform.parent, false);
			newModel.transform.localPosition = copyModel.transform.localPosition + copyModel.transform.localRotation * Vector3.Scale(copyModel.transform.localScale, collider.center);
			newModel.transform.localRotation = copyModel.transform.localRotation;
			// The unit cube takes the object's scale times the box collider's size, offset by its
			// center.
			newModel.transform.localScale = Vector3.Scale(copyModel.transform.localScale, collider.size);
			newModel.transform.SetParent(this.transform);

			//Copy all the components from the given model that are required
			foreach (Component component in copyModel.GetComponents<Component>())
			{
				//MeshRenderer and MeshFilter should not use the already created data
				if (component is MeshRenderer || component is MeshFilter)
				{
					continue;
				}

				string type = component.GetType().ToString();
				if (System.Array.IndexOf(copyComponents, type) >= 0)
				{
					VRTK_SharedMethods.CloneComponent(component, newModel);
				}
			}

			//Use stencil buffer shader for the renderer
			newModel.GetComponent<Renderer>().material = stencilOutline;

			return newModel;
		}

		private GameObject CloneSphereCollider(GameObject copyModel, SphereCollider collider)
		{
			//Create a new GameObject
			var newModel = GameObject.CreatePrimitive(PrimitiveType.Sphere);
			GameObject.Destroy(newModel.GetComponent<Collider>());
			newModel.name = this.name + "_HighlightModel";

			//Copy the transform
			newModel.transform.SetParent(copyModel.transform.parent, false);
			// A unit sphere scaled by the diameter matches the collider; radius 0.5 at scale 1
			// gives scale 1.
			newModel.transform.localPosition = copyModel.transform.localPosition + collider.center;
			newModel.transform.localRotation = copyModel.transform.localRotation;
			newModel.transform.localScale = copyModel.transform.localScale * collider.radius * 2;
			newModel.transform.SetParent(this.transform);

			//Copy all the components from the given model that are required
			foreach (Component component in copyModel.GetComponents<Component>())
			{
				//MeshRenderer and MeshFilter should not use the already created data
				if (component is MeshRenderer || component is MeshFilter)
				{
					continue;
				}

				string type = component.GetType().ToString();
				if (System.Array.IndexOf(copyComponents, type) >= 0)
				{
					VRTK_SharedMethods.CloneComponent(component, newModel);
				}
			}

			//Use stencil buffer shader for the renderer
			newModel.GetComponent<Renderer>().material = stencilOutline;

			return newModel;
		}
    }
}
