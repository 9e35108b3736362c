/*
 * Adds a free-flying camera that a hotkey toggles while the game is in its main state, leaving the
 * player's body frozen in place. The plugin binds its settings, applies Harmony patches and
 * attaches the controller to a persistent object. Each frame the controller polls the hotkey,
 * checks the cached player is still valid, pins the body and aim, and turns input into a fly
 * position, yaw and pitch that LateUpdate writes to the detached main camera. While the mode is
 * on, patches skip the avatar visuals' and CameraAim's Update and redirect the local camera's
 * override transform to the frozen aim. Exit reparents the camera and restores animator speed,
 * visibility and aim.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using HarmonyLib;

namespace SoulFly
{
    internal class SoulFlyController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static patch helpers read the controller's cached references through
        /// it.
        /// </summary>
        internal static SoulFlyController Instance;
        /// <summary>
        /// Read by the Harmony prefixes. Enter sets it only after every reference is captured, and
        /// Exit clears it first.
        /// </summary>
        internal static bool SoulActive;

        /// <summary>
        /// Reflection handles into private game members; any of them may be null, and each use
        /// checks for that and skips the step.
        /// </summary>
        private static readonly FieldInfo FieldAnimator =
            AccessTools.Field(typeof(PlayerAvatarVisuals), "animator");
        private static readonly MethodInfo MethodApplyLocalVisibility =
            AccessTools.Method(typeof(PlayerAvatarVisuals), "ApplyLocalVisibility",
                new Type[] { typeof(UnityEngine.Rendering.ShadowCastingMode) });
        private static readonly FieldInfo FieldDeadSet =
            AccessTools.Field(typeof(PlayerAvatar), "deadSet");
        private static readonly FieldInfo FieldSpectating =
            AccessTools.Field(typeof(PlayerAvatar), "spectating");

        private PlayerController playerController;
        private PlayerAvatar playerAvatar;
        private PlayerAvatarVisuals visuals;
        private PlayerLocalCamera localCamera;
        private Camera mainCamera;
        private Transform cameraParent;
        private Transform aimTransform;
        private Animator animator;
        private float animatorSpeed = 1f;
        /// <summary>
        /// Guards RestoreVisuals so it never writes back a speed that was not read during this
        /// session.
        /// </summary>
        private bool animatorSpeedCaptured;
        /// <summary>
        /// World-space camera pose in degrees; pitch is kept within [-89, 89] and yaw is unbounded.
        /// </summary>
        private Vector3 flyPosition;
        private float flyYaw;
        private float flyPitch;
        /// <summary>
        /// Captured on Enter, re-applied every frame by HoldPlayer, and used again by RestoreAim on
        /// Exit.
        /// </summary>
        private Quaternion frozenBodyRotation = Quaternion.identity;
        private Quaternion frozenAimRotation = Quaternion.identity;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// The toggle is handled before the SoulActive check, so the frame that enters already
        /// holds the player. HoldPlayer runs even when text input blocks look and movement, so the
        /// body stays pinned while a chat box is open.
        /// </summary>
        private void Update()
        {
            if (GameDirector.instance == null) return;

            bool canToggle = CanToggle();
            if (canToggle && SoulFlyHotkey.HotkeyDown())
            {
                if (SoulActive) Exit();
                else Enter();
            }

            if (!SoulActive) return;

            if (!Validate())
            {
                SoulFlyPlugin.Debug("玩家状态已失效，结束灵魂出窍。");
                Exit();
                return;
            }

            HoldPlayer();

            if (canToggle && SemiFunc.NoTextInputsActive())
            {
                UpdateLook();
                UpdateMovement();
            }
        }

        /// <summary>
        /// Runs after the frame's Update calls, so this pose overrides anything else that moved the
        /// camera this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!SoulActive || mainCamera == null) return;
            mainCamera.transform.SetPositionAndRotation(flyPosition,
                Quaternion.Euler(flyPitch, flyYaw, 0f));
        }

        private bool CanToggle()
        {
            if (GameDirector.instance == null) return false;
            if (GameDirector.instance.DisableInput) return false;
            if (!SemiFunc.NoTextInputsActive()) return false;
            return GameDirector.instance.currentState == GameDirector.gameState.Main;
        }

        /// <summary>
        /// All references and the fly pose are captured from the current camera before SoulActive
        /// is set, so the view does not jump on entry. Any failed lookup returns before state
        /// changes.
        /// </summary>
        private void Enter()
        {
            PlayerController pc = PlayerController.instance;
            if (pc == null || pc.playerAvatarScript == null)
            {
                SoulFlyPlugin.Debug("找不到玩家，无法进入灵魂出窍。");
                return;
            }

            Camera cam = GameDirector.instance != null ? GameDirector.instance.MainCamera : null;
            if (cam == null)
            {
                SoulFlyPlugin.Warn("找不到主相机，无法进入灵魂出窍。");
                return;
            }

            PlayerAvatar avatar = pc.playerAvatarScript;
            if (IsDead(avatar))
            {
                SoulFlyPlugin.Debug("角色已死亡或正在观战，无法进入灵魂出窍。");
                return;
            }

            playerController = pc;
            playerAvatar = avatar;
            visuals = avatar.playerAvatarVisuals;
            localCamera = avatar.localCamera;
            mainCamera = cam;
            cameraParent = cam.transform.parent;
            // Without a CameraAim, the camera's parent serves as the aim transform.
            aimTransform = CameraAim.Instance != null
                ? CameraAim.Instance.transform
                : cameraParent;

            flyPosition = cam.transform.position;
            Vector3 euler = cam.transform.eulerAngles;
            flyYaw = euler.y;
            flyPitch = NormalizePitch(euler.x);

            frozenBodyRotation = avatar.transform.rotation;
            frozenAimRotation = aimTransform != null ? aimTransform.localRotation : Quaternion.identity;

            SoulActive = true;

            // worldPositionStays is true, so the camera keeps its exact world pose after
            // detaching.
            cam.transform.SetParent(null, true);
            FreezeVisuals();

            SoulFlyPlugin.LogInfo("进入灵魂出窍。");
        }

        /// <summary>
        /// The early return makes repeated calls harmless. cameraParent, aimTransform and the
        /// frozen rotations are not cleared here, and the next Enter overwrites them.
        /// </summary>
        private void Exit()
        {
            if (!SoulActive) return;

            SoulActive = false;
            RestoreCamera();
            RestoreVisuals();
            RestoreAim();
            playerController = null;
            playerAvatar = null;
            visuals = null;
            localCamera = null;
            animator = null;
            animatorSpeedCaptured = false;
            mainCamera = null;
            SoulFlyPlugin.LogInfo("退出灵魂出窍。");
        }

        internal void ForceExit()
        {
            if (SoulActive) Exit();
        }

        /// <summary>
        /// Reparents with worldPositionStays false and zeroes the local offsets, snapping the
        /// camera back onto the parent's origin. It falls back to the aim transform if the original
        /// parent is gone.
        /// </summary>
        private void RestoreCamera()
        {
            if (mainCamera == null) return;
            Transform parent = cameraParent != null ? cameraParent : aimTransform;
            if (parent == null) return;
            mainCamera.transform.SetParent(parent, false);
            mainCamera.transform.localPosition = Vector3.zero;
            mainCamera.transform.localRotation = Quaternion.identity;
        }

        private void RestoreAim()
        {
            if (CameraAim.Instance != null)
                CameraAim.Instance.SetPlayerAim(frozenAimRotation, true);
        }

        /// <summary>
        /// Setting the animator speed to 0 holds the current pose. The mesh is activated and
        /// switched to ShadowCastingMode.On so the body renders for the detached camera, and
        /// RestoreVisuals sets it back to ShadowsOnly.
        /// </summary>
        private void FreezeVisuals()
        {
            if (visuals == null) return;

            if (FieldAnimator != null)
                animator = FieldAnimator.GetValue(visuals) as Animator;

            if (animator != null)
            {
                animatorSpeed = animator.speed;
                animatorSpeedCaptured = true;
                animator.speed = 0f;
            }

            if (visuals.meshParent != null) visuals.meshParent.SetActive(true);
            SetVisibility(UnityEngine.Rendering.ShadowCastingMode.On);
        }

        private void RestoreVisuals()
        {
            if (animator != null && animatorSpeedCaptured)
                animator.speed = animatorSpeed;
            if (visuals != null)
                SetVisibility(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly);
        }

        /// <summary>
        /// Exceptions from the reflected call are logged as warnings, so a failure leaves
        /// visibility unchanged without aborting Enter or Exit.
        /// </summary>
        private void SetVisibility(UnityEngine.Rendering.ShadowCastingMode mode)
        {
            if (visuals == null || MethodApplyLocalVisibility == null) return;
            try { MethodApplyLocalVisibility.Invoke(visuals, new object[] { mode }); }
            catch (Exception e)
            {
                SoulFlyPlugin.Warn("设置模型可见性失败：" + e.Message);
            }
        }

        /// <summary>
        /// Called every active frame, so the 0.25 arguments are renewed continuously instead of
        /// being set once. The frozen rotations are forced back each time.
        /// </summary>
        private void HoldPlayer()
        {
            if (playerController == null) return;
            playerController.InputDisable(0.25f);
            playerController.Kinematic(0.25f);
            playerController.transform.rotation = frozenBodyRotation;
            if (aimTransform != null) aimTransform.localRotation = frozenAimRotation;
        }

        /// <summary>
        /// A gamepad aim delta replaces the mouse values when aim uses a gamepad. For example, x =
        /// 2, aimSpeed 1.5 and sensitivity 1 add 3 degrees of yaw. Pitch subtracts y because
        /// positive Euler x tilts the view down. The clamp keeps the view from flipping over the
        /// poles.
        /// </summary>
        private void UpdateLook()
        {
            if (InputManager.instance == null) return;
            float aimSpeed = CameraAim.Instance != null ? CameraAim.Instance.AimSpeedGet() : 1f;
            float sens = SoulFlyPlugin.Sensitivity != null ? SoulFlyPlugin.Sensitivity.Value : 1f;

            float x = SemiFunc.InputMouseX();
            float y = SemiFunc.InputMouseY();
            if (InputManager.instance.AimIsGamepad())
            {
                Vector2 gp = InputManager.instance.GamepadAimDeltaGet();
                x = gp.x;
                y = gp.y;
            }
            if (InputManager.instance.AimInvertVerticalGet()) y = -y;

            flyYaw += x * aimSpeed * sens;
            flyPitch -= y * aimSpeed * sens;
            flyPitch = Mathf.Clamp(flyPitch, -89f, 89f);
        }

        /// <summary>
        /// Horizontal input is rotated by the full view, including pitch, so forward follows the
        /// look direction, while Jump and CrouchDash add world up or down. The result is normalized
        /// only when longer than 1, so a partial stick push stays slower. With speed 8 and sprint
        /// 2.5 the camera moves at 20 m/s, about 0.33 m per frame at 60 fps. A negative speed, or a
        /// negative multiplier, is clamped to 0.
        /// </summary>
        private void UpdateMovement()
        {
            Vector2 move = SemiFunc.InputMovement();
            float vertical = 0f;
            if (SemiFunc.InputHold(InputKey.Jump)) vertical += 1f;
            if (SemiFunc.InputHold(InputKey.CrouchDash)) vertical -= 1f;

            Quaternion forward = Quaternion.Euler(flyPitch, flyYaw, 0f);
            Vector3 dir = forward * new Vector3(move.x, 0f, move.y) + Vector3.up * vertical;
            if (dir.sqrMagnitude > 1f) dir.Normalize();

            float speed = SoulFlyPlugin.FlySpeed != null ? SoulFlyPlugin.FlySpeed.Value : 8f;
            if (SemiFunc.InputHold(InputKey.Sprint) && SoulFlyPlugin.SprintMultiplier != null)
                speed *= SoulFlyPlugin.SprintMultiplier.Value;
            if (speed < 0f) speed = 0f;

            flyPosition += dir * (speed * Time.deltaTime);
        }

        /// <summary>
        /// Fails if the game has replaced the cached controller or avatar, lost the camera, left
        /// the main state, or the avatar is dead or spectating.
        /// </summary>
        private bool Validate()
        {
            if (playerController == null || playerAvatar == null) return false;
            if (PlayerController.instance != playerController) return false;
            if (playerController.playerAvatarScript != playerAvatar) return false;
            if (mainCamera == null) return false;
            if (GameDirector.instance == null
                || GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
            if (IsDead(playerAvatar)) return false;
            return true;
        }

        /// <summary>
        /// A null avatar counts as dead. Field values that are missing or not bool are ignored.
        /// </summary>
        private static bool IsDead(PlayerAvatar avatar)
        {
            if (avatar == null) return true;
            if (FieldDeadSet != null)
            {
                object v = FieldDeadSet.GetValue(avatar);
                if (v is bool && (bool)v) return true;
            }
            if (FieldSpectating != null)
            {
                object v = FieldSpectating.GetValue(avatar);
                if (v is bool && (bool)v) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null for any camera except the captured local one, so the postfix leaves other
        /// results untouched. The aim transform takes priority over the camera's parent.
        /// </summary>
        internal static Transform PinnedOverrideTransform(PlayerLocalCamera candidate)
        {
            if (!SoulActive || candidate == null) return null;
            SoulFlyController c = Instance;
            if (c == null || c.localCamera == null || candidate != c.localCamera) return null;
            if (c.aimTransform != null) return c.aimTransform;
            return c.cameraParent;
        }

        internal static bool ShouldFreezeVisuals(PlayerAvatarVisuals target)
        {
            if (!SoulActive || target == null) return false;
            SoulFlyController c = Instance;
            if (c == null || c.visuals == null) return false;
            return target == c.visuals;
        }

        /// <summary>
        /// eulerAngles.x lies in [0, 360). Looking up 30 degrees reads as 330, becomes -30, and the
        /// clamp then applies.
        /// </summary>
        private static float NormalizePitch(float angle)
        {
            if (angle > 180f) angle -= 360f;
            return Mathf.Clamp(angle, -89f, 89f);
        }
    }

    /// <summary>
    /// Reads the configured key through Unity's legacy Input class, caching both the parsed key and
    /// whether that API works.
    /// </summary>
    internal static class SoulFlyHotkey
    {
        private static bool probed;
        private static bool legacyAvailable = true;
        private static string parsedName;
        private static KeyCode parsedKey = KeyCode.None;

        /// <summary>
        /// Probes once with a harmless GetKeyDown call. If it throws, the legacy API is marked
        /// unavailable for the rest of the session, with a single warning.
        /// </summary>
        internal static bool LegacyInputAvailable()
        {
            if (probed) return legacyAvailable;
            probed = true;
            try
            {
                Input.GetKeyDown(KeyCode.None);
                legacyAvailable = true;
            }
            catch (Exception)
            {
                legacyAvailable = false;
                SoulFlyPlugin.Warn("旧输入接口不可用，热键功能将无法响应。");
            }
            return legacyAvailable;
        }

        /// <summary>
        /// Re-parses only when the configured string changes, so an invalid name warns once per
        /// change instead of every frame.
        /// </summary>
        internal static KeyCode GetHotkey()
        {
            string name = SoulFlyPlugin.HotkeyName != null ? SoulFlyPlugin.HotkeyName.Value : null;
            if (name == parsedName) return parsedKey;
            parsedName = name;
            parsedKey = ParseKeyCode(name);
            return parsedKey;
        }

        /// <summary>
        /// The name is trimmed and matched case-insensitively, so " f2" gives KeyCode.F2. Empty or
        /// unknown names give None, which disables the hotkey.
        /// </summary>
        private static KeyCode ParseKeyCode(string name)
        {
            if (string.IsNullOrEmpty(name)) return KeyCode.None;
            try
            {
                return (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);
            }
            catch (Exception)
            {
                SoulFlyPlugin.Warn("无法解析热键名 " + name + "，热键已禁用。");
                return KeyCode.None;
            }
        }

        /// <summary>
        /// Exceptions from Input are swallowed, so a failing read counts as no press.
        /// </summary>
        internal static bool HotkeyDown()
        {
            if (GetHotkey() == KeyCode.None) return false;
            if (!LegacyInputAvailable()) return false;
            try
            {
                return Input.GetKeyDown(GetHotkey());
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Returning false skips the original Update for the captured player's visuals only, keeping
    /// the paused animation and forced visibility in place.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatarVisuals), "Update")]
    internal static class PlayerAvatarVisualsUpdatePatch
    {
        private static bool Prefix(PlayerAvatarVisuals __instance)
        {
            return !SoulFlyController.ShouldFreezeVisuals(__instance);
        }
    }

    /// <summary>
    /// Skips the game's aim Update entirely while the mode is on, so mouse input steers only the
    /// fly camera.
    /// </summary>
    [HarmonyPatch(typeof(CameraAim), "Update")]
    internal static class CameraAimUpdatePatch
    {
        private static bool Prefix()
        {
            return !SoulFlyController.SoulActive;
        }
    }

    [HarmonyPatch(typeof(PlayerLocalCamera), "GetOverrideTransform")]
    internal static class PlayerLocalCameraOverrideTransformPatch
    {
        /// <summary>
        /// Only replaces the game's result when the helper returns a pinned transform.
        /// </summary>
        private static void Postfix(PlayerLocalCamera __instance, ref Transform __result)
        {
            Transform pinned = SoulFlyController.PinnedOverrideTransform(__instance);
            if (pinned != null) __result = pinned;
        }
    }

    [BepInPlugin("com.aartyns.soulfly", "SoulFly", "1.0.2")]
    [BepInProcess("REPO.exe")]
    public class SoulFlyPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static SoulFlyPlugin Instance;
        internal static ConfigEntry<string> HotkeyName;
        internal static ConfigEntry<float> FlySpeed;
        internal static ConfigEntry<float> SprintMultiplier;
        internal static ConfigEntry<float> Sensitivity;
        internal static ConfigEntry<bool> Verbose;

        private Harmony harmony;
        private SoulFlyController controller;

        /// <summary>
        /// Settings are bound before the patches and the controller exist, so the static entries
        /// are set before the first Update reads them. DontDestroyOnLoad keeps the controller alive
        /// across scene loads.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            HotkeyName = Config.Bind("General", "Hotkey", "Z",
                "灵魂出窍切换热键键名，取值同 KeyCode 名称，例如 Z、V、F2、LeftAlt、Mouse3；留空表示关闭热键。");
            FlySpeed = Config.Bind("General", "FlySpeed", 8f,
                "灵魂视角的移动速度，单位米/秒。");
            SprintMultiplier = Config.Bind("General", "SprintMultiplier", 2.5f,
                "按住冲刺键时灵魂视角的速度倍率。");
            Sensitivity = Config.Bind("General", "Sensitivity", 1f,
                "灵魂视角鼠标灵敏度倍率，1 表示与游戏本体一致。");
            Verbose = Config.Bind("Debug", "Verbose", false,
                "输出详细调试日志。");

            harmony = new Harmony("com.aartyns.soulfly");
            harmony.PatchAll();

            GameObject go = new GameObject("SoulFlyController");
            UnityEngine.Object.DontDestroyOnLoad(go);
            controller = go.AddComponent<SoulFlyController>();

            Log.LogInfo("SoulFly 已加载，热键：" + HotkeyName.Value);
        }

        /// <summary>
        /// Exits first so the camera and visuals are restored while the patched behavior is still
        /// in place, then removes the patches.
        /// </summary>
        private void OnDestroy()
        {
            if (controller != null) controller.ForceExit();
            if (harmony != null) harmony.UnpatchSelf();
        }

        internal static void LogInfo(string message)
        {
            if (Log != null) Log.LogInfo(message);
        }

        /// <summary>
        /// Writes only when the Verbose setting is on, at info level.
        /// </summary>
        internal static void Debug(string message)
        {
            if (Log != null && Verbose != null && Verbose.Value) Log.LogInfo(message);
        }

        internal static void Warn(string message)
        {
            if (Log != null) Log.LogWarning(message);
        }
    }
}
