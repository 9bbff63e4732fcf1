// Stand-in for the legacy UnityEngine.Input class and KeyCode: the player uses the Input System package only, so reading the legacy class throws as Unity does then.
using System;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Return = 13,
        F = 102,
        KeypadEnter = 271,
        F9 = 290, F10 = 291, F11 = 292, F12 = 293,
    }

    /// <summary>
    /// The legacy input class. Active input handling is "Input System Package (New)", so every read throws
    /// InvalidOperationException with Unity's message, as a Unity player set up that way does.
    /// </summary>
    public static class Input
    {
        internal const string NewInputSystemOnly = "You are trying to read Input using the UnityEngine.Input class, but you have switched active Input handling to Input System package in Player Settings.";

        public static bool GetKeyDown(KeyCode key) => throw new InvalidOperationException(NewInputSystemOnly);
    }
}
