/*
 * Applies the same sine bob by writing the transform every frame in Update, without a physics
 * mover.
 */
using UnityEngine;

public class FloatingObjects : MonoBehaviour
{
    [SerializeField, Min(0f)] private float floatHeight = 0.25f;
    [SerializeField, Min(0f)] private float floatSpeed = 1f;
    [SerializeField] private bool randomizeStartOffset = true;

    private Vector3 startWorldPosition;
    private float timeOffset;

    private void Awake()
    {
        startWorldPosition = transform.position;
        timeOffset = randomizeStartOffset ? Random.Range(0f, Mathf.PI * 2f) : 0f;
    }

    private void Update()
    {
        float offset = Mathf.Sin(Time.time * floatSpeed + timeOffset) * floatHeight;
        // This overwrites any other position change each frame; call ResetFloatingOrigin to keep a
        // moved object there.
        transform.position = startWorldPosition + (Vector3.up * offset);
    }

    public void ResetFloatingOrigin()
    {
        startWorldPosition = transform.position;
    }
}
