/*
 * Keeps the local player's face expression across levels and sessions. On start the plugin loads
 * saved wheel and toggle indices from a text file and creates a hidden, persistent object whose
 * component checks the game four times a second. That component reaches the game's types only by
 * reflection and finds the local player's expression component. When that component's instance
 * changes, it waits one second and then pushes the saved values into it. After that it compares
 * the live values with the last ones seen, copies any change into the static store and schedules a
 * file write one second later; quitting writes any pending change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ExpressionSaver
{
    [BepInPlugin("fenbevo.expressionsaver", "ExpressionSaver", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            // Log must be set before Load, because Load's error path writes through it.
            Log = Logger;
            SavedExpression.Load();
            var go = new GameObject("ExpressionSaver");
            DontDestroyOnLoad(go);
            // The object lives outside every scene, so the keeper's timers and remembered instance
            // id survive level loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<ExpressionKeeper>();
            Log.LogInfo("ExpressionSaver loaded. Saved: " + SavedExpression.Describe());
        }
    }

    // ---- stored settings (wheel + toggles) ----

    internal static class SavedExpression
    {
        public static List<int> Wheel = new List<int>();
        public static List<int> Toggles = new List<int>();
        private static string FilePath => Path.Combine(Paths.ConfigPath, "fenbevo.expressionsaver.txt");

        public static string Describe() =>
            $"wheel [{string.Join(",", Wheel)}], keys [{string.Join(",", Toggles)}]";

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (var raw in File.ReadAllLines(FilePath))
                {
                    var l = raw.Trim();
                    // A key that appears on more than one line takes the last value read; the
                    // header line starting with # matches neither prefix.
                    if (l.StartsWith("wheel=")) Wheel = Parse(l.Substring(6));
                    else if (l.StartsWith("keys=")) Toggles = Parse(l.Substring(5));
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"Loading failed: {e}"); }
        }

        public static void Save()
        {
            try
            {
                // The whole file is rewritten on each save.
                File.WriteAllLines(FilePath, new[]
                {
                    "# ExpressionSaver - last used face expression",
                    "wheel=" + string.Join(",", Wheel),
                    "keys=" + string.Join(",", Toggles),
                });
            }
            catch (Exception e) { Plugin.Log.LogError($"Saving failed: {e}"); }
        }

        /// <summary>
        /// Unparsable entries become -1 and are dropped along with negatives, so "3, x,-2,5" yields
        /// [3,5] and an empty value yields an empty list.
        /// </summary>
        private static List<int> Parse(string s) =>
            s.Split(',').Select(x => int.TryParse(x.Trim(), out var i) ? i : -1).Where(i => i >= 0).ToList();
    }

    // ---- the actual keeping: reads the game's PlayerExpression ----

    internal class ExpressionKeeper : MonoBehaviour
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        const BindingFlags AllStatic = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        bool _ready;
        FieldInfo _gdInstance, _gdPlayerList, _paLocal, _paExpression;
        FieldInfo _peWheel, _peToggles, _tiIndex, _tiActive;
        MethodInfo _peWheelSet;

        int _currentId = 0;     // which PlayerExpression belongs to this level
        bool _restored;          // to the current one
        float _restoreAt;
        float _next, _saveAt;
        List<int> _lastWheel = new List<int>();
        List<int> _lastToggles = new List<int>();

        void Init()
        {
            // _ready is set before any lookup, so Init runs once per keeper even if a lookup
            // throws.
            _ready = true;
            var gd = AccessTools.TypeByName("GameDirector");
            _gdInstance = gd.GetField("instance", AllStatic);
            _gdPlayerList = gd.GetField("PlayerList", All);
            var pa = AccessTools.TypeByName("PlayerAvatar");
            _paLocal = pa.GetField("isLocal", All);
            _paExpression = pa.GetField("playerExpression", All);
            var pe = AccessTools.TypeByName("PlayerExpression");
            _peWheel = pe.GetField("wheelExpressions", All);
            _peToggles = pe.GetField("inputToggleList", All);
            // Restore calls this through ?., so if the method is not found only the wheel step is
            // skipped.
            _peWheelSet = AccessTools.Method(pe, "WheelExpressionsSet");
            var ti = AccessTools.TypeByName("ToggleExpressionInput");
            _tiIndex = ti.GetField("index", All);
            _tiActive = ti.GetField("active", All);
        }

        Component LocalExpression()
        {
            // The instance field is static, so no target object is passed.
            var gd = _gdInstance.GetValue(null);
            if (gd == null) return null;
            var list = _gdPlayerList.GetValue(gd) as IList;
            if (list == null) return null;
            foreach (var item in list)
            {
                var pa = item as Component;
                if (pa == null) continue;
                // A null isLocal counts as false, and the first local avatar in the list is used.
                if ((bool)(_paLocal.GetValue(pa) ?? false))
                    return _paExpression.GetValue(pa) as Component;
            }
            return null;
        }

        void Update()
        {
            float now = Time.realtimeSinceStartup;

            // This check runs every frame, ahead of the throttle, so a save happens on the first
            // frame past its deadline.
            if (_saveAt > 0 && now > _saveAt) { _saveAt = 0; SavedExpression.Save(); }

            if (now < _next) return;
            // Limits the reflection work below to one pass every quarter second.
            _next = now + 0.25f;

            try
            {
                if (!_ready) Init();
                Component pe = LocalExpression();
                if (pe == null) return;

                // new level / room = new PlayerExpression instance, defaults fetched again
                int id = pe.GetInstanceID();
                // A new instance gets one second before restoring, so the saved values are not
                // overwritten by the defaults the game loads into it.
                if (id != _currentId) { _currentId = id; _restored = false; _restoreAt = now + 1f; return; }

                if (!_restored)
                {
                    if (now < _restoreAt) return;
                    Restore(pe);
                    _restored = true;
                    // The snapshot is taken after restoring, so the restored values do not count
                    // as a player change and are not saved again.
                    _lastWheel = ReadWheel(pe);
                    _lastToggles = ReadToggles(pe);
                    return;
                }

                // the player changed the expression -> remember
                var w = ReadWheel(pe);
                var k = ReadToggles(pe);
                // Comparison is order-sensitive; toggles are listed in the game's list order.
                if (!w.SequenceEqual(_lastWheel) || !k.SequenceEqual(_lastToggles))
                {
                    _lastWheel = w; _lastToggles = k;
                    // Copies keep the store separate from the lists used for comparison.
                    SavedExpression.Wheel = new List<int>(w);
                    SavedExpression.Toggles = new List<int>(k);
                    // Every further change pushes the deadline back, so quick edits end in one
                    // write a second after the last change.
                    _saveAt = now + 1f;
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        /// <summary>
        /// The game's list is copied, so later comparisons are not made against a list that changes
        /// in place.
        /// </summary>
        List<int> ReadWheel(Component pe) =>
            (_peWheel.GetValue(pe) as List<int>)?.ToList() ?? new List<int>();

        List<int> ReadToggles(Component pe)
        {
            var set = new List<int>();
            var items = _peToggles.GetValue(pe) as IList;
            if (items == null) return set;
            foreach (var t in items)
                if (_tiActive.GetValue(t) is bool b && b) set.Add((int)_tiIndex.GetValue(t));
            return set;
        }

        void Restore(Component pe)
        {
            // With nothing saved, the instance keeps the game's defaults.
            if (SavedExpression.Wheel.Count == 0 && SavedExpression.Toggles.Count == 0) return;

            if (SavedExpression.Wheel.Count > 0)
                _peWheelSet?.Invoke(pe, new object[] { new List<int>(SavedExpression.Wheel) });

            // the keys are only turned on
            if (SavedExpression.Toggles.Count > 0)
            {
                // Saved indices are switched on; toggles not in the saved set are left as they
                // are, not turned off.
                var items = _peToggles.GetValue(pe) as IList;
                if (items != null)
                    foreach (var t in items)
                        if (SavedExpression.Toggles.Contains((int)_tiIndex.GetValue(t)))
                            _tiActive.SetValue(t, true);
            }
            Plugin.Log.LogInfo("Expression restored: " + SavedExpression.Describe());
        }

        void OnApplicationQuit()
        {
            // Writes a change that is still waiting out its one-second delay.
            if (_saveAt > 0) SavedExpression.Save();
        }
    }
}
