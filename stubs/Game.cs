// Stand-in for the game's own types (Il2CppScheduleOne.*) and for the Stylized Water 2 asset
// (Il2CppStylizedWater2): the singletons, the player's movement and camera, the clock, the
// day/night controller, the water trigger, input, settings and notifications, with the plain
// behaviour the host's small world needs. The three methods the mod patches are real methods
// the game calls, kept from inlining so that Harmony's patches take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Il2CppScheduleOne
{
    /// <summary>The keys the host holds; a key counts as pressed on the first frame it is held.</summary>
    public static class GameInput
    {
        public enum ButtonCode { Jump, Crouch, Sprint }

        private static HashSet<string> s_held = new HashSet<string>(), s_prev = new HashSet<string>();

        internal static void BeginFrame(IEnumerable<string> held)
        {
            s_prev = s_held;
            s_held = new HashSet<string>(held);
        }

        public static bool IsTyping => s_held.Contains("typing");

        public static Vector2 MotionAxis => new Vector2(
            (s_held.Contains("right") ? 1f : 0f) - (s_held.Contains("left") ? 1f : 0f),
            (s_held.Contains("forward") ? 1f : 0f) - (s_held.Contains("back") ? 1f : 0f));

        public static bool GetButton(ButtonCode b) => s_held.Contains(b.ToString().ToLowerInvariant());

        public static bool GetButtonDown(ButtonCode b) => GetButton(b) && !s_prev.Contains(b.ToString().ToLowerInvariant());
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : UnityEngine.Object
    {
        private static T s_instance;
        public static bool InstanceExists => Instance != null;
        public static T Instance => s_instance != null ? s_instance : s_instance = FindObjectOfType<T>();
    }

    public class PlayerSingleton<T> : Singleton<T> where T : UnityEngine.Object { }

    public class NetworkSingleton<T> : Singleton<T> where T : UnityEngine.Object { }

    public enum EGraphicsQuality { Low, Medium, High, Ultra }

    public sealed class GraphicsSettings
    {
        public EGraphicsQuality GraphicsQuality = EGraphicsQuality.High;
    }

    public sealed class Settings : Singleton<Settings>
    {
        public GraphicsSettings GraphicsSettings = new GraphicsSettings();
    }
}

namespace Il2CppScheduleOne.GameTime
{
    public sealed class TimeManager : DevUtilities.NetworkSingleton<TimeManager>
    {
        /// <summary>The clock as HHMM.</summary>
        public int CurrentTime = 1200;
    }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class NotificationsManager : DevUtilities.Singleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true) =>
            Console.WriteLine($"[notification] {title} - {subtitle} (icon {(icon != null ? $"{icon.texture.width}x{icon.texture.height}" : "none")})");
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour
    {
        public static Player Local { get; internal set; }
        public bool IsRagdolled;
    }

    public sealed class PlayerCamera : DevUtilities.PlayerSingleton<PlayerCamera>
    {
        public Camera Camera;
        /// <summary>The view the host's look command sets, in degrees.</summary>
        public float Yaw, Pitch;

        /// <summary>Turns the body by the yaw and the camera by the pitch.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            transform.parent.rotation = Quaternion.Euler(0f, Yaw, 0f);
            transform.localRotation = Quaternion.Euler(Pitch, 0f, 0f);
        }
    }

    public sealed class PlayerMovement : DevUtilities.PlayerSingleton<PlayerMovement>
    {
        public const float WalkSpeed = 3f, SprintMultiplier = 1.5f, JumpVelocity = 5f, Gravity = 9.81f;

        public CharacterController Controller;
        public LayerMask GroundDetectionMask;
        public float movementY;
        public float residualVelocityTimeRemaining;
        public bool CanMove = true;
        public bool IsOnLadder;
        public MonoBehaviour CurrentVehicle;
        private Vector3 _residual;
        private float _residualTime;

        public void SetResidualVelocity(Vector3 dir, float speed, float time)
        {
            _residual = dir.normalized * speed;
            _residualTime = residualVelocityTimeRemaining = time;
        }

        /// <summary>Walks by the input relative to the body's facing, with gravity, jumping and the
        /// residual push fading out.</summary>
        public void Update()
        {
            float dt = Time.deltaTime;
            Vector2 axis = CanMove && !GameInput.IsTyping ? GameInput.MotionAxis : Vector2.zero;
            float speed = WalkSpeed * (GameInput.GetButton(GameInput.ButtonCode.Sprint) ? SprintMultiplier : 1f);
            Vector3 move = Vector3.ClampMagnitude(transform.forward * axis.y + transform.right * axis.x, 1f) * speed;
            if (residualVelocityTimeRemaining > 0f)
            {
                move += _residual * (residualVelocityTimeRemaining / _residualTime);
                residualVelocityTimeRemaining -= dt;
            }
            if (Controller.isGrounded)
            {
                if (movementY < 0f) movementY = -0.5f;
                if (CanMove && GameInput.GetButtonDown(GameInput.ButtonCode.Jump)) movementY = JumpVelocity;
            }
            movementY -= Gravity * dt;
            Controller.Move(new Vector3(move.x, movementY, move.z) * dt);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Teleport(Vector3 position, bool compensateForCollider = true) => Place(position);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Teleport(Vector3 position, Quaternion rotation, bool compensateForCollider = true)
        {
            Place(position);
            transform.rotation = rotation;
        }

        private void Place(Vector3 position)
        {
            Controller.enabled = false;
            transform.position = position;
            Controller.enabled = true;
            movementY = 0f;
            residualVelocityTimeRemaining = 0f;
        }
    }
}

namespace Il2CppScheduleOne.Map
{
    /// <summary>The game's sea trigger: the local player entering it is warped back to land.</summary>
    public sealed class WaterCollider : MonoBehaviour
    {
        public Vector3 RespawnPoint;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            var p = other.GetComponentInParent<PlayerScripts.Player>();
            if (p == null || p != PlayerScripts.Player.Local) return;
            PlayerScripts.PlayerMovement.Instance.Teleport(RespawnPoint, true);
        }
    }
}

namespace Il2CppScheduleOne.Weather
{
    public sealed class DayNightPhaseTimes
    {
        public float SunRiseHour = 6f, SunSetHour = 20f;
    }

    /// <summary>Reads the clock and turns the sun and moon a step each whole hour.</summary>
    public sealed class DayNightController : MonoBehaviour
    {
        public Light _sunLight, _moonLight, _ambientLight;
        public MeshRenderer _skyRenderer;
        public float _timeInHours;
        public DayNightPhaseTimes _dayNightPhaseTimes = new DayNightPhaseTimes();
        private int _step = -1;

        public void Update()
        {
            int t = GameTime.TimeManager.Instance.CurrentTime;
            _timeInHours = t / 100 + t % 100 / 60f;
            int step = (int)_timeInHours;
            if (step == _step) return;
            _step = step;
            float rise = _dayNightPhaseTimes.SunRiseHour, set = _dayNightPhaseTimes.SunSetHour;
            // 0 degrees at sunrise in the east (+x), 180 at sunset; the moon stands opposite.
            float a = (step - rise) / (set - rise) * 180f;
            _sunLight.transform.rotation = Quaternion.Euler(a, -90f, 0f);
            if (_moonLight != null) _moonLight.transform.rotation = Quaternion.Euler(a + 180f, -90f, 0f);
        }
    }
}

namespace Il2CppStylizedWater2
{
    public sealed class WaterObject : MonoBehaviour
    {
        public static List<WaterObject> Instances = new List<WaterObject>();
        public MeshRenderer meshRenderer;
        public WaterObject() { Instances.Add(this); }
    }

    public sealed class WaterGrid : MonoBehaviour { }

    public sealed class StylizedWaterRenderFeature : ScriptableRendererFeature
    {
        public sealed class ScreenSpaceReflectionSettings { public bool enable; }
        public ScreenSpaceReflectionSettings screenSpaceReflectionSettings = new ScreenSpaceReflectionSettings();
    }
}
