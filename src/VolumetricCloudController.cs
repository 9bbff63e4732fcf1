using UnityEngine;

/// <summary>
/// Feeds the player's position to the volumetric cloud shader.
///
/// The global _CloudPlayerPos vector carries the player's world position in xyz and
/// the fade radius in w, so the cloud opens a hole around the player. A zero vector
/// means no hole.
/// </summary>
[ExecuteAlways]
public class VolumetricCloudController : MonoBehaviour
{
    [Tooltip("Player transform. Auto-found by tag if left empty.")]
    public Transform player;
    [Tooltip("Tag used to find the player.")]
    public string playerTag = "Player";

    [Tooltip("Radius (world units) of the hole the player opens in the cloud. 0 disables it.")]
    public float playerFadeRadius = 14f;

    [Tooltip("Also apply the fade in the Scene view / edit mode.")]
    public bool applyInEditMode = true;

    // Shader property cached by id so nothing allocates per frame.
    private static readonly int PlayerPosId = Shader.PropertyToID("_CloudPlayerPos");

    /// <summary>
    /// Clears the shader global on enable and disable so a stale position from another scene or a
    /// disabled controller never leaves a hole.
    /// </summary>
    private void OnEnable()   { Shader.SetGlobalVector(PlayerPosId, Vector4.zero); }
    private void OnDisable()  { Shader.SetGlobalVector(PlayerPosId, Vector4.zero); }

    private void LateUpdate()
    {
        // ExecuteAlways runs this in edit mode too; the flag lets the Scene view skip the hole.
        if (!Application.isPlaying && !applyInEditMode) return;

        if (player == null && !string.IsNullOrEmpty(playerTag))
        {
            // The tag search runs every frame while no player is found, so a missing tagged object
            // costs a scene search each frame.
            GameObject p = GameObject.FindGameObjectWithTag(playerTag);
            if (p != null) player = p.transform;
        }

        if (player == null || playerFadeRadius <= 0f)
        {
            Shader.SetGlobalVector(PlayerPosId, Vector4.zero);   // radius 0 puts no hole in the cloud
            return;
        }

        Vector3 p2 = player.position;
        // xyz is the world position and w the radius, matching the layout the shader reads from
        // _CloudPlayerPos.
        Shader.SetGlobalVector(PlayerPosId, new Vector4(p2.x, p2.y, p2.z, playerFadeRadius));
    }

    // Draws the unit cube of this transform and the fade sphere around the player.
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.4f, 0.8f, 1f, 0.6f);
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.DrawWireCube(Vector3.zero, Vector3.one);

        if (player != null && playerFadeRadius > 0f)
        {
            // Reset to world space because the matrix set above would scale and rotate the sphere
            // with this transform.
            Gizmos.matrix = Matrix4x4.identity;
            Gizmos.color = new Color(1f, 0.7f, 0.2f, 0.8f);
            Gizmos.DrawWireSphere(player.position, playerFadeRadius);
        }
    }
}
