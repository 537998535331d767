using Gear;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>Makes the model a gear icon is drawn from; null with <paramref name="failure"/> set when it cannot.</summary>
    public delegate GameObject GearIconModel(GearIDRange gear, out string failure);
}
