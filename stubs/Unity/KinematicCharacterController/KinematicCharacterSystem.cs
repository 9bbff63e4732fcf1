// Stand-in for KCC's KinematicCharacterSystem: after each FixedUpdate it steps the enabled movers and motors in KCC's order;
// each frame the transforms of movers and motors are interpolated along their last step, so they move every frame.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KinematicCharacterController
{
    internal static class KinematicCharacterSystem
    {
        private static readonly List<KinematicCharacterMotor> CharacterMotors = new List<KinematicCharacterMotor>();
        private static readonly List<PhysicsMover> PhysicsMovers = new List<PhysicsMover>();

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterHooks()
        {
            Engine.AddHook(Engine.Phase.AfterFixedUpdate, 0, () => Simulate(Time.deltaTime));
            // Before LateUpdate, as KCC does, and at the frame's start too, so Update sees a frame without a step move.
            Engine.AddHook(Engine.Phase.FrameStart, 0, InterpolateNow);
            Engine.AddHook(Engine.Phase.AfterUpdate, 0, InterpolateNow);
            Engine.AddReset(() => { CharacterMotors.Clear(); PhysicsMovers.Clear(); });
        }

        internal static void Register(KinematicCharacterMotor motor) { if (!CharacterMotors.Contains(motor)) CharacterMotors.Add(motor); }
        internal static void Unregister(KinematicCharacterMotor motor) => CharacterMotors.Remove(motor);
        internal static void Register(PhysicsMover mover) { if (!PhysicsMovers.Contains(mover)) PhysicsMovers.Add(mover); }
        internal static void Unregister(PhysicsMover mover) => PhysicsMovers.Remove(mover);

        /// <summary>
        /// Movers take their goals (and velocities); motors probe the ground and ride what they stand on; movers move;
        /// motors solve rotation and velocity and move; transforms are set to the results.
        /// </summary>
        private static void Simulate(float deltaTime)
        {
            var movers = PhysicsMovers.Where(m => m != null && m.isActiveAndEnabled).ToArray();
            var motors = CharacterMotors.Where(m => m != null && m.isActiveAndEnabled).ToArray();
            foreach (var mover in movers) mover.ApplyTransient();
            foreach (var mover in movers) Engine.Guard(() => mover.VelocityUpdate(deltaTime));
            foreach (var motor in motors) Engine.Guard(() => motor.UpdatePhase1(deltaTime));
            foreach (var mover in movers) mover.ApplyTransient();
            foreach (var motor in motors)
            {
                Engine.Guard(() => motor.UpdatePhase2(deltaTime));
                motor.ApplyTransient();
            }
            // As KCC does after a step: the bodies show the step's start, from which the frames interpolate.
            Interpolate(0f);
        }

        private static void InterpolateNow() => Interpolate(Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime));

        private static void Interpolate(float t)
        {
            foreach (var mover in PhysicsMovers)
                if (mover != null && mover.isActiveAndEnabled) mover.Interpolate(t);
            foreach (var motor in CharacterMotors)
                if (motor != null && motor.isActiveAndEnabled) motor.Interpolate(t);
        }
    }
}
