// Stand-in for Cinemachine 3's impulse source and definition: impulses are recorded (position, velocity, duration) while they last; no camera is shaken.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    [Serializable]
    public class CinemachineImpulseDefinition
    {
        public enum ImpulseShapes { Custom, Recoil, Bump, Explosion, Rumble }

        public ImpulseShapes ImpulseShape = ImpulseShapes.Bump;
        public float ImpulseDuration = 0.2f;

        /// <summary>An impulse under way: where it started, its velocity, when it started and how long it lasts.</summary>
        internal readonly struct ImpulseEvent
        {
            public readonly Vector3 Position, Velocity;
            public readonly float StartTime, Duration;
            public ImpulseEvent(Vector3 position, Vector3 velocity, float start, float duration)
            { Position = position; Velocity = velocity; StartTime = start; Duration = duration; }
            public bool Expired => Time.time > StartTime + Duration;
        }

        internal static readonly List<ImpulseEvent> Events = new List<ImpulseEvent>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterImpulses() => Engine.AddReset(() => Events.Clear());

        /// <summary>Records the impulse; ones whose time is over are dropped.</summary>
        internal void CreateEvent(Vector3 position, Vector3 velocity)
        {
            Events.RemoveAll(e => e.Expired);
            Events.Add(new ImpulseEvent(position, velocity, Time.time, Mathf.Max(0f, ImpulseDuration)));
        }
    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        public CinemachineImpulseDefinition ImpulseDefinition = new CinemachineImpulseDefinition();

        public void GenerateImpulseAtPositionWithVelocity(Vector3 position, Vector3 velocity) => ImpulseDefinition?.CreateEvent(position, velocity);
        public void GenerateImpulseWithVelocity(Vector3 velocity) => GenerateImpulseAtPositionWithVelocity(transform.position, velocity);
        public void GenerateImpulse(Vector3 velocity) => GenerateImpulseWithVelocity(velocity);
    }
}
