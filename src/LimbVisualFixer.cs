using UnityEngine;

/// <summary>
/// Fixes visibility issues for dynamically attached character limbs (like custom-assigned boots).
/// Ensures double-sided rendering so limbs do not disappear when seen from behind.
/// </summary>
public class LimbVisualFixer : MonoBehaviour
{
    [Header("Limb Renderers")]
    public SkinnedMeshRenderer[] targetRenderers;

    void Awake()
    {
        FixMaterials();
    }

    /// <summary>
    /// Runs in the editor whenever the inspector changes, so edits to the list apply without
    /// entering play mode.
    /// </summary>
    void OnValidate()
    {
        // Enable live-refresh in the Unity Inspector
        FixMaterials();
    }

    [ContextMenu("Force Fix Materials")]
    public void FixMaterials()
    {
        if (targetRenderers == null) return;

        foreach (var smr in targetRenderers)
        {
            if (smr != null && smr.sharedMaterial != null)
            {
                // Force Double-Sided Rendering (Cull Off)
                smr.sharedMaterial.SetFloat("_Cull", 0f); // UnityEngine.Rendering.CullMode.Off
                smr.sharedMaterial.doubleSidedGI = true;
            }
        }
    }
}
