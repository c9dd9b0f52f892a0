/*
 * Acts as the BepInEx plugin entry point. Awake loads the saved state, binds every setting,
 * patches input methods of the game's InputManager found by name, and then creates one persistent
 * hidden object that hosts ExpressionKeeper, SavedWheel and FirstHint. SavedExpression is a static
 * store kept in a plain key=value text file in the BepInEx config folder: Load reads it once at
 * startup, and Save rewrites all of it. The other components read and change its static fields
 * directly and call Save themselves.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ExpressionSaver
{
    // Keeps your face expression the way you left it.
    [BepInPlugin("example.expressionsaver", "ExpressionSaver", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned first in Awake, because SavedExpression.Load reports its errors through it.
        /// </summary>
        internal static ManualLogSource Log;

        // Slots on the wheel.
        public const int SlotCount = 8;

        internal static ConfigEntry<bool> SaveExpression;

        internal static ConfigEntry<bool> EnableWheel;
        internal static ConfigEntry<WheelKey> OpenKey;
        internal static ConfigEntry<WheelMode> Mode;
        internal static ConfigEntry<bool> ResetWithoutSlot;
        internal static ConfigEntry<WheelKey> SaveKey;
        internal static ConfigEntry<int> ClearHoldTime;
        internal static ConfigEntry<WheelKey> ClearKey;
        internal static ConfigEntry<float> WheelSensitivity;
        /// <summary>
        /// Sized to SlotCount; the entries stay null until the loop in Awake binds them.
        /// </summary>
        internal static ConfigEntry<string>[] SlotNames = new ConfigEntry<string>[SlotCount];

        void Awake()
        {
            Log = Logger;
            // Runs before any setting is bound; Load depends only on the SlotCount constant, not
            // on config entries.
            SavedExpression.Load();

            SaveExpression = Config.Bind(
                "General", "Save Expression", true,
                "Remember your face expression and put it back after every level, lobby change and game restart.");

            EnableWheel = Config.Bind(
                "General", "Enable Wheel", true, "Enable the wheel for your saved expressions.");
            OpenKey = Config.Bind(
                "Wheel", "Open Key", WheelKey.MouseMiddle,
                "Opens the wheel (see Wheel Mode). MouseMiddle = wheel click, MouseBack / MouseForward = the two thumb buttons.");
            Mode = Config.Bind(
                "Wheel", "Wheel Mode", WheelMode.Hold,
                "Hold: hold the Open Key, point at a slot and let go. Toggle: press the Open Key once, point at a slot and press it again.");
            ResetWithoutSlot = Config.Bind(
                "Wheel", "Reset Without Slot", true,
                "Closing the wheel without pointing at a slot (cursor in the middle) sets your face back to normal.");
            SaveKey = Config.Bind(
                "Wheel", "Save Key", WheelKey.MouseRight,
                "Press while pointing at a slot to save your current face there.");
            // Allowed values run from 0 to 2000 in steps of 50, since Range(0, 41) times 50 gives
            // 0, 50, ..., 2000.
            ClearHoldTime = Config.Bind(
                "Wheel", "Clear Hold Time", 800,
                new ConfigDescription(
                    "How long (in ms) you have to hold the Clear Key to clear a slot. 0 = instantly.",
                    new AcceptableValueList<int>(Enumerable.Range(0, 41).Select(i => i * 50).ToArray())));
            ClearKey = Config.Bind(
                "Wheel", "Clear Key", WheelKey.MouseRight,
                "Hold while pointing at a saved slot to clear it. A saved slot must be cleared before you can save a new face on it.");
            // Accepted only between 0.2 and 3.
            WheelSensitivity = Config.Bind(
                "Wheel", "Sensitivity", 1f,
                new ConfigDescription("How fast the selection follows your mouse.", new AcceptableValueRange<float>(.2f, 3)));

            // Binds keys named Slot 1 Name through Slot 8 Name in the Wheel Slots section.
            for (int i = 0; i < SlotCount; i++)
            {
                SlotNames[i] = Config.Bind(
                    "Wheel Slots", $"Slot {i + 1} Name", "",
                    $"Name shown in the wheel for slot {i + 1}. Empty = \"No name\".");
            }

            try
            {
                var harmony = new Harmony("example.expressionsaver");

                Type inputManager = AccessTools.TypeByName("InputManager");

                // Camera look input is filtered while the wheel is up.
                foreach (string name in new[] { "GetMouseX", "GetMouseY" })
                {
                    // Each method is looked up by name and null-checked, so a missing method only
                    // skips its own patch.
                    MethodInfo m = AccessTools.Method(inputManager, name);
                    if (m != null)
                        harmony.Patch(m, prefix: new HarmonyMethod(typeof(WheelPatches), nameof(WheelPatches.NoLookFloat)));
                }
                MethodInfo delta = AccessTools.Method(inputManager, "GetRawMouseDelta");
                if (delta != null)
                    harmony.Patch(delta, prefix: new HarmonyMethod(typeof(WheelPatches), nameof(WheelPatches.NoLookVector)));

                // The game's own expression wheel control check.
                MethodInfo reserved = AccessTools.Method(inputManager, "ExpressionWheelControlReserved");
                if (reserved != null)
                    harmony.Patch(reserved, postfix: new HarmonyMethod(typeof(WheelPatches), nameof(WheelPatches.ControlReservedPostfix)));
            }
            catch (Exception e)
            {
                // A failure is only logged; loading continues, so the components below are still
                // added.
                Log.LogError($"Patching failed: {e}");
            }

            var host = new GameObject("ExpressionSaver");
            // Keeps the host and its components alive across scene loads, and HideAndDontSave
            // keeps it out of the hierarchy.
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            // All three components live on this one host and share its lifetime.
            host.AddComponent<ExpressionKeeper>();
            host.AddComponent<SavedWheel>();
            host.AddComponent<FirstHint>();

            Log.LogInfo("ExpressionSaver loaded. Saved: " + SavedExpression.Describe());
        }
    }

    // Persisted state: the last used face, the wheel slots and whether the hint was closed.
    internal static class SavedExpression
    {
        // Whether the first-time hint was closed.
        public static bool HintShown;

        /// <summary>
        /// Stored in the BepInEx config folder next to the plugin's settings file.
        /// </summary>
        static string FilePath => System.IO.Path.Combine(Paths.ConfigPath, "example.expressionsaver.txt");

        /// <summary>
        /// Joins each list with commas, e.g. wheel [1,4], keys [].
        /// </summary>
        public static string Describe()
            => "wheel [" + string.Join(",", Wheel) + "], keys [" + string.Join(",", Toggles) + "]";

        public static void Load()
        {
            try
            {
                // With no file, the defaults stay: empty lists, empty slots and HintShown false.
                if (!System.IO.File.Exists(FilePath)) return;

                foreach (string line in System.IO.File.ReadAllLines(FilePath))
                {
                    string l = line.Trim();
                    // Each prefix is stripped by its length, e.g. 6 characters for "wheel="; lines
                    // that match nothing, such as the # comments, are ignored.
                    if (l.StartsWith("wheel=")) Wheel = Parse(l.Substring(6));
                    else if (l.StartsWith("keys=")) Toggles = Parse(l.Substring(5));
                    else if (l.StartsWith("hint=")) HintShown = l.Substring(5).Trim() == "1";
                    else if (l.StartsWith("slot") && l.Contains("="))
                    {
                        int eq = l.IndexOf('=');
                        // For "slot3=x", the text between "slot" and "=" is "3", which stores x in
                        // Slots[2]; a non-numeric index or one outside 1..SlotCount is skipped.
                        if (int.TryParse(l.Substring(4, eq - 4), out int idx) && idx >= 1 && idx <= Plugin.SlotCount)
                            Slots[idx - 1] = l.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception e)
            {
                // Lines read before the error keep their values.
                Plugin.Log.LogError($"Loading failed: {e}");
            }
        }

        public static void Save()
        {
            try
            {
                // Every field is written on each save in a fixed order, and the comment lines
                // start with # so Load skips them.
                var lines = new System.Collections.Generic.List<string>
                {
                    "# ExpressionSaver - last used face expression",
                    "wheel=" + string.Join(",", Wheel),
                    "keys=" + string.Join(",", Toggles),
                    "hint=" + (HintShown ? "1" : "0"),
                    "# Wheel slots (0 = neutral face)"
                };
                for (int i = 0; i < Slots.Length; i++)
                    lines.Add($"slot{i + 1}=" + Slots[i]);
                // Replaces the whole file, so the current static values overwrite everything that
                // was there.
                System.IO.File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Saving failed: {e}");
            }
        }

        internal static System.Collections.Generic.List<int> Parse(string s)
            => (s ?? "").Split(',').Select(x => int.TryParse(x.Trim(), out int i) ? i : -1).Where(i => i >= 0).ToList();

        public static System.Collections.Generic.List<int> Wheel = new System.Collections.Generic.List<int>();
        public static System.Collections.Generic.List<int> Toggles = new System.Collections.Generic.List<int>();

        // The wheel's saved slots.
        public static string[] Slots = Enumerable.Repeat("", Plugin.SlotCount).ToArray();
    }
}
