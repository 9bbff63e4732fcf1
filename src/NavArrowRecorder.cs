using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Records the route the player actually walks, as grounded points with position, facing
/// and time, and keeps it in a JSON file between sessions.
/// </summary>
public class NavArrowRecorder : MonoBehaviour
{
    [Tooltip("Metres of travel between recorded points.")]
    public float spacing = 4f;

    [Tooltip("Seconds of travel thrown away when the player respawns after a fall.")]
    public float rewindOnFallSeconds = 6f;

    [Header("Recording")]
    [Tooltip("Tick in Play mode to record. Untick to pause.")]
    public bool record;

    [Tooltip("Project-relative path the recording is written to.")]
    public string recordFile = "Assets/_Game/NavRoute.json";

    [Header("Build")]
    [Tooltip("The NavArrow prefab to instantiate at each point.")]
    public GameObject arrowPrefab;

    [Tooltip("Container the built arrows go under. Falls back to the director's arrowRoot.")]
    public Transform buildRoot;

    [Tooltip("Lift built arrows this far above the recorded ground point.")]
    public float lift = 0.05f;

    public const string BuiltPrefix = "NavArrow_Rec_";

    [Serializable]
    public class Point
    {
        public Vector3 pos;
        public float yaw;
        public float time;
    }

    [Serializable]
    public class Recording
    {
        public List<Point> points = new List<Point>();
    }

    private Recording _rec = new Recording();
    private PlayerController _pc;

    private void OnEnable()
    {
        if (!Application.isPlaying) return;
        Load();
        _checkpoints = FindAnyObjectByType<BeaconCheckpoints>();
        if (_checkpoints != null) _checkpoints.Respawned += OnRespawned;
    }

    private void OnDisable()
    {
        if (!Application.isPlaying) return;
        if (_checkpoints != null) _checkpoints.Respawned -= OnRespawned;
        Save();
    }

    private BeaconCheckpoints _checkpoints;
    private int _lastSavedCount;
    private int _sessionStart;

    private void Update()
    {
        if (!Application.isPlaying || !record) return;
        if (_pc == null)
        {
            // PlayerController.Local is a static, not a component on the player, so asking a
            // component for it returns null forever and recording silently does nothing.
            _pc = PlayerController.Local;
            if (_pc == null) return;
        }

        // Record only what the player actually stood on.
        if (!_pc.IsGrounded) return;

        // Never record a point standing on a moving part. The place the player jumps from is
        // the surround beside it, never the platform.
        var motor = _pc.Motor;
        var gc = motor != null ? motor.GroundingStatus.GroundCollider : null;
        // Any collider parented under a PhysicsMover counts as a moving part.
        if (gc != null && gc.GetComponentInParent<KinematicCharacterController.PhysicsMover>() != null) return;

        var p = _pc.transform.position;
        float min = spacing * spacing;

        // Skip a spot that is already close to any recorded point.
        for (int i = 0; i < _rec.points.Count; i++)
            if ((_rec.points[i].pos - p).sqrMagnitude < min * 0.6f * 0.6f) return;

        // Wait until the player has moved a full spacing from the last point.
        if (_rec.points.Count > 0 && (_rec.points[_rec.points.Count - 1].pos - p).sqrMagnitude < min) return;

        _rec.points.Add(new Point { pos = p, yaw = _pc.transform.eulerAngles.y, time = Time.time });

        // Autosave. Without this, a crash or a force-quit loses everything since enable.
        if (_rec.points.Count - _lastSavedCount >= 10) Save();
    }

    private void OnRespawned(int _)
    {
        float cutoff = Time.time - rewindOnFallSeconds;
        int removed = 0;
        // Points loaded from an earlier session are never removed, because their times come from a
        // different Time.time clock.
        for (int i = _rec.points.Count - 1; i >= _sessionStart; i--)
            if (_rec.points[i].time > cutoff) { _rec.points.RemoveAt(i); removed++; }
        if (removed > 0)
            Debug.Log($"[NavRecorder] respawn - discarded {removed} points from the last {rewindOnFallSeconds}s");
    }

    private void Load()
    {
        // A missing file starts an empty recording with the save counter at zero.
        if (!File.Exists(recordFile)) { _rec = new Recording(); _sessionStart = 0; return; }
        // A file that parses to null falls back to an empty recording.
        _rec = JsonUtility.FromJson<Recording>(File.ReadAllText(recordFile)) ?? new Recording();
        _lastSavedCount = _rec.points.Count;
        _sessionStart = _rec.points.Count;
        Debug.Log($"[NavRecorder] loaded {_rec.points.Count} points, recording continues from there");
    }

    private void Save()
    {
        string dir = Path.GetDirectoryName(recordFile);
        // This creates the target folder on the first save. A bare filename has no directory part
        // and is written to the working directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(recordFile, JsonUtility.ToJson(_rec, true));
        _lastSavedCount = _rec.points.Count;
    }
}
