// Stand-in of the curved particle flow add-on (namespaces Assets.Scripts.BezierCurvedParticlesFlow
// and its Utilities): the code only names its controller component and its curve logic so that
// the engine keeps them in a build; they hold nothing and draw nothing.
using UnityEngine;

namespace Assets.Scripts.BezierCurvedParticlesFlow
{
    public class ParticlesStaticBezierFlowController : MonoBehaviour
    {
    }
}

namespace Assets.Scripts.BezierCurvedParticlesFlow.Utilities
{
    public class BezierLogic
    {
    }
}
