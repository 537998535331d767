using System;
using UnityEngine;

namespace ForgeUI;

// The boot message as a window over the Hud, drawn on its own canvas; Warm builds a full cycle
// up front so the text's glyphs are ready before the first play.
public sealed class HudBootMessage : HudWidget
{
    // The scene the mod's beats and look are built into.
    private readonly BootMessage _scene;

    // The scene's measure, kept so one delegate is handed over.
    private readonly Func<string, float, float> _measure;

    // The window's drawing, once built.
    private HudCanvas _canvas;

    // Whether a cycle has been built over, for Warm.
    private bool _warmed;

    // When the play began, negative while none is showing.
    private float _boot = -1f;

    // When the power-off began, negative while none is showing.
    private float _down = -1f;

    internal HudBootMessage(BootMessageBeats beats, BootMessageLook look)
    {
        this._scene = new BootMessage(beats, look);
        // The delegate is made once, so the scene keeps the same instance every time it measures.
        this._measure = this.Measure;
        this._scene.Measure = this._measure;
    }

    // The timing in effect.
    public BootMessageBeats Beats => this._scene.Beats;

    // The words to play.
    public void Prepare(BootMessageWords words) => this._scene.Prepare(words);

    // Shows the play at the given time.
    public void Play(float seconds)
    {
        this._boot = seconds;
        this._down = -1f;
    }

    // Shows the power-off at the given time.
    public void PowerDown(float seconds)
    {
        this._boot = -1f;
        // A negative start for the power-off is taken as zero.
        this._down = Math.Max(0f, seconds);
    }

    // Ends a play or a power-off and hides the window.
    public void Stop()
    {
        this._boot = this._down = -1f;

        // Visible is written only when it changes.
        if (this.Element.Visible)
        {
            this.Element.Visible = false;
        }
    }

    // Builds a full cycle now, at a coarse step, so the glyphs a play uses are in the text's
    // cache before the first play is asked for; false until the window and its drawing exist,
    // to be asked again.
    public bool Warm()
    {
        if (this._warmed)
        {
            return true;
        }

        // Not warmed until both the window and its canvas exist; a false here is meant to be asked
        // again.
        if (this._canvas is null || this.Element.Root == null)
        {
            return false;
        }

        const float Step = 0.05f;
        // Every 0.05 s of the play and then of the power-off is built and drawn once, so each
        // glyph they use has been drawn at least once.
        for (var i = 0f; i < this._scene.Beats.Duration; i += Step)
        {
            this._scene.Build(i, -1f);
            this.Draw(this._canvas);
        }

        for (var i = 0f; i < this._scene.Beats.DownEnd; i += Step)
        {
            this._scene.Build(-1f, i);
            this.Draw(this._canvas);
        }

        this._canvas.PrepareText();

        this._canvas.Reserve();

        this._warmed = true;
        return true;
    }

    // Of the canvas's text once it is built, of the game's own text's otherwise.
    private float Measure(string text, float px)
    {
        // A width of zero or less from the canvas, or no canvas yet, falls back to the scene's own
        // estimate.
        var real = this._canvas is not null ? this._canvas.TextWidth(text, px, false) : 0f;
        return real > 0f ? real : BootMessage.TextWidth(text, px);
    }

    internal override void Build(HudElement hud)
    {
        this._canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        // A new canvas has not seen the glyphs yet, so the next Warm has to run again.
        this._warmed = false;
    }

    // Builds the scene for this frame, and resizes the window only where the scene's size has
    // moved by more than half a unit.
    internal override void Prepare(HudElement hud, float now)
    {
        this._scene.Build(this._boot, this._down);

        // Hidden while the scene has nothing for this frame, and shown again once it does.
        var shown = this._scene.Count > 0;
        if (hud.Visible != shown)
        {
            hud.Visible = shown;
        }

        if (!shown)
        {
            return;
        }

        var slot = hud.Slot;

        // Small differences are left alone so the window is not resized every frame for rounding
        // noise.
        if (Math.Abs(slot.Width - this._scene.Width) > 0.5f ||
            Math.Abs(slot.Height - this._scene.Height) > 0.5f)
        {
            hud.Resize(this._scene.Width, this._scene.Height);
        }
    }

    // Draws the scene while it has anything to show.
    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (this._canvas is not null && this._scene.Count > 0)
        {
            this.Draw(this._canvas);
        }
    }

    private void Draw(HudCanvas canvas)
    {
        if (!canvas.Begin())
        {
            return;
        }

        for (var i = 0; i < this._scene.Count; i++)
        {
            ref readonly var item = ref this._scene.Items[i];
            var c = item.Colour;
            var color = new Color(c.R, c.G, c.B, c.A);

            switch (item.Kind)
            {
                case BootMessageItemKind.Rect:
                    canvas.Rect(item.X, item.Y, item.W, item.H, color);
                    break;
                case BootMessageItemKind.Cell:
                    canvas.Cell(item.X, item.Y, item.W, item.H, color);
                    break;
                case BootMessageItemKind.Line:
                    canvas.Line(item.X, item.Y, item.W, item.H, item.T, color);
                    break;
                case BootMessageItemKind.Plate:
                    canvas.Plate(item.X, item.Y, item.W, item.H, item.T, color);
                    break;
                default:
                    // Every kind not listed above is drawn as text.
                    canvas.Text(item.Text, item.X, item.Y, item.Px, color, (HudAlign)item.Align, item.Bold);
                    break;
            }
        }

        canvas.End();
    }
}
