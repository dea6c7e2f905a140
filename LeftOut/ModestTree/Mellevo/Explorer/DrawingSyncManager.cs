/*
 * Bridges local drawing actions with an ExplorerClient so that shapes appear through one pair of
 * Rx streams whether or not the client is online. When online, ShapeAdd serializes the shape to
 * binary and ShapesClear sends a command, and the results come back through client events that are
 * decoded and pushed into the streams. When offline, both calls push straight into the streams.
 * Initialize must run before client events can reach subscribers, and Dispose detaches those
 * handlers before base disposal.
 */
using System;
using ModestTree;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using Zenject;
using System.IO;

namespace ModestTree.Mellevo.Explorer
{
    public class DrawingSyncManager : DisposableCollectorBase, IInitializable
    {
        public struct ShapeMoveInfo
        {
            public Guid Id;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }

        private readonly SerializationManager _serializationManager;
        private readonly ExplorerClient _client;

        readonly Subject<DrawShapeData> _shapeAddedStream = new Subject<DrawShapeData>();
        readonly Subject<Unit> _shapesClearedStream = new Subject<Unit>();

        public IObservableRx<DrawShapeData> ShapeAddedStream
        {
            get { return _shapeAddedStream; }
        }

        public IObservableRx<Unit> ShapesClearedStream
        {
            get { return _shapesClearedStream; }
        }

        public DrawingSyncManager(SerializationManager serializationManager, ExplorerClient client)
        {
            _serializationManager = serializationManager;
            _client = client;
        }

        public void Initialize()
        {
            _client.DrawShapeAdded += OnClientShapeAdded;
            _client.ShapesCleared += OnClientShapesCleared;
        }

        public override void Dispose()
        {
            _client.DrawShapeAdded -= OnClientShapeAdded;
            _client.ShapesCleared -= OnClientShapesCleared;
            base.Dispose();
        }

        /// <summary>
        /// When online, the shape is not emitted locally here; it reaches ShapeAddedStream only
        /// when the client raises DrawShapeAdded.
        /// </summary>
        public void ShapeAdd(DrawShapeData shape)
        {
            if (_client.IsOnline)
            {
                using (var stream = new MemoryStream())
                {
                    _serializationManager.SerializeToBinary(shape, stream);
                    // Rewinds after writing so the bytes are read from the start; the stream is
                    // disposed as soon as ShapeAddCommand returns.
                    stream.Position = 0;

                    _client.ShapeAddCommand(stream);
                }
            }
            else { _shapeAddedStream.OnNext(shape);}
        }

        public void ShapesClear()
        {
            if (_client.IsOnline)
            {
                _client.ShapesClearCommand();
            }
            else { _shapesClearedStream.OnNext(); }
        }

        private void OnClientShapeAdded(ExCommandMessage message)
        {
            using (var stream = new MemoryStream(message.Bytes))
            {
                // The cast expects the payload to deserialize to a DrawShapeData; any other type
                // makes the cast throw.
                var shape = (DrawShapeData)_serializationManager.DeserializeFromBinary(stream);
                _shapeAddedStream.OnNext(shape);
            }
            
            // Subscribers of ShapeAddedStream run before the client is told the command is
            // complete.
            _client.CommandComplete();
        }

        private void OnClientShapesCleared(ExCommandMessage message)
        {
            _shapesClearedStream.OnNext();
            _client.CommandComplete();
        }
    }
}
