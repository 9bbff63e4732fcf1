/*
 * Spins the object about its own z axis at rotationSpeed degrees per second, with the direction
 * flipped while reverse is set; the setters let other code change either value at runtime.
 */
using UnityEngine;

public class PowerUpRotation : MonoBehaviour
{
    public float rotationSpeed = 99f;
    public bool reverse = false;
    
    private void Update()
    {
        if (reverse)
        {
            transform.Rotate(new Vector3(0, 0, -1) * Time.deltaTime * rotationSpeed);
        }
        else
        {
            transform.Rotate(new Vector3(0, 0, 1) * Time.deltaTime * rotationSpeed);
        }
    }
    
    public void SetRotationSpeed(float speed)
    {
        rotationSpeed = speed;
    }
    
    public void SetReverse(bool reverse)
    {
        this.reverse = reverse;
    }
}
