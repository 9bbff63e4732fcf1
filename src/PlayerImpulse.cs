/*
 * Resolves a collider to the PlayerController on it or on a parent, then reads that player's
 * velocity or forwards an impulse to it. Each method returns false and does nothing for null or
 * non-player colliders.
 */
using Mirror;
using UnityEngine;

public static class PlayerImpulse
{
    public static bool TryGet(Collider collider, out PlayerController player)
    {
        player = collider != null ? collider.GetComponentInParent<PlayerController>() : null;
        return player != null;
    }

    public static bool IsPlayer(Collider collider)
    {
        return TryGet(collider, out _);
    }

    public static bool TryGetVelocity(Collider collider, out Vector3 velocity)
    {
        if (TryGet(collider, out PlayerController player))
        {
            velocity = player.CurrentVelocity;
            return true;
        }

        velocity = Vector3.zero;
        return false;
    }

    public static bool AddImpulse(Collider collider, Vector3 impulse, bool unground = true)
    {
        if (!TryGet(collider, out PlayerController player))
        {
            return false;
        }

        // unground is passed on unchanged; its effect is decided inside PlayerController.
        player.AddImpulse(impulse, unground);
        return true;
    }
}
