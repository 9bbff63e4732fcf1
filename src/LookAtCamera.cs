/*
 * Each physics step, turns this object to face the main camera.
 */
using UnityEngine;

public class LookAtCamera : MonoBehaviour
{
    void FixedUpdate()
    {
        transform.LookAt(Camera.main.transform.position);
    }
}
