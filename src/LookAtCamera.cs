using UnityEngine;

public class LookAtCamera : MonoBehaviour
{
    void FixedUpdate()
    {
        // Camera.main must exist with the MainCamera tag, or this throws every physics step.
        Vector3 camPos = Camera.main.transform.position;
        transform.LookAt(camPos);
    }
}
