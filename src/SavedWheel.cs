/*
 * The wheel of saved faces. Update opens and closes it from the Open Key (see Wheel Mode), moves a
 * pointer from the screen centre with the mouse while it is open, and saves or clears the slot the
 * pointer picks; closing on a saved slot puts that slot's face on. OnGUI draws the slots around the
 * centre in FirstHint's look, sharing its textures. The slots are SavedExpression.Slots: a comma
 * list of expression numbers, "0" for a saved neutral face and "" for an empty slot, written with
 * SavedExpression.Save after every change. Open is static so that WheelPatches can read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ExpressionSaver;

// Open the wheel, point at a slot and close it to put that face on. The Save Key stores the current
// face on an empty slot; holding the Clear Key empties a saved one.
internal class SavedWheel : MonoBehaviour
{
    // Whether the wheel is open.
    public static bool Open;

    const float Reach = 100; // farthest the pointer goes from the centre, in mouse units
    const float DeadZone = 25; // closer to the centre than this, no slot is picked
    const float Radius = 300; // slot centres from the screen centre, at 1080 rows

    GUIStyle _panel, _name, _face;
    int _styleHeight;
    /// <summary>
    /// The pointer's offset from the centre, y up, and the slot it picks, or -1 for none.
    /// </summary>
    float _x, _y;
    int _slot = -1;
    /// <summary>
    /// Real time at which the Clear Key went down on the picked slot, or -1; OnGUI fills the bar
    /// from it.
    /// </summary>
    float _clearStart = -1;
    /// <summary>
    /// Set once a press has saved or cleared a slot, and cleared when the Clear Key is up, so that
    /// one press does one thing even when the Save Key and the Clear Key are the same.
    /// </summary>
    bool _pressUsed;

    void Update()
    {
        try
        {
            // The wheel is off, or the player is out of play: it closes without putting a face on.
            if (!Plugin.EnableWheel.Value || !Game.PlayerSpawned() || Game.LocalExpression() == null)
            {
                Close(false);
                return;
            }

            KeyCode openKey = (KeyCode)Plugin.OpenKey.Value;
            if (!Open)
            {
                // Only a fresh press opens it, so the hold that closes the first hint does not open
                // the wheel as soon as the hint is gone.
                if (Input.GetKeyDown(openKey) && !FirstHint.Visible && Game.WheelInputAllowed() && !Game.GameWheelVisible())
                {
                    Open = true;
                    _x = _y = 0;
                    _slot = -1;
                    _clearStart = -1;
                }
                return;
            }

            // The press that opened it returned above, so in Toggle mode it is not also the close.
            if (Plugin.Mode.Value == WheelMode.Toggle ? Input.GetKeyDown(openKey) : !Input.GetKey(openKey))
            {
                Close(true);
                return;
            }

            Point();
            SaveOrClear();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(e);
            Close(false);
        }
    }

    // Mouse movement times Sensitivity moves the pointer, held within Reach; past the dead zone its
    // direction picks the slot, slot 1 straight up and the others clockwise from it.
    void Point()
    {
        float sensitivity = Plugin.WheelSensitivity.Value;
        _x += Input.GetAxis("Mouse X") * sensitivity;
        _y += Input.GetAxis("Mouse Y") * sensitivity;
        float distance = new Vector2(_x, _y).magnitude;
        if (distance > Reach)
        {
            _x *= Reach / distance;
            _y *= Reach / distance;
        }

        int slot = -1;
        if (distance >= DeadZone)
        {
            // 0 degrees is up and 90 is right, e.g. with 8 slots a pointer at 100 degrees picks
            // slot index 2.
            float angle = Mathf.Atan2(_x, _y) * Mathf.Rad2Deg + 360;
            slot = Mathf.RoundToInt(angle / (360f / Plugin.SlotCount)) % Plugin.SlotCount;
        }
        // Moving to another slot starts a Clear Key hold over.
        if (slot != _slot) _clearStart = -1;
        _slot = slot;
    }

    void SaveOrClear()
    {
        KeyCode saveKey = (KeyCode)Plugin.SaveKey.Value;
        KeyCode clearKey = (KeyCode)Plugin.ClearKey.Value;
        if (!Input.GetKey(clearKey))
        {
            _pressUsed = false;
            _clearStart = -1;
        }
        if (_slot < 0 || _pressUsed) return;

        string[] slots = SavedExpression.Slots;
        // A saved slot is not overwritten: it must be cleared before another face goes there.
        if (Input.GetKeyDown(saveKey) && slots[_slot].Length == 0)
        {
            List<int> face = Game.CurrentFace(Game.LocalExpression());
            slots[_slot] = face.Count == 0 ? "0" : string.Join(",", face);
            SavedExpression.Save();
            _pressUsed = true;
            Plugin.Log.LogInfo($"Slot {_slot + 1} saved: {slots[_slot]}");
            return;
        }

        if (slots[_slot].Length == 0 || !Input.GetKey(clearKey)) return;
        // Example: with Clear Hold Time 800 a hold from t=10 clears on the first frame with
        // now >= 10.8; 0 clears on the press itself.
        float now = Time.realtimeSinceStartup;
        if (_clearStart < 0) _clearStart = now;
        if ((now - _clearStart) * 1000 < Plugin.ClearHoldTime.Value) return;
        slots[_slot] = "";
        SavedExpression.Save();
        _pressUsed = true;
        _clearStart = -1;
        Plugin.Log.LogInfo($"Slot {_slot + 1} cleared");
    }

    // Closing on a saved slot puts its face on: the list through the game's WheelExpressionsSet and
    // every toggle outside it off, so the face is the slot's and nothing else. Closing on no slot
    // resets to neutral when Reset Without Slot is on; an empty slot changes nothing.
    void Close(bool apply)
    {
        if (!Open) return;
        Open = false;
        if (!apply) return;

        List<int> face;
        if (_slot >= 0)
        {
            if (SavedExpression.Slots[_slot].Length == 0) return;
            face = SavedExpression.Parse(SavedExpression.Slots[_slot]).Where(i => i > 0).ToList();
        }
        else if (Plugin.ResetWithoutSlot.Value) face = new List<int>();
        else return;

        Component pe = Game.LocalExpression();
        Game.SetFace(pe, face);
        if (Game.TogglesField.GetValue(pe) is IList toggles)
            foreach (object ti in toggles)
                if (!face.Contains((int)Game.ToggleIndex.GetValue(ti)))
                    Game.ToggleActive.SetValue(ti, false);
    }

    void OnDisable() => Close(false);

    // A readable name for a wheel key; FirstHint upper-cases it.
    public static string KeyName(WheelKey key) => key switch
    {
        WheelKey.MouseRight => "Right Click",
        WheelKey.MouseMiddle => "Wheel Click",
        WheelKey.MouseBack => "Mouse Back",
        WheelKey.MouseForward => "Mouse Forward",
        _ => "None"
    };

    void OnGUI()
    {
        if (!Open) return;

        try
        {
            // Scaled from a 1080-pixel-tall screen, as FirstHint is.
            float s = Screen.height / 1080f;
            MakeStyles(s);
            GUI.depth = -1000;

            List<string> names = Game.ExpressionNames(Game.LocalExpression());
            float cx = Screen.width / 2f, cy = Screen.height / 2f, w = 240 * s, h = 80 * s;
            for (int i = 0; i < Plugin.SlotCount; i++)
            {
                // The same directions that Point picks from: slot 1 up, then clockwise.
                float a = i * (360f / Plugin.SlotCount) / Mathf.Rad2Deg;
                var box = new Rect(cx + Mathf.Sin(a) * Radius * s - w / 2, cy - Mathf.Cos(a) * Radius * s - h / 2, w, h);
                GUI.Box(box, GUIContent.none, _panel);

                string name = Plugin.SlotNames[i].Value;
                name = $"{i + 1}. " + (name.Length > 0 ? name : "No name");
                // The picked slot is marked in orange.
                if (i == _slot) name = "<color=#FF8C00>> " + name + " <</color>";
                GUI.Label(new Rect(box.x, box.y + 6 * s, w, h / 2 - 6 * s), name, _name);
                GUI.Label(new Rect(box.x, box.y + h / 2, w, h / 2 - 6 * s), Describe(SavedExpression.Slots[i], names), _face);
            }

            var keys = new Rect(cx - 450 * s, cy + Radius * s + h, 900 * s, 30 * s);
            GUI.Label(keys, $"<color=#FF8C00>{KeyName(Plugin.SaveKey.Value)}</color> saves your face on an empty slot, " +
                            $"hold <color=#FF8C00>{KeyName(Plugin.ClearKey.Value)}</color> to clear a slot", _face);

            // Fills while the Clear Key is held on a saved slot; full at once for Clear Hold Time 0.
            if (_clearStart < 0) return;
            float hold = Plugin.ClearHoldTime.Value;
            float progress = hold <= 0 ? 1 : Mathf.Clamp01((Time.realtimeSinceStartup - _clearStart) * 1000 / hold);
            var bar = new Rect(cx - 130 * s, keys.y + keys.height + 6 * s, 260 * s, Mathf.Max(3, 8 * s));
            GUI.color = new Color(1, 1, 1, .2f);
            GUI.DrawTexture(bar, FirstHint._white);
            GUI.color = new Color32(255, 140, 0, 255);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * progress, bar.height), FirstHint._white);
            GUI.color = Color.white;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(e);
            Close(false);
        }
    }

    // "Empty", "Neutral" for 0, else each expression by the game's name for it, with the game's key
    // for it where one is bound, e.g. "Happy [1], Sad".
    static string Describe(string slot, List<string> names)
    {
        if (slot.Length == 0) return "Empty";
        List<int> face = SavedExpression.Parse(slot).Where(i => i > 0).ToList();
        if (face.Count == 0) return "Neutral";
        return string.Join(", ", face.Select(n =>
        {
            string name = n < names.Count && names[n].Length > 0 ? names[n] : "#" + n;
            string key = Game.ExpressionKey(n);
            return key == null ? name : $"{name} [{key}]";
        }));
    }

    void MakeStyles(float s)
    {
        // Rebuilt only when the screen height changes, as FirstHint's are.
        if (_panel != null && Screen.height == _styleHeight) return;
        _styleHeight = Screen.height;

        FirstHint.MakeTextures();
        _panel = new GUIStyle { border = new RectOffset(18, 18, 18, 18) };
        _panel.normal.background = FirstHint._panelTex;
        _name = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.Max(10, Mathf.RoundToInt(19 * s)),
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            richText = true
        };
        _name.normal.textColor = Color.white;
        _face = new GUIStyle(_name)
        {
            fontSize = Mathf.Max(9, Mathf.RoundToInt(15 * s)),
            fontStyle = FontStyle.Normal
        };
        _face.normal.textColor = new Color32(200, 205, 220, 255);
    }
}
