/*
 * Lays out the connected non-presenter users in a circle, arc or line around a beacon and sends
 * their target positions to the server as one group teleport command. Offsets are built in the
 * beacon's local space and mapped to world space through its transform. Each point is then divided
 * by the model scale vector before it is stored. Only the presenter's client sends anything.
 */
using System.Linq;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class GroupTeleportClientHandler : DisposableCollectorBase
    {
        private readonly ModestTree.Util.SerializationManager _serializationManager;
        private readonly ExplorerUserManager _userManager;
        private readonly ExplorerClient _explorerClient;
        private readonly ModelManager _modelManager;

        public GroupTeleportClientHandler(
            ModestTree.Util.SerializationManager serializationManager,
            ExplorerUserManager userManager, ExplorerClient explorerClient, ModelManager modelManager)
        {
            _serializationManager = serializationManager;
            _userManager = userManager;
            _explorerClient = explorerClient;
            _modelManager = modelManager;
        }

        /// <summary>
        /// Shape in which participants are placed around the beacon; size sets the distance from
        /// it.
        /// </summary>
        public enum TeleportPatterns
        {
            Circle,
            Arc,
            Line
        }

        public void TeleportUsers(TeleportPatterns pattern, BeaconView beacon, float size)
        {
            // On a non-presenter client the call does nothing and no command is sent.
            if (!_explorerClient.IsPresenter) { return; }
            var beaconTransform = beacon.transform.localToWorldMatrix;
            var teleportations = new List<BeaconTeleportData>();
            // Presenters and disconnected users are excluded, so with no one else connected the
            // loops add nothing and an empty list is still sent.
            List<KeyValuePair<string, ExplorerUser>> participants = _userManager.UserDictionary
                .Where(x => x.Value.IsConnected.Value && !x.Value.IsPresenter.Value).ToList();

            switch (pattern)
            {
                case TeleportPatterns.Line:
                    // Endpoints sit size units in front of the beacon on local z, spread from x =
                    // -size to x = +size.
                    var a = new Vector3(-1, 0, 1) * size;
                    var b = new Vector3(1, 0, 1) * size;
                    for (int i = 0; i < participants.Count; i++)
                    {
                        // t reaches at most (n-1)/n, so no one stands on b; with 4 users t is 0,
                        // 0.25, 0.5, 0.75, giving local x of -1, -0.5, 0 and 0.5 times size.
                        float t = (float)i / participants.Count;
                        var p = Vector3.Lerp(a, b, t);
                        // LookAt is the world-space vector from the computed spot toward the
                        // beacon's position.
                        teleportations.Add(new BeaconTeleportData
                        {
                            UserId = participants[i].Key,
                            Position = beaconTransform.MultiplyPoint(p).InverseScaleBy(_modelManager.ScaleVector),
                            LookAt = beacon.transform.position - beaconTransform.MultiplyPoint(p)
                        });
                    }

                    break;
                case TeleportPatterns.Circle:
                    for (int i = 0; i < participants.Count; i++)
                    {
                        // Users are spaced evenly around a full circle starting on local +x; with
                        // 4 users the angles are 0, 90, 180 and 270 degrees.
                        float angle = i * Mathf.PI * 2 / participants.Count;
                        var p = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * size;
                        teleportations.Add(new BeaconTeleportData
                        {
                            UserId = participants[i].Key,
                            Position = beaconTransform.MultiplyPoint(p).InverseScaleBy(_modelManager.ScaleVector),
                            LookAt = beacon.transform.position - beaconTransform.MultiplyPoint(p)
                        });
                    }

                    break;
                case TeleportPatterns.Arc:
                    for (var i = 0; i < participants.Count; i++)
                    {
                        // Angles run from π up to just under 2π, so after negation every point has
                        // z ≥ 0; with 2 users the offsets are (size,0,0) and (0,0,size).
                        float angle = i * Mathf.PI / participants.Count + Mathf.PI;
                        var p = new Vector3(-Mathf.Cos(angle), 0, -Mathf.Sin(angle)) * size;
                        teleportations.Add(new BeaconTeleportData
                        {
                            UserId = participants[i].Key,
                            Position = beaconTransform.MultiplyPoint(p).InverseScaleBy(_modelManager.ScaleVector),
                            LookAt = beacon.transform.position - beaconTransform.MultiplyPoint(p)
                        });
                    }

                    break;
                default:
                    // An undefined enum value throws instead of sending a command.
                    throw Assert.CreateException();
            }

            _explorerClient.IssueToolGroupTeleportCommand(beacon.transform.position,
                _serializationManager.SerializeToBinaryArray(teleportations, null));
        }
    }
}
