using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// Points a virtual camera at the LOCAL player, waiting until that player exists.
/// Attach to the same GameObject as a CinemachineCamera.
/// </summary>
[RequireComponent(typeof(CinemachineCamera))]
public class LocalPlayerCameraBinder : MonoBehaviour
{
    [Tooltip("Optional. Defaults to the CinemachineCamera on this GameObject.")]
    [SerializeField] private CinemachineCamera cinemachineCamera;

    private void Awake()
    {
        if (cinemachineCamera == null)
            cinemachineCamera = GetComponent<CinemachineCamera>();
    }

    private void Update()
    {
        var local = PlayerController.Local;

        // Follow is later set to playerCamLookTransform, not local.transform, so this early return
        // only matches when those are the same object; otherwise the targets are reassigned every
        // frame.
        if (local != null && cinemachineCamera.Follow == local.transform) return;

        if (local != null)
        {
            cinemachineCamera.Follow = local.playerCamLookTransform;
            cinemachineCamera.LookAt = local.playerCamLookTransform;
            return;
        }

        // Between rounds the player is gone; stop following it.
        if (cinemachineCamera.Follow != null)
        {
            cinemachineCamera.Follow = null;
            cinemachineCamera.LookAt = null;
        }
    }
}
