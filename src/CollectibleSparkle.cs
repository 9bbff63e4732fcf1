/*
 * Builds and configures a looping sparkle particle system in code, then lets Burst hand it off.
 * Awake creates the child object and sets every module once; Burst detaches it, emits a pulse,
 * stops further emission and schedules destruction. Burst depends on Awake having run and returns
 * early when _ps is null.
 */
using UnityEngine;

/// <summary>
/// Tiny floating sparkle that drifts up around a collectible. The particle
/// system lives on its own child object, which <see cref="Burst"/> detaches
/// so the last particles can finish after the collectible is gone.
/// </summary>
[DisallowMultipleComponent]
public class CollectibleSparkle : MonoBehaviour
{
    [SerializeField, Min(0)] private float radius = 0.45f;
    [SerializeField, Min(0)] private float rate = 6f;
    [SerializeField] private Color colourA = new Color(1f, 0.96f, 0.72f);
    [SerializeField] private Color colourB = new Color(0.85f, 0.95f, 1f);
    [SerializeField] private float heightOffset = 0.15f;
    [SerializeField] private Material sparkleMaterial;

    private ParticleSystem _ps;

    private void Awake()
    {
        var go = new GameObject("~Sparkle");
        // Parenting without keeping world position lets heightOffset below act as a plain local
        // lift above the collectible's pivot.
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(0f, heightOffset, 0f);

        _ps = go.AddComponent<ParticleSystem>();
        var main = _ps.main;
        main.loop = true;
        main.playOnAwake = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
        main.startColor = new ParticleSystem.MinMaxGradient(colourA, colourB);
        main.maxParticles = 16;
        // World space leaves particles where they were emitted instead of dragging them along as
        // the collectible moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // A small negative gravity makes particles float slowly upward.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.04f);

        var emission = _ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate);

        var shape = _ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = radius;
        shape.radiusThickness = 0.5f;

        var colOrg = _ps.colorOverLifetime;
        colOrg.enabled = true;
        var grad = new Gradient();
        // Alpha fades in over the first 30% of each particle's life, holds until 60% and fades out
        // by the end; the colour keys stay white so startColor alone sets the hue.
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.3f),
                new GradientAlphaKey(1f, 0.6f),
                new GradientAlphaKey(0f, 1f),
            });
        colOrg.color = grad;

        var sizeOverLifetime = _ps.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        // The size multiplier eases from 0.3 at birth up to full size at death.
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 0.3f, 1f, 1f));

        var rot = _ps.rotationOverLifetime;
        rot.enabled = true;
        // Each particle gets a random spin rate in the -1.5 to 1.5 range so the sparkles do not
        // all turn alike.
        rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);

        var r = go.GetComponent<ParticleSystemRenderer>();
        r.material = sparkleMaterial;
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    /// <summary>
    /// Pop a quick burst, then stop the trickle and let the detached sparkle
    /// fade out and destroy itself.
    /// </summary>
    public void Burst(int count = 18)
    {
        if (_ps == null) return;
        // Unparenting while keeping world position lets the sparkle stay where it is even if the
        // collectible is destroyed right after this call.
        _ps.transform.SetParent(null, true);
        _ps.Emit(count);
        var main = _ps.main;
        main.loop = false;
        // StopEmitting halts new particles but lets the live ones, including the burst, finish;
        // the 1.5 s destroy delay outlasts the longest 1.1 s start lifetime.
        _ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
        Destroy(_ps.gameObject, 1.5f);
    }
}
