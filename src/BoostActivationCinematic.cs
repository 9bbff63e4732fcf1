using System.Collections;
using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// Sonic-style activation shot. On PlayerController.OnBoostActivation the
/// local player gets a short side-on CinemachineCamera that sits alongside
/// them during the wind-up beat, then blends back to gameplay. It owns only
/// the activation beat - during the sprint the normal vcam has the lens,
/// and a player's own camera is never torn down.
/// </summary>
public class BoostActivationCinematic : MonoBehaviour
{
    [SerializeField] private float cutInBlend = 0.28f;
    [SerializeField] private float returnBlend = 0.55f;
    [SerializeField] private float startDistance = 7.5f;
    [SerializeField] private float endDistance = 6.2f;
    [SerializeField] private float sideAngle = 32f;
    [SerializeField] private float height = 1.9f;
    [SerializeField] private float lookHeight = 0.95f;
    [SerializeField] private float fov = 42f;
    [SerializeField] private float noiseAmplitude = 0.45f;
    [SerializeField] private float noiseFrequency = 0.9f;

    private PlayerController _pc;
    private CinemachineBrain _brain;
    private CinemachineCamera _cam;
    private Coroutine _run;
    private CinemachineBlendDefinition _savedBlend;

    private void Awake()
    {
        _pc = GetComponent<PlayerController>();
    }

    private void Start()
    {
        if (_pc != null) _pc.OnBoostActivation += OnActivation;
    }

    private void OnDestroy()
    {
        if (_pc != null) _pc.OnBoostActivation -= OnActivation;
        Cleanup();
    }

    private void OnActivation(float length)
    {
        if (_pc == null || !_pc.IsLocalOwner) return;
        // A new activation restarts the shot; the old coroutine's camera is removed and the
        // original blend put back before the new run takes over.
        if (_run != null)
        {
            StopCoroutine(_run);
            if (_cam != null) { _brain.DefaultBlend = _savedBlend; Cleanup(); }
        }
        _run = StartCoroutine(Run(length));
    }

    private IEnumerator Run(float length)
    {
        Camera unityCam = Camera.main;
        if (unityCam == null) yield break;

        _brain = unityCam.GetComponent<CinemachineBrain>();
        if (_brain == null) yield break;

        _savedBlend = _brain.DefaultBlend;

        var go = new GameObject("~BoostCam");
        _cam = go.AddComponent<CinemachineCamera>();
        // 500 is meant to outrank the gameplay vcams so the brain blends to this shot.
        _cam.Priority = 500;

        var lens = _cam.Lens;
        lens.FieldOfView = fov;
        _cam.Lens = lens;

        var noise = go.AddComponent<CinemachineBasicMultiChannelPerlin>();
        noise.AmplitudeGain = noiseAmplitude;
        noise.FrequencyGain = noiseFrequency;

        Place(startDistance);

        // Quick eased blend into the shot, slower eased blend back.
        _brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, cutInBlend);

        float t = 0f;
        // Holding until half the return blend before the boost ends means the way back overlaps
        // its close; a very short boost still holds 0.2 s.
        float hold = Mathf.Max(0.2f, length - returnBlend * 0.5f);
        while (t < hold)
        {
            float k = Mathf.SmoothStep(0f, 1f, t / hold);
            Place(Mathf.Lerp(startDistance, endDistance, k));
            t += Time.deltaTime;
            yield return null;
        }

        _brain.DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, returnBlend);
        // Dropping priority instead of destroying lets the brain blend away from a camera that
        // still exists.
        _cam.Priority = -1;
        // The extra 0.05 s gives the blend time to finish before the camera is destroyed and the
        // blend setting is restored.
        yield return new WaitForSeconds(returnBlend + 0.05f);

        _brain.DefaultBlend = _savedBlend;
        Cleanup();
        _run = null;
    }

    private void Place(float dist)
    {
        if (_cam == null) return;
        Vector3 fwd = transform.forward;
        // Rotating forward by 32 degrees puts the camera ahead and off to one side of the player,
        // not straight side-on.
        Vector3 side = Quaternion.AngleAxis(sideAngle, Vector3.up) * fwd;

        Vector3 look = transform.position + Vector3.up * lookHeight;
        Vector3 pos = transform.position + side * dist + Vector3.up * height;

        _cam.transform.position = pos;
        _cam.transform.rotation = Quaternion.LookRotation(look - pos, Vector3.up);
    }

    private void Cleanup()
    {
        if (_cam != null) Destroy(_cam.gameObject);
        _cam = null;
    }
}
