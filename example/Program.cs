// The start: plays the hosts' part for SoulFly. As BepInEx's loader it creates the plugin, as the
// game it loads a level, as Unity it runs one frame per input line; at the end of input it shuts
// down as the loader does. README.md lists the words of a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using SoulFly;
using UnityEngine;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
const float FrameTime = 1f / 60f;
Console.WriteLine($"frame time {FrameTime:0.0000} s");
SoulFlyPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<SoulFlyPlugin>();
Level.Load();
GameDirector director = GameDirector.instance;
InputManager input = InputManager.instance;

string line;
for (int frame = 1; (line = Console.ReadLine()) != null; frame++)
{
    // A line is one frame's input: what it doesn't name is off in that frame.
    List<KeyCode> keys = new List<KeyCode>();
    input.mouse = input.movement = input.gamepadAim = new Vector2(0f, 0f);
    input.gamepad = input.invertVertical = input.textInput = director.DisableInput = false;
    input.held.Clear();
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    for (int i = 0; i < w.Length; i++)
    {
        switch (w[i])
        {
            case "mouse": input.mouse = new Vector2(float.Parse(w[++i]), float.Parse(w[++i])); break;
            case "move": input.movement = new Vector2(float.Parse(w[++i]), float.Parse(w[++i])); break;
            case "pad": input.gamepad = true; input.gamepadAim = new Vector2(float.Parse(w[++i]), float.Parse(w[++i])); break;
            case "hold":
                while (i + 1 < w.Length && Enum.TryParse(w[i + 1], out InputKey held)) { input.held.Add(held); i++; }
                break;
            case "invert": input.invertVertical = true; break;
            case "text": input.textInput = true; break;
            case "disable": director.DisableInput = true; break;
            case "dead": PlayerController.instance.playerAvatarScript.PlayerDeath(); break;
            case "state": director.currentState = Enum.Parse<GameDirector.gameState>(w[++i]); break;
            case "replace": Level.SpawnPlayer(); break;
            // The user changes the Hotkey setting, as a config manager does; with no name it is empty.
            case "hotkey": plugin.Config.Bind("General", "Hotkey", "", "").Value = i + 1 < w.Length ? w[++i] : ""; break;
            case "nolegacy": Engine.legacyInput = false; break;
            default:
                if (Enum.TryParse(w[i], out KeyCode key)) keys.Add(key);
                else Console.WriteLine("unknown word: " + w[i]);
                break;
        }
    }
    Engine.Frame(FrameTime, keys);

    Transform cam = director.MainCamera.transform;
    PlayerAvatar avatar = PlayerController.instance.playerAvatarScript;
    Vector3 p = cam.position, aim = CameraAim.Instance.transform.localRotation.eulerAngles;
    Transform over = avatar.localCamera.GetOverrideTransform();
    Console.WriteLine($"#{frame} flight {(SoulFlyController.SoulActive ? "on" : "off")}"
        + $" | camera ({p.x:0.00}, {p.y:0.00}, {p.z:0.00}) pitch {Signed(cam.eulerAngles.x):0.0} yaw {Signed(cam.eulerAngles.y):0.0}"
        + $" parent {(cam.parent != null ? cam.parent.name : "none")} | body yaw {Signed(PlayerController.instance.transform.eulerAngles.y):0.0}"
        + $" | aim pitch {Signed(aim.x):0.0} yaw {Signed(aim.y):0.0} | animator {avatar.gameObject.GetComponent<Animator>().speed:0.##}"
        + $" | visibility {avatar.playerAvatarVisuals.visibility} | InputDisable {PlayerController.instance.inputDisableTimer:0.000}"
        + $" Kinematic {PlayerController.instance.kinematicTimer:0.000} | override {(over != null ? over.name : "none")}");
}
Engine.Quit();

static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;
