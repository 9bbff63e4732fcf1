/*
 * A trigger on a child of a power-up: a collider tagged Player hands the parent's
 * CustomizablePowerUp to PowerUpManager, then the parent is destroyed.
 */
using UnityEngine;

public class TakeablePowerUp : MonoBehaviour
{
    private CustomizablePowerUp customPowerUp;
    private void Start()
    {
        customPowerUp = transform.parent.gameObject.GetComponent<CustomizablePowerUp>();
    }
    
    private void OnTriggerEnter(Collider collider)
    {
        if (collider.tag == "Player")
        {
            Singleton<PowerUpManager>.Instance.Add(customPowerUp);
            if (customPowerUp.pickUpSound != null)
            {
                // PlayClipAtPoint plays from its own temporary object, so the sound outlives the
                // destroyed parent.
                AudioSource.PlayClipAtPoint(customPowerUp.pickUpSound, transform.position);
            }
            
            Destroy(transform.parent.gameObject);
        }
    }
}
