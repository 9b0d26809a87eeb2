using System;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;

namespace PrileNor;

/// <summary>
/// While swimming is on, skip the game's water trigger for the local player over
/// swimmable water, so the game's warp doesn't fire on top of our movement and
/// Swimming takes over instead.
/// </summary>
[HarmonyPatch(typeof(Il2CppScheduleOne.Map.WaterCollider), "OnTriggerEnter")]
static class WaterColliderPatch
{
    /// <summary>
    /// Returning false skips the game's handler; every early true leaves it running.
    /// </summary>
    static bool Prefix(Collider other)
    {
        try
        {
            if (!AtmosphericsMod.Cfg.Swimming.Value || other == null) return true;
            Player lp = Game.LocalPlayer;
            if (lp == null) return true;
            // The trigger may be hit by a child collider, so the Player is looked up among the
            // parents.
            Player p = other.GetComponentInParent<Player>();
            if (p == null || p != lp) return true;                 // only the local player
            // The entering collider's position decides, not the trigger's.
            if (!Ocean.CanSwimAt(other.transform.position)) return true;
            AtmosphericsMod.Verbose("Skipped the game's water warp: swimming instead.");
            return false;
        }
        catch { return true; }
    }
}

/// <summary>PlayerMovement.Teleport can be called legit by doors/vehicles, title screen, etc.
/// Leave the water before the teleport moves the player.</summary>
[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Teleport), new Type[] { typeof(Vector3), typeof(Quaternion), typeof(bool) })]
static class TeleportRotPatch
{
    // A prefix runs before Teleport moves the controller, so swimming ends first.
    static void Prefix() { try { Swimming.OnTeleport(); } catch { } }
}

/// <summary>
/// The same, for the overload without a rotation.
/// </summary>
[HarmonyPatch(typeof(PlayerMovement), nameof(PlayerMovement.Teleport), new Type[] { typeof(Vector3), typeof(bool) })]
static class TeleportPatch
{
    static void Prefix() { try { Swimming.OnTeleport(); } catch { } }
}
