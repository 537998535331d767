using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// Reads the game's keybindings and names the keys of them.
    /// </summary>
    /// <remarks>
    /// Which keys carry an action sits in <see cref="GameKeys"/>; this is the reading shared by anyone
    /// who needs to show what a key is bound to, or to react to it.
    /// </remarks>
    public static class UIKitKeys
    {
        /// <summary>
        /// The name of a key, for showing to the player.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>The name, for example <c>A</c> or <c>1</c>.</returns>
        public static string Name(KeyCode key)
        {
            // Mouse buttons are named the way the game's settings name them.
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                // The settings index mouse buttons from 0, so Mouse0 is 0. An empty name falls
                // through to key.ToString().
                string mouseName = CellSettingGlobals.GetMouseButtonName((int)key - (int)KeyCode.Mouse0);

                if (!string.IsNullOrWhiteSpace(mouseName))
                {
                    return mouseName;
                }
            }

            // The number row is named by its digit.
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                // Alpha0 to Alpha9 are consecutive, so Alpha7 gives "7".
                return ((int)key - (int)KeyCode.Alpha0).ToString();
            }

            return key.ToString();
        }

        /// <summary>
        /// The key(s) an action is bound to, for showing to the player.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="fallback">Shown where nothing is bound.</param>
        public static string Binding(InputAction action, string fallback = "")
        {
            string name = InputMapper.GetBindingName(action);
            return string.IsNullOrWhiteSpace(name) ? fallback : name;
        }

        /// <summary>
        /// True on the frame the action's key is pressed.
        /// </summary>
        /// <remarks>
        /// <paramref name="negative"/> picks the negative end of an axis.
        /// </remarks>
        public static bool GameKeyDown(InputAction action, bool negative = false)
        {
            KeyCode key = GameKeys.Of(action, negative);
            // An action with nothing bound yields None, which is never reported as pressed.
            return key != KeyCode.None && UnityEngine.Input.GetKeyDown(key);
        }
    }
}
