using UnityEngine;

namespace TELVOVIO.Audio
{
    /// <summary>
    /// Drives footsteps from actual ground travel: a surface raycast tells us the
    /// terrain, and accumulated horizontal distance decides when a step lands, so
    /// cadence tracks the character's speed regardless of frame rate or animation.
    /// </summary>
    public class CharacterFootsteps : MonoBehaviour
    {
        [Header("Stride")]
        [SerializeField] private float walkStride = 1.5f;
        [Header("Stride")]
        [SerializeField] private float runStride = 2.3f;
        [Tooltip("Horizontal speed above which a step counts as running")]
        [SerializeField] private float runSpeed = 6.5f;
        [Tooltip("Below this speed no steps play")]
        [SerializeField] private float minSpeed = 0.6f;

        [Header("Ground probe")]
        [SerializeField] private float probeHeight = 0.5f;
        [Header("Ground probe")]
        [SerializeField] private float probeDistance = 1.2f;
        [SerializeField] private LayerMask groundMask = ~0;

        [Header("Options")]
        [SerializeField] private Transform footOrigin;

        [Header("Landing")]
        [SerializeField] private bool playLanding = true;
        [SerializeField] private string landSfx = "land";

        [SerializeField] private bool foldSurfaceIntoSfx;

        private Vector3 _lastPos;
        private float _travel;
        private bool _wasGrounded;
        private float _airTime;
        private SurfaceType _surface;

        public SurfaceType CurrentSurface => _surface;
        public bool Grounded { get; private set; }
        public float HorizontalSpeed { get; private set; }

        private void OnEnable()
        {
            _lastPos = transform.position;
            _travel = 0f;
        }

        private void Update()
        {
            Vector3 origin = (footOrigin != null ? footOrigin.position : transform.position) + Vector3.up * probeHeight;
            Grounded = Physics.Raycast(origin, Vector3.down, out RaycastHit hit, probeDistance,
                                       groundMask, QueryTriggerInteraction.Ignore);

            // The surface is updated only while grounded, so in the air the last ground surface is
            // kept for the landing sound.
            if (Grounded) _surface = SurfaceResolver.Resolve(hit);

            // Measure our own travel rather than reading velocity: it works for
            // any locomotion (root motion, CharacterController, scripted moves).
            // No per-Update allocation — Vector3 is a struct.
            Vector3 delta = transform.position - _lastPos;
            // The last position is updated before any early return, so a skipped frame does not
            // carry its delta into the next one.
            _lastPos = transform.position;
            delta.y = 0f;  // vertical motion is footfall-irrelevant here

            // The small floor on delta time avoids dividing by zero on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            HorizontalSpeed = delta.magnitude / dt;

            // Teleports read as enormous deltas; discard the frame instead of
            // firing a stampede of steps.
            if (HorizontalSpeed > 60f) { _travel = 0f; _wasGrounded = Grounded; return; }

            if (Grounded)
            {
                // Landing thud: on the first grounded frame, and only after real air time.
                if (!_wasGrounded && _airTime > 0.25f && playLanding)
                {
                    // A landing plays only on the first grounded frame after at least 0.25 s in
                    // the air; the extra land SFX plays only after 0.6 s.
                    AudioManager.Instance.PlayFootstep(_surface, transform.position, running: true, volumeScale: 1.2f);
                    if (!string.IsNullOrEmpty(landSfx) && _airTime > 0.6f)
                        AudioManager.Instance.PlaySfx(landSfx, transform.position, 1f);
                }
                _airTime = 0f;

                if (HorizontalSpeed >= minSpeed)
                {
                    bool running = HorizontalSpeed >= runSpeed;
                    // Travel builds up across frames, and the leftover after a step carries over,
                    // so cadence stays true.
                    _travel += delta.magnitude;

                    float stride = running ? runStride : walkStride;
                    // At most one step fires per frame, so a very large delta under the teleport
                    // limit still plays only one.
                    if (_travel >= stride)
                    {
                        _travel -= stride;
                        AudioManager.Instance.PlayFootstep(_surface, transform.position, running);
                    }
                }
                else
                {
                    // Standing still: cap leftover distance so the first step back
                    // doesn't come from a stale partial stride.
                    _travel = Mathf.Min(_travel, walkStride * 0.5f);
                }
            }
            else
            {
                _airTime += dt;
                // Travel is cleared in the air so the first step after landing needs a full
                // stride.
                _travel = 0f;
            }

            _wasGrounded = Grounded;
        }
    }
}
