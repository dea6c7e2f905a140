/*
 * Holds one user's networked avatar pose: a base transform with scale, left and right hand
 * transforms with enabled flags, a connection flag, the owning user id and a tick timestamp. Apply
 * copies another state onto this one, Reset returns it to a neutral pose, and the nested
 * serializer writes and reads all twelve fields by name. Apply and Reset both leave UserId
 * untouched, so only construction and deserialization set it.
 */
using System;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class PlayerState
    {
        /// <summary>
        /// Starts at -1 until Reset or deserialization sets it; Reset stores DateTime.UtcNow.Ticks,
        /// counted in 100-nanosecond steps.
        /// </summary>
        public long UpdateTimeUtc = -1;
        public bool IsConnected;

        public string UserId = "";

        /// <summary>
        /// Until Reset runs, the rotations below hold the all-zero default Quaternion rather than
        /// identity, and BaseScale is Vector3.zero.
        /// </summary>
        public Vector3 BasePosition;
        public Quaternion BaseRotation;

        public Vector3 LeftHandPosition;
        public Quaternion LeftHandRotation;

        public Vector3 RightHandPosition;
        public Quaternion RightHandRotation;

        public bool LeftHandEnabled;
        public bool RightHandEnabled;

        public Vector3 BaseScale;

        /// <summary>
        /// Copies every field except UserId from other, so the receiver keeps its own id; other
        /// must not be null, or the first read throws.
        /// </summary>
        public void Apply(PlayerState other)
        {
            UpdateTimeUtc = other.UpdateTimeUtc;
            IsConnected = other.IsConnected;
            BasePosition = other.BasePosition;
            BaseRotation = other.BaseRotation;
            LeftHandPosition = other.LeftHandPosition;
            LeftHandRotation = other.LeftHandRotation;
            RightHandPosition = other.RightHandPosition;
            RightHandRotation = other.RightHandRotation;
            LeftHandEnabled = other.LeftHandEnabled;
            RightHandEnabled = other.RightHandEnabled;
            BaseScale = other.BaseScale;
        }

        /// <summary>
        /// Marks the state disconnected and puts the pose at the origin with identity rotations,
        /// both hands disabled and scale one; the timestamp becomes the current UTC tick count
        /// rather than -1.
        /// </summary>
        public void Reset()
        {
            UpdateTimeUtc = DateTime.UtcNow.Ticks;
            IsConnected = false;
            BasePosition = Vector3.zero;
            BaseRotation = Quaternion.identity;
            LeftHandPosition = Vector3.zero;
            LeftHandRotation = Quaternion.identity;
            RightHandPosition = Vector3.zero;
            RightHandRotation = Quaternion.identity;
            LeftHandEnabled = false;
            RightHandEnabled = false;
            BaseScale = Vector3.one;
        }

        public class Serializer : Serializer<PlayerState>
        {
            public override void SerializeConstructor(PlayerState value, ISerializationWriter writer)
            {
                writer.Write("UpdateTimeUtc", value.UpdateTimeUtc);
                writer.Write("IsConnected", value.IsConnected);
                writer.Write("UserId", value.UserId);
                writer.Write("BasePosition", value.BasePosition);
                writer.Write("BaseRotation", value.BaseRotation);
                writer.Write("LeftHandPosition", value.LeftHandPosition);
                writer.Write("LeftHandRotation", value.LeftHandRotation);
                writer.Write("RightHandPosition", value.RightHandPosition);
                writer.Write("RightHandRotation", value.RightHandRotation);
                writer.Write("LeftHandEnabled", value.LeftHandEnabled);
                writer.Write("RightHandEnabled", value.RightHandEnabled);
                writer.Write("BaseScale", value.BaseScale);
            }

            /// <summary>
            /// Version is ignored; the object initializer overwrites the -1 and empty-string
            /// defaults with whatever was read, so a null UserId written by the sender arrives as
            /// null rather than empty.
            /// </summary>
            public override PlayerState DeserializeConstructor(int version, ISerializationReader reader)
            {
                return new PlayerState
                {
                    UpdateTimeUtc = reader.Read<long>("UpdateTimeUtc"),
                    IsConnected = reader.Read<bool>("IsConnected"),
                    UserId = reader.Read<string>("UserId"),
                    BasePosition = reader.Read<Vector3>("BasePosition"),
                    BaseRotation = reader.Read<Quaternion>("BaseRotation"),
                    LeftHandPosition = reader.Read<Vector3>("LeftHandPosition"),
                    LeftHandRotation = reader.Read<Quaternion>("LeftHandRotation"),
                    RightHandPosition = reader.Read<Vector3>("RightHandPosition"),
                    RightHandRotation = reader.Read<Quaternion>("RightHandRotation"),
                    LeftHandEnabled = reader.Read<bool>("LeftHandEnabled"),
                    RightHandEnabled = reader.Read<bool>("RightHandEnabled"),
                    BaseScale = reader.Read<Vector3>("BaseScale"),
                };
            }
        }
    }
}
