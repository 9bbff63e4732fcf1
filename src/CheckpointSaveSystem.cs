using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Brings back the gear pickups collected since the last checkpoint when the player respawns at
/// one. Lives beside the player's <see cref="BeaconCheckpoints"/>.
/// </summary>
[RequireComponent(typeof(BeaconCheckpoints))]
public class CheckpointSaveSystem : MonoBehaviour
{
    public static CheckpointSaveSystem Instance { get; private set; }

    private readonly List<GearPickup> _collected = new List<GearPickup>();
    private BeaconCheckpoints _checkpoints;

    private void Awake()
    {
        Instance = this;
        _checkpoints = GetComponent<BeaconCheckpoints>();
    }

    private void OnEnable() => _checkpoints.Respawned += HandleRespawned;
    private void OnDisable() => _checkpoints.Respawned -= HandleRespawned;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void RegisterGearCollected(GearPickup pickup)
    {
        if (!_collected.Contains(pickup)) _collected.Add(pickup);
    }

    private void HandleRespawned(int checkpoint)
    {
        foreach (var pickup in _collected)
            if (pickup != null) pickup.GetRespawnObject().SetActive(true);
        _collected.Clear();
    }
}
