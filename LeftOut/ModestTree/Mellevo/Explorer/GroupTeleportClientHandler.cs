/*
 * Keeps track of the connected users who are not the presenter, using full-state messages, and on
 * request lays them out around a beacon in a line, circle or arc. Initialize subscribes to
 * FullStateRecieved and Dispose unsubscribes. Target offsets are built in the beacon's local space
 * in units of size and turned into world space with the beacon's matrix. The whole list goes out
 * as one serialized group-teleport request. Only the sorted user ids are used to build the layout;
 * the stored positions are not read.
 */
using System;
using Zenject;
using UnityEngine;
using ModestTree.Util;
using System.Collections.Generic;
using ModestTree;
using IPlayer = Galmelia.Frontend.IPlayer;
using PlayerBase = Galmelia.ExplorerPlayer.PlayerBase;

namespace ModestTree.Mellevo.Explorer
{
    public class GroupTeleportClientHandler : DisposableCollectorBase, IInitializable
    {
        private readonly SerializationManager _serializationManager;
        private readonly ExplorerClient _client;
        
        /// <summary>
        /// Keyed by user id and kept sorted by the default string comparer, so index i names the
        /// same user in every pattern. The values are the base positions from the latest full
        /// state.
        /// </summary>
        private readonly SortedList<string, Vector3> _trackedUserPositions = new SortedList<string, Vector3>();

        public GroupTeleportClientHandler(SerializationManager serializationManager, ExplorerClient explorerClient)
        {
            _serializationManager = serializationManager;
            _client = explorerClient;
        }

        public void Initialize()
        {
            _client.FullStateRecieved += ClientFullStateRecieved;
        }

        /// <summary>
        /// Unsubscribing stops the client from calling back into a disposed handler; base disposal
        /// runs last.
        /// </summary>
        public override void Dispose()
        {
            _trackedUserPositions.Clear();
            
            _client.FullStateRecieved -= ClientFullStateRecieved;
            base.Dispose();
        }

        public void TeleportUsers(TeleportPatterns pattern, BeaconView beacon, float size)
        {
            // Only an online presenter can teleport; anyone else returns without sending anything.
            if (!(_client.IsOnline) || !(_client.IsPresenter))
            {
                return;
            }
            
            // Using the full local-to-world matrix means the beacon's rotation and scale shape the
            // layout as well as its position.
            var beaconMatrix = beacon.transform.localToWorldMatrix;

            var targetPositionList = new List<BeaconTeleportData>();

            switch (pattern)
            {
                case TeleportPatterns.Line:
                {
                    // The line runs along local X at local Z = size. With t = i/count, t never
                    // reaches 1. For example, 4 users get t = 0, .25, .5, .75, which gives x =
                    // -size, -0.5size, 0 and 0.5size; the end point itself is never used.
                    Vector3 startPosition = new Vector3(-1.0f, 0.0f, 1.0f) * size;
                    Vector3 endPosition = new Vector3(1.0f, 0.0f, 1.0f) * size;

                    for (int i = 0; i < _trackedUserPositions.Count; ++i)
                    {
                        float t = i / (float)(_trackedUserPositions.Count);

                        Vector3 position = Vector3.Lerp(startPosition, endPosition, t);

                        // LookAt is the unnormalized world vector from the target position to the
                        // beacon's position.
                        targetPositionList.Add(new BeaconTeleportData
                        {
                            UserId = _trackedUserPositions.Keys[i],
                            Position = beaconMatrix.MultiplyPoint(position),
                            LookAt = beacon.transform.position - beaconMatrix.MultiplyPoint(position),
                        });
                    }
                    
                    break;
                }
                case TeleportPatterns.Circle:
                {
                    for (int i = 0; i < _trackedUserPositions.Count; ++i)
                    {
                        // Users are spaced evenly around a full circle of radius size, and the
                        // first user sits on local +X. For example, 4 users land at 0°, 90°, 180°
                        // and 270°: (1,0,0), (0,0,1), (-1,0,0) and (0,0,-1), each times size.
                        float angle = i * Mathf.PI * 2f / (_trackedUserPositions.Count);

                        Vector3 position = new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle)) * size;

                        targetPositionList.Add(new BeaconTeleportData
                        {
                            UserId = _trackedUserPositions.Keys[i],
                            Position = beaconMatrix.MultiplyPoint(position),
                            LookAt = beacon.transform.position - beaconMatrix.MultiplyPoint(position),
                        });
                    }
                    
                    break;
                }
                case TeleportPatterns.Arc:
                {
                    for (int i = 0; i < _trackedUserPositions.Count; ++i)
                    {
                        // Adding π and then negating cos and sin cancel out, so this equals angle
                        // iπ/count. The result is a half circle from local +X toward +Z that never
                        // reaches -X. For example, 2 users land at (1,0,0)·size and (0,0,1)·size.
                        float angle = i * Mathf.PI / (_trackedUserPositions.Count) + Mathf.PI;

                        Vector3 position = new Vector3(-Mathf.Cos(angle), 0.0f, -Mathf.Sin(angle)) * size;

                        targetPositionList.Add(new BeaconTeleportData
                        {
                            UserId = _trackedUserPositions.Keys[i],
                            Position = beaconMatrix.MultiplyPoint(position),
                            LookAt = beacon.transform.position - beaconMatrix.MultiplyPoint(position),
                        });
                    }
                    
                    break;
                }
                default:
                {
                    // Any pattern value not handled above throws.
                    throw Assert.CreateException();
                }
            }

            // With no tracked users the loops never divide by the count, and an empty list is
            // still sent.
            _client.ToolGroupTeleport(
                beacon.transform.position,
                _serializationManager.SerializeToBinaryArray(targetPositionList));
        }

        /// <summary>
        /// Connected users other than the presenter are added or updated; all other listed users
        /// are removed, which does nothing if they were not tracked. Users missing from the message
        /// keep whatever entry they already had.
        /// </summary>
        private void ClientFullStateRecieved(FullStateMessage msg)
        {
            
            foreach (var playerState in msg.Players)
            {
                if (playerState.IsConnected && playerState.UserId != _client.Presenter)
                {
                    _trackedUserPositions[playerState.UserId] = playerState.BasePosition;
                }
                else
                {
                    _trackedUserPositions.Remove(playerState.UserId);
                }
            }
        }

        public enum TeleportPatterns
        {
            Circle,
            Arc,
            Line,
        }
    }
}
