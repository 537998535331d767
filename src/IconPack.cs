using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>A named set of UI icons one mod ships, under a short name.</summary>
    /// <remarks>
    /// A pack's icons are named after the pack in the shared book, so two packs cannot collide
    /// (see <see cref="IconNames"/>).
    /// </remarks>
    public sealed class IconPack
    {
        private readonly UIKitMod _owner;

        internal IconPack(UIKitMod owner, string name)
        {
            _owner = owner;
            Name = name;
        }

        /// <summary>The pack's name.</summary>
        public string Name { get; }

        /// <summary>Registers a PNG as an icon of the pack; false when it cannot be used.</summary>
        public bool Register(string name, string pngPath)
        {
            if (string.IsNullOrEmpty(pngPath))
            {
                // The name is not checked here; the book decides whether it can be used.
                throw new ArgumentException("An icon needs a file path.", nameof(pngPath));
            }

            return UIKitIcons.Book.Register(_owner.Id, Name, name, pngPath);
        }

        /// <summary>
        /// Registers a whole folder of PNGs, picking a doubled one where the screen calls for it
        /// (see <see cref="IconFolder"/>). Names that could not be registered are logged;
        /// the rest still draw.
        /// </summary>
        public void RegisterFolder(string folder, params string[] names)
        {
            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentException("An icon folder needs a path.", nameof(folder));
            }

            // Only .png files are read.
            List<string> files = new List<string>();

            // A missing folder reads as no files, so every requested name is logged as not
            // registered.
            if (Directory.Exists(folder))
            {
                foreach (string path in Directory.GetFiles(folder, "*.png"))
                {
                    files.Add(Path.GetFileName(path));
                }
            }

            // The screen height at the time of registration decides whether the doubled files are
            // used. Later changes in resolution do not re-pick them.
            bool doubled = IconFolder.UseDouble(Screen.height);
            List<string> missing = new List<string>();

            foreach (string name in IconFolder.Names(files, names ?? Array.Empty<string>()))
            {
                string file = IconFolder.Pick(files, name, doubled);

                if (file == null)
                {
                    missing.Add(name);
                    continue;
                }

                if (!Register(name, Path.Combine(folder, file)))
                {
                    missing.Add(name);
                }
            }

            if (missing.Count > 0)
            {
                Plugin.Error("ui-icon-folder-pack-not-registered",
                    $"Icon folder {folder} (pack {Name}): not registered {string.Join(", ", missing)}.");
            }
        }

        /// <summary>The sprite of one of this pack's icons.</summary>
        public Sprite Icon(string name) => UIKit.Icon(IconNames.Join(Name, name ?? ""));
    }
}
