/*
 * Builds a screen of our own from clones of the settings page's pieces: section buttons stacked
 * down the left, scroll windows laid out left to right, and buttons whose clicks log failures and
 * can rebuild the screens. Copies placed straight onto the holder are recorded in Created and
 * Mine. Finish snapshots their rest positions and scales, so that Hold can keep them scaled to the
 * current resolution and offset against the page's pan. AddWindow reads layout state that
 * FillScreen changes, so FillScreen only affects windows added after it.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using UnityEngine;

namespace ForgeUI;

/// <summary>A screen of our own on the game's settings page.</summary>
public sealed class MenuScreen
{
	internal const float FillTop = 530f;
	/// <summary>The gap between windows when the screen is filled.</summary>
	internal const float FillGap = 24f;
	/// <summary>
	/// Space between a window's bottom and the y value handed to its MenuScreenWindow.
	/// </summary>
	internal const float BelowWindow = 45f;
	internal const float SectionX = -1180f;
	internal const float SectionTop = 550f;
	internal const float SectionStep = 80f;
	internal const float WindowX = -830f;
	internal const float WindowTop = 550f;
	internal const float WindowGap = 60f;
	internal const float WindowHeight = 880f;
	internal const float RowHeight = 50f;
	internal const float RowGap = 5f;
	internal const float RowInset = 20f;
	internal const float CellPad = 14f;
	internal const float CellGap = 12f;
	internal const string RowName = "ForgeUI.ScreenRow";

	private readonly UITexts _texts;
	/// <summary>
	/// Count of sections added so far, which sets the next section's y. The third section lands at
	/// 550 - 80 * 2 = 390.
	/// </summary>
	private int _sections;
	private bool _fill;
	/// <summary>
	/// Height that fill-mode windows share, set by FillScreen.
	/// </summary>
	private float _fillRoom;
	/// <summary>
	/// Resolution last fitted. Finish zeroes it to force a refit.
	/// </summary>
	private Vector2 _fitFor;
	private Vector2 _shift;

	/// <summary>The nearest the screen's pieces come to the screen's edge.</summary>
	internal const float EdgeGap = 30f;

	private readonly List<MenuScreenWindow> _windows = new();
	/// <summary>
	/// Left x of the next window. It advances by each window's width plus _gap.
	/// </summary>
	private float _nextX = WindowX;
	private float _gap = WindowGap;

	internal readonly List<GameObject> Created = new();
	/// <summary>
	/// Native pointers of the pieces copied onto the holder.
	/// </summary>
	internal readonly HashSet<nint> Mine = new();
	internal readonly List<nint> Routes = new();

	/// <summary>
	/// Each holder piece's transform with its position and scale at Finish. Fit restores these
	/// before measuring, so repeated fits never compound.
	/// </summary>
	private readonly List<(Transform, Vector3, Vector3)> _rest = new();
	private float _scale = 1f;

	/// <param name="page">The settings page the screen is added to.</param>
	/// <param name="holder">That page's transform — where the screen's pieces land.</param>
	/// <param name="texts">The texts the screen's captions are read from.</param>
	/// <param name="section">The template a section's button is copied from.</param>
	/// <param name="redButton">The page's red button template.</param>
	/// <param name="window">The page's scroll window — the template of the screen's windows.</param>
	/// <param name="row">The page's settings row template.</param>
	internal MenuScreen(CM_PageSettings page, Transform holder, UITexts texts, GameObject section, GameObject redButton, CM_ScrollWindow window, CM_SettingsItem row)
	{
		Page = page;
		Holder = holder;
		_texts = texts;
		SectionTemplate = section;
		RedTemplate = redButton;
		WindowTemplate = window;
		RowTemplate = row;
	}

	internal CM_PageSettings Page { get; }

	internal Transform Holder { get; }

	internal GameObject SectionTemplate { get; }

	internal GameObject RedTemplate { get; }

	internal CM_ScrollWindow WindowTemplate { get; }

	internal CM_SettingsItem RowTemplate { get; }

	internal string Text(UIText text)
	{
		// A null text is read as UIText.Empty.
		return (text ?? UIText.Empty).In(_texts);
	}

	/// <summary>Add a section to the screen, listed top to bottom in the order added.</summary>
	public void AddSection(UIText text, bool selected, Action onClick)
	{
		var button = Button(SectionTemplate, Text(text), onClick);
		// The post-increment puts the first section at y 550 and the second at 470.
		button.transform.localPosition = new Vector3(SectionX, SectionTop - SectionStep * _sections++, 0f);
		Bright(button, selected);
	}

	/// <summary>Add a window beside the ones already added.</summary>
	public MenuScreenWindow AddWindow(UIText header, float width, float below = 0f)
	{
		var top = _fill ? FillTop : WindowTop;
		// In fill mode the room shrinks by below, so a room of 900 with below 100 gives 800.
		var height = _fill ? _fillRoom - below : WindowHeight;
		var copy = Copy(WindowTemplate.gameObject, "ForgeUI.ScreenWindow");
		var window = copy.GetComponent<CM_ScrollWindow>() ?? throw new InvalidOperationException("the settings window copy has no CM_ScrollWindow");
		var content = window.m_contentContainer != null ? window.m_contentContainer.transform : null;
		if (content != null)
		{
			// Empties the copied window's content. Drop deactivates each child at once because
			// Unity destroys objects only at the end of the frame.
			for (var i = content.childCount - 1; i >= 0; i--)
			{
				Drop(content.GetChild(i).gameObject);
			}
		}

		foreach (var timed in copy.GetComponentsInChildren<CM_TimedButton>(true))
		{
			Drop(timed.gameObject);
		}

		window.Setup();
		window.SetSize(new Vector2(width, height));
		window.SetHeader(Text(header));
		copy.transform.localPosition = new Vector3(_nextX, top, 0f);
		// The y passed here lies under the window. With top 550 and height 880 it is 550 - 880 -
		// 45 = -375.
		var screenWindow = new MenuScreenWindow(this, window, width, _nextX, top - height - BelowWindow);
		_nextX += width + _gap;
		_windows.Add(screenWindow);
		return screenWindow;
	}

	/// <summary>
	/// The horizontal space the next window leaves free beside it on the line.
	/// </summary>
	/// <param name="minimum">Returned when the page is not laid out yet, or when the room is already gone.</param>
	public float RoomAcross(float nextWidth, float minimum)
	{
		var size = Page.m_screenResVec2;
		// A zero holder scale is treated as 1 to avoid dividing by zero.
		var scale = Holder.localScale.x != 0f ? Holder.localScale.x : 1f;
		var next = nextWidth > 0f ? nextWidth + _gap : 0f;
		if (size.x <= 0f)
		{
			return minimum;
		}

		// Half the scaled width, less the edge gap, the next x and the next window. For 1920 wide
		// at scale 1, _nextX -830, width 400 and gap 60: 960 - 30 + 830 - 460 = 1300.
		return Math.Max(minimum, size.x / 2f / scale - EdgeGap - _nextX - next);
	}

	public void Rebuild()
	{
		MenuScreens.Rebuild();
	}

	/// <summary>Makes the windows added after this fill the page from its left edge.</summary>
	public void FillScreen(float minimumWidth)
	{
		var size = Page.m_screenResVec2;
		if (size.x <= 0f || size.y <= 0f)
		{
			return;
		}

		var scale = Holder.localScale.x != 0f ? Holder.localScale.x : 1f;
		var across = size.x / scale - WindowGap;
		_fill = true;
		_gap = FillGap;
		// Starts at the page's left edge plus EdgeGap, so at 1920 wide and scale 1 it starts at
		// -930.
		_nextX = -size.x / 2f / scale + EdgeGap;
		// When the page is narrower than minimumWidth, windows grow taller by that shortfall. At
		// 1920x1080 with a minimum of 2000: (530 + 540 - 30) / (1860 / 2000) ≈ 1118.
		_fillRoom = (FillTop + size.y / 2f / scale - EdgeGap) / Math.Min(1f, across / minimumWidth);
	}

	/// <summary>
	/// Height kept clear for a showing toast.
	/// </summary>
	public float ToastRoom => MenuScreens.ToastShowing ? 95f : 0f;

	public void Toast(UIText text, NoticeTone tone = NoticeTone.Alert, float seconds = 4f, UIText action = null, Action onAction = null)
	{
		MenuScreens.Toast(Text(text), tone, seconds, action == null ? null : Text(action), onAction);
	}

	internal void ShowToast(string text, NoticeTone tone, string action, Action onAction)
	{
		MenuScreenWindow widest = null;
		foreach (var window in _windows)
		{
			// The strict comparison means a tie keeps the earlier window. With no windows,
			// ToastPiece becomes null.
			if (widest == null || window.Width > widest.Width)
			{
				widest = window;
			}
		}

		// Any tone other than Warn or Alert is shown as Bright.
		var menuTone = tone switch
		{
			NoticeTone.Warn => MenuTone.Warn,
			NoticeTone.Alert => MenuTone.Alert,
			_ => MenuTone.Bright,
		};
		ToastPiece = widest?.Strip(MenuText.Tint(text, menuTone), action, onAction);
	}

	internal GameObject ToastPiece { get; private set; }

	internal void Finish()
	{
		MenuScreens.ShowToast(this);
		foreach (var window in _windows)
		{
			window.Finish();
		}

		// The snapshot is taken after the toast and windows are finished, so whatever they have
		// added to Created by then is held too.
		_rest.Clear();
		foreach (var piece in Created)
		{
			_rest.Add((piece.transform, piece.transform.localPosition, piece.transform.localScale));
		}

		// Any real resolution differs from zero, so Hold fits again.
		_fitFor = Vector2.zero;
		Hold();
	}

	/// <summary>Keeps the screen's pieces fitted to the screen and in place over the page.</summary>
	internal void Hold()
	{
		// Nothing is held before Finish has run.
		if (_rest.Count == 0)
		{
			return;
		}

		var size = Page.m_screenResVec2;
		if (size != _fitFor && size.x > 0f && size.y > 0f)
		{
			_fitFor = size;
			Fit(size);
		}

		// The pan is measured against the first piece and subtracted from every piece, so the
		// screen stays put while the page pans.
		var pan = PagePan.Offset(Page, _rest[0].Item1);
		foreach (var (piece, position, _) in _rest)
		{
			// Pieces already destroyed on the native side are skipped.
			if (piece == null || piece.WasCollected)
			{
				continue;
			}

			// The position is the rest position scaled and shifted, less the pan, with z left
			// alone. A rest x of -830 at scale 0.9 with shift 20 gives -727.
			var target = new Vector3(position.x * _scale + _shift.x - pan.x, position.y * _scale + _shift.y - pan.y, position.z);
			// Assigns only on change, since Hold runs repeatedly.
			if (piece.localPosition != target)
			{
				piece.localPosition = target;
			}
		}
	}

	private void Fit(Vector2 size)
	{
		foreach (var (piece, position, scale) in _rest)
		{
			piece.localPosition = position;
			piece.localScale = scale;
		}

		var left = float.MaxValue;
		var bottom = float.MaxValue;
		var right = float.MinValue;
		var top = float.MinValue;
		foreach (var (piece, _, _) in _rest)
		{
			foreach (var renderer in piece.GetComponentsInChildren<Renderer>(false))
			{
				// Renderers inside settings rows are left out of the measured bounds.
				if (renderer.GetComponentInParent<CM_SettingsItem>() != null)
				{
					continue;
				}

				var min = Holder.InverseTransformPoint(renderer.bounds.min);
				var max = Holder.InverseTransformPoint(renderer.bounds.max);
				// Both corners are compared both ways because the holder's transform may flip an
				// axis.
				left = Math.Min(left, Math.Min(min.x, max.x));
				right = Math.Max(right, Math.Max(min.x, max.x));
				bottom = Math.Min(bottom, Math.Min(min.y, max.y));
				top = Math.Max(top, Math.Max(min.y, max.y));
			}
		}

		_scale = 1f;
		_shift = Vector2.zero;
		// When nothing was measured, the screen is left unscaled and unshifted.
		if (right <= left || top <= bottom)
		{
			return;
		}

		var holderScale = Holder.localScale.x != 0f ? Holder.localScale.x : 1f;
		var halfWidth = size.x / 2f / holderScale;
		var halfHeight = size.y / 2f / holderScale;
		var ceiling = halfHeight - EdgeGap;
		var bar = Page.GetComponentInChildren<CM_MenuBar>();
		if (bar is not null)
		{
			var pan = PagePan.Offset(Page, _rest[0].Item1);
			foreach (var renderer in bar.GetComponentsInChildren<Renderer>(false))
			{
				// The allowed top drops below the menu bar's lowest renderer, corrected for the
				// pan, less EdgeGap.
				ceiling = Math.Min(ceiling, Holder.InverseTransformPoint(renderer.bounds.min).y + pan.y - EdgeGap);
			}
		}

		// The measured box and the allowed box, inset by EdgeGap, go to BoxFit.Fit. Hold then
		// applies its scale and shift to the rest positions.
		var (fitScale, shiftX, shiftY) = BoxFit.Fit(new HudBox(left, bottom, right, top), new HudBox(-halfWidth + EdgeGap, -halfHeight + EdgeGap, halfWidth - EdgeGap, ceiling));
		_scale = fitScale;
		_shift = new Vector2(shiftX, shiftY);
		foreach (var (piece, _, scale) in _rest)
		{
			// Each scale is multiplied from the rest scale, not from the current one.
			piece.localScale = scale * fitScale;
		}
	}

	internal GameObject Copy(GameObject template, string name, Transform parent = null)
	{
		// Without a parent, a copy lands on the holder and is tracked. Copies given a parent are
		// left out of Created and Mine, so Hold never moves them on their own.
		var copy = UnityEngine.Object.Instantiate(template, parent ?? Holder);
		copy.name = name;
		NativeUi.StripLocalization(copy);
		copy.SetActive(true);
		if (parent == null)
		{
			Created.Add(copy);
			Mine.Add(copy.Pointer);
		}

		return copy;
	}

	internal CM_Item Button(GameObject template, string text, Action onClick)
	{
		var item = Copy(template, "ForgeUI.ScreenButton").GetComponent<CM_Item>() ?? throw new InvalidOperationException("the settings button copy has no CM_Item");
		NoTooltip(item);
		item.SetText(text);
		// Every click goes through Guard, and the route's result is kept in Routes.
		Routes.Add(Input.Route(item, Guard(onClick), null));
		return item;
	}

	internal static void NoTooltip(CM_Item item)
	{
		var info = item.m_tooltipInfo;
		// An item without tooltip info is left as it is.
		if (info is null)
		{
			return;
		}

		info.UseTooptip = false;
		info.TooltipHeader = "";
		info.TooltipText = "";
		item.m_tooltipInfo = info;
	}

	internal static void Bright(CM_Item item, bool on)
	{
		// Turning it off leaves the fade alpha unchanged and only reapplies it.
		if (on)
		{
			item.m_textAlphaOut = 1f;
		}

		item.CheckAndSetTextAlpha();
	}

	/// <summary>Wraps a click handler so a failure is logged and the screens are rebuilt if asked.</summary>
	internal static Action Guard(Action onClick)
	{
		return () =>
		{
			// StopAsking is called before the handler. Its answer decides the rebuild, even when
			// the handler throws.
			var rebuild = MenuScreens.StopAsking();
			try
			{
				onClick();
			}
			catch (Exception e)
			{
				Plugin.Error("ui-menu-screen-click-failed", "Menu screen click failed: " + e);
			}

			if (rebuild)
			{
				MenuScreens.Rebuild();
			}
		};
	}

	private static void Drop(GameObject go)
	{
		// Deactivated first because Destroy takes effect only at the end of the frame.
		go.SetActive(false);
		UnityEngine.Object.Destroy(go);
	}
}
