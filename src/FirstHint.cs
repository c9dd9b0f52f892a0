/*
 * Shows a one-time on-screen panel, one second after the player has spawned with a local
 * expression, telling how to open the expression wheel. Update runs the timing: it arms a show
 * time, makes the panel visible, and measures how long the open key has been held. OnGUI draws the
 * panel and fills a progress bar from that same hold start time. Either a long enough hold or the
 * OK button calls Close, which sets SavedExpression.HintShown and writes the state file so the
 * panel never appears again. Textures are built once and shared statically, and styles are rebuilt
 * only when the screen height changes.
 */
using System;
using UnityEngine;

namespace ExpressionSaver;

// Shown once, a moment after the player first spawns with the wheel enabled: how to open the
// wheel. Closing it (OK, or holding the open key) is persisted so it isn't shown again.
internal class FirstHint : MonoBehaviour
{
    // Whether the hint is on screen.
    public static bool Visible;

    const float ShowDelay = 1; // seconds after spawning
    const float CloseHold = .5f; // seconds the open key must be held to close

    // Dark panel with an orange outline, orange button with dark text.
    internal static Texture2D _panelTex;
    static Texture2D _okTex;
    static Texture2D _okHoverTex;
    internal static Texture2D _white; // the hold-to-close bar
    GUIStyle _panel, _line1, _line2, _ok;
    int _styleHeight;
    /// <summary>
    /// Real time at which the panel appears, or -1 while not armed; it is reset whenever the player
    /// is not spawned, so each new spawn waits the full delay.
    /// </summary>
    float _showAt = -1;
    /// <summary>
    /// Real time at which the current hold of the open key began, or -1 while the key is up; OnGUI
    /// reads it to draw the progress bar.
    /// </summary>
    float _holdStart = -1;

    void Update()
    {
        try
        {
            // Checked before spawn state so that a closed hint or a disabled wheel keeps the panel
            // hidden without ever arming the timer.
            if (SavedExpression.HintShown || !Plugin.EnableWheel.Value)
            {
                Visible = false;
                return;
            }

            if (!Game.PlayerSpawned() || Game.LocalExpression() == null)
            {
                Visible = false;
                // Clearing both means a later spawn starts the delay over instead of showing at
                // once.
                _showAt = _holdStart = -1;
                return;
            }

            // Unscaled real time is used, so pausing or changing the time scale does not stretch
            // the delay or the hold.
            float now = Time.realtimeSinceStartup;
            if (!Visible)
            {
                if (_showAt < 0)
                {
                    // The first spawned frame only arms the timer, so the panel cannot appear
                    // before ShowDelay has passed, e.g. a spawn at t=10 shows it on the first
                    // frame with now >= 11.
                    _showAt = now + ShowDelay;
                    return;
                }

                if (now < _showAt) return;

                Visible = true;
                // Hold timing starts fresh when the panel appears; a key already down begins
                // counting on this same frame.
                _holdStart = -1;
            }

            KeyCode key = (KeyCode)Plugin.OpenKey.Value;
            // KeyCode.None turns off closing by key, leaving only the OK button; e.g. a hold
            // starting at t=20.0 closes the panel on the first frame with now >= 20.5.
            if (key != KeyCode.None && Input.GetKey(key))
            {
                if (_holdStart < 0) _holdStart = now;
                if (now - _holdStart >= CloseHold) Close();
            }
            else
            {
                // Letting go before CloseHold restarts the count at the next press.
                _holdStart = -1;
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(e);
            // Only hides the panel for now; because _showAt stays set, the next Update can show it
            // again.
            Visible = false;
        }
    }

    void Close()
    {
        Visible = false;
        // Once HintShown is set, Update returns early for the rest of the session, and Save writes
        // it so it survives restarts.
        SavedExpression.HintShown = true;
        SavedExpression.Save();
        Plugin.Log.LogInfo("Wheel hint closed - it will not be shown again.");
    }

    void OnDisable() => Visible = false;

    void OnGUI()
    {
        if (!Visible) return;

        try
        {
            MakeTextures();
            // Scale relative to a 1080-pixel-tall screen, e.g. 1440 rows gives s=1.333 and a
            // 26.7-pixel padding.
            float s = Screen.height / 1080f;
            // Must follow MakeTextures, because the styles take the textures as their backgrounds.
            MakeStyles(s);

            GUI.depth = -1000; // in front of other GUI

            string key = SavedWheel.KeyName(Plugin.OpenKey.Value).ToUpperInvariant();
            string line1 = (Plugin.Mode.Value == WheelMode.Toggle ? "Press" : "Hold") +
                           " <color=#FF8C00>" + key + "</color> to open the expression wheel and save or pick your expressions";
            string line2 = "Hold <color=#FF8C00>" + key + "</color> to close this message";

            float pad = 20 * s;
            // Capped at 1040*s but always leaving 20 pixels of margin on each side; at 1920x1080
            // this is min(1880, 1040) = 1040.
            float width = Mathf.Min(Screen.width - 40, 1040 * s);
            float textW = width - pad * 2;
            // Heights are measured with wrapping at the text width, so a long key name makes the
            // panel taller rather than overflowing.
            float h1 = _line1.CalcHeight(new GUIContent(line1), textW);
            float h2 = _line2.CalcHeight(new GUIContent(line2), textW);
            float btnH = 38 * s;
            float height = pad + h1 + 6 * s + h2 + 14 * s + btnH + pad;

            var box = new Rect((Screen.width - width) / 2, 40 * s, width, height);
            GUI.Box(box, GUIContent.none, _panel);

            float y = box.y + pad;
            GUI.Label(new Rect(box.x + pad, y, textW, h1), line1, _line1);
            y += h1 + 6 * s;
            GUI.Label(new Rect(box.x + pad, y, textW, h2), line2, _line2);
            y += h2 + 14 * s;

            // OK next to the bar that fills while the player holds the open key (see CloseHold).
            float barW = 260 * s, btnW = 100 * s, gap = 18 * s;
            // Centres the bar, the gap and the button together: 378*s pixels in all.
            float groupX = box.center.x - (barW + gap + btnW) / 2;

            // Vertically centred on the button and never thinner than 3 pixels on small screens.
            var bar = new Rect(groupX, y + btnH / 2 - 4 * s, barW, Mathf.Max(3, 8 * s));
            GUI.color = new Color(1, 1, 1, .2f);
            GUI.DrawTexture(bar, _white);
            // Fraction of CloseHold already held, e.g. 0.25 s gives a half-filled bar; 0 while the
            // key is up.
            float progress = _holdStart < 0 ? 0 : Mathf.Clamp01((Time.realtimeSinceStartup - _holdStart) / CloseHold);
            GUI.color = new Color32(255, 140, 0, 255);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * progress, bar.height), _white); // orange fill
            GUI.color = Color.white;

            if (GUI.Button(new Rect(groupX + barW + gap, y, btnW, btnH), "OK", _ok))
                Close();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError(e);
            Visible = false;
        }
    }

    void MakeStyles(float s)
    {
        int h = Screen.height;
        // Styles are cached and rebuilt only when the height changes, because every font size is
        // scaled from it.
        if (_panel != null && h == _styleHeight) return; // fontSize derives from Screen.height
        _styleHeight = h;

        // The 18-pixel border keeps the rounded corners unstretched when the box is sized.
        _panel = new GUIStyle { border = new RectOffset(18, 18, 18, 18) };
        _panel.normal.background = _panelTex;
        _line1 = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.Max(10, Mathf.RoundToInt(21 * s)),
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            wordWrap = true,
            richText = true
        };
        _line1.normal.textColor = Color.white;
        // Copies line1's settings, then overrides only size and weight.
        _line2 = new GUIStyle(_line1)
        {
            fontSize = Mathf.Max(9, Mathf.RoundToInt(17 * s)),
            fontStyle = FontStyle.Normal
        };
        _line2.normal.textColor = new Color32(200, 205, 220, 255);

        _ok = new GUIStyle(GUI.skin.button)
        {
            fontSize = Mathf.Max(10, Mathf.RoundToInt(18 * s)),
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            border = new RectOffset(12, 12, 12, 12)
        };
        _ok.normal.background = _okTex;
        _ok.hover.background = _okHoverTex;
        _ok.active.background = _okTex;
        _ok.focused.background = _okTex;
        var dark = new Color32(24, 26, 34, 255);
        _ok.normal.textColor = _ok.hover.textColor = _ok.active.textColor = _ok.focused.textColor = dark;
    }

    // Orange-bordered dark panel and an orange box with dark text.
    internal static void MakeTextures()
    {
        // Created once per process; HideAndDontSave keeps them from being unloaded on scene
        // changes.
        if (_panelTex != null) return;
        _panelTex = Rounded(64, 14, 3, new Color32(24, 26, 34, 240), new Color32(255, 140, 0, 255));
        _okTex = Rounded(48, 10, 0, new Color32(255, 140, 0, 255), new Color32(255, 140, 0, 255));
        _okHoverTex = Rounded(48, 10, 0, new Color32(255, 170, 60, 255), new Color32(255, 170, 60, 255));
        _white = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        _white.SetPixel(0, 0, Color.white);
        _white.Apply();
    }

    // Everything outside the rounded rect is transparent, so Unity's 9-slice
    // stretches nothing it makes visible.
    static Texture2D Rounded(int size, float radius, float borderWidth, Color fill, Color border)
    {
        // Builds a size by size texture with rounded corners, where fill is used inside and border
        // within borderWidth of the edge.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        };

        var pixels = new Color[size * size];
        float center = size / 2f;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            // Offset of the pixel centre beyond the inner rectangle where the corners begin;
            // together with the next line this is a rounded-box distance, positive inside and
            // measured from the outer edge.
            float dx = Mathf.Abs(x + .5f - center) - (center - radius);
            float dy = Mathf.Abs(y + .5f - center) - (center - radius);
            float dist = radius - (new Vector2(Mathf.Max(dx, 0), Mathf.Max(dy, 0)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0));

            Color c;
            // More than half a pixel outside the shape is fully transparent.
            if (dist <= -.5f)
                c = Color.clear;
            else
            {
                // Within borderWidth of the edge the colour is border, blending to fill over one
                // pixel.
                c = borderWidth > 0 ? Color.Lerp(border, fill, Mathf.Clamp01(dist - borderWidth + .5f)) : fill;
                // Alpha fades across a one-pixel band at the edge to smooth the outline.
                c.a *= Mathf.Clamp01(dist + .5f);
            }

            pixels[y * size + x] = c;
        }

        tex.SetPixels(pixels);
        // Uploads without mipmaps and makes the texture non-readable, releasing the CPU-side pixel
        // copy.
        tex.Apply(false, true);
        return tex;
    }
}
