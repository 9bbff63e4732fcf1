using Unity.Cinemachine;
using UnityEngine;

namespace VelvoDor.Customization
{
    /// <summary>
    /// The customizer's camera and player switching. Kept apart from
    /// <see cref="AvatarCustomizerBinder"/> so the model works without any UI and the UI
    /// without any model - yet one place decides "customizing right now?" so the camera
    /// and the controls can never disagree.
    ///
    /// Cameras switch by Cinemachine PRIORITY: the Brain blends to the highest-priority
    /// live camera, so raising one and dropping the other hands the view over.
    /// </summary>
    public class AvatarCustomizerMode : MonoBehaviour
    {
        [Header("Cameras")]
        [SerializeField] CinemachineCamera gameplayCamera;
        [SerializeField] CinemachineCamera customizerCamera;

        [SerializeField] int activePriority = 100;
        [SerializeField] int inactivePriority = 0;

        [Header("Player")]
        [SerializeField] Transform player;

        [SerializeField] MonoBehaviour playerController;

        [SerializeField] Animator playerAnimator;
        [SerializeField] string idleStateName = "";

        [Header("UI")]
        [SerializeField] GameObject customizerUIRoot;

        [SerializeField] GameObject gameplayHUD;

        [Header("Turntable")]
        bool active;
        public bool IsActive => active;

        Quaternion enterRotation;

        [SerializeField] bool enterOnStart;

        void Start()
        {
            // Start in gameplay, whatever the scene had left enabled.
            if (customizerCamera != null) customizerCamera.Priority = inactivePriority;
            if (gameplayCamera != null) gameplayCamera.Priority = activePriority;
            if (customizerUIRoot != null) customizerUIRoot.SetActive(false);

            active = false;

            if (enterOnStart) Enter();
        }

        public void Toggle() => SetActive(!active);
        public void Enter() => SetActive(true);
        public void Exit() => SetActive(false);

        public void SetActive(bool value)
        {
            // All switching is keyed off this one flag, so camera, controls and UI always change
            // together.
            active = value;

            // Priority sets so the Brain blends into the customizer camera, and back.
            if (customizerCamera != null) customizerCamera.Priority = value ? activePriority : inactivePriority;
            if (gameplayCamera != null) gameplayCamera.Priority = value ? inactivePriority : activePriority;

            // Movement off while dressing - a model that jogs away can't be posed.
            if (playerController != null) playerController.enabled = !value;

            if (customizerUIRoot != null) customizerUIRoot.SetActive(value);
            if (gameplayHUD != null) gameplayHUD.SetActive(!value);

            if (value)
            {
                // Remember where the player faced so going back isn't disorienting.
                enterRotation = player != null ? player.rotation : Quaternion.identity;

                // Idle, so the model is still while dressed.
                if (playerAnimator != null && !string.IsNullOrEmpty(idleStateName))
                    playerAnimator.Play(idleStateName);
            }
            else if (player != null)
            {
                // Undoes any turntable spin so gameplay resumes facing the same way as before.
                player.rotation = enterRotation;
            }
        }

        /// <summary>
        /// Turn the model a fixed amount around the world's up axis, only while customizing.
        /// </summary>
        public void Spin(float degrees)
        {
            // Ignored outside the customizer so gameplay facing can't be changed through this.
            if (!active || player == null) return;
            player.Rotate(Vector3.up, degrees, Space.World);
        }
    }
}
