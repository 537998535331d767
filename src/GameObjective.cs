/*
 * Two immutable value types that carry objective text: ObjectiveLayer holds one layer's tier, tag,
 * main and sub lines, status and visibility, and ObjectiveLine pairs a header with its text. Both
 * expose only read-only properties.
 */
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// One live objective layer.
    /// </summary>
    public readonly struct ObjectiveLayer
    {
        /// <summary>
        /// Internal, so code outside this assembly cannot construct a layer with its own values;
        /// each property is set once here.
        /// </summary>
        internal ObjectiveLayer(ObjectiveTier tier, string tag, string main, string sub,
            ObjectiveStatus status, bool visible)
        {
            Tier = tier;
            Tag = tag;
            Main = main;
            Sub = sub;
            Status = status;
            Visible = visible;
        }

        public ObjectiveTier Tier { get; }

        public string Tag { get; }

        public string Main { get; }
        public string Sub { get; }
        public ObjectiveStatus Status { get; }

        public bool Visible { get; }
    }

    public readonly struct ObjectiveLine
    {
        internal ObjectiveLine(string header, string text)
        {
            Header = header;
            Text = text;
        }

        public string Header { get; }

        public string Text { get; }
    }
}
