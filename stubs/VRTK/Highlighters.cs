// Stand-in of the VR toolkit add-on's highlighters (namespace VRTK.Highlighters): the outline
// highlighter keeps its outline models and material; subclasses build the models.
using UnityEngine;

namespace VRTK.Highlighters
{
    public abstract class VRTK_BaseHighlighter : MonoBehaviour
    {
    }

    public class VRTK_OutlineObjectCopyHighlighter : VRTK_BaseHighlighter
    {
        public string[] copyComponents = new string[] { "UnityEngine.MeshFilter", "UnityEngine.MeshRenderer" };
        public bool enableSubmeshHighlight = false;

        protected Material stencilOutline;
        protected GameObject[] highlightModels = new GameObject[0];

        protected virtual GameObject CreateHighlightModel(GameObject givenOutlineModel, string givenOutlineModelPath)
        {
            return null;
        }
    }
}
