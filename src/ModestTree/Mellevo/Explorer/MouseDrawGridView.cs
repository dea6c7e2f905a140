/*
 * Holds inspector-assigned references for a drawing grid: a control object, plane renderers and
 * low- and high-opacity grid materials, with no behavior.
 */
using UnityEngine;
using ModestTree;
using ModestTree.Util;
using ModestTree.Util.Debugging;
using Zenject;
using ModestTree.Mellevo.Explorer;

namespace ModestTree.Mellevo.Explorer
{
    public class MouseDrawGridView : MonoBehaviour
    {
        public GameObject ControlObject;

        public Renderer[] PlaneRenderers;
        public Material GridLowOpacity;
        public Material GridHighOpacity;
    }
}
