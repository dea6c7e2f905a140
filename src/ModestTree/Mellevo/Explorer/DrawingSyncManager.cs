/*
 * Routes drawing-shape additions and clear requests either through the explorer client or straight
 * to local observers, depending on whether the client is connected. Initialize subscribes two
 * command handlers that turn incoming DrawingShapeAdded and DrawingShapesCleared commands into
 * pushes on the two subjects, and Dispose removes those handlers before the base disposal.
 * Consumers listen on ShapeAddedStream and ShapesClearedStream and see the same kind of events
 * whether they came from the client or from a local call.
 */
using System;
using System.IO;
using ModestTree.Util;
using UnityEngine;
using UniRx;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
    public class DrawingSyncManager : DisposableCollectorBase, IInitializable
    {
        //Member Variables
        private readonly SerializationManager _serializationManager;
        private readonly ExplorerClient _explorerClient;
        private readonly Subject<DrawShapeData> _shapeAddedStream = new Subject<DrawShapeData>();
        private readonly Subject<Unit> _shapesClearedStream = new Subject<Unit>();

        public DrawingSyncManager(SerializationManager serializationManager, ExplorerClient explorerClient)
        {
            _serializationManager = serializationManager;
            _explorerClient = explorerClient;
        }

        public void Initialize()
        {
            _explorerClient.SubscribeToCommand(CommandTypes.DrawingShapeAdded, OnClientShapeAdded);
            _explorerClient.SubscribeToCommand(CommandTypes.DrawingShapesCleared, OnClientShapesCleared);
        }

        public override void Dispose()
        {
            _explorerClient.UnsubscribeFromCommand(CommandTypes.DrawingShapeAdded, OnClientShapeAdded);
            _explorerClient.UnsubscribeFromCommand(CommandTypes.DrawingShapesCleared, OnClientShapesCleared);
            base.Dispose();
        }

        //Public Getters
        public IObservableRx<DrawShapeData> ShapeAddedStream => _shapeAddedStream;
        public IObservableRx<Unit> ShapesClearedStream => _shapesClearedStream;
        
        //Publics
        public void ShapeAdd(DrawShapeData shape)
        {
            // When connected, the local stream is not fed here; it is fed only by
            // OnClientShapeAdded when the client delivers a DrawingShapeAdded command.
            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.IssueShapeAddCommand(shape);
            }
            else
            {
                _shapeAddedStream.OnNext(shape);
            }
        }

        public void ShapesClear()
        {
            // Same split as ShapeAdd: a clear made while connected goes out as a command and
            // reaches ShapesClearedStream only through OnClientShapesCleared.
            if (_explorerClient.IsConnected.Value)
            {
                _explorerClient.IssueShapesClearCommand();
            }
            else
            {
                _shapesClearedStream.OnNext();
            }
        }

        private void OnClientShapeAdded(CommandMessage message)
        {
           
            // The command payload is binary-serialized shape data, and the memory stream is
            // disposed once the shape is pushed. If the payload deserializes to another type, the
            // cast throws and CommandComplete is not reached.
            using (var memoryStream = new MemoryStream(message.Bytes))
            {
                //Deserialize data and add to server stream
                DrawShapeData shapeData = (DrawShapeData)_serializationManager.DeserializeFromBinary(memoryStream);
                _shapeAddedStream.OnNext(shapeData);
            }

            _explorerClient.CommandComplete();
        }

        private void OnClientShapesCleared(CommandMessage message)
        {
            _shapesClearedStream.OnNext();
            _explorerClient.CommandComplete();
        }

        //Shape modifiers
        public struct ShapeMoveInfo
        {
            public Guid Id;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }
    }
}
