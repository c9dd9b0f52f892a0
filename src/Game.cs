/*
 * Reaches the game's own objects through reflection so the rest of the mod can read and change the
 * local player's expressions without compile-time references to the game. InitGame resolves every
 * field, method and property once, on the first call of any public member, and caches them in
 * static fields that all later calls share. LocalExpression finds the local player's expression
 * component, and ReadWheel, ReadToggles, CurrentFace, SetFace and ExpressionNames take that
 * component as their argument. PlayerSpawned, InRealLevel and ExpressionKey catch reflection
 * failures and answer false or null, so they can be polled repeatedly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ExpressionSaver
{
    // Reads and writes the game's face expressions through its own objects: the local
    // PlayerAvatar's PlayerExpression holds the wheel slots (wheelExpressions), the toggles
    // (inputToggleList) and the list of expressions themselves. The game's types are looked up
    // by name, so a missing optional one just leaves its feature off.
    internal static class Game
    {
        /// <summary>
        /// Instance members of any visibility, because the game's fields are looked up whether they
        /// are public or private.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        private const BindingFlags AllStatic = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Set at the very start of InitGame, so the lookups run only once per session.
        /// </summary>
        private static bool _ready;

        private static FieldInfo _gdInstance, _gdPlayerList;
        private static FieldInfo _paLocal, _paExpression;
        private static FieldInfo _peWheel, _peToggles, _peExpressions;
        private static FieldInfo _tiIndex, _tiActive;
        private static FieldInfo _esName;
        private static FieldInfo _imInstance, _imActions;
        private static FieldInfo _uiInstance, _uiWheel;
        private static FieldInfo _lgInstance, _lgGenerated;
        private static FieldInfo _gdState;
        private static FieldInfo _loadingInstance;
        private static MethodInfo _peWheelSet, _imWheelAllowed, _menuLevel, _imDisplay;
        private static PropertyInfo _wheelVisible;

        /// <summary>
        /// Exposed so that ExpressionKeeper.Restore can walk the toggle list and switch entries on
        /// directly; each getter runs InitGame first so the FieldInfo is already resolved.
        /// </summary>
        public static FieldInfo TogglesField { get { InitGame(); return _peToggles; } }
        public static FieldInfo ToggleIndex { get { InitGame(); return _tiIndex; } }
        public static FieldInfo ToggleActive { get { InitGame(); return _tiActive; } }

        private static void InitGame()
        {
            if (_ready) return;
            _ready = true;

            // The game's own classes, resolved by name only.
            Type t_GD = AccessTools.TypeByName("GameDirector");
            // A static singleton field, so PlayerSpawned and LocalExpression read it with a null
            // target.
            _gdInstance = t_GD.GetField("instance", AllStatic);
            _gdPlayerList = t_GD.GetField("PlayerList", All);

            Type t_PA = AccessTools.TypeByName("PlayerAvatar");
            _paLocal = t_PA.GetField("isLocal", All);
            _paExpression = t_PA.GetField("playerExpression", All);

            Type t_PE = AccessTools.TypeByName("PlayerExpression");
            _peWheel = t_PE.GetField("wheelExpressions", All);
            _peToggles = t_PE.GetField("inputToggleList", All);
            _peExpressions = t_PE.GetField("expressions", All);
            // AccessTools.Method gives null when the method is absent, and SetFace's
            // null-conditional Invoke then does nothing.
            _peWheelSet = AccessTools.Method(t_PE, "WheelExpressionsSet");

            Type t_TI = AccessTools.TypeByName("ToggleExpressionInput");
            _tiIndex = t_TI.GetField("index", All);
            _tiActive = t_TI.GetField("active", All);

            // The ?. keeps a missing ExpressionSettings type from throwing; ExpressionNames then
            // returns an empty list.
            _esName = AccessTools.TypeByName("ExpressionSettings")?.GetField("expressionName", All);

            // The input singleton: its bindings, the wheel's input gate and the binding titles.
            Type t_IM = AccessTools.TypeByName("InputManager");
            // From here on, the null-conditional lookups let each optional feature switch off when
            // its type is absent, instead of stopping InitGame.
            _imInstance = t_IM?.GetField("instance", AllStatic);
            _imActions = t_IM?.GetField("inputActions", All);
            _imWheelAllowed = AccessTools.Method(t_IM, "ExpressionWheelInputAllowed");
            _imDisplay = AccessTools.Method(t_IM, "InputDisplayGet");

            // Whether the game's expression wheel is open.
            Type t_UI = AccessTools.TypeByName("PlayerExpressionsUI");
            _uiInstance = t_UI?.GetField("instance", AllStatic);
            _uiWheel = t_UI?.GetField("wheel", All);
            // Visible is a property rather than a field, so it is resolved with
            // AccessTools.Property.
            _wheelVisible = AccessTools.Property(AccessTools.TypeByName("PlayerExpressionWheel"), "Visible");

            // Whether the level has been built (and is not the menu).
            Type t_LG = AccessTools.TypeByName("LevelGenerator");
            _lgInstance = t_LG?.GetField("Instance", AllStatic);
            _lgGenerated = t_LG?.GetField("Generated", All);
            // MenuLevel is static and is invoked with a null target in InRealLevel.
            _menuLevel = AccessTools.Method(AccessTools.TypeByName("SemiFunc"), "MenuLevel");

            // Whether the player has actually spawned in (the loading screen has gone).
            _gdState = t_GD.GetField("currentState", All);
            // Read as a Component in PlayerSpawned, where a missing type or a null instance counts
            // as the loading screen being gone.
            _loadingInstance = AccessTools.TypeByName("LoadingUI")?.GetField("instance", AllStatic);
        }

        // The level is up, the director's state is 2 and the loading screen is not showing.
        public static bool PlayerSpawned()
        {
            // InRealLevel also runs InitGame, so the cached fields are resolved before they are
            // used below.
            if (!InRealLevel())
                return false;
            try
            {
                object gd = _gdInstance.GetValue(null);
                // Convert.ToInt32 turns the state value into a number so it can be compared with
                // 2; a missing currentState field counts as not spawned.
                if (gd == null || _gdState == null || Convert.ToInt32(_gdState.GetValue(gd)) != 2)
                    return false;
                Component loading = _loadingInstance?.GetValue(null) as Component;
                // A null loading instance and an inactive loading object both count as spawned.
                return loading == null || !loading.gameObject.activeInHierarchy;
            }
            catch { return false; }
        }

        // In a generated level, not the menu.
        public static bool InRealLevel()
        {
            InitGame();
            try
            {
                // Cast to UnityEngine.Object so that the == null test also catches a destroyed
                // singleton, which Unity's overloaded equality reports as null.
                UnityEngine.Object lg = _lgInstance?.GetValue(null) as UnityEngine.Object;
                // The "is true" pattern is false for a null, missing or non-bool value, so an
                // unreadable Generated flag counts as not generated.
                if (lg == null || !(_lgGenerated?.GetValue(lg) is true))
                    return false;
                // A missing MenuLevel method gives null, which is not true, so the level then
                // counts as real.
                return !(_menuLevel?.Invoke(null, Array.Empty<object>()) is true);
            }
            catch { return false; }
        }

        public static Component LocalExpression()
        {
            InitGame();
            // Unlike the checks above, this method has no try, so reflection errors reach the
            // caller.
            object director = _gdInstance.GetValue(null);
            if (director == null) return null;
            if (!(_gdPlayerList.GetValue(director) is IList players)) return null;
            // Returns the expression of the first avatar whose isLocal is true; entries that are
            // not Components are skipped.
            foreach (object p in players)
            {
                Component pa = p as Component;
                if (pa == null) continue;
                if (_paLocal.GetValue(pa) is true)
                    return _paExpression.GetValue(pa) as Component;
            }
            return null;
        }

        // The live lists are copied: what is kept describes a moment in time.
        public static List<int> ReadWheel(Component pe)
        {
            InitGame();
            // ToList makes a copy, so later changes by the game do not alter what the caller
            // compares or saves; a null field, or one that is not a List<int>, gives an empty
            // list.
            return (_peWheel.GetValue(pe) as List<int>)?.ToList() ?? new List<int>();
        }

        public static List<int> ReadToggles(Component pe)
        {
            InitGame();
            List<int> keep = new();
            if (!(_peToggles.GetValue(pe) is IList toggles)) return keep;
            // Only entries whose active flag is true are kept, each as its index, in the game's
            // list order.
            foreach (object ti in toggles)
                if (_tiActive.GetValue(ti) is true)
                    keep.Add((int)_tiIndex.GetValue(ti));
            return keep;
        }

        // The wheel slots and the active toggles in one sorted list, without duplicates or zeros.
        public static List<int> CurrentFace(Component pe) => ReadWheel(pe).Concat(ReadToggles(pe)).Where(i => i > 0).Distinct().OrderBy(i => i).ToList();

        // Puts the wheel expressions on through the game's own WheelExpressionsSet.
        public static void SetFace(Component pe, List<int> expressions)
        {
            InitGame();
            // A fresh list is passed, so the game can keep or change it without touching the
            // caller's saved list.
            _peWheelSet?.Invoke(pe, new object[] { new List<int>(expressions) });
        }

        public static List<string> ExpressionNames(Component pe)
        {
            InitGame();
            List<string> names = new();
            // Returns one name per entry in the expressions list, in order, so position i matches
            // entry i; it returns an empty list when the name field or the list is missing.
            if (_esName == null || !(_peExpressions.GetValue(pe) is IList list)) return names;
            foreach (object e in list)
            {
                string name = (_esName.GetValue(e) as string ?? "").Trim();
                // Example: " happy " trims to "happy" and becomes "Happy"; an empty or null name
                // stays empty so that the positions stay aligned.
                names.Add(name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name);
            }
            return names;
        }

        // ------------------------------------------------------------------ controls

        // The game's own gate on whether the expression wheel may take input.
        public static bool WheelInputAllowed()
        {
            InitGame();
            object im = _imInstance?.GetValue(null);
            // False when the singleton or the method is missing, or when the method returns
            // anything other than true.
            return im != null && _imWheelAllowed != null && _imWheelAllowed.Invoke(im, Array.Empty<object>()) is true;
        }

        // Whether the game's expression wheel is visible (its own Visible property).
        public static bool GameWheelVisible()
        {
            InitGame();
            object ui = _uiInstance?.GetValue(null);
            object wheel = ui != null ? _uiWheel?.GetValue(ui) : null;
            return wheel != null && _wheelVisible != null && _wheelVisible.GetValue(wheel) is true;
        }

        // The title of the key bound to expression n, or null when there is none.
        public static string ExpressionKey(int n)
        {
            InitGame();
            try
            {
                object im = _imInstance?.GetValue(null);
                if (im == null || _imDisplay == null) return null;
                // The method takes the action's enum first; the other parameters get their
                // default values.
                ParameterInfo[] ps = _imDisplay.GetParameters();
                // The first parameter must be an enum, because it is the only way to name the
                // action; otherwise the method returns null.
                if (ps.Length == 0 || !ps[0].ParameterType.IsEnum) return null;
                object[] args = new object[ps.Length];
                // Example: n = 3 parses the enum member named Expression3; Enum.Parse throws when
                // there is no such member, and the catch turns that into null.
                args[0] = Enum.Parse(ps[0].ParameterType, "Expression" + n);
                for (int i = 1; i < ps.Length; i++)
                {
                    Type pt = ps[i].ParameterType;
                    object d = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                    // A parameter with no usable default gets null, or the type's zero value when
                    // it is a value type; an enum default stored as its underlying number is
                    // converted back to the enum type.
                    args[i] = d == null || d is DBNull ? (pt.IsValueType ? Activator.CreateInstance(pt) : null)
                        : pt.IsEnum ? Enum.ToObject(pt, d) : d;
                }
                string title = (_imDisplay.Invoke(im, args) as string ?? "").Trim();
                // A blank title and the title "Unassigned" both mean no key is bound.
                return title.Length == 0 || title.Equals("Unassigned", StringComparison.OrdinalIgnoreCase) ? null : title;
            }
            catch { return null; }
        }

        // The input singleton's dictionary of bindings.
        public static IDictionary InputActions()
        {
            InitGame();
            object im = _imInstance?.GetValue(null);
            // Null when the singleton or the inputActions field is missing, or when the field's
            // value is not an IDictionary.
            return im == null ? null : _imActions?.GetValue(im) as IDictionary;
        }
    }
}
