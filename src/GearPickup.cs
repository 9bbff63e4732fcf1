using UnityEngine;

/// <summary>
/// Item that grants a climbing gear, designed to respawn after level reloads.
/// </summary>
public class GearPickup : MonoBehaviour
{
    public enum GearType { GlueGloves, DoubleJump, Dash, InvisibleCloak, StaminaJuice }

    [Header("Settings")]
    public GearType gearToGrant;
    
    [Header("Audio")]
    public AudioClip pickupSound;

    public float rotationSpeed = 90f;
    public float floatAmplitude = 0.25f;
    public float floatSpeed = 2f;
    private Vector3 startPos;

    /// <summary>
    /// Guards against a second trigger in the same frame granting the gear twice before the object
    /// is disabled.
    /// </summary>
    private bool _collected = false;

    private void Start()
    {
        startPos = transform.position;
    }

    /// <summary>
    /// Called by CheckpointSaveSystem to ensure this object can be reset.
    /// </summary>
    public GameObject GetRespawnObject()
    {
        return this.gameObject;
    }

    private void OnEnable()
    {
        // Re-enabling the object makes it collectable again, which is what lets a checkpoint reset
        // bring it back.
        _collected = false;
    }

    private void Update()
    {
        // Visual flair
        transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime);
        // The bob is measured from the position recorded in Start, so moving the pickup at runtime
        // is undone on the Y axis.
        float newY = startPos.y + Mathf.Sin(Time.time * floatSpeed) * floatAmplitude;
        transform.position = new Vector3(transform.position.x, newY, transform.position.z);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_collected) return;

        if (other.CompareTag("Player"))
        {
            _collected = true;
            GrantToSystem();

            if (pickupSound != null)
            {
                // PlayClipAtPoint uses its own temporary source, so the sound keeps playing after
                // this object is disabled.
                AudioSource.PlayClipAtPoint(pickupSound, transform.position);
            }

            // Register with checkpoint system for deterministic respawn
            CheckpointSaveSystem.Instance?.RegisterGearCollected(this);

            // Disable instead of destroy so it can respawn on level reload
            gameObject.SetActive(false);
        }
    }

    private void GrantToSystem()
    {
        if (ClimbingGearSystem.Instance == null) return;

        switch (gearToGrant)
        {
            // These strings are the keys GrantGear receives; renaming an enum value does not
            // change them.
            case GearType.GlueGloves: ClimbingGearSystem.Instance.GrantGear("GlueGloves"); break;
            case GearType.DoubleJump: ClimbingGearSystem.Instance.GrantGear("DoubleJump"); break;
            case GearType.Dash: ClimbingGearSystem.Instance.GrantGear("Dash"); break;
            case GearType.InvisibleCloak: ClimbingGearSystem.Instance.GrantGear("InvisibleCloak"); break;
            case GearType.StaminaJuice: ClimbingGearSystem.Instance.GrantGear("StaminaJuice"); break;
        }

        // The gem is only added when the gear system exists, since the early return above skips
        // it.
        CanvasGameHUDController.Instance?.AddGem(1);
    }
}
