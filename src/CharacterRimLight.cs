using UnityEngine;

/// <summary>
/// A light that always wraps the character from behind and slightly above, following the
/// camera on the horizontal plane only.
///
/// The rim is set relative to the camera rather than the character's transform, so it traces
/// the edge of the body whatever direction the character is turned.
///
/// Follows the yaw only and never pitch, so the light's direction on the floor plane comes from
/// the camera while the height is run by <see cref="elevation"/> alone.
///
/// Assigns rotation rather than parenting.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(Light))]
public class CharacterRimLight : MonoBehaviour
{
    [Tooltip("How far above the horizon the rim comes from, in degrees.")]
    [SerializeField, Range(0f, 80f)] private float elevation = 32f;
    [Tooltip("Sideways offset so the rim wraps one shoulder rather than sitting dead behind.")]
    [SerializeField, Range(-90f, 90f)] private float sideAngle = 25f;
    [SerializeField] private float followSmoothing = 8f;

    private Light _light;
    private Quaternion _target;

    private void OnEnable()
    {
        _light = GetComponent<Light>();
        // Directional so the rim runs all the way around instead of being cut off by a cone.
        // No shadows from the rim.
        _light.type = LightType.Directional;
        _light.shadows = LightShadows.None;
        // Limited to the character mesh layer, so the rest of the scene is not lit by it.
        int layer = LayerMask.NameToLayer("CharacterMesh");
        // NameToLayer returns -1 for an unknown layer, leaving the mask as it was.
        if (layer >= 0)
            _light.cullingMask = 1 << layer;
    }

    private void LateUpdate()
    {
        Camera camera = Camera.main;
        // Without a main camera the light keeps its last rotation.
        if (camera == null)
            return;

        // World horizon only: the camera's backward direction flattened onto the floor plane.
        Vector3 back = -camera.transform.forward;
        back.y = 0f;
        // Looking straight up or down flattens the forward vector to near zero, so the camera's up
        // vector, which lies close to the horizon then, gives the heading instead.
        if (back.sqrMagnitude < 0.001f)
            back = -camera.transform.up;
        back.Normalize();

        // Order matters: heading first, then the sideways yaw, then the pitch about the already
        // turned axis, so elevation stays measured from the horizon.
        _target = Quaternion.LookRotation(back, Vector3.up) * Quaternion.Euler(0f, sideAngle, 0f)
            * Quaternion.Euler(elevation, 0f, 0f);
        // Eased in play mode only; in the editor the light snaps straight to its target.
        transform.rotation = Application.isPlaying
            ? Quaternion.Slerp(transform.rotation, _target, 1f - Mathf.Exp(-followSmoothing * Time.deltaTime))
            : _target;
    }
}
