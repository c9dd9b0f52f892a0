/*
 * The host program, standing in for BepInEx's chainloader and for the game and its player. It sets
 * the config folder to the first argument (default BepInEx/config under the working folder), makes
 * Plugin the way the chainloader does, then reads commands from standard input, one a line:
 *   level | menu | wait S | down K | up K | move DX DY | click X Y | face 1,3 | toggle N | quit
 * down, up, move and click each run one frame with that input; wait runs frames of 0.02 s. After
 * each command it prints the local player's face and what the game's mouse look reads, and whenever
 * what the GUI draws changes, each text with its rect. Run twice on one folder, it is a restart.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));
Directory.CreateDirectory(Paths.ConfigPath);
World.Start();
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<ExpressionSaver.Plugin>();

string shown = "";
string line;
string[] w = null;
while ((line = Console.ReadLine()) != null)
{
    w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    try
    {
        switch (w[0])
        {
            case "level": World.Load(menu: false); break;
            case "menu": World.Load(menu: true); break;
            case "wait":
                for (int i = (int)Math.Round(Number(1) / Engine.FrameTime); i > 0; i--) Frame();
                break;
            case "down": Frame(down: Enum.Parse<KeyCode>(w[1], true)); break;
            case "up": Frame(up: Enum.Parse<KeyCode>(w[1], true)); break;
            case "move": Frame(mouseX: Number(1), mouseY: Number(2)); break;
            case "click": Frame(click: new Vector2(Number(1), Number(2))); break;
            case "face": Face().WheelExpressionsSet(w.Length > 1 ? w[1].Split(',').Select(int.Parse).ToList() : new()); break;
            case "toggle":
                ToggleExpressionInput t = Face().inputToggleList.Single(x => x.index == (int)Number(1));
                t.active = !t.active;
                break;
            case "quit": Engine.Quit(); return;
            default: Console.WriteLine($"unknown command: {w[0]}"); continue;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException || e is IndexOutOfRangeException)
    {
        Console.WriteLine($"cannot do '{line}': {e.Message}");
        continue;
    }
    Status();
}
Engine.Quit();

float Number(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);

PlayerExpression Local() => GameDirector.instance?.PlayerList.FirstOrDefault(p => p.isLocal)?.playerExpression;
PlayerExpression Face() => Local() ?? throw new InvalidOperationException("no level is loaded");

// One frame; then, if what the GUI drew has changed, what it draws now.
void Frame(KeyCode down = KeyCode.None, KeyCode up = KeyCode.None, float mouseX = 0, float mouseY = 0, Vector2? click = null)
{
    Engine.Frame(down, up, mouseX, mouseY, click);
    string drawn = string.Join("\n", Engine.Drawn.Select(d => "  " + d));
    if (drawn == shown) return;
    shown = drawn;
    Console.WriteLine(drawn.Length > 0 ? "screen:\n" + drawn : "screen: nothing");
}

// The local player's face, the game's mouse look and whether its expression controls are reserved.
void Status()
{
    InputManager im = InputManager.instance;
    PlayerExpression pe = Local();
    string face = pe == null ? "no player" : $"wheel [{string.Join(",", pe.wheelExpressions)}] toggles [{string.Join(",", pe.inputToggleList.Where(x => x.active).Select(x => x.index))}]";
    Vector2 delta = im.GetRawMouseDelta();
    Console.WriteLine(FormattableString.Invariant(
        $"face: {face} | look {im.GetMouseX()} {im.GetMouseY()} delta {delta.x} {delta.y} | reserved {im.ExpressionWheelControlReserved()}"));
}
