/*
 * Base for components that rewrite the mesh of an MgGraphic on the same object. Enabling,
 * disabling or applying animation to the effect marks the graphic's vertices dirty so it rebuilds.
 * ModifyMesh(Mesh) then hands the mesh to a subclass through an MgVertexHelper.
 */
using UnityEngine;

namespace ModestTree.Dalrelor
{
    [ExecuteInEditMode]
    public abstract class MgBaseMeshEffect
        : MgMonoBehaviourEvents
        , IMgMeshModifier
    {
        [System.NonSerialized]
        private MgGraphic _graphic;

        protected MgGraphic graphic
        {
            get
            {
                // Unity's overloaded null check is also true for a destroyed component, so the
                // lookup is retried instead of keeping a dead reference.
                if (_graphic == null)
                {
                    _graphic = GetComponent<MgGraphic>();
                }

                return _graphic;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }

        protected override void OnDisable()
        {
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
            base.OnDisable();
        }

        protected override void OnDidApplyAnimationProperties()
        {
            if (graphic != null)
            {
                graphic.SetVerticesDirty();
            }
            base.OnDidApplyAnimationProperties();
        }

        public virtual void ModifyMesh(Mesh mesh)
        {
            // The using block disposes the helper after FillMesh writes the subclass's changes
            // back into the mesh.
            using (var vh = new MgVertexHelper(mesh))
            {
                ModifyMesh(vh);
                vh.FillMesh(mesh);
            }
        }

        public abstract void ModifyMesh(MgVertexHelper vh);
    }
}
