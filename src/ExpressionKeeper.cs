/*
 * Drives Game's reflection helpers from a Unity Update loop and hands copies of the lists to
 * SavedExpression, whose Save writes them out. Each new PlayerExpression instance gets one
 * restore, taken from SavedExpression. Then the wheel and toggles read at that moment become the
 * baseline for spotting later changes. OnApplicationQuit flushes a save that is still waiting.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ExpressionSaver
{
    // Every 0.25s: once the local player is in a level, restore the saved face a second later;
    // after that, when the wheel or the toggles change, remember them and save a second later.
    internal class ExpressionKeeper : MonoBehaviour
    {
        /// <summary>
        /// Instance ID of the PlayerExpression seen last; a different ID means a new avatar, so the
        /// restore must run again.
        /// </summary>
        private int _currentId;
        private bool _restored;
        private float _restoreAt;
        private float _next;
        private float _saveAt;
        private List<int> _lastWheel = new();
        private List<int> _lastToggles = new();

        private void Update()
        {
            float now = Time.realtimeSinceStartup;

            // The pending save is checked before the 0.25s throttle, so it fires on the first
            // frame past its deadline; a value of 0 means no save is pending.
            if (_saveAt > 0 && now > _saveAt) { _saveAt = 0; SavedExpression.Save(); }
            if (now < _next) return;
            _next = now + 0.25f;
            if (!Plugin.SaveExpression.Value) return;

            try
            {
                Component pe = Game.LocalExpression();
                if (pe == null) return;
                int id = pe.GetInstanceID();
                if (id != _currentId)
                {
                    _currentId = id;
                    _restored = false;
                    _restoreAt = 0;
                    // Returns without restoring, so the new component is restored only on a later
                    // tick.
                    return;
                }

                if (!_restored)
                {
                    if (!Game.InRealLevel()) { _restoreAt = 0; return; }
                    // Example: the first tick in a level at now = 10 sets _restoreAt to 11, and
                    // the restore runs on the first tick after 11; leaving the level before then
                    // clears the timer.
                    if (_restoreAt <= 0) { _restoreAt = now + 1; return; }
                    if (now < _restoreAt) return;
                    Restore(pe);
                    _restored = true;
                    // The baseline is taken after the restore, so the restored face is not treated
                    // as a change and saved again.
                    _lastWheel = Game.ReadWheel(pe);
                    _lastToggles = Game.ReadToggles(pe);
                    return;
                }

                List<int> wheel = Game.ReadWheel(pe);
                List<int> toggles = Game.ReadToggles(pe);
                if (!wheel.SequenceEqual(_lastWheel) || !toggles.SequenceEqual(_lastToggles))
                {
                    _lastWheel = wheel;
                    _lastToggles = toggles;
                    SavedExpression.Wheel = new List<int>(wheel);
                    SavedExpression.Toggles = new List<int>(toggles);
                    // Each further change moves the save one second later, so a burst of quick
                    // changes ends in a single save.
                    _saveAt = now + 1;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError(e);
            }
        }

        private void Restore(Component pe)
        {
            // An empty save stays empty: the game's own default face is left alone.
            if (SavedExpression.Wheel.Count == 0 && SavedExpression.Toggles.Count == 0) return;
            // The wheel and the toggles are applied separately, so a save that holds only toggles
            // leaves the game's wheel as it is.
            if (SavedExpression.Wheel.Count > 0)
                Game.SetFace(pe, SavedExpression.Wheel);
            // The saved toggles are switched on alongside the wheel ones.
            if (SavedExpression.Toggles.Count > 0 && Game.TogglesField.GetValue(pe) is IList toggles)
                foreach (object ti in toggles)
                    if (SavedExpression.Toggles.Contains((int)Game.ToggleIndex.GetValue(ti)))
                        Game.ToggleActive.SetValue(ti, true);
            Plugin.Log.LogInfo($"Expression restored: {SavedExpression.Describe()}");
        }

        private void OnApplicationQuit()
        {
            // Saves at once when a change is still waiting out its one-second delay.
            if (_saveAt > 0) SavedExpression.Save();
        }
    }
}
