using System;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>A look for <see cref="HitFeedback"/> - which kinds show, and how bright.</summary>
public sealed class HitFeedbackStyle
{
	/// <summary>Show the damage numbers above what you hit?</summary>
	public bool Numbers { get; init; } = true;

	/// <summary>Show the crosshair marker when you hit, and a bolder one when you kill?</summary>
	public bool HitMarker { get; init; } = true;

	/// <summary>Leave a mark where an enemy died?</summary>
	public bool KillMark { get; init; } = true;

	/// <summary>Show the X beside the numbers when an enemy goes down?</summary>
	public bool KillConfirm { get; init; } = true;

	/// <summary>Also show the hits you land yourself?</summary>
	public bool LocalHits { get; init; } = true;

	/// <summary>The most numbers in flight at once.</summary>
	public int MaxNumbers { get; init; } = 8;

	/// <summary>The number's starting height in HUD pixels.</summary>
	public float NumberPx { get; init; } = 15f;

	/// <summary>How far a number rises, in HUD pixels.</summary>
	public float Rise { get; init; } = 26f;

	/// <summary>How long a number shows, in seconds.</summary>
	public float NumberSeconds { get; init; } = 0.8f;

	/// <summary>For this long after one, the next hit adds onto it instead of starting its own.</summary>
	public float MergeSeconds { get; init; } = 0.45f;

	/// <summary>A hit's number.</summary>
	public Color NumberColour { get; init; } = UIKitColors.Cockpit;

	/// <summary>A critical hit's number, and its marker.</summary>
	public Color CriticalColour { get; init; } = UIKitColors.Amber;

	/// <summary>A kill's number, marker and mark.</summary>
	public Color KillColour { get; init; } = UIKitColors.Red;

	/// <summary>The crosshair marker's.</summary>
	public Color MarkerColour { get; init; } = UIKitColors.Bright;

	/// <summary>The first problem with it, or null.</summary>
	internal string? Problem()
	{
		// Every bound is inclusive. MaxNumbers 1 and 32 are both accepted.
		if (MaxNumbers < 1 || MaxNumbers > FloatingNumbers.Limit) return "MaxNumbers must be 1.." + FloatingNumbers.Limit;
		// Written as negated ranges so a NaN value fails the check as well; a plain "< 8 || > 48"
		// would let NaN through.
		if (!(NumberPx >= 8f && NumberPx <= 48f)) return "NumberPx must be 8..48";
		if (!(Rise >= 0f && Rise <= 200f)) return "Rise must be 0..200";
		if (!(NumberSeconds >= 0.2f && NumberSeconds <= 5f)) return "NumberSeconds must be 0.2..5 seconds";
		if (!(MergeSeconds >= 0f && MergeSeconds <= 2f)) return "MergeSeconds must be 0..2 seconds";
		return null;
	}
}

/// <summary>
/// A damage number that floats up above its hit, a hit marker when you land one, a
/// kill mark where an enemy died, and an X beside the numbers when an enemy goes down.
/// A player setting switches it all off for every mod.
/// <para>
/// Mods get their own with <see cref="HitFeedbacks.Add"/>; the style is live.
/// </para>
/// </summary>
/// <remarks><i>Registered by <see cref="HitFeedbacks.Add"/>.</i></remarks>
public sealed class HitFeedback
{
	private HitFeedbackStyle _style;

	// Numbers shown one after another must not land in the same place.
	private int _spread;
	internal HitFeedback(string id, HitFeedbackStyle style) { Id = id; _style = style; }

	/// <summary>The name this instance is registered under - unique for the whole game.</summary>
	public string Id { get; }

	/// <summary>Whether it shows at all - one at a time; a feedback that is not the current one shows nothing.</summary>
	public bool Active { get => HitFeedbacks.IsOn(this); set => HitFeedbacks.SetActive(this, value); }

	/// <summary>The current look; assigning one with a problem is refused.</summary>
	public HitFeedbackStyle Style
	{
		get => _style;
		// A null style throws. A style that fails Problem is logged and dropped, and the old style
		// stays in use. Only an accepted style is passed to Restyle.
		set { if (value is null) throw new ArgumentNullException(nameof(value)); var failure = value.Problem(); if (failure is not null) { Plugin.Error("ui-hit-feedback-style-refused", Id + ": hit feedback style refused: " + failure + "."); return; } _style = value; HitFeedbacks.Restyle(this); }
	}

	/// <summary>A marker pulse with no number.</summary>
	public void Pulse(HitKind kind = HitKind.Hit) { if (Active) HitFeedbacks.Pulse(kind); }

	/// <summary>A number on the HUD, not tied to a place in the world.</summary>
	public void Show(float amount, HitKind kind = HitKind.Hit)
	{
		if (!Active) return;
		// Each HUD number takes the next spread step. Step 0 lands at (36, 14), step 1 at (57,
		// 41), step 2 at (43, 32). x cycles through five offsets from 36 to 64, and y through four
		// from 14 to 41.
		int spread = _spread++;
		HitFeedbacks.Number(0L, amount, kind, 36f + (spread * 13 % 5) * 7f, 14f + (spread * 7 % 4) * 9f, 0f, world: false);
	}

	/// <summary>A number at a point in the world; a kill also leaves its mark there.</summary>
	public void ShowAt(Vector3 at, float amount, HitKind kind = HitKind.Hit)
	{
		if (!Active) return;
		// Every number from a mod is shown with key 0. Only LocalHit and Critical pass a real key.
		HitFeedbacks.Number(0L, amount, kind, at.x, at.y, at.z, world: true);
		if (kind == HitKind.Kill) HitFeedbacks.Killed(at);
	}

	/// <summary>Remove it from the game entirely - for an unload.</summary>
	public void Remove() => HitFeedbacks.Remove(this);
}
