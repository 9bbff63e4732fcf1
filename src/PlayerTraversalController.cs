using UnityEngine;

/// <summary>
/// The player's traversal as the IK helpers and the wall-climb power-up read it. It is the
/// <see cref="PlayerController"/> on the same object seen under these names: its climbable and
/// ledge masks, and its movement state.
/// </summary>
[RequireComponent(typeof(PlayerController))]
public class PlayerTraversalController : MonoBehaviour
{
    public enum TraversalState { Idle, Walking, Running, Crouching, Landing, Climbing, Vaulting }

    /// <summary>How long after touching down the state reads Landing.</summary>
    private const float LandingTime = 0.2f;

    private PlayerController _player;
    private bool _wasGrounded = true;
    private float _landedAt = -1f;

    public LayerMask climbableLayer
    {
        get => _player.ClimbableMask;
        set => _player.ClimbableMask = value;
    }

    public LayerMask vaultableLayer => _player.LedgeMask;

    public TraversalState currentState
    {
        get
        {
            switch (_player.CurrentState)
            {
                case PlayerController.CharacterState.WallClimbing:
                case PlayerController.CharacterState.LedgeHanging:
                    return TraversalState.Climbing;
                case PlayerController.CharacterState.ClimbingOver:
                    return TraversalState.Vaulting;
            }
            // Off the ground the feet have nothing to plant on, as when vaulting.
            if (!_player.IsGrounded) return TraversalState.Vaulting;
            if (Time.time - _landedAt < LandingTime) return TraversalState.Landing;
            var planar = Vector3.ProjectOnPlane(_player.CurrentVelocity, Vector3.up);
            if (planar.sqrMagnitude < 0.01f) return TraversalState.Idle;
            return _player.IsSprinting ? TraversalState.Running : TraversalState.Walking;
        }
    }

    private void Awake() => _player = GetComponent<PlayerController>();

    private void Update()
    {
        bool grounded = _player.IsGrounded;
        if (grounded && !_wasGrounded) _landedAt = Time.time;
        _wasGrounded = grounded;
    }
}
