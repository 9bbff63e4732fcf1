/*
 * Moves a CharacterController from keyboard input each frame, with its own vertical velocity for
 * jumping and gravity. It fills an optional text label with the footstep component's surface,
 * speed and grounded state, plus the current music and ambience keys. With no keyboard the
 * character stands still but still falls. The footstep component is looked up once in Awake;
 * without it, or without a label, no status is written.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TELVOVIO.Audio.Demo
{
    /// <summary>
    /// Tiny demo-only CharacterController walk so you can test adaptive footsteps
    /// across surfaces. WASD/arrows move, Space jumps, Shift runs.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class AudioDemoWalker : MonoBehaviour
    {
        public float walkSpeed = 4f;
        public float runSpeed = 8f;
        public float jumpSpeed = 6f;
        public float gravity = 20f;
        public TMP_Text statusText;

        private CharacterController _cc;
        private Vector3 _vel;
        private CharacterFootsteps _steps;

        private void Awake()
        {
            _cc = GetComponent<CharacterController>();
            _steps = GetComponent<CharacterFootsteps>();
        }

        private void Update()
        {
            float h = 0f, v = 0f;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) h -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) h += 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) v -= 1f;
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) v += 1f;
            }
            bool sprint = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            bool jump = kb != null && kb.spaceKey.wasPressedThisFrame;
            // Normalizing keeps diagonals at full speed only, so W plus D gives (1,0,1) scaled to
            // length 1, not about 1.41.
            var dir = new Vector3(h, 0f, v).normalized;
            float speed = sprint ? runSpeed : walkSpeed;
            var planar = dir * speed;

            if (_cc.isGrounded)
            {
                // A small downward push while grounded keeps the next Move touching the ground so
                // isGrounded stays true; a jump overwrites it.
                _vel.y = -1f;
                if (jump) _vel.y = jumpSpeed;
            }
            else
            {
                // Gravity builds up only in the air: at 60 fps, 20 lowers vertical speed by about
                // 0.33 m/s per frame.
                _vel.y -= gravity * Time.deltaTime;
            }

            _cc.Move((planar + Vector3.up * _vel.y) * Time.deltaTime);

            // face movement direction
            if (planar.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(planar), 12f * Time.deltaTime);

            if (statusText != null && _steps != null)
            {
                statusText.text =
                    $"Surface: <b>{_steps.CurrentSurface}</b>   speed {_steps.HorizontalSpeed:0.0} m/s   {(_steps.Grounded ? "grounded" : "air")}\n" +
                    $"Music: {AudioManager.Instance.CurrentMusic ?? "-"}   Ambience: {AudioManager.Instance.CurrentAmbience ?? "-"}";
            }
        }
    }
}
