using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// The surface that mouse strokes are projected onto, and the point the plane is centred on
    /// (where its grid and move controls sit).
    /// </summary>
    public class DrawPlane
    {
        public Plane Value;
        public Vector3 CentralPoint;
    }
}
