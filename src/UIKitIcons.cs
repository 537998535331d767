using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// Where an icon becomes a sprite, for a kit that can draw one.
    /// </summary>
    /// <remarks>
    /// The names and numbers live in <see cref="IconBook{TSprite}"/>; this is the book the kit's sprites
    /// are loaded through.
    /// </remarks>
    internal static class UIKitIcons
    {
        /// <summary>
        /// Problems found in the book are reported through the plugin's error log.
        /// </summary>
        internal static readonly IconBook<Sprite> Book = new IconBook<Sprite>(
            UIKit.LoadIcon,
            UIKit.GameSprite,
            message => Plugin.Error("ui-icon-book-problem", message));
    }
}
