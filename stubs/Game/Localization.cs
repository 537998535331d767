// Stand-in for the game: its text localization. The service keeps the current language in a plain
// field; SetCurrentLanguage (patched by ForgeCore) sets it and has every text localizer write its
// text again, as the game re-localizes its labels on a language change.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Localization
{
    /// <summary>The languages the game ships.</summary>
    public enum Language
    {
        English = 1,
        French,
        Italian,
        German,
        Spanish,
        Russian,
        Portuguese_Brazil,
        Polish,
        Japanese,
        Korean,
        Chinese_Traditional,
        Chinese_Simplified,
    }

    public partial class TextLocalizationService : Il2CppSystem.Object
    {
        public Language CurrentLanguage = Language.English;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCurrentLanguage(Language language)
        {
            CurrentLanguage = language;
            // Every label that carries a localizer is written again, in whatever language now holds.
            foreach (var localizer in UnityEngine.Object.FindObjectsOfType<TMP_Localizer>(true))
                localizer.Apply();
        }
    }

    /// <summary>The game's entry to its texts. The service is null until the game has made it.</summary>
    public static partial class Text
    {
        public static TextLocalizationService? TextLocalizationService { get; set; }
    }

    /// <summary>
    /// Sits beside a label and (re)writes its text from the game's text id; the game's prefabs carry
    /// one on each fixed label, which is why a copied label loses its own text unless it is removed.
    /// </summary>
    public partial class TMP_Localizer : MonoBehaviour
    {
        /// <summary>The text the id stands for (the game reads it from its text tables).</summary>
        public string m_text = "";

        public void Apply()
        {
            var label = GetComponent<TMPro.TextMeshPro>();
            if (label != null) label.text = m_text;
        }
    }
}

/// <summary>A text the game keeps both as an id and as the words it had when it was authored.</summary>
public partial class LocalizedText : Il2CppSystem.Object
{
    public uint Id;
    public string UntranslatedText = "";

    public LocalizedText()
    {
    }

    public override string ToString() => UntranslatedText;
}
