using System;
using UnityEngine;
using Il2CppScheduleOne.PlayerScripts;

namespace PrileNor;

/// <summary>
/// Take a plunge in the pool. When the player walks into deep standing water we hand
/// their CharacterController over to a small swimming state machine: free movement on
/// the surface and below it (you can dip under and look around), a gentle pull back if
/// you head out too far, and a climb-out onto the bank. The game's own water trigger
/// is skipped over swimmable water while swimming is on (WaterColliderPatch) so it
/// can't fire on top of this.
/// </summary>
static class Swimming
{
    /// <summary>How deep the water has to get (below our feet) before we take over.</summary>
    const float EnterDepth = 1.25f;
    /// <summary>Shallower than this (and with ground close below) we stand up again.</summary>
    const float StandDepth = 0.95f;
    /// <summary>We swim with our head a little above the surface.</summary>
    const float HeadAbove = 0.30f;

    /// <summary>
    /// Seconds the climb onto the bank takes; Climb advances its 0..1 progress by dt / ClimbTime.
    /// </summary>
    const float ClimbTime = 0.55f;

    public static bool Active { get; private set; }

    // Velocities used while swimming.
    static Vector3 s_vel;
    /// <summary>
    /// Velocity comes from the position change between ticks. On the first tick after a reset there
    /// is no previous position, so it counts as zero.
    /// </summary>
    static Vector3 s_prevPos;
    static bool s_hasPrev;
    /// <summary>Where we entered; the "don't swim out too far" distance is measured from it.</summary>
    static Vector3 s_entry;
    /// <summary>
    /// The far-out notice fires once per trip past the limit and re-arms only once back inside 80%
    /// of it.
    /// </summary>
    static bool s_warnedFar;
    /// <summary>
    /// Reset leaves this set, so the controls tip shows once per run.
    /// </summary>
    static bool s_tipShown;

    static bool s_climbing;
    static float s_climbT;
    static Vector3 s_climbFrom, s_climbTo;

    public static void Reset()
    {
        if (Active)
        {
            try { End(Game.Movement, keepMomentum: false); }
            catch { }
        }
        // These flags are cleared even if End threw.
        Active = false; s_climbing = false; s_hasPrev = false; s_warnedFar = false;
    }

    /// <summary>Called from Update: decide whether to start, keep or stop swimming.</summary>
    public static void Tick()
    {
        PlayerMovement pm = Game.Movement;
        if (pm == null || !Ocean.Ready || !AtmosphericsMod.Cfg.Swimming.Value)
        {
            if (Active) End(pm, keepMomentum: false);
            return;
        }
        CharacterController cc = pm.Controller;
        if (cc == null) return;

        // A zero deltaTime, as when paused, would divide by zero in the velocity below.
        float dt = Mathf.Max(Time.deltaTime, 1e-4f);
        Vector3 pos = cc.transform.position;
        Vector3 velocity = s_hasPrev ? (pos - s_prevPos) / dt : Vector3.zero;
        // This is updated while not swimming as well, so Begin gets the speed of the last walking
        // frame.
        s_prevPos = pos; s_hasPrev = true;

        Vector3 feet = Feet(cc);
        float surface = Ocean.SurfaceHeight(feet.x, feet.z);
        float depth = surface - feet.y;   // > 0: feet are under water

        if (!Active)
        {
            // A disabled PlayerMovement means something else owns the player, so don't take over.
            if (Blocked(pm, cc) || !pm.enabled) return;
            if (depth > EnterDepth && Ocean.CanSwimAt(feet) && OpenWater(cc, feet, surface))
                Begin(pm, velocity, feet);
            return;
        }

        if (Blocked(pm, cc)) { End(pm, keepMomentum: false); return; }
        // Climbing skips the depth checks, because the climb lifts the feet out of the water on
        // purpose.
        if (s_climbing) { Climb(pm, cc, dt); return; }

        // Standing again: water shallow under us (or gone, e.g. you walked off the pool).
        if (depth < StandDepth && GroundBelow(feet, within: 0.4f))
        {
            // Entering needs more than 1.25 m but standing needs less than 0.95 m, so a depth near
            // one threshold can't toggle swimming every frame.
            End(pm, keepMomentum: false);
            return;
        }
        // Feet clear of the water: hand control back and keep the momentum.
        if (depth < -0.25f)
        {
            End(pm, keepMomentum: true);
            return;
        }
        // Leaving the swimmable area hands control back the same way as rising clear of the water.
        if (!Ocean.CanSwimAt(feet)) { End(pm, keepMomentum: true); return; }

        Swim(pm, cc, dt, surface);
    }

    // ---------------------------------------------------------- start/stop

    static Vector3 Feet(CharacterController cc)
    {
        float scale = cc.transform.lossyScale.y;
        // This is the bottom of the capsule in world space: height 2 at scale 1 puts the feet 1 m
        // below the centre.
        return cc.transform.TransformPoint(cc.center) - Vector3.up * (cc.height * scale * 0.5f);
    }

    /// <summary>
    /// Any exception while checking counts as not blocked.
    /// </summary>
    static bool Blocked(PlayerMovement pm, CharacterController cc)
    {
        try
        {
            if (!cc.enabled) return true;
            if (pm.CurrentVehicle != null || pm.IsOnLadder) return true;
            Player lp = Game.LocalPlayer;
            if (lp != null && lp.IsRagdolled) return true;
        }
        catch { }
        return false;
    }

    /// <summary>Nothing solid between a point above the water and just below the (wavy) surface -
    /// i.e. it really is open water here, not a pit whose "surface" came from the fallback.</summary>
    static bool OpenWater(CharacterController cc, Vector3 feet, float surface)
    {
        Vector3 from = new Vector3(feet.x, surface + 0.6f, feet.z);
        // The ray runs from 0.6 m above the surface to 5 cm above the feet: surface 10 and feet
        // 8.5 give a start at 10.6 and a length of 2.05.
        float dist = from.y - feet.y - 0.05f;
        // With the feet 0.55 m or more above the surface there is nothing to test, and it counts
        // as open.
        if (dist <= 0f) return true;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<RaycastHit> hits =
            Physics.RaycastAll(from, Vector3.down, dist, GroundMask, QueryTriggerInteraction.Ignore);
        if (hits == null) return true;
        Transform root = cc.transform.root;
        foreach (RaycastHit h in hits)
        {
            if (h.collider == null) continue;
            if (h.collider.transform.IsChildOf(root)) continue; // ourselves (if we ever start off-CC)
            return false;
        }
        return true;
    }

    /// <summary>
    /// The ray starts HeadAbove above the feet, so it reaches exactly `within` below them.
    /// </summary>
    static bool GroundBelow(Vector3 feet, float within)
    {
        return Physics.Raycast(feet + Vector3.up * HeadAbove, Vector3.down,
                               within + HeadAbove, GroundMask, QueryTriggerInteraction.Ignore);
    }

    static void Begin(PlayerMovement pm, Vector3 velocity, Vector3 feet)
    {
        Active = true; s_climbing = false;
        // Keep a slice of the player's approach speed so walking in feels continuous.
        s_vel = new Vector3(velocity.x * 0.6f, Mathf.Max(velocity.y * 0.25f, -4f), velocity.z * 0.6f);
        s_entry = feet; s_warnedFar = false;
        // Cleared so none of the game's pending fall or push carries on once it is re-enabled.
        pm.movementY = 0f;
        pm.residualVelocityTimeRemaining = 0f;
        pm.enabled = false;      // we drive the CharacterController directly from here on
        AtmosphericsMod.Verbose($"Swimming (entered at {velocity.magnitude:0.0} m/s).");
        if (!s_tipShown)
        {
            s_tipShown = true;
            Game.Notify("Swimming", "Jump: swim up / climb out. Crouch: dive. Sprint: swim faster.", 6f);
        }
    }

    static void End(PlayerMovement pm, bool keepMomentum)
    {
        // Cleared first, so swimming is off even if the hand-back below throws.
        Active = false; s_climbing = false;
        if (pm == null) return;
        try
        {
            CharacterController cc = pm.Controller;
            bool ccOk = cc != null && cc.enabled;
            if (ccOk) pm.enabled = true;   // hand control back (only when the CC is actually there)
            // Only upward speed is kept, so leaving the water never starts with a downward shove.
            pm.movementY = keepMomentum ? Mathf.Max(0f, s_vel.y) : 0f;
            Vector3 horiz = new Vector3(s_vel.x, 0f, s_vel.z);
            // Horizontal speeds of 1 m/s or less are dropped on exit.
            if (keepMomentum && horiz.magnitude > 1f)
                pm.SetResidualVelocity(horiz.normalized, horiz.magnitude, 0.35f);
        }
        catch (Exception e) { AtmosphericsMod.Verbose("Leaving the water failed: " + e.Message); }
        AtmosphericsMod.Verbose("Stopped swimming.");
    }

    /// <summary>
    /// PlayerMovement.Teleport (doors, vehicles, bed, title screen, ...) rewrites
    /// controller.position while PlayerMovement.Update is skipped. Our swim loop owns
    /// the CharacterController while active, so leave water first and let the game's
    /// own safety checks/collision rules decide where normal movement resumes.
    /// </summary>
    internal static void OnTeleport()
    {
        if (Active) End(Game.Movement, keepMomentum: false);
        // The jump is no movement, so the next tick starts the velocity afresh.
        s_hasPrev = false;
    }

    // ---------------------------------------------------------------- swim

    /// <summary>Layers that count as ground for the swim raycasts (terrain, buildings, the bank we climb onto).</summary>
    public static int GroundMask = Physics.DefaultRaycastLayers;

    static void Swim(PlayerMovement pm, CharacterController cc, float dt, float surfaceAtFeet)
    {
        AtmoConfig cfg = AtmosphericsMod.Cfg;
        Transform cam = Game.Camera;
        if (cam == null) cam = cc.transform;

        // There is no swim input while typing or when the game blocks movement, so the player
        // drifts up.
        bool wantsMove = pm.CanMove && !Il2CppScheduleOne.GameInput.IsTyping;
        Vector2 axis = wantsMove ? Il2CppScheduleOne.GameInput.MotionAxis : Vector2.zero;
        bool upHeld = wantsMove && Il2CppScheduleOne.GameInput.GetButton(Il2CppScheduleOne.GameInput.ButtonCode.Jump);
        bool jumpPressed = wantsMove && Il2CppScheduleOne.GameInput.GetButtonDown(Il2CppScheduleOne.GameInput.ButtonCode.Jump);
        bool downHeld = wantsMove && Il2CppScheduleOne.GameInput.GetButton(Il2CppScheduleOne.GameInput.ButtonCode.Crouch);
        bool fast = wantsMove && Il2CppScheduleOne.GameInput.GetButton(Il2CppScheduleOne.GameInput.ButtonCode.Sprint);

        Vector3 camPos = cam.position;
        float camSurface = Ocean.SurfaceHeight(camPos.x, camPos.z);
        // This is also true above the water, where camSurface - camPos.y is negative.
        bool nearSurface = camSurface - camPos.y < 0.5f;

        Vector3 fwd = cam.forward;
        Vector3 flatFwd = Vector3.ProjectOnPlane(fwd, Vector3.up);
        // Looking straight up or down leaves no horizontal forward, so the body's forward is used.
        flatFwd = flatFwd.sqrMagnitude > 1e-4f ? flatFwd.normalized : cc.transform.forward;
        Vector3 right = Vector3.Cross(Vector3.up, flatFwd); // screen "right" on the water

        // --- climb onto the bank if we're at the surface and heading for shallow ground
        if (nearSurface && jumpPressed && TryStartClimb(cc, flatFwd, camSurface)) return;

        // --- desired velocity
        float speed = Mathf.Max(0.5f, cfg.SwimSpeed.Value) * (fast ? 1.5f : 1f);
        // Underwater, or looking down steeper than about 33°, moves follow the full view
        // direction; otherwise they stay on the water plane.
        bool followView = !nearSurface || fwd.y < -0.55f;
        // Diagonal input is clamped to length 1 before scaling, so it is no faster. SwimSpeed 3
        // while sprinting gives 4.5 m/s.
        Vector3 want = Vector3.ClampMagnitude((followView ? fwd : flatFwd) * axis.y + right * axis.x, 1f) * speed;
        if (upHeld)        want.y = nearSurface ? 0f : speed * 0.8f;   // Space: up to the surface, then stay
        else if (downHeld) want.y = -speed * 0.8f;                     // Ctrl: dive
        float targetHead = camSurface + HeadAbove;                     // own head tracks the surface
        // At the surface and not diving along the view: hold the head at the waterline; Jump gives a hop.
        if (nearSurface && !downHeld && !(followView && axis.y > 0.1f))
        {
            // A spring toward the waterline: 0.2 m low gives 0.8 m/s up, capped at 3 m/s either
            // way.
            want.y = Mathf.Clamp((targetHead - camPos.y) * 4f, -3f, 3f);
            // The hop writes velocity directly, bypassing the smoothing below.
            if (jumpPressed) s_vel.y = 4.2f;
        }
        else if (!upHeld && !downHeld && axis.sqrMagnitude < 0.01f)
            want.y = 0.6f;                                             // idle: drift up to the surface
        // Don't sink into the sand.
        float floorY = camSurface - Mathf.Max(2f, cfg.MaxDiveDepth.Value);
        // Below the floor, only downward intent is cut back, replaced by an upward push of twice
        // the overshoot.
        if (camPos.y < floorY && want.y < 0f) want.y = Mathf.Max(want.y, (floorY - camPos.y) * 2f);

        // --- don't swim off too far: pull back toward where we got in
        Vector3 outward = Vector3.ProjectOnPlane(cc.transform.position - s_entry, Vector3.up);
        // The limit is never less than 30 m.
        float maxDist = Mathf.Max(30f, cfg.MaxSwimDistance.Value);
        if (outward.magnitude > maxDist)
        {
            Vector3 pull = -outward.normalized;
            float over = outward.magnitude - maxDist;
            // Speed 3 and 10 m over gives min(4.2, 3.5) = 3.5 m/s back toward the entry.
            want += pull * Mathf.Min(speed * 1.4f, 1.5f + over * 0.2f);
            if (!s_warnedFar) { s_warnedFar = true; Game.Notify("Strong current", "You can't swim any further out.", 4f); }
        }
        else if (outward.magnitude < maxDist * 0.8f) s_warnedFar = false;

        // --- move
        float vyPrev = s_vel.y;
        // Frame-rate independent easing with a time constant of about 0.31 s, roughly 5% per frame
        // at 60 fps.
        s_vel = Vector3.Lerp(s_vel, want, 1f - Mathf.Exp(-dt * 3.2f));
        // A hop at the surface falls back under gravity instead of easing toward the target.
        if (vyPrev > 2f && nearSurface) s_vel.y = vyPrev - 12f * dt;
        // Move still collides, so walls and the bottom stop the swimmer.
        cc.Move(s_vel * dt);
    }

    /// <summary>If we're at the surface with shallow ground ahead, plant the player on top of
    /// it (brief lerp over the bank, own collider off for the move so nothing shoves them).</summary>
    static bool TryStartClimb(CharacterController cc, Vector3 fwd, float surface)
    {
        float scale = cc.transform.lossyScale.y;
        float height = cc.height * scale, radius = cc.radius * scale;
        Vector3 feet = Feet(cc);

        // Is there ground (terrain or a building) right in front of us?
        // A horizontal ray 0.2 m above the water, reaching 0.9 m past the capsule edge.
        if (!Physics.Raycast(new Vector3(feet.x, surface + 0.2f, feet.z), fwd,
                             out RaycastHit ahead, radius + 0.9f, GroundMask, QueryTriggerInteraction.Ignore))
            return false;

        // Surface height on top of the bank a little further along.
        Vector3 probe = ahead.point + fwd * (radius + 0.25f) + Vector3.up * 2.6f;
        // This overrides the height from the line above: the probe always starts 2.6 m above the
        // water, so the 3.2 m ray finds ground down to 0.6 m below the surface.
        probe.y = surface + 2.6f;
        if (!Physics.Raycast(probe, Vector3.down, out RaycastHit top, 3.2f, GroundMask, QueryTriggerInteraction.Ignore))
            return false;

        float climb = top.point.y - surface;
        // The bank top must be 0.1-2.3 m above the water and no steeper than about 53°.
        if (climb < 0.1f || climb > 2.3f || top.normal.y < 0.6f) return false; // a steep wall: keep swimming

        // Room to stand up there?
        Vector3 bottom = top.point + Vector3.up * (radius + 0.05f);
        Vector3 tip = top.point + Vector3.up * (height - radius);
        // The test capsule's lowest point sits 0.05 m plus a tenth of the radius above the bank,
        // so the bank itself doesn't count as blocking.
        if (Physics.CheckCapsule(bottom, tip, radius * 0.9f, GroundMask, QueryTriggerInteraction.Ignore))
            return false;

        s_climbing = true; s_climbT = 0f;
        s_climbFrom = cc.transform.position;
        // Plant the feet on top of the bank; at t=1 the capsule sits normally on top of it.
        Vector3 offset = cc.transform.position - feet;
        // Keeps the transform-to-feet offset, so the feet land 3 cm above the hit point.
        s_climbTo = top.point + Vector3.up * 0.03f + offset;
        s_vel = Vector3.zero;
        return true;
    }

    static void Climb(PlayerMovement pm, CharacterController cc, float dt)
    {
        s_climbT += dt / ClimbTime;
        float t = Mathf.Clamp01(s_climbT);
        // The rise is complete by t = 0.625 (1 / 1.6).
        float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t * 1.6f));   // raise quickly
        // Horizontal travel starts only at t = 0.35, so the player rises before stepping over the
        // edge.
        float move = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.35f) / 0.65f)); // step onto the bank
        Vector3 p = new Vector3(
            Mathf.Lerp(s_climbFrom.x, s_climbTo.x, move),
            Mathf.Lerp(s_climbFrom.y, s_climbTo.y, rise),
            Mathf.Lerp(s_climbFrom.z, s_climbTo.z, move));
        // The controller gets back whatever enabled state it had rather than being forced on.
        bool was = cc.enabled;
        cc.enabled = false;            // don't let the controller collide itself up the slope
        cc.transform.position = p;
        cc.enabled = was;

        if (t >= 1f)
        {
            s_vel = Vector3.zero;
            End(pm, keepMomentum: false);
        }
    }
}
