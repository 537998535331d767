/*
 * Lends the local player's shield text line to a caller and tracks each field it changes, so stock
 * values are put back only where nobody else has touched them since. Write sets the gauge and its
 * visibility, then creates or reuses a Borrow, lets Apply adjust the layout, writes the line and
 * records it with Capture. Retext repeats only the text step, and ReadText reports it. Release, or
 * any detected loss of ownership, calls Restore and drops the borrow.
 */
using BepInEx.Unity.IL2CPP;
using UI;
using UnityEngine;

namespace ForgeUI;

/// <summary>Writer for the vanilla local player status line.</summary>
/// <remarks>The next native shield update, including visibility off, clears the borrowed surface first.</remarks>
public sealed class ScreenStatus
{
    /// <summary>Whether the player status surface is currently present.</summary>
    public static bool LayerPresent => GuiManager.Current?.m_playerLayer?.m_playerStatus != null;

    /// <summary>Whether the stock text target can currently be written.</summary>
    public static bool TextPresent => GuiManager.Current?.m_playerLayer?.m_playerStatus?.m_shieldText != null;

    /// <summary>Whether this writer currently holds uniquely borrowed shield text.</summary>
    public bool Holding => _held is not null;
    /// <summary>
    /// Non-null only while a borrow of the current shield text exists; each path that finds the
    /// target changed or the text lost restores it and resets this to null.
    /// </summary>
    private Borrow? _held;

    /// <summary>Writes the stock shield gauge and, when supplied, the borrowed status line.</summary>
    public void Write(bool visible, double value, string? line, Color? color)
    {
        PUI_LocalPlayerStatus? status = GuiManager.Current?.m_playerLayer?.m_playerStatus
            ?? throw new System.InvalidOperationException("The local player status is unavailable.");
        // Same target, but the text changed since the last write: restore what is still ours and
        // report the loss rather than write over the other value.
        if (_held is not null && _held.Text == status.m_shieldText && !_held.OwnsCurrent())
        {
            _held.Restore();
            _held = null;
            throw new ScreenTextLostException();
        }
        // A different target, a hidden gauge or no line ends the borrow quietly.
        if (_held is not null && (_held.Text != status.m_shieldText || !visible || line is null))
        {
            _held.Restore();
            _held = null;
        }
        if (status.m_shieldUIParent != null) status.m_shieldUIParent.SetActive(visible);
        if (!visible) return;
        status.UpdateShield((float)value);
        if (line is null) return;
        TMPro.TextMeshPro? text = status.m_shieldText;
        if (text == null) return;
        if (_held is not null && _held.Text != text)
        {
            _held.Restore();
            _held = null;
        }
        else _held?.AcceptNativeUpdate();
        // A new borrow records the text and layout values present now as the ones Restore puts
        // back.
        _held ??= new Borrow(text);
        try
        {
            _held.Apply(line, Available(status), color);
        }
        catch (ScreenTextLostException)
        {
            _held.Restore();
            _held = null;
            throw;
        }
        // Set throws if the text or colour does not read back; that exception is not caught here,
        // and the borrow is kept.
        ScreenTextWrite.Set(text, line, color);
        _held.Capture(line, color);
    }

    /// <summary>Updates only the uniquely owned stock status line.</summary>
    /// <returns><see langword="true"/> after the stock shield surface is updated.</returns>
    public bool Retext(string line)
    {
        if (_held is not { } held) return false;
        PUI_LocalPlayerStatus? status = GuiManager.Current?.m_playerLayer?.m_playerStatus;
        if (status?.m_shieldText != held.Text || !held.OwnsCurrent())
        {
            held.Restore();
            _held = null;
            return false;
        }
        held.Apply(line, Available(status!), null);
        ScreenTextWrite.Set(held.Text, line, null);
        held.Capture(line, null);
        return true;
    }

    /// <summary>Reads only the text currently owned by this output.</summary>
    public string? ReadText()
    {
        Borrow? held = _held;
        if (held is null) return null;
        PUI_LocalPlayerStatus? status = GuiManager.Current?.m_playerLayer?.m_playerStatus;
        // Returns the live text only while the target is unchanged and still holds what this
        // writer last wrote.
        if (status?.m_shieldText == held.Text && held.OwnsCurrent()) return status!.m_shieldText.text;
        return null;
    }

    /// <summary>Restores the stock status line only if this writer's unchanged generation still owns the surface.</summary>
    public void Release()
    {
        _held?.Restore();
        _held = null;
    }

    /// <summary>
    /// Width of the shield parent's rect, or 0 when it has none, which Width treats as no limit.
    /// </summary>
    private static float Available(PUI_LocalPlayerStatus status) =>
        status.m_shieldUIParent?.GetComponent<RectTransform>()?.sizeDelta.x ?? 0f;

    /// <summary>
    /// Rounds the measured width up and caps it by the available width when that is positive: a
    /// preferred width of 123.2 with 100 available gives 100; with 0 available it gives 124.
    /// </summary>
    private static float Width(float preferredWidth, float availableWidth)
    {
        float width = Mathf.Ceil(preferredWidth);
        return availableWidth > 0f ? Mathf.Min(width, availableWidth) : width;
    }

    /// <summary>
    /// Snapshot of one shield text object: its original text and layout values, plus one receipt
    /// per field, so each is restored only if nobody else has changed it.
    /// </summary>
    private sealed class Borrow
    {
        internal readonly TMPro.TextMeshPro Text;
        private FieldReceipt<Vector2> _size;
        private FieldReceipt<bool> _wrap, _autoSize;
        private FieldReceipt<TMPro.TextOverflowModes> _overflow;
        private FieldReceipt<Color> _color;
        private readonly string _originalText;
        private string _lastText;
        private bool _textWritten;
        /// <summary>
        /// Set once the text differs from _lastText and never cleared, so a borrow that lost its
        /// text never claims it again.
        /// </summary>
        private bool _textLost;

        internal Borrow(TMPro.TextMeshPro text)
        {
            Text = text;
            _originalText = _lastText = text.text;
            _size = new FieldReceipt<Vector2>(text.rectTransform.sizeDelta,
                (a, b) => a.x.Equals(b.x) && a.y.Equals(b.y));
            _wrap = new FieldReceipt<bool>(text.enableWordWrapping);
            _autoSize = new FieldReceipt<bool>(text.enableAutoSizing);
            _overflow = new FieldReceipt<TMPro.TextOverflowModes>(text.overflowMode);
            _color = new FieldReceipt<Color>(text.color);
        }

        internal bool OwnsCurrent()
        {
            if (Text == null || Text.WasCollected) return false;
            if (!string.Equals(Text.text, _lastText, System.StringComparison.Ordinal)) _textLost = true;
            return !_textLost;
        }

        internal void AcceptNativeUpdate()
        {
            if (Text == null || Text.WasCollected || _textLost) return;
            _lastText = Text.text;
        }

        internal void Apply(string line, float available, Color? color)
        {
            // Both checks run before any field is touched, so a throw leaves the target as it was;
            // the colour is checked only when a new one will be written.
            if (!OwnsCurrent() || color.HasValue && !_color.Accepts(Text.color)) throw new ScreenTextLostException();

            // Each field is set only while it still holds the value last seen; once another writer
            // changes it, it is left alone for the rest of the borrow.
            if (_wrap.Accepts(Text.enableWordWrapping))
            {
                Text.enableWordWrapping = false;
                _wrap.Written(Text.enableWordWrapping);
            }

            if (_autoSize.Accepts(Text.enableAutoSizing))
            {
                Text.enableAutoSizing = false;
                _autoSize.Written(Text.enableAutoSizing);
            }

            if (_size.Accepts(Text.rectTransform.sizeDelta))
            {
                Text.rectTransform.sizeDelta = new Vector2(Width(Text.GetPreferredValues(line).x, available),
                    Text.rectTransform.sizeDelta.y);
                _size.Written(Text.rectTransform.sizeDelta);
            }

            if (_overflow.Accepts(Text.overflowMode))
            {
                Text.overflowMode = TMPro.TextOverflowModes.Truncate;
                _overflow.Written(Text.overflowMode);
            }
        }

        internal void Capture(string line, Color? color)
        {
            _lastText = line;
            _textWritten = true;
            if (color.HasValue && Text.color.Equals(color.Value)) _color.Written(Text.color);
        }

        internal void Restore()
        {
            if (Text == null || Text.WasCollected) return;
            // Text and each field go back to their originals only when this borrow wrote them and
            // nobody has changed them since.
            if (OwnsCurrent() && _textWritten) Text.SetText(_originalText);
            if (_color.Release(Text.color)) Text.color = _color.Original;
            if (_size.Release(Text.rectTransform.sizeDelta)) Text.rectTransform.sizeDelta = _size.Original;
            if (_wrap.Release(Text.enableWordWrapping)) Text.enableWordWrapping = _wrap.Original;
            if (_autoSize.Release(Text.enableAutoSizing)) Text.enableAutoSizing = _autoSize.Original;
            if (_overflow.Release(Text.overflowMode)) Text.overflowMode = _overflow.Original;
        }
    }
}
