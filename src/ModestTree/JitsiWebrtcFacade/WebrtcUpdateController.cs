/*
 * Runs WebRTC.UpdateSingle once per frame during Zenject's late-tick phase, after regular ticks.
 */
using UnityEngine;
using Zenject;
using Unity.WebRTC;
using ModestTree.Util;

namespace ModestTree.JitsiWebrtcFacade
{
    public class WebrtcUpdateController : ILateTickable
    {
        public void LateTick()
        {
            WebRTC.UpdateSingle();
        }
    }
}
