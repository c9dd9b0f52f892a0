/*
 * Stand-in for the game: the types that src/Game.cs and Plugin.cs find by name, in the global
 * namespace, each with the fields, properties and methods they look up, of the same kind and
 * static-ness. World does what the game does when a level or the menu loads: the old scene goes,
 * and a new local avatar comes with a fresh PlayerExpression; in a level the generator finishes
 * two seconds later, then the director is in state 2 and the loading screen is hidden.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    public int currentState; // 2 once the level is running
}

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public PlayerExpression playerExpression;
}

public class ExpressionSettings
{
    public string expressionName;
}

// A toggle is switched with the key of expression index.
public class ToggleExpressionInput
{
    public int index;
    public bool active;
}

public class PlayerExpression : MonoBehaviour
{
    public List<ExpressionSettings> expressions = new();
    // The expressions that the game's wheel has put on.
    public List<int> wheelExpressions = new();
    public List<ToggleExpressionInput> inputToggleList = new();

    public void WheelExpressionsSet(List<int> expressions) => wheelExpressions = expressions;
}

public enum InputKey { Jump, Expression1, Expression2, Expression3, Expression4, Expression5, Expression6 }

public class InputManager : MonoBehaviour
{
    public static InputManager instance;
    // The bound keys; an action that is not here is unassigned.
    public Dictionary<InputKey, string> inputActions = new()
    {
        [InputKey.Jump] = "Space",
        [InputKey.Expression1] = "1", [InputKey.Expression2] = "2", [InputKey.Expression3] = "3", [InputKey.Expression4] = "4"
    };

    public bool ExpressionWheelInputAllowed() => !SemiFunc.MenuLevel();
    public string InputDisplayGet(InputKey key, bool controller = false) => inputActions.TryGetValue(key, out string k) ? k : "Unassigned";

    // Never inlined, so a Harmony patch on them is never bypassed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseX() => Input.GetAxis("Mouse X");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseY() => Input.GetAxis("Mouse Y");
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetRawMouseDelta() => new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    // The expression wheel controls are reserved while the game's own wheel is up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ExpressionWheelControlReserved() => PlayerExpressionsUI.instance.wheel.Visible;
}

public class PlayerExpressionsUI : MonoBehaviour
{
    public static PlayerExpressionsUI instance;
    public PlayerExpressionWheel wheel;
}

// The game's own expression wheel: up while Q is held.
public class PlayerExpressionWheel : MonoBehaviour
{
    public bool Visible => Input.GetKey(KeyCode.Q);
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    float _doneAt;

    void Awake()
    {
        Instance = this;
        _doneAt = Time.realtimeSinceStartup + 2;
    }

    void Update()
    {
        if (Generated || Time.realtimeSinceStartup < _doneAt) return;
        Generated = true;
        GameDirector.instance.currentState = 2;
        LoadingUI.instance.gameObject.SetActive(false);
    }
}

public static class SemiFunc
{
    internal static bool Menu;
    public static bool MenuLevel() => Menu;
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
}

// Not a game class: what the game does at start and when a level or the menu loads.
public static class World
{
    static readonly string[] Expressions = { "neutral", "happy", "angry", "sad", "suspicious", "surprised", "sleepy" };

    // The input and the expressions UI stay for the whole run.
    public static void Start()
    {
        var ui = new GameObject("UI");
        Object.DontDestroyOnLoad(ui);
        InputManager.instance = ui.AddComponent<InputManager>();
        PlayerExpressionsUI.instance = ui.AddComponent<PlayerExpressionsUI>();
        PlayerExpressionsUI.instance.wheel = ui.AddComponent<PlayerExpressionWheel>();
    }

    public static void Load(bool menu)
    {
        Engine.LoadScene();
        SemiFunc.Menu = menu;
        LoadingUI.instance = new GameObject("Loading").AddComponent<LoadingUI>();
        GameDirector.instance = new GameObject("Director").AddComponent<GameDirector>();
        new GameObject("Level").AddComponent<LevelGenerator>();

        var avatar = new GameObject("Player").AddComponent<PlayerAvatar>();
        avatar.isLocal = true;
        avatar.playerExpression = avatar.gameObject.AddComponent<PlayerExpression>();
        for (int i = 0; i < Expressions.Length; i++)
        {
            avatar.playerExpression.expressions.Add(new ExpressionSettings { expressionName = Expressions[i] });
            if (i > 0) avatar.playerExpression.inputToggleList.Add(new ToggleExpressionInput { index = i });
        }
        GameDirector.instance.PlayerList.Add(avatar);
    }
}
