using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;
/// <summary>
/// Passes presses of key actions that share a key with the game's buttons on to those buttons,
/// while the game's own reading of them is blocked through a lease.
/// </summary>
internal static class KeyHandBack
{
    private sealed class Share
    {
        internal KeyAction Action;
        internal KeyCode Key;
        internal bool RawHeld; // The action's key as last read from input polling.
        internal bool Passing; // The press has been passed straight on to the game.
        internal InputAction[] Game = Array.Empty<InputAction>(); // The game's button(s) on the key.
    }

    private static readonly List<Share> Shares = new();
    private static readonly List<InputAction> Blocked = new();
    private static InputLease _lease;
    private static int _bookVersion = -1;
    private static int _gameVersion = int.MinValue;

    // Main thread, every frame. The game's buttons on a shared key are blocked; a press the action's gesture is not deciding goes straight on to them, and the gesture's own give-down and give-up are passed on too.
    internal static void Update()
    {
        if (KeyBinds.Actions.Count == 0) return;
        if (!Live()) { End(); return; }
        var game = GameKeys.All();
        // Shares are rebuilt when either the key book or the game's bindings change.
        if (_bookVersion != KeyBinds.Book.Version || _gameVersion != GameKeys.Version) Rebuild(game);
        if (Shares.Count == 0) { End(); return; }
        // A lost or missing lease is taken again; Reset first so a key already down is not taken
        // as a new press.
        if (_lease == null || !_lease.IsHeld) { Reset(); _lease = InputLease.Take("EvtaNix.ForgeUI"); _lease.Block(Blocked.ToArray()); }
        for (var i = 0; i < Shares.Count; i++)
        {
            var share = Shares[i];
            var held = UnityEngine.Input.GetKey(share.Key); // From input polling, not the pulse.
            ref var pulse = ref share.Action.Pulse;
            // A fresh press the gesture is not busy deciding goes straight through, held until the
            // key comes up.
            if (held && !share.RawHeld && !pulse.Busy) { share.Passing = true; Give(share, true); }
            else if (!held && share.Passing) { share.Passing = false; Give(share, false); }
            // The gesture's own give-down and give-up are passed on separately, so a deferred
            // press still reaches the game.
            if (pulse.GiveDown) Give(share, true);
            if (pulse.GiveUp) Give(share, false);
            share.RawHeld = held;
        }
    }

    private static void Give(Share share, bool down)
    {
        // Without a lease there is nothing to press through.
        if (_lease == null) return;
        foreach (var axis in share.Game)
            if (down) _lease.Press(axis); else _lease.Release(axis, false);
    }

    // Off while a key is being captured and outside play.
    private static bool Live() => !KeyBinds.Capture.Active && UIKitFrame.InPlay();

    // A key action is shared when it hands back and its key is one of the game's buttons.
    private static void Rebuild(List<GameKeys.Binding> game)
    {
        // Versions are stored before the build, so a failure part-way does not rebuild every
        // frame.
        _bookVersion = KeyBinds.Book.Version; _gameVersion = GameKeys.Version;
        // The lease is dropped so the next Update takes a new one blocking the new list.
        End();
        Shares.Clear();
        Blocked.Clear();
        var hits = new List<InputAction>();
        foreach (var action in KeyBinds.Actions)
        {
            if (action.Code == 0 || !KeyBinds.Book.HandsBack(action.Index)) continue;
            var key = (KeyCode)action.Code;
            hits.Clear();
            foreach (var item in game)
                if (item.Button && item.Key == key && !hits.Contains(item.Action)) hits.Add(item.Action);
            if (hits.Count == 0) continue;
            Shares.Add(new Share { Action = action, Key = key, Game = hits.ToArray() });
            foreach (var hit in hits)
                if (!Blocked.Contains(hit)) Blocked.Add(hit); // Blocked up front; Give passes presses on.
        }
    }

    private static void End()
    {
        if (_lease == null) return;
        _lease.Dispose();
        _lease = null;
        Reset();
    }

    // Each shared key starts again from its current state.
    private static void Reset()
    {
        foreach (var share in Shares) { share.Passing = false; share.RawHeld = UnityEngine.Input.GetKey(share.Key); }
    }
}
