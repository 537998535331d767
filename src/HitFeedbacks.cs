using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>Mods' damage numbers and hit marks, with one HUD showing whichever is on.</summary>
internal static class HitFeedbacks
{
	private static ConfigEntry<bool>? _enabled;
	private static readonly Dictionary<string, HitFeedback> Registered = new(System.StringComparer.Ordinal);
	private static readonly ScopeSwitches<HitFeedback> Scopes = new();
	private static HitFeedbackView? _view;

	internal static HitFeedback Add(HitFeedback feedback)
	{
		// A duplicate Id is logged and gives null, and the instance already registered under that
		// Id stays in place.
		if (Registered.ContainsKey(feedback.Id)) { Plugin.Error("ui-hit-feedback-not-added-name-already", feedback.Id + ": hit feedback not added: the name is already taken."); return null!; }
		PatchGroups.Ensure(PatchGroup.LocalHits);
		// The setting is bound once, on the first Add, and is shared by every mod's feedback.
		_enabled ??= ForgeCore.Settings.Bind("EvtaNix.ForgeUI", "HitFeedback", "Enabled", true, "Shows the damage numbers, hit marker and kill marks that mods such as Forge Frames switch on. Turn off to hide them in every mod.");
		// If the HUD view cannot be created, the feedback is not registered. Add gives null, and a
		// later Add tries to create the view again.
		if (_view is null) { _view = Hud.Add<HitFeedbackView>(ModIds.Join("EvtaNix.ForgeUI", "HitFeedback"), new(), new HudSlot(HudRegion.World)); if (_view is null) return null!; }
		Registered.Add(feedback.Id, feedback);
		return feedback;
	}

	/// <summary>Whether a feedback is the current one.</summary>
	internal static bool IsOn(HitFeedback feedback) => Scopes.IsOn(feedback);

	/// <summary>Switch a feedback on or off; one that is not registered cannot be switched on. With none on the Book is cleared, otherwise it takes the current one's style.</summary>
	internal static void SetActive(HitFeedback feedback, bool on)
	{
		if (on && !Registered.ContainsKey(feedback.Id)) return;
		// Set reports whether anything changed. With no change there is nothing to restyle or
		// clear.
		if (!Scopes.Set(feedback, on)) return;
		var now = Scopes.Current;
		if (now is null) Book.Clear();
		else Restyle(now);
	}

	/// <summary>The style changed - size the Book to it now, if this is the current feedback.</summary>
	internal static void Restyle(HitFeedback feedback)
	{
		if (!ReferenceEquals(Scopes.Current, feedback)) return;
		var style = feedback.Style;
		// A new Book is built only when the capacity differs. That drops the numbers and marks in
		// flight, while a change of timing alone keeps them.
		if (Book.Numbers.Capacity != style.MaxNumbers) Book = new(style.MaxNumbers);
		Book.Numbers.Seconds = style.NumberSeconds;
		Book.Numbers.MergeSeconds = style.MergeSeconds;
	}

	/// <summary>The feedback went away - a mod's cleanup.</summary>
	internal static void Remove(HitFeedback feedback)
	{
		SetActive(feedback, false);
		// The entry is removed only when it holds this very instance, so removing a stale object
		// cannot unregister another feedback that has the same Id.
		if (Registered.TryGetValue(feedback.Id, out var held) && ReferenceEquals(held, feedback)) Registered.Remove(feedback.Id);
	}

	// ─────────────── what the view draws, from a mod's feedback ───────────────

	/// <summary>The numbers and marks the view draws.</summary>
	internal static HitFeedbackBook Book { get; private set; } = new(8);

	/// <summary>The style to show with right now - the current feedback's, while the setting is on.</summary>
	internal static HitFeedbackStyle? Live
	{
		get
		{
			var feedback = Scopes.Current;
			// Null when the player setting is off or no feedback is current. The view then has no
			// style to draw with.
			return _enabled?.Value == true && feedback is not null ? feedback.Style : null;
		}
	}

	/// <summary>Whether the hits you land yourself are shown.</summary>
	internal static bool WantsLocalHits => Live is { LocalHits: true };

	/// <summary>The crosshair pulse a hit of this kind makes.</summary>
	internal static void Pulse(HitKind kind) => Book.Pulse(kind, Time.time, Time.frameCount);

	/// <summary>A number that floats up at a point in the world, or on the HUD.</summary>
	internal static void Number(long key, float amount, HitKind kind, float x, float y, float z, bool world)
	{
		// Zero, negative and NaN amounts make no number.
		if (amount <= 0 || float.IsNaN(amount)) return;
		Book.Numbers.Add(key, Time.time, amount, kind, x, y, z, world, Time.frameCount);
	}

	/// <summary>An enemy went down over there.</summary>
	internal static void Killed(Vector3 at) => Book.Killed(Time.time, at.x, at.y + 0.2f, at.z);

	/// <summary>One of your own hits - its number, a marker pulse, and a kill mark when it killed.</summary>
	internal static void LocalHit(long key, float drop, Vector3 at, bool killed)
	{
		// Your own hits show only while the current style asks for them, so with the setting off
		// or no feedback current nothing is recorded.
		if (!WantsLocalHits) return;
		Number(key, drop, HitKind.Hit, at.x, at.y, at.z, true);
		Pulse(killed ? HitKind.Kill : HitKind.Hit);
		if (killed) Killed(at);
	}

	/// <summary>One of yours was a weak spot - mark its number critical, and pulse the marker.</summary>
	internal static void Critical(long key)
	{
		if (!WantsLocalHits) return;
		// Marks the number that has this key, so it has to follow the LocalHit that added the
		// number under the same key.
		Book.Numbers.MarkCritical(key, Time.frameCount);
		Pulse(HitKind.Critical);
	}

	/// <summary>Empties the Book.</summary>
	internal static void Clear() => Book.Clear();
}
