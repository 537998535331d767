using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A picker's content: its slots, its tabs and the cards each lists, the details of an entry, and what a pick does.
/// </summary>
public abstract class PickerSource
{
    /// <summary>How many slots the picker's slot column offers.</summary>
    public abstract int SlotCount { get; }

    /// <summary>The card a slot shows; <paramref name="chosen"/> marks the selected slot.</summary>
    public abstract PickerCard SlotCard(int slot, bool chosen);
    /// <summary>The content cards one tab lists.</summary>
    public abstract IReadOnlyList<PickerCard> Entries(int tab);
    /// <summary>Puts an entry of a tab into a slot.</summary>
    public abstract string Pick(int slot, int tab, int entry);

    /// <summary>The slot column's heading.</summary>
    public virtual string SlotsHeader => UIKit.Kit.Text("picker.slots");

    /// <summary>The tab row; a single "All" tab by default.</summary>
    public virtual IReadOnlyList<string> Tabs
    {
        get
        {
            // The label is fetched again on every read so a change of language shows up. The same
            // array is returned each time, so callers must not hold it expecting it to stay fixed.
            _allTab[0] = UIKit.Kit.Text("picker.all");
            return _allTab;
        }
    }
    private readonly string[] _allTab = new[] { "" };

    /// <summary>The card that clears a slot.</summary>
    public virtual PickerCard ClearCard => new() { Title = UIKit.Kit.Text("picker.clear") };
    /// <summary>What the details box shows for an entry of a tab, or for the slot's own card when the entry is negative; the
    /// generic one carries the card's title, subtitle, accent and icon.</summary>
    public virtual PickerInfo Info(int slot, int tab, int entry)
    {
        var entries = Entries(tab);
        // A negative entry shows the chosen slot's own card; an index past the end of the list
        // gives an empty info box instead of throwing.
        var card = entry >= 0 && entry < entries.Count ? entries[entry] : entry < 0 ? SlotCard(slot, true) : null;
        return card == null ? new PickerInfo()
            : new PickerInfo { Title = card.Title, Subtitle = card.Subtitle, Accent = card.Accent, Icon = card.Icon };
    }

    /// <summary>The slot the cursor starts on.</summary>
    public virtual int FirstSlot() => 0;
    /// <summary>The slot the cursor lands on after a pick.</summary>
    public virtual int SlotAfterPick(int slot) => slot;

    /// <summary>A click the picker hands over.</summary>
    public virtual void Clicked(PickerClick click) { }

    /// <summary>The picker closed.</summary>
    public virtual void Closed() { }
}
