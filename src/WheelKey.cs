/*
 * The types of the wheel's settings. WheelKey's members carry UnityEngine.KeyCode's numbers, so a
 * setting's value casts straight to the KeyCode that Input reads, and None is KeyCode.None, which
 * FirstHint takes as no key.
 */
using UnityEngine;

namespace ExpressionSaver;

// The mouse buttons a wheel key can be.
internal enum WheelKey
{
    None = (int)KeyCode.None,
    MouseRight = (int)KeyCode.Mouse1,
    MouseMiddle = (int)KeyCode.Mouse2,
    MouseBack = (int)KeyCode.Mouse3,
    MouseForward = (int)KeyCode.Mouse4
}

// Hold: open while the Open Key is held. Toggle: one press opens, the next closes.
internal enum WheelMode { Hold, Toggle }
