using System;
using System.Collections.Generic;
using SNetwork;
using UnityEngine;

namespace ForgeUI;

// One value to show on teammates, read for each player and drawn in the place it was added for.
public sealed class TeammateTagSource
{
    // Reads that teammate's value.
    private readonly Func<SNet_Player, TeammateTag> _read;

    // Off stops the tag from showing without taking it back off.
    public bool Enabled { get; set; } = true;

    // The colour the value is drawn in.
    public Color Colour { get; set; } = ForgeUI.UIKitColors.Faded(ForgeUI.UIKitColors.Cyan, 0.85f);

    internal TeammateTagSource(string id, Func<SNet_Player, TeammateTag> read, TeammateTagPlace place)
    {
        this.Id = id;
        this._read = read;
        this.Place = place;
    }

    public TeammateTagPlace Place { get; }

    // The name the source was registered with.
    public string Id { get; }

    // Takes the tag off every teammate at once.
    public void Remove() => TeammateTags.Remove(this);

    // The value shown on one teammate, where there is one. Refused while switched off; a read
    // that throws turns the source off.
    internal bool Read(SNet_Player player, out TeammateTag tag)
    {
        tag = default;
        if (!this.Enabled)
        {
            return false;
        }

        try
        {
            tag = this._read(player);
        }
        catch (Exception ex)
        {
            // Turned off so a read that keeps failing does not log an error every frame; setting
            // Enabled back on retries it.
            this.Enabled = false;
            Plugin.Error("ui-teammate-tag-failed-turned-off", "Teammate tag '" + this.Id + "' failed and is turned off: " + ex);

            return false;
        }

        return !tag.IsEmpty;
    }
}
