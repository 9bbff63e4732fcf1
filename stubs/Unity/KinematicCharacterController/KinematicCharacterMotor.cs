// Stand-in for KCC's KinematicCharacterMotor: each simulation step it calls its ICharacterController, probes the ground below its capsule,
// rides the PhysicsMover it stands on, and moves by velocity x dt, sliding along and stepping up the colliders' world boxes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController
{
    [RequireComponent(typeof(CapsuleCollider))]
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>The gap kept between the capsule and what it touches.</summary>
        public const float CollisionOffset = 0.01f;
        private const float MinimumGroundProbingDistance = 0.005f;
        private const float GroundProbingBackstepDistance = 0.1f;
        private const float MinVelocityMagnitude = 0.01f;

        public CapsuleCollider Capsule;
        [SerializeField] private float CapsuleRadius = 0.5f;
        [SerializeField] private float CapsuleHeight = 2f;
        [SerializeField] private float CapsuleYOffset = 1f;

        public float GroundDetectionExtraDistance;
        [Range(0f, 89f)] public float MaxStableSlopeAngle = 60f;
        public LayerMask StableGroundLayers = -1;
        public bool DiscreteCollisionEvents;
        public float MaxStepHeight = 0.5f;
        public bool AllowSteppingWithoutStableGrounding;
        public bool InteractiveRigidbodyHandling = true;
        public bool PreserveAttachedRigidbodyMomentum = true;
        public int MaxMovementIterations = 5;
        public bool KillVelocityWhenExceedMaxMovementIterations = true;

        [NonSerialized] public ICharacterController CharacterController;
        [NonSerialized] public CharacterGroundingReport GroundingStatus;
        [NonSerialized] public CharacterTransientGroundingReport LastGroundingStatus;
        [NonSerialized] public Vector3 BaseVelocity;
        /// <summary>When set, the body the character rides instead of the one found under it.</summary>
        [NonSerialized] public Rigidbody AttachedRigidbodyOverride;
        [NonSerialized] public bool LastMovementIterationFoundAnyGround;

        [NonSerialized] private Vector3 _transientPosition, _initialSimulationPosition, _attachedRigidbodyVelocity;
        [NonSerialized] private Quaternion _transientRotation = Quaternion.identity, _initialSimulationRotation = Quaternion.identity;
        [NonSerialized] private Rigidbody _attachedRigidbody;
        [NonSerialized] private bool _solveMovementCollisions = true, _solveGrounding = true;
        [NonSerialized] private bool _mustUnground, _isMovingFromAttachedRigidbody;
        [NonSerialized] private float _mustUngroundTimeCounter;

        public Vector3 TransientPosition => _transientPosition;
        public Quaternion TransientRotation => _transientRotation;
        public Vector3 CharacterUp => _transientRotation * Vector3.up;
        public Vector3 CharacterForward => _transientRotation * Vector3.forward;
        /// <summary>The base velocity plus the velocity of the body being ridden.</summary>
        public Vector3 Velocity => BaseVelocity + _attachedRigidbodyVelocity;
        public Rigidbody AttachedRigidbody => _attachedRigidbody;

        // ── Lifecycle ──

        private void Awake()
        {
            Capsule = GetComponent<CapsuleCollider>();
            CapsuleRadius = Mathf.Clamp(CapsuleRadius, 0f, CapsuleHeight * 0.5f);
            SetCapsuleDimensions(CapsuleRadius, CapsuleHeight, CapsuleYOffset);
            _transientPosition = _initialSimulationPosition = transform.position;
            _transientRotation = _initialSimulationRotation = transform.rotation;
        }

        private void OnEnable() => KinematicCharacterSystem.Register(this);
        private void OnDisable() => KinematicCharacterSystem.Unregister(this);

        // ── Placement ──

        /// <summary>Resizes the capsule (its center at yOffset above the character's origin).</summary>
        public void SetCapsuleDimensions(float radius, float height, float yOffset)
        {
            height = Mathf.Max(height, radius * 2f + 0.01f);
            CapsuleRadius = radius;
            CapsuleHeight = height;
            CapsuleYOffset = yOffset;
            if (Capsule == null) Capsule = GetComponent<CapsuleCollider>();
            if (Capsule == null) return;
            Capsule.direction = 1;
            Capsule.radius = radius;
            Capsule.height = height;
            Capsule.center = new Vector3(0f, yOffset, 0f);
        }

        public void SetPosition(Vector3 position, bool bypassInterpolation = true)
        {
            transform.position = position;
            // bypassInterpolation is ignored because both ends of the interpolated path are reset
            // either way. In KCC, passing false leaves the interpolation start at the old pose.
            _initialSimulationPosition = _transientPosition = position;
        }

        public void SetRotation(Quaternion rotation, bool bypassInterpolation = true)
        {
            transform.rotation = rotation;
            // As in SetPosition, bypassInterpolation has no effect here.
            _initialSimulationRotation = _transientRotation = rotation;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool bypassInterpolation = true)
        {
            SetPosition(position, bypassInterpolation);
            SetRotation(rotation, bypassInterpolation);
        }

        public void SetTransientPosition(Vector3 newPos) => _transientPosition = newPos;

        /// <summary>No ground probing or snapping for <paramref name="time"/> seconds (and at least the next step), so the character can leave the ground.</summary>
        public void ForceUnground(float time = 0.1f)
        {
            _mustUnground = true;
            _mustUngroundTimeCounter = time;
        }

        public bool MustUnground() => _mustUnground || _mustUngroundTimeCounter > 0f;

        /// <summary>Off: the capsule becomes a trigger, so nothing collides with it.</summary>
        public void SetCapsuleCollisionsActivation(bool collisionsActive)
        {
            if (Capsule != null) Capsule.isTrigger = !collisionsActive;
        }

        public void SetMovementCollisionsSolvingActivation(bool movementCollisionsSolvingActive) => _solveMovementCollisions = movementCollisionsSolvingActive;
        public void SetGroundSolvingActivation(bool stabilitySolvingActive) => _solveGrounding = stabilitySolvingActive;

        public bool IsStableOnNormal(Vector3 normal) => Vector3.Angle(CharacterUp, normal) <= MaxStableSlopeAngle;

        public Vector3 GetDirectionTangentToSurface(Vector3 direction, Vector3 surfaceNormal)
            => Vector3.Cross(surfaceNormal, Vector3.Cross(direction, CharacterUp)).normalized;

        /// <summary>The solid colliders (of these layers) that the capsule, grown by <paramref name="inflate"/>, overlaps at that pose.</summary>
        public int CharacterOverlap(Vector3 position, Quaternion rotation, Collider[] overlappedColliders, LayerMask layers, QueryTriggerInteraction triggerInteraction, float inflate = 0f)
        {
            // The query tests the capsule's bounding box rather than the capsule itself. Colliders
            // that touch only the box's corners count here but would not in KCC's capsule overlap.
            // inflate grows the box on every side.
            var box = Capsule.BoundsAt(position, rotation);
            box.Expand(inflate * 2f);
            int n = 0;
            foreach (var c in Physics.Overlapping(box, c => Physics.Accepts(c, layers, triggerInteraction) && IsValidForCollisions(c)))
            {
                if (n >= overlappedColliders.Length) break;
                overlappedColliders[n++] = c;
            }
            return n;
        }

        // ── Simulation ──

        internal void ApplyTransient() => transform.SetPositionAndRotation(_transientPosition, _transientRotation);

        /// <summary>KCC's interpolation: between steps the transform shows the last step's start-to-end path at <paramref name="t"/> (0..1).</summary>
        internal void Interpolate(float t) => transform.SetPositionAndRotation(
            Vector3.Lerp(_initialSimulationPosition, _transientPosition, t), Quaternion.Slerp(_initialSimulationRotation, _transientRotation, t));

        /// <summary>Before movers move: the character's own update begins, MoveCharacter is applied, the ground is probed, and the ridden body carries the character.</summary>
        internal void UpdatePhase1(float deltaTime)
        {
            if (float.IsNaN(BaseVelocity.x) || float.IsNaN(BaseVelocity.y) || float.IsNaN(BaseVelocity.z)) BaseVelocity = Vector3.zero;
            if (float.IsNaN(_attachedRigidbodyVelocity.x) || float.IsNaN(_attachedRigidbodyVelocity.y) || float.IsNaN(_attachedRigidbodyVelocity.z)) _attachedRigidbodyVelocity = Vector3.zero;

            ApplyTransient();
            CharacterController?.BeforeCharacterUpdate(deltaTime);
            _transientPosition = _initialSimulationPosition = transform.position;
            _transientRotation = _initialSimulationRotation = transform.rotation;

            LastGroundingStatus.CopyFrom(GroundingStatus);
            GroundingStatus = new CharacterGroundingReport { GroundNormal = CharacterUp };

            if (_solveMovementCollisions) ResolveOverlap(skipInteractive: true);

            if (_solveGrounding)
            {
                if (MustUnground()) _transientPosition += CharacterUp * (MinimumGroundProbingDistance * 1.5f);
                else
                {
                    float probe = MinimumGroundProbingDistance;
                    if (!LastGroundingStatus.SnappingPrevented && (LastGroundingStatus.IsStableOnGround || LastMovementIterationFoundAnyGround))
                        probe = Mathf.Max(CapsuleRadius, MaxStepHeight) + GroundDetectionExtraDistance;
                    ProbeGround(probe);
                    if (!LastGroundingStatus.IsStableOnGround && GroundingStatus.IsStableOnGround)
                    {
                        // stable landing: the fall stops, the horizontal speed follows the ground
                        BaseVelocity = Vector3.ProjectOnPlane(BaseVelocity, CharacterUp);
                        BaseVelocity = GetDirectionTangentToSurface(BaseVelocity, GroundingStatus.GroundNormal) * BaseVelocity.magnitude;
                    }
                }
            }

            LastMovementIterationFoundAnyGround = false;
            if (_mustUngroundTimeCounter > 0f) _mustUngroundTimeCounter -= deltaTime;
            _mustUnground = false;

            if (_solveGrounding) CharacterController?.PostGroundingUpdate(deltaTime);

            if (InteractiveRigidbodyHandling) RideAttachedRigidbody(deltaTime);
        }

        /// <summary>After movers moved: rotation and velocity from the character controller, then the move.</summary>
        internal void UpdatePhase2(float deltaTime)
        {
            CharacterController?.UpdateRotation(ref _transientRotation, deltaTime);
            _transientRotation = _transientRotation.normalized;

            if (_solveMovementCollisions && InteractiveRigidbodyHandling)
            {
                // the ridden body may have risen into the capsule: stand back on top of it
                if (_attachedRigidbody != null)
                {
                    float up = CapsuleRadius;
                    if (Sweep(_transientPosition + CharacterUp * up, -CharacterUp, up, out var hit)
                        && hit.collider.attachedRigidbody == _attachedRigidbody && IsStableOnNormal(hit.normal))
                        _transientPosition += CharacterUp * (up - hit.distance + CollisionOffset);
                }
                ResolveOverlap(skipInteractive: false);
            }

            CharacterController?.UpdateVelocity(ref BaseVelocity, deltaTime);
            if (BaseVelocity.magnitude < MinVelocityMagnitude) BaseVelocity = Vector3.zero;

            if (BaseVelocity.sqrMagnitude > 0f)
            {
                if (_solveMovementCollisions) InternalCharacterMove(ref BaseVelocity, deltaTime);
                else _transientPosition += BaseVelocity * deltaTime;
            }

            if (DiscreteCollisionEvents && CharacterController != null)
            {
                var box = Capsule.BoundsAt(_transientPosition, _transientRotation);
                box.Expand(CollisionOffset * 4f);
                foreach (var c in Physics.Overlapping(box, IsSolid))
                    CharacterController.OnDiscreteCollisionDetected(c);
            }

            CharacterController?.AfterCharacterUpdate(deltaTime);
        }

        // ── Collisions ──

        private bool IsValidForCollisions(Collider c)
        {
            if (ReferenceEquals(c, Capsule)) return false;
            if (_isMovingFromAttachedRigidbody && _attachedRigidbody != null && c.attachedRigidbody == _attachedRigidbody) return false;
            return CharacterController == null || CharacterController.IsColliderValidForCollisions(c);
        }

        private bool IsSolid(Collider c) => !c.isTrigger && IsValidForCollisions(c);

        private bool IsStableLayer(int layer) => (StableGroundLayers.value & (1 << layer)) != 0;

        /// <summary>The capsule's box swept from <paramref name="position"/>; what it starts inside of is not hit.</summary>
        private bool Sweep(Vector3 position, Vector3 direction, float distance, out RaycastHit hit)
        {
            var box = Capsule.BoundsAt(position, _transientRotation);
            return Physics.CastFirst(box.center, box.extents, direction, distance, IsSolid, out hit);
        }

        private void EvaluateHitStability(Collider hitCollider, Vector3 hitNormal, Vector3 hitPoint, Vector3 atPosition, Quaternion atRotation, ref HitStabilityReport report)
        {
            report.IsStable = _solveGrounding && IsStableLayer(hitCollider.gameObject.layer) && IsStableOnNormal(hitNormal);
            CharacterController?.ProcessHitStabilityReport(hitCollider, hitNormal, hitPoint, atPosition, atRotation, ref report);
        }

        /// <summary>Sweeps down from a little above the feet; stable ground found within the distance snaps the character onto it.</summary>
        private void ProbeGround(float probingDistance)
        {
            probingDistance = Mathf.Max(probingDistance, MinimumGroundProbingDistance);
            var down = -CharacterUp;
            var start = _transientPosition - down * GroundProbingBackstepDistance;
            if (!Sweep(start, down, probingDistance + GroundProbingBackstepDistance, out var hit)) return;

            var at = start + down * hit.distance;
            var report = new HitStabilityReport();
            EvaluateHitStability(hit.collider, hit.normal, hit.point, at, _transientRotation, ref report);
            GroundingStatus.FoundAnyGround = true;
            // All three normals get the same hit normal. KCC computes the inner and outer normals
            // separately at edges and ledges.
            GroundingStatus.GroundNormal = GroundingStatus.InnerGroundNormal = GroundingStatus.OuterGroundNormal = hit.normal;
            GroundingStatus.GroundCollider = hit.collider;
            GroundingStatus.GroundPoint = hit.point;
            // Snapping is never reported as prevented here, so the longer probe in UpdatePhase1
            // depends only on past grounding. KCC can set this flag when its ledge handling
            // refuses to snap.
            GroundingStatus.SnappingPrevented = false;
            if (!report.IsStable) return;
            GroundingStatus.IsStableOnGround = true;
            _transientPosition = start + down * (hit.distance - CollisionOffset);
            CharacterController?.OnGroundHit(hit.collider, hit.normal, hit.point, ref report);
        }

        /// <summary>Pushes the capsule out of one solid box it overlaps, the shortest way (KCC's single decollision pass).</summary>
        private void ResolveOverlap(bool skipInteractive)
        {
            var box = Capsule.BoundsAt(_transientPosition, _transientRotation);
            box.Expand(-0.004f);
            foreach (var c in Physics.Overlapping(box, IsSolid))
            {
                if (skipInteractive && GetInteractiveRigidbody(c) != null) continue;
                var b = c.WorldBounds();
                float best = float.PositiveInfinity;
                var push = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    float plus = b.max[i] - box.min[i], minus = box.max[i] - b.min[i];
                    if (plus < best) { best = plus; push = Vector3.zero; push[i] = 1f; }
                    if (minus < best) { best = minus; push = Vector3.zero; push[i] = -1f; }
                }
                _transientPosition += push * (best + 0.002f + CollisionOffset);
                return;
            }
        }

        /// <summary>
        /// Moves by velocity x dt: stops at each solid box it meets (keeping CollisionOffset), steps up ledges no higher than
        /// MaxStepHeight while grounded, reports the hit, and slides the rest of the move (and the velocity) along it.
        /// </summary>
        private bool InternalCharacterMove(ref Vector3 velocity, float deltaTime)
        {
            if (deltaTime <= 0f) return false;
            var up = CharacterUp;
            var remaining = velocity * deltaTime;
            for (int i = 0; i < MaxMovementIterations; i++)
            {
                if (remaining.sqrMagnitude < 1e-12f) return true;
                float dist = remaining.magnitude;
                var dir = remaining / dist;
                if (!Sweep(_transientPosition, dir, dist + CollisionOffset, out var hit))
                {
                    _transientPosition += remaining;
                    return true;
                }
                float travel = Mathf.Max(0f, hit.distance - CollisionOffset);
                _transientPosition += dir * travel;
                var rest = dir * (dist - travel);

                var report = new HitStabilityReport();
                EvaluateHitStability(hit.collider, hit.normal, hit.point, _transientPosition, _transientRotation, ref report);

                // Only faces whose normal is within about 0.6 degrees of horizontal (a dot with up
                // below 0.01) are tried as steps. KCC's hit evaluation tries step detection on any
                // unstable hit.
                if (!report.IsStable && Mathf.Abs(Vector3.Dot(hit.normal, up)) < 0.01f && TryStepUp(hit.collider, out var raised))
                {
                    _transientPosition = raised;
                    report.ValidStepDetected = true;
                    report.SteppedCollider = hit.collider;
                    CharacterController?.OnMovementHit(hit.collider, hit.normal, hit.point, ref report);
                    remaining = rest;
                    continue;
                }

                CharacterController?.OnMovementHit(hit.collider, hit.normal, hit.point, ref report);
                if (report.IsStable) LastMovementIterationFoundAnyGround = true;
                // Each hit is projected on its own here. KCC also checks the crease between this
                // hit and the previous one, and it can stop the move in a blocking corner. KCC's
                // handling of dynamic bodies the character runs into has no counterpart in this
                // stub.
                HandleVelocityProjection(ref velocity, hit.normal, report.IsStable);
                HandleVelocityProjection(ref rest, hit.normal, report.IsStable);
                remaining = rest;
            }
            if (remaining.sqrMagnitude < 1e-12f) return true;
            if (KillVelocityWhenExceedMaxMovementIterations) velocity = Vector3.zero;
            return false;
        }

        /// <summary>A ledge whose top is at most MaxStepHeight above the feet, with room for the capsule on it.</summary>
        private bool TryStepUp(Collider obstacle, out Vector3 raised)
        {
            raised = _transientPosition;
            if (MaxStepHeight <= 0f) return false;
            if (!(AllowSteppingWithoutStableGrounding || GroundingStatus.IsStableOnGround && !MustUnground())) return false;
            var up = CharacterUp;
            var box = Capsule.BoundsAt(_transientPosition, _transientRotation);
            // KCC finds steps by sweeping down onto the ledge. Here the rise is measured to the
            // top of the obstacle's whole world box, so a slanted or uneven top counts at its
            // highest point.
            var top = obstacle.WorldBounds().max;
            float rise = Vector3.Dot(top - box.min, up);
            if (rise <= 0f || rise > MaxStepHeight) return false;
            var candidate = _transientPosition + up * (rise + CollisionOffset);
            var room = Capsule.BoundsAt(candidate, _transientRotation);
            room.Expand(-0.004f);
            if (Physics.Overlapping(room, IsSolid).Count > 0) return false;
            raised = candidate;
            return true;
        }

        private void HandleVelocityProjection(ref Vector3 velocity, Vector3 normal, bool stableOnHit)
        {
            if (velocity.sqrMagnitude <= 0f) return;
            if (GroundingStatus.IsStableOnGround && !MustUnground())
            {
                if (stableOnHit) velocity = GetDirectionTangentToSurface(velocity, normal) * velocity.magnitude;
                else
                {
                    var right = Vector3.Cross(normal, GroundingStatus.GroundNormal).normalized;
                    var upAlong = Vector3.Cross(right, normal).normalized;
                    if (upAlong.sqrMagnitude > 0f) velocity = GetDirectionTangentToSurface(velocity, upAlong) * velocity.magnitude;
                    velocity = Vector3.ProjectOnPlane(velocity, normal);
                }
            }
            else if (stableOnHit)
            {
                velocity = Vector3.ProjectOnPlane(velocity, CharacterUp);
                velocity = GetDirectionTangentToSurface(velocity, normal) * velocity.magnitude;
            }
            else velocity = Vector3.ProjectOnPlane(velocity, normal);
        }

        // ── Riding movers ──

        /// <summary>A PhysicsMover's body, or a non-kinematic body: what the character can ride.</summary>
        private static Rigidbody GetInteractiveRigidbody(Collider c)
        {
            var rb = c.attachedRigidbody;
            if (rb == null) return null;
            return rb.GetComponent<PhysicsMover>() != null || !rb.isKinematic ? rb : null;
        }

        /// <summary>How a point attached to the body moves this step, and how the body turns.</summary>
        private static void BodyMovement(Rigidbody rb, Vector3 atPosition, float deltaTime, out Vector3 velocity, out Quaternion turn)
        {
            velocity = Vector3.zero;
            turn = Quaternion.identity;
            if (deltaTime <= 0f) return;
            var mover = rb.GetComponent<PhysicsMover>();
            if (mover != null)
            {
                turn = mover.StepRotation;
                var end = mover.TransientPosition + turn * (atPosition - mover.InitialSimulationPosition);
                velocity = (end - atPosition) / deltaTime;
                return;
            }
            var w = rb.angularVelocity;
            velocity = rb.linearVelocity + Vector3.Cross(w, atPosition - rb.position);
            turn = Quaternion.AngleAxis(w.magnitude * deltaTime * Mathf.Rad2Deg, w.sqrMagnitude > 0f ? w.normalized : Vector3.up);
        }

        private void RideAttachedRigidbody(float deltaTime)
        {
            var last = _attachedRigidbody;
            if (AttachedRigidbodyOverride != null) _attachedRigidbody = AttachedRigidbodyOverride;
            else if (GroundingStatus.IsStableOnGround && GroundingStatus.GroundCollider != null) _attachedRigidbody = GetInteractiveRigidbody(GroundingStatus.GroundCollider);
            else _attachedRigidbody = null;

            var velocity = Vector3.zero;
            var turn = Quaternion.identity;
            if (_attachedRigidbody != null) BodyMovement(_attachedRigidbody, _transientPosition, deltaTime, out velocity, out turn);

            // leaving a ridden body keeps its momentum
            if (PreserveAttachedRigidbodyMomentum && last != null && _attachedRigidbody != last)
                BaseVelocity += _attachedRigidbodyVelocity - velocity;

            _attachedRigidbodyVelocity = Vector3.zero;
            if (_attachedRigidbody != null)
            {
                _attachedRigidbodyVelocity = velocity;
                var forward = Vector3.ProjectOnPlane(turn * CharacterForward, CharacterUp);
                if (forward.sqrMagnitude > 1e-8f) _transientRotation = Quaternion.LookRotation(forward.normalized, CharacterUp);
            }

            // landing on a ridden body: its own horizontal speed is not added twice
            if (_attachedRigidbody != null && last == null && GroundingStatus.GroundCollider != null && GroundingStatus.GroundCollider.attachedRigidbody == _attachedRigidbody)
                BaseVelocity -= Vector3.ProjectOnPlane(_attachedRigidbodyVelocity, CharacterUp);

            if (_attachedRigidbodyVelocity.sqrMagnitude > 0f)
            {
                _isMovingFromAttachedRigidbody = true;
                if (_solveMovementCollisions) InternalCharacterMove(ref _attachedRigidbodyVelocity, deltaTime);
                else _transientPosition += _attachedRigidbodyVelocity * deltaTime;
                _isMovingFromAttachedRigidbody = false;
            }
        }
    }
}
