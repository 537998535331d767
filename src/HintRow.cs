/*
 * Lays out hint parts right to left, drawing keys as padded text inside a four-sprite frame and
 * words as plain text, and reports the row's width. Place walks the copied parts from last to
 * first, taking one pooled piece per shown part and moving left by its width plus its gap. Pieces
 * are made on demand and kept, and any beyond those used are hidden.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Lays out hint parts right to left from a given edge, reusing its text and frame pieces.
/// </summary>
public sealed class HintRow
{
    private const float WordPx = 14f;
    private const float KeyPx = 14f;
    private const float KeyPadX = 6f;
    private const float KeyPadY = 3f;
    private const float KeyHeight = 18f;
    private const float Gap = 6f;
    private const float WideGap = 14f;

    private readonly HudElement _hud;
    private readonly List<Piece> _pieces = new List<Piece>();
    private HintPart[] _parts = Array.Empty<HintPart>();

    public HintRow(HudElement hud)
    {
        _hud = hud ?? throw new ArgumentNullException(nameof(hud));
    }

    public bool HasParts => _parts.Length != 0;

    public void Set(params HintPart[] parts)
    {
        // The array is copied so later edits to the caller's array don't change the row.
        _parts = parts == null ? Array.Empty<HintPart>() : (HintPart[])parts.Clone();
    }

    /// <summary>Places the parts leftwards from <paramref name="right"/> and returns the row's width.</summary>
    public float Place(float right, float centre)
    {
        float x = right;
        float width = 0f;
        int used = 0;
        // The last part sits against the right edge, and each step is the part's width plus the
        // gap to its left.
        for (int i = _parts.Length - 1; i >= 0; i--)
        {
            HintPart part = _parts[i];
            string text = _hud.Show(part.Text);
            // Empty text takes no piece and no gap.
            if (text.Length == 0) continue;

            Piece piece = PieceAt(used++);
            float w;
            if (part.IsKey)
            {
                // The text ends KeyPadX inside the key's right edge, and the width gets padding on
                // both sides, so a 10px label gives a 22px keycap.
                w = HudDraw.Line(_hud, piece.Text, text, KeyPx, x - KeyPadX, centre, UIKitColors.Bright, false, 0f) + 2 * KeyPadX;
                Bounds bounds = piece.Text.textBounds;
                float scale = piece.Text.transform.localScale.y;
                float h = Math.Max(KeyHeight, bounds.size.y * scale + 2 * KeyPadY);
                HudDraw.Frame(piece.Frame, x, centre + bounds.center.y * scale, w, h, UIKitColors.Line);
            }
            else
            {
                // A pooled piece may have been a key before, so its frame is hidden.
                foreach (SpriteRenderer edge in piece.Frame) HudDraw.SetActive(edge, false);
                w = HudDraw.Line(_hud, piece.Text, text, WordPx, x, centre, UIKitColors.Text, false, 0f);
            }

            float step = w + (part.Wide ? WideGap : Gap);
            x -= step;
            width += step;
        }

        for (int i = used; i < _pieces.Count; i++) Hide(_pieces[i]);
        // The gap left of the leftmost part trails the row and is taken off. A 22px key then a
        // 30px word with normal gaps gives 28 + 36 - 6 = 58.
        return used != 0 ? width - LastGap() : 0f;
    }

    public void Hide()
    {
        foreach (Piece piece in _pieces) Hide(piece);
    }

    // The gap after the leftmost shown part, which trails the row.
    private float LastGap()
    {
        // The first shown part is the leftmost one, and it is tested the same way Place tests
        // parts.
        for (int i = 0; i < _parts.Length; i++)
            if (_hud.Show(_parts[i].Text).Length > 0)
                return _parts[i].Wide ? WideGap : Gap;
        return 0f;
    }

    private Piece PieceAt(int index)
    {
        while (_pieces.Count <= index)
        {
            var piece = new Piece { Text = _hud.AddText(null), Frame = new SpriteRenderer[4] };
            piece.Text.gameObject.name = "HintText";
            for (int i = 0; i < piece.Frame.Length; i++)
            {
                piece.Frame[i] = _hud.AddSprite(UIKitSprites.Pixel, 0, null);
                piece.Frame[i].gameObject.name = "HintKeyFrame";
            }
            _pieces.Add(piece);
        }
        return _pieces[index];
    }

    private static void Hide(Piece piece)
    {
        HudDraw.SetActive(piece.Text, false);
        foreach (SpriteRenderer edge in piece.Frame) HudDraw.SetActive(edge, false);
    }

    private sealed class Piece
    {
        internal TextMeshPro Text;
        internal SpriteRenderer[] Frame;
    }
}
