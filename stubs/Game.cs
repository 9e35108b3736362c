// Stand-in for the game SoulFly plugs into: the director, the local player's rig and the input that
// SoulFly reads. Level.Load builds a level as the game does; the host sets the player's input of
// each frame on InputManager. The three methods SoulFly patches are never inlined, so patches act.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public gameState currentState;
    public bool DisableInput;
    public Camera MainCamera;

    public enum gameState
    {
        Load,
        Main
    }

    private void Awake() => instance = this;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public float inputDisableTimer;
    public float kinematicTimer;

    private void Awake() => instance = this;

    public void InputDisable(float time) => inputDisableTimer = time;
    public void Kinematic(float time) => kinematicTimer = time;

    private void Update()
    {
        inputDisableTimer = Math.Max(0f, inputDisableTimer - Time.deltaTime);
        kinematicTimer = Math.Max(0f, kinematicTimer - Time.deltaTime);
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerLocalCamera localCamera;
    private bool deadSet;
    private bool spectating;

    public void PlayerDeath() => deadSet = true;

    // A dead player spectates from the next frame on.
    private void Update() => spectating |= deadSet;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public GameObject meshParent;
    public ShadowCastingMode visibility;
    private Animator animator;

    private void Awake() => animator = gameObject.GetComponent<Animator>();

    private void ApplyLocalVisibility(ShadowCastingMode mode) => visibility = mode;
    // The local player's own body is hidden and keeps its shadow; other players' bodies show.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool local = PlayerController.instance != null
            && PlayerController.instance.playerAvatarScript.playerAvatarVisuals == this;
        ApplyLocalVisibility(local ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On);
    }
}

public class PlayerLocalCamera : MonoBehaviour
{
    // The game's own answer: no override.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Transform GetOverrideTransform() => null;

    private void Update()
    {
        Transform target = GetOverrideTransform();
        if (target != null) transform.SetPositionAndRotation(target.position, target.rotation);
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    public float aimSpeed = 1f;

    private void Awake() => Instance = this;

    public float AimSpeedGet() => aimSpeed;

    // The aim turns at once, whether asked to snap or not.
    public void SetPlayerAim(Quaternion rotation, bool snap) => transform.localRotation = rotation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Vector3 e = transform.localRotation.eulerAngles;
        transform.localRotation = Quaternion.Euler(e.x - SemiFunc.InputMouseY() * aimSpeed,
            e.y + SemiFunc.InputMouseX() * aimSpeed, 0f);
    }
}

public enum InputKey
{
    Jump,
    CrouchDash,
    Sprint
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    // The player's input of this frame, which the host sets.
    public Vector2 mouse, movement, gamepadAim;
    public bool gamepad, invertVertical, textInput;
    public readonly HashSet<InputKey> held = new HashSet<InputKey>();

    private void Awake() => instance = this;

    public bool AimIsGamepad() => gamepad;
    public Vector2 GamepadAimDeltaGet() => gamepadAim;
    public bool AimInvertVerticalGet() => invertVertical;
}

public static class SemiFunc
{
    public static bool NoTextInputsActive() => !InputManager.instance.textInput;
    public static float InputMouseX() => InputManager.instance.mouse.x;
    public static float InputMouseY() => InputManager.instance.mouse.y;
    public static Vector2 InputMovement() => InputManager.instance.movement;
    public static bool InputHold(InputKey key) => InputManager.instance.held.Contains(key);
}

// Loads a level as the game does: the director in Main with its main camera, the camera under the
// CameraAim transform under the local player, and the input manager.
public static class Level
{
    public static void Load()
    {
        GameDirector director = new GameObject("GameDirector").AddComponent<GameDirector>();
        new GameObject("InputManager").AddComponent<InputManager>();
        Transform aim = new GameObject("CameraAim").AddComponent<CameraAim>().transform;
        director.MainCamera = new GameObject("MainCamera").AddComponent<Camera>();
        director.MainCamera.transform.SetParent(aim, false);
        SpawnPlayer();
        aim.localPosition = new Vector3(0f, 1.6f, 0f);
        director.currentState = GameDirector.gameState.Main;
    }

    // A new player controller and avatar take the local player's place; the aim moves onto them.
    public static void SpawnPlayer()
    {
        PlayerController player = new GameObject("Player").AddComponent<PlayerController>();
        GameObject body = new GameObject("Avatar");
        body.transform.SetParent(player.transform, false);
        body.AddComponent<Animator>();
        PlayerAvatar avatar = player.playerAvatarScript = body.AddComponent<PlayerAvatar>();
        avatar.playerAvatarVisuals = body.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.meshParent = new GameObject("Mesh");
        avatar.playerAvatarVisuals.meshParent.SetActive(false);
        avatar.localCamera = new GameObject("LocalCamera").AddComponent<PlayerLocalCamera>();
        CameraAim.Instance.transform.SetParent(player.transform, false);
    }
}
