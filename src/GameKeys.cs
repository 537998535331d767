/*
 * Reads the game's keyboard-and-mouse input map into one shared list of bindings. The map is
 * reread at most once a second; between reads the cached list is returned. Each read clears and
 * refills that list and recomputes Version as a running hash over every entry it adds. Callers get
 * the list itself, so a later read changes it under them.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;
// The game's own keyboard and mouse bindings, read from its input map at most once a second.
internal static class GameKeys
{
    internal readonly struct Binding
    {
        internal readonly InputAction Action;
        internal readonly bool Negative; // The negative direction of a two-axis binding.
        internal readonly KeyCode Key;
        internal readonly bool Button;

        internal Binding(InputAction action, bool negative, KeyCode key, bool button)
        {
            Action = action;
            Negative = negative;
            Key = key;
            Button = button;
        }
    }

    private static readonly List<Binding> Read = new();
    private static float _readAt = float.NegativeInfinity;

    // A hash of the last read, so a change in the game's bindings can be told apart.
    internal static int Version { get; private set; }

    internal static List<Binding> All()
    {
        var now = Frame.UnscaledTime;
        // An empty list never counts as cached. For example, a read at 10.0 is reused at 10.5 and
        // redone at 11.0, but a read that found no map is redone on every call.
        if (now - _readAt < 1f && Read.Count > 0) return Read;
        _readAt = now;
        Read.Clear();
        // Seeds the hash, so a missing map leaves Version at 17.
        Version = 17;
        try
        {
            var map = InputMapper.Current?.m_currentKeyMouseMap;
            if (map is null) return Read;
            for (var i = 0; i < map.Length; i++)
            {
                var data = map[i];
                if (data is null) continue;
                if (data.type == InputType.TwoAxis)
                {
                    // A two-axis entry yields two bindings, positive then negative, and neither is
                    // a button.
                    Add(data.action, false, data.axisPosIsMouseButton ? Mouse(data.axisPosMouseButtonIndex) : data.axisPosKeycode, false);
                    Add(data.action, true, data.axisNegIsMouseButton ? Mouse(data.axisNegMouseButtonIndex) : data.axisNegKeycode, false);
                }
                else if (data.device == InputMapperDevice.Keyboard) Add(data.action, false, data.keycode, data.type == InputType.Button);
                else if (data.device == InputMapperDevice.Mouse) Add(data.action, false, Mouse(data.mouseButtonIndex), data.type == InputType.Button);
            }
        }
        catch (Exception failure) { Plugin.Error("ui-games-key-bindings", "The game's key bindings could not be read: " + failure); }
        return Read;
    }

    internal static KeyCode Of(InputAction action, bool negative)
    {
        var all = All();
        for (var i = 0; i < all.Count; i++)
            if (all[i].Action == action && all[i].Negative == negative) return all[i].Key;
        // Also returned while the map is missing or unreadable.
        return KeyCode.None;
    }

    /// <summary>
    /// Index 2 gives Mouse2, and 7 gives None, which Add drops.
    /// </summary>
    private static KeyCode Mouse(int index) => index < 0 || index > 6 ? KeyCode.None : KeyCode.Mouse0 + index;

    private static void Add(InputAction action, bool negative, KeyCode key, bool button)
    {
        if (key != KeyCode.None) Read.Add(new Binding(action, negative, key, button));
        // Hashed even for None, so clearing a key still changes Version.
        Version = Version * 31 + (int)action * 7 + (int)key * 3 + (button ? 1 : 0);
    }
}
