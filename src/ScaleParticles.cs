/*
 * Each frame, even in edit mode, sizes the particles by the magnitude of the world scale.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ScaleParticles : MonoBehaviour
{
    void Update()
    {
        var main = GetComponent<ParticleSystem>().main;
        main.startSizeMultiplier = transform.lossyScale.magnitude;
    }
}
