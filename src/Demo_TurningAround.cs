/*
 * Spins its object every frame at per-axis speeds in degrees per second, all scaled by
 * globalSpeed.
 */
using UnityEngine;

public class Demo_TurningAround : MonoBehaviour
{
    public float rotSpeed_X;
    public float rotSpeed_Y;
    public float rotSpeed_Z;
    public float globalSpeed = 1;

    // Update is called once per frame
    void Update()
    {
        transform.Rotate(new Vector3(rotSpeed_X, rotSpeed_Y, rotSpeed_Z) * globalSpeed * Time.deltaTime);
    }
}
