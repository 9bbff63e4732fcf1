/*
 * Each frame, mirrors the ClimbingGearSystem singleton's gear flags onto five HUD icons, and makes
 * each icon a button that calls that system's matching Use method. Start wires the click handlers
 * once; each lambda reads ClimbingGearSystem.Instance only when clicked. Update then shows or
 * hides each icon, sets its scale and sets its alpha.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Manages the UI visibility of climbing gear slots on the bottom RHS.
/// Toggles icons based on ClimbingGearSystem availability and handles click input.
/// </summary>
public class GearHUDManager : MonoBehaviour
{
    [Header("Gear UI Slots (Icons)")]
    public GameObject glueGlovesIcon;
    public GameObject doubleJumpIcon;
    public GameObject dashIcon;
    public GameObject cloakIcon;
    public GameObject staminaJuiceIcon;

    [Header("Visual Settings")]
    public float activePulseAmount = 0.1f;
    public float pulseSpeed = 4f;

    private void Start()
    {
        // Setup Button Listeners
        SetupButton(glueGlovesIcon, () => ClimbingGearSystem.Instance.UseGlueGloves());
        SetupButton(doubleJumpIcon, () => ClimbingGearSystem.Instance.UseDoubleJumpShoes());
        SetupButton(dashIcon, () => ClimbingGearSystem.Instance.UseDash());
        SetupButton(cloakIcon, () => ClimbingGearSystem.Instance.UseInvisibleCloak());
        SetupButton(staminaJuiceIcon, () => ClimbingGearSystem.Instance.UseStaminaJuice());
    }

    private void SetupButton(GameObject icon, UnityEngine.Events.UnityAction action)
    {
        if (icon == null) return;
        
        Button b = icon.GetComponent<Button>();
        // A Button is added when the icon lacks one, so an icon with no Button still gets its
        // click handler.
        if (b == null) b = icon.AddComponent<Button>();
        
        b.onClick.AddListener(action);
    }

    private void Update()
    {
        // With no gear system instance, icons keep their last visibility and colour.
        if (ClimbingGearSystem.Instance == null) return;

        // Update visibility and states
        UpdateSlot(glueGlovesIcon, ClimbingGearSystem.Instance.hasGlueGloves, false, true); // Glue always usable
        // Double jump dims to 0.25 alpha once doubleJumpUsesLeft reaches 0; the other slots pass
        // their ownership flag, so a visible icon stays at 0.8.
        UpdateSlot(doubleJumpIcon, ClimbingGearSystem.Instance.hasDoubleJumpShoes, false, ClimbingGearSystem.Instance.doubleJumpUsesLeft > 0);
        UpdateSlot(dashIcon, ClimbingGearSystem.Instance.hasDash, false, ClimbingGearSystem.Instance.hasDash);
        UpdateSlot(cloakIcon, ClimbingGearSystem.Instance.hasInvisibleCloak, false, ClimbingGearSystem.Instance.hasInvisibleCloak);
        UpdateSlot(staminaJuiceIcon, ClimbingGearSystem.Instance.hasStaminaJuice, false, ClimbingGearSystem.Instance.hasStaminaJuice);
    }

    private void UpdateSlot(GameObject icon, bool hasGear, bool isActive, bool isUsable)
    {
        if (icon == null) return;

        // Visibility
        if (icon.activeSelf != hasGear)
        {
            icon.SetActive(hasGear);
        }

        if (hasGear)
        {
            // Visual Cues
            float pulse = isActive ? activePulseAmount : 0f;
            // Every caller passes isActive false, so pulse is 0 and s is exactly 1; with isActive
            // true and the defaults 0.1 and 4, s would swing between 0.9 and 1.1 about every 1.57
            // seconds.
            float s = 1f + Mathf.Sin(Time.time * pulseSpeed) * pulse;
            icon.transform.localScale = new Vector3(s, s, 1f);

            // Color/Alpha
            var img = icon.GetComponent<Image>();
            if (img != null)
            {
                if (isActive)
                {
                    img.color = Color.white; // Full Highlight
                }
                else if (isUsable)
                {
                    img.color = new Color(1, 1, 1, 0.8f);
                }
                else
                {
                    img.color = new Color(1, 1, 1, 0.25f); // Dimmed when empty
                }
            }
        }
    }
}
