using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using SoulFly;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The plugin's statics and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads SoulFly as BepInEx does into the level that the game's stand-in builds; frames of 0.1 s run
// as Unity runs them. Disposing unloads it all.
internal sealed class Host : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can restore the real console after the log has captured everything.
    /// </summary>
    private readonly TextWriter console = Console.Out;
    private readonly StringWriter log = new StringWriter();

    /// <summary>
    /// The config text is written as the plugin's cfg file under BepInEx/config in a fresh temp
    /// folder, and that folder becomes the working directory. The plugin is added before
    /// Level.Load, so its Awake binds the settings and patches before the level exists.
    /// </summary>
    public Host(string config = "")
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "com.aartyns.soulfly.cfg"), config);
        Directory.SetCurrentDirectory(dir);
        Console.SetOut(log);
        new GameObject("BepInEx_Manager").AddComponent<SoulFlyPlugin>();
        Level.Load();
    }

    /// <summary>
    /// These read the game's singletons afresh on each call, so they follow a player or avatar that
    /// a test replaces.
    /// </summary>
    public static InputManager Input => InputManager.instance;
    public static Transform Camera => GameDirector.instance.MainCamera.transform;
    public static Transform Aim => CameraAim.Instance.transform;
    public static PlayerController Player => PlayerController.instance;
    public static PlayerAvatarVisuals Visuals => Player.playerAvatarScript.playerAvatarVisuals;
    public static Animator Animator => Visuals.gameObject.GetComponent<Animator>();
    public static bool Flying => SoulFlyController.SoulActive;

    /// <summary>
    /// Each frame lasts 0.1 s, so a speed of 8 moves 0.8; the keys count as pressed only in that
    /// frame.
    /// </summary>
    public void Frame(params KeyCode[] keys) => Engine.Frame(0.1f, keys);
    /// <summary>
    /// Counts regex matches over everything logged since the Host was built, so a message logged
    /// once per state change gives 1 even across many frames.
    /// </summary>
    public int Count(string pattern) => Regex.Matches(log.ToString(), pattern).Count;

    public void Dispose()
    {
        // Quit destroys the plugin first, which ends any flight and removes the patches before the
        // next test.
        Engine.Quit();
        Engine.legacyInput = true;
        // The legacy-input probe is cached: the next test probes again.
        typeof(SoulFlyHotkey).GetField("probed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Console.SetOut(console);
    }
}

public class SoulFlyTests
{
    /// <summary>
    /// Maps the stub's 0..360 angles to -180..180, so 350 reads as -10.
    /// </summary>
    private static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;
    /// <summary>
    /// Passes when the squared distance rounds to 0 at five decimals.
    /// </summary>
    private static void Near(Vector3 expected, Vector3 actual) => Assert.Equal(0f, (expected - actual).sqrMagnitude, 5);

    private static void Look(float pitch, float yaw)
    {
        Assert.Equal(pitch, Signed(Host.Camera.eulerAngles.x), 2);
        Assert.Equal(yaw, Signed(Host.Camera.eulerAngles.y), 2);
    }

    [Fact]
    public void Load_BindsSavedSettings_Patches_StartsController()
    {
        using Host host = new Host("[General]\nHotkey = F2\nFlySpeed = 3\n");
        // Hotkey and FlySpeed come from the file; the others show their defaults: sprint 2.5,
        // sensitivity 1, verbose off.
        Assert.Equal(("F2", 3f, 2.5f, 1f, false), (SoulFlyPlugin.HotkeyName.Value, SoulFlyPlugin.FlySpeed.Value,
            SoulFlyPlugin.SprintMultiplier.Value, SoulFlyPlugin.Sensitivity.Value, SoulFlyPlugin.Verbose.Value));
        // Exactly three patched methods carry the plugin's Harmony id.
        Assert.Equal(3, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("com.aartyns.soulfly")));
        Assert.NotNull(SoulFlyController.Instance);
        Assert.Equal(1, host.Count("SoulFly 已加载，热键：F2"));
    }

    [Fact]
    public void Hotkey_EntersAtCameraPose_PausesAndShowsBody()
    {
        using Host host = new Host();
        // The camera starts as a child of the aim, so a pitch of 20 on the aim gives it a world
        // pitch of 20. Entering must keep that world pose after the camera is unparented.
        Host.Aim.localRotation = Quaternion.Euler(20f, 0f, 0f);
        Vector3 eye = Host.Camera.position;
        host.Frame(KeyCode.Z);
        Assert.Null(Host.Camera.parent);
        Near(eye, Host.Camera.position);
        Look(20f, 0f);
        Assert.Equal(0f, Host.Animator.speed);
        Assert.True(Host.Visuals.meshParent.activeSelf);
        Assert.Equal(ShadowCastingMode.On, Host.Visuals.visibility);
        Assert.Equal(1, host.Count("进入灵魂出窍。"));
    }

    [Fact]
    public void Flight_LooksAndMovesAlongTheView_CappedAtLengthOne()
    {
        using Host host = new Host();
        host.Frame(KeyCode.Z);
        Vector3 start = Host.Camera.position;
        // Mouse x of 90 turns the view to yaw 90, so forward is +x and one frame at the default
        // speed moves 0.8 along x.
        Host.Input.mouse = new Vector2(90f, 0f);
        Host.Input.movement = new Vector2(0f, 1f);
        host.Frame();
        Look(0f, 90f);
        Near(start + new Vector3(0.8f, 0f, 0f), start = Host.Camera.position);
        Host.Input.mouse = new Vector2(0f, 0f);
        // Right, forward and Jump make a diagonal longer than 1; it is capped to length 1, so the
        // step is 0.8 and its square is 0.64.
        Host.Input.movement = new Vector2(1f, 1f);
        Host.Input.held.Add(InputKey.Jump);
        host.Frame();
        Assert.Equal(0.64f, (Host.Camera.position - start).sqrMagnitude, 4);
        start = Host.Camera.position;
        Host.Input.held.Clear();
        // Half a stick is not scaled up: 0.5 × 8 × 0.1 gives 0.4.
        Host.Input.movement = new Vector2(0f, 0.5f);
        host.Frame();
        Near(start + new Vector3(0.4f, 0f, 0f), Host.Camera.position);
    }

    [Fact]
    public void Flight_HoldsBody_SkipsAim_FreezesOnlyItsVisuals_PinsOnlyItsCamera()
    {
        using Host host = new Host();
        PlayerAvatarVisuals other = new GameObject("Other").AddComponent<PlayerAvatarVisuals>();
        PlayerLocalCamera otherCamera = new GameObject("OtherCamera").AddComponent<PlayerLocalCamera>();
        host.Frame(KeyCode.Z);
        // Turns made to the body and the aim during flight are undone within the same frame, while
        // the mouse turns only the free camera.
        Host.Player.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
        Host.Aim.localRotation = Quaternion.Euler(0f, 30f, 0f);
        Host.Input.mouse = new Vector2(10f, 0f);
        host.Frame();
        // The player's input and kinematic timers are held at 0.15 on every flight frame.
        Assert.Equal(0.15f, Host.Player.inputDisableTimer, 3);
        Assert.Equal(0.15f, Host.Player.kinematicTimer, 3);
        Assert.Equal(0f, Signed(Host.Player.transform.eulerAngles.y), 3);
        Assert.Equal(0f, Signed(Host.Aim.localRotation.eulerAngles.y), 3);
        Assert.Equal((ShadowCastingMode.On, ShadowCastingMode.On), (Host.Visuals.visibility, other.visibility));
        // Only the local player's camera is pinned to the aim; another PlayerLocalCamera still
        // reports no override.
        Assert.Same(Host.Aim, Host.Player.playerAvatarScript.localCamera.GetOverrideTransform());
        Assert.Null(otherCamera.GetOverrideTransform());
    }

    [Fact]
    public void HotkeyAgain_ExitsAndRestoresCameraBodyAndAim()
    {
        using Host host = new Host();
        host.Frame(KeyCode.Z);
        Host.Input.mouse = new Vector2(30f, 10f);
        host.Frame();
        Host.Input.mouse = new Vector2(0f, 0f);
        // An aim turn made during flight is dropped on exit: its yaw reads 0 afterwards.
        Host.Aim.localRotation = Quaternion.Euler(0f, 45f, 0f);
        host.Frame(KeyCode.Z);
        Assert.Same(Host.Aim, Host.Camera.parent);
        Near(Vector3.zero, Host.Camera.localPosition);
        // Comparing the rotated up vector checks that the camera's local rotation matches the
        // aim's, without depending on the quaternion's sign.
        Near(Vector3.up, Host.Camera.localRotation * Vector3.up);
        Assert.Equal(1f, Host.Animator.speed);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, Host.Visuals.visibility);
        Assert.Equal(0f, Signed(Host.Aim.localRotation.eulerAngles.y), 3);
        Assert.Equal(1, host.Count("退出灵魂出窍。"));
    }

    [Theory]
    [InlineData("dead")]
    [InlineData("spectating")]
    [InlineData("level change")]
    [InlineData("new player")]
    [InlineData("new avatar")]
    public void Flight_EndsByItself(string what)
    {
        using Host host = new Host();
        host.Frame(KeyCode.Z);
        PlayerAvatar avatar = Host.Player.playerAvatarScript;
        // Each case changes something the controller checks every frame. Dead, spectating, a state
        // other than playing, a new PlayerController or a new avatar must each end flight on the
        // next frame, and each logs the exit once.
        if (what == "dead") avatar.PlayerDeath();
        else if (what == "spectating") typeof(PlayerAvatar).GetField(what, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(avatar, true);
        else if (what == "level change") GameDirector.instance.currentState = GameDirector.gameState.Load;
        else if (what == "new player") Level.SpawnPlayer();
        else Host.Player.playerAvatarScript = new GameObject("Avatar").AddComponent<PlayerAvatar>();
        host.Frame();
        Assert.False(Host.Flying);
        Assert.Same(Host.Aim, Host.Camera.parent);
        Assert.Equal(1, host.Count("退出灵魂出窍。"));
    }

    [Fact]
    public void HotkeySetting_TakesKeyCodeNames_ParsedAgainWhenChanged()
    {
        using Host host = new Host();
        // Spaces and case are ignored, so " f2 " parses as F2 and Z no longer toggles.
        SoulFlyPlugin.HotkeyName.Value = " f2 ";
        host.Frame(KeyCode.Z);
        Assert.False(Host.Flying);
        host.Frame(KeyCode.F2);
        Assert.True(Host.Flying);
        // Changing the value takes effect on the next frame: Mouse3 now ends the flight.
        SoulFlyPlugin.HotkeyName.Value = "Mouse3";
        host.Frame(KeyCode.Mouse3);
        Assert.False(Host.Flying);
    }

    [Fact]
    public void HotkeySetting_EmptyOrUnparsable_TurnsHotkeyOff_WarnsOncePerValue()
    {
        using Host host = new Host("[General]\nHotkey =\n");
        host.Frame(KeyCode.Z);
        SoulFlyPlugin.HotkeyName.Value = "Nope";
        host.Frame(KeyCode.Z);
        host.Frame(KeyCode.Z);
        SoulFlyPlugin.HotkeyName.Value = "Nah";
        host.Frame(KeyCode.Z);
        Assert.False(Host.Flying);
        Assert.Equal((1, 2), (host.Count("无法解析热键名 Nope"), host.Count("Warning")));
    }

    [Fact]
    public void LegacyInputUnavailable_WarnsOnce_HotkeyStopsAnswering()
    {
        using Host host = new Host();
        // With this off, Input.GetKeyDown throws. The plugin must catch that, log it once and stop
        // using the hotkey.
        Engine.legacyInput = false;
        host.Frame(KeyCode.Z);
        host.Frame(KeyCode.Z);
        Assert.False(Host.Flying);
        Assert.Equal(1, host.Count("旧输入接口不可用"));
    }

    [Fact]
    public void Unload_EndsFlight_RemovesPatches()
    {
        using Host host = new Host();
        host.Frame(KeyCode.Z);
        // In the stub, Destroy calls OnDestroy at once, so the effects can be asserted on the next
        // line.
        UnityEngine.Object.Destroy(SoulFlyPlugin.Instance.gameObject);
        Assert.False(Host.Flying);
        Assert.Same(Host.Aim, Host.Camera.parent);
        Assert.False(Harmony.HasAnyPatches("com.aartyns.soulfly"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Verbose_TellsWhyEnterGaveUpAndWhyFlightEnded(bool verbose)
    {
        using Host host = new Host("[Debug]\nVerbose = " + verbose + "\n");
        // With verbose on, three messages match: dead refuses entry, the second SpawnPlayer ends
        // the flight begun after the first, and a null PlayerController refuses entry. With
        // verbose off, none are logged.
        Host.Player.playerAvatarScript.PlayerDeath();
        host.Frame(KeyCode.Z);
        Level.SpawnPlayer();
        host.Frame(KeyCode.Z);
        Level.SpawnPlayer();
        host.Frame();
        PlayerController.instance = null;
        host.Frame(KeyCode.Z);
        Assert.Equal(verbose ? 3 : 0, host.Count("无法进入|已失效"));
    }

    [Fact]
    public void Look_ScalesByAimSpeedAndSensitivity_Inverts_TakesGamepad_HoldsPitchWithin89()
    {
        using Host host = new Host("[General]\nSensitivity = 2\n");
        // Sensitivity 2 × aimSpeed 3 gives 6 degrees per mouse unit: (1,1) turns yaw by +6 and
        // pitch by -6. Inverted, the same input brings pitch back to 0 and yaw to 12. The
        // gamepad's (-2,1) then gives yaw 0 and pitch +6, and ±100 clamps pitch at ±89.
        CameraAim.Instance.aimSpeed = 3f;
        host.Frame(KeyCode.Z);
        Host.Input.mouse = new Vector2(1f, 1f);
        host.Frame();
        Look(-6f, 6f);
        Host.Input.invertVertical = true;
        host.Frame();
        Look(0f, 12f);
        Host.Input.gamepad = true;
        Host.Input.gamepadAim = new Vector2(-2f, 1f);
        host.Frame();
        Look(6f, 0f);
        Host.Input.gamepadAim = new Vector2(0f, 100f);
        host.Frame();
        Look(89f, 0f);
        Host.Input.gamepadAim = new Vector2(0f, -100f);
        host.Frame();
        Look(-89f, 0f);
    }

    [Theory]
    [InlineData(8f, false, -0.8f)]
    [InlineData(8f, true, -2f)]
    [InlineData(-3f, true, 0f)]
    public void Move_SprintMultiplies_NegativeSpeedIsZero(float flySpeed, bool sprint, float dy)
    {
        using Host host = new Host("[General]\nFlySpeed = " + flySpeed + "\n");
        host.Frame(KeyCode.Z);
        float y = Host.Camera.position.y;
        Host.Input.held.Add(InputKey.CrouchDash);
        if (sprint) Host.Input.held.Add(InputKey.Sprint);
        host.Frame();
        Assert.Equal(y + dy, Host.Camera.position.y, 3);
    }

    [Theory]
    [InlineData("text")]
    [InlineData("disable")]
    public void Gate_PausesLookMoveAndHotkey_BodyStillHeld(string gate)
    {
        using Host host = new Host();
        host.Frame(KeyCode.Z);
        Vector3 start = Host.Camera.position;
        // Either text input or DisableInput blocks look, move and the hotkey, since Z here does
        // not exit. The body's timers are still held at 0.15.
        Host.Input.textInput = gate == "text";
        GameDirector.instance.DisableInput = gate == "disable";
        Host.Input.mouse = new Vector2(10f, 0f);
        Host.Input.movement = new Vector2(0f, 1f);
        host.Frame(KeyCode.Z);
        Assert.True(Host.Flying);
        Near(start, Host.Camera.position);
        Look(0f, 0f);
        Assert.Equal(0.15f, Host.Player.inputDisableTimer, 3);
    }

    [Theory]
    [InlineData("no camera")]
    [InlineData("loading")]
    public void Enter_Refused(string why)
    {
        using Host host = new Host();
        // A missing main camera refuses entry with one log line; a loading state refuses without
        // logging, since verbose is off.
        if (why == "no camera") GameDirector.instance.MainCamera = null;
        else GameDirector.instance.currentState = GameDirector.gameState.Load;
        host.Frame(KeyCode.Z);
        Assert.False(Host.Flying);
        Assert.Equal(why == "no camera" ? 1 : 0, host.Count("找不到主相机，无法进入灵魂出窍。"));
    }
}
