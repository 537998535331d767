using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using ForgeCore;

namespace ForgeUI;

/// <summary>One owner's texts, read by key from language files and shown in the current <see cref="Language"/>.</summary>
/// <remarks>
/// <para>Each file is named for a language code and holds one JSON object of key → text; comments and trailing commas are allowed.</para>
/// <para><b>What happens when one is missing</b>, so a text that was never translated says so instead of going blank:</para>
/// <list type="bullet">
/// <item><description>a language with no file of its own: its text is read from its tongue's file (the code before the hyphen) when there is one, else from en;</description></item>
/// <item><description>a key the chosen language has no row for: its tongue's text, said once, then en's, said once, then the key itself;</description></item>
/// <item><description>arguments that do not fit the text's placeholders: the text unformatted, said once;</description></item>
/// <item><description>a file that cannot be read at all, or does not parse: said, named, and not used.</description></item>
/// </list>
/// <para>Rows are re-derived only when <see cref="Version"/> changes, so a frame's text costs a dictionary read.</para>
/// </remarks>
public sealed class UITexts
{
    /// <summary>The language every other is read against: a language's own row when it has one, its neighbour's else.</summary>
    public const string Reference = "en";

    /// <summary>
    /// Names the texts in every message this instance reports, so two owners' missing keys can be
    /// told apart.
    /// </summary>
    private readonly string _owner;
    /// <summary>
    /// Called once, on the first lookup, as (file name, contents) pairs; only the file name without
    /// extension is used, as the language code.
    /// </summary>
    private readonly Func<IReadOnlyList<KeyValuePair<string, string>>> _files;
    private readonly Action<string> _error;
    /// <summary>
    /// Null until the first lookup reads the files; after that, a language whose file failed to
    /// parse simply has no entry.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>>? _tables; // language, then the keys it has
    private readonly OnceReporter _once;

    // the chosen language's table, its tongue's and the reference's, re-derived when the language changes; a Text call costs a dictionary read, not a fallback walk
    private Dictionary<string, string> _current = Empty;
    private Dictionary<string, string> _near = Empty;
    private Dictionary<string, string> _reference = Empty;
    /// <summary>
    /// -1 never equals Version, which starts at 0, so the first lookup always builds.
    /// </summary>
    private int _builtFor = -1;

    /// <summary>
    /// Shared and never written, so a language with no table reads as having no keys rather than as
    /// null.
    /// </summary>
    private static readonly Dictionary<string, string> Empty = new(StringComparer.Ordinal);

    internal UITexts(string owner, Func<IReadOnlyList<KeyValuePair<string, string>>> files, Action<string> error)
    {
        _owner = owner;
        _files = files;
        _error = error;
        _once = new OnceReporter(error);
    }

    /// <summary>Which language texts are read in, by lower-case code; "en" until one is set.</summary>
    public static string Language { get; private set; } = Reference;

    /// <summary>Increases once per switch.</summary>
    public static int Version { get; private set; }

    internal static event Action? Changed;

    /// <summary>Makes <paramref name="code"/> the language in use, lower-cased, bumping the version and telling the listeners only when it is not the one already.</summary>
    internal static bool SetLanguage(string? code)
    {
        var next = Normalize(code);
        // Blank codes are ignored, so clearing the setting keeps the last language instead of
        // switching to an empty one.
        if (next.Length == 0 || next == Language) return false;
        Language = next;
        Version++;
        // Raised after Language and Version are updated, so a listener that calls Text already
        // sees the new tables.
        Changed?.Invoke();
        return true;
    }

    internal static string Normalize(string? code) => (code ?? "").Trim().ToLowerInvariant();

    /// <summary>The code a game language is known by; null → none.</summary>
    internal static string? GameLanguageCode(string? gameLanguage) => gameLanguage switch
    {
        "English" => Reference,
        "French" => "fr",
        "Italian" => "it",
        "German" => "de",
        "Spanish" => "es",
        "Russian" => "ru",
        "Portuguese_Brazil" => "pt-br",
        "Polish" => "pl",
        "Japanese" => "ja",
        "Korean" => "ko",
        "Chinese_Traditional" => "zh-hant",
        "Chinese_Simplified" => "zh",
        _ => null
    };

    /// <summary>The languages a file was read for.</summary>
    public IReadOnlyCollection<string> Languages => (IReadOnlyCollection<string>?)_tables?.Keys ?? Array.Empty<string>();

    /// <summary>The text a <paramref name="key"/> keys, in the language in use; the fallback's, said once, then en's and then the key itself, each said once too.</summary>
    /// <exception cref="ArgumentNullException">The key is null.</exception>
    public string Text(string key)
    {
        if (key is null) throw new ArgumentNullException(nameof(key));
        // Version is static and shared by every instance, so a single switch makes each instance
        // rebuild lazily on its next lookup.
        if (_builtFor != Version) Build();
        if (!_current.TryGetValue(key, out var text) && !Fallback(key, out text))
        {
            // Keyed by the bare key, so a key that already reported a fallback this build is not
            // reported again as missing.
            _once.Report(key, (_owner, key, Language, Reference),
                static s => $"{s._owner}: '{s.key}' has no text in {s.Language} or {s.Reference}; showing the key.");
            return key;
        }
        return text;
    }

    /// <summary>The text a <paramref name="key"/> keys, with <paramref name="args"/> put into its {0}, {1}, … fields; unformatted, said once, when they do not fit.</summary>
    /// <exception cref="ArgumentNullException">The key is null.</exception>
    public string Text(string key, params object[] args)
    {
        var text = Text(key);
        // With no arguments the text is returned as is, so a literal brace in an argument-free
        // text never reaches string.Format.
        if (args is null || args.Length == 0) return text;
        try { return string.Format(CultureInfo.InvariantCulture, text, args); }
        catch (FormatException)
        {
            _once.Report("\u0001" + key, (_owner, key, Language, args.Length, text),
                static s => $"{s._owner}: '{s.key}' ({s.Language}) does not fit {s.Length} argument(s): {s.text}");
            return text;
        }
    }

    /// <summary>The text, if the chosen language (or its neighbour, then en's) has one; the caller decides what unknown is.</summary>
    public bool TryText(string key, out string text)
    {
        if (key is null) throw new ArgumentNullException(nameof(key));
        if (_builtFor != Version) Build();
        return _current.TryGetValue(key, out text!) || Fallback(key, out text!);
    }

    /// <summary>The reading of <paramref name="key"/> in the neighbour's table, then the reference's — each said once.</summary>
    private bool Fallback(string key, out string text)
    {
        if (_near.TryGetValue(key, out text!))
        {
            _once.Report(key, (_owner, key, Language),
                static s => $"{s._owner}: '{s.key}' has no {s.Language} text; showing the {Relative(s.Language)} text.");
            return true;
        }
        // _reference may be the same table as _current when the language has neither its own file
        // nor a tongue's file; the lookup just misses again.
        if (!_reference.TryGetValue(key, out text!)) return false;
        _once.Report(key, (_owner, key, Language, Reference),
            static s => $"{s._owner}: '{s.key}' has no {s.Language} text; showing the {s.Reference} text.");
        return true;
    }

    /// <summary>The part of a code before its first hyphen — the tongue of a language — or "" when there is none ("zh-hant" → "zh", "en" → "").</summary>
    internal static string Relative(string code)
    {
        var i = code.IndexOf('-');
        // i > 0 rather than >= 0, so a code that starts with a hyphen has no tongue instead of an
        // empty one.
        return i > 0 ? code[..i] : "";
    }

    /// <summary>Re-derives the tables for the current language.</summary>
    private void Build()
    {
        if (_tables is null) Load();
        _builtFor = Version;
        // Reports are once per build, so after switching back to a language its gaps are said
        // again.
        _once.Reset(); // a language no longer used is said again when used again
        _reference = _tables!.TryGetValue(Reference, out var t) ? t : Empty;
        var near = Relative(Language);
        // A tongue of "en" is skipped, because the reference table is consulted anyway.
        _near = near.Length > 0 && near != Reference && _tables.TryGetValue(near, out var n) ? n : Empty;
        if (_tables.TryGetValue(Language, out var own)) { _current = own; return; }
        // When the tongue stands in for the language, _near is emptied so Fallback does not search
        // the same table twice and report it as a fallback.
        if (_near.Count > 0) { _current = _near; _near = Empty; return; } // its own tongue's text is better than the reference's
        _current = _reference;
    }

    /// <summary>Reads the language files, once.</summary>
    private void Load()
    {
        _tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        IReadOnlyList<KeyValuePair<string, string>> files;
        try { files = _files(); }
        catch (Exception ex) { _error($"{_owner}: language files could not be read: {ex}"); return; }
        foreach (var (file, contents) in files)
        {
            // Lower-cased the same way as Language, so "FR.forge" and "fr" match; a second file
            // with the same code replaces the first.
            var code = Normalize(Path.GetFileNameWithoutExtension(file));
            if (code.Length == 0) continue;
            var table = Parse(file, contents);
            if (table is not null) _tables[code] = table;
        }
        Check();
    }

    /// <summary>One language file: a JSON object of string keys and string texts, nothing else; null when it is not one. A key given twice keeps its first text, and is reported.</summary>
    private Dictionary<string, string>? Parse(string file, string contents)
    {
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            // A leading byte-order mark is stripped, since Utf8JsonReader would otherwise reject
            // the file.
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(contents.TrimStart('\uFEFF')), new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                throw new JsonException("the file must be one JSON object of key → text");
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                // In this loop the token is always a property name, so GetString gives the key;
                // the string check is on the value that follows.
                var key = reader.GetString()!;
                if (!reader.Read() || reader.TokenType != JsonTokenType.String)
                    throw new JsonException($"'{key}' must be a text (a JSON string)");
                var text = reader.GetString()!;
                if (!table.TryAdd(key, text))
                    _error($"{_owner} {file}: '{key}' appears more than once; the first text is used.");
            }
            // Reached when the input ends inside the object; a truncated file would otherwise be
            // accepted as complete.
            if (reader.TokenType != JsonTokenType.EndObject) throw new JsonException("the object is not closed");
            return table;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            _error($"{_owner} {file}: not a valid language file, so it is not used: {ex}");
            return null;
        }
    }

    /// <summary>Every language's relation to en's: keys missing from it, keys it adds, and keys whose placeholders differ — each reported; the fallback means the texts still show without them.</summary>
    private void Check()
    {
        var tables = _tables!;
        // With no files at all, one "no en.forge" message would only repeat the read error.
        if (tables.Count == 0) return; // nothing to check against
        if (!tables.TryGetValue(Reference, out var reference))
        {
            _error($"{_owner}: no {Reference}.forge, the language every other falls back to; a missing text shows its key.");
            return;
        }
        foreach (var (code, table) in tables)
        {
            if (code == Reference) continue;
            var missing = new List<string>();
            var extra = new List<string>();
            foreach (var key in reference.Keys)
                if (!table.ContainsKey(key)) missing.Add(key);
            foreach (var (key, text) in table)
                if (!reference.TryGetValue(key, out var english)) extra.Add(key);
                else
                {
                    var mine = Placeholders(text);
                    var referencePlaceholders = Placeholders(english);
                    // Compared as sets of indices: "{0} {0}" and "{0}" match, and the order they
                    // appear in does not matter.
                    if (mine != referencePlaceholders)
                        _error($"{_owner} {code}.forge: '{key}' has placeholders {Describe(mine)} but {Reference}.forge has {Describe(referencePlaceholders)}.");
                }
            if (missing.Count > 0) _error($"{_owner} {code}.forge: missing {missing.Count} text(s) that {Reference}.forge has: {string.Join(", ", missing)}.");
            if (extra.Count > 0) _error($"{_owner} {code}.forge: {extra.Count} text(s) that {Reference}.forge does not have: {string.Join(", ", extra)}.");
        }
    }

    /// <summary>Which {0}…{63} placeholders a text uses, bit n set when {n} is one; {{ is not a placeholder.</summary>
    internal static long Placeholders(string text)
    {
        long bits = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '{') continue;
            // "{{" is an escaped brace, so both characters are skipped.
            if (i + 1 < text.Length && text[i + 1] == '{') { i++; continue; }
            var j = i + 1;
            var n = 0;
            while (j < text.Length && char.IsDigit(text[j]) && n < 63) n = n * 10 + (text[j++] - '0');
            // Only "{n}", "{n:fmt}" and "{n,align}" count; "{}" and "{x}" are left out. Example:
            // "{2}" sets bit 2, giving the value 4.
            if (j > i + 1 && j < text.Length && text[j] is '}' or ':' or ',') bits |= 1L << n;
            // Resumes at the character that ended the digits, so a '{' right after them is still
            // examined.
            i = j - 1;
        }
        return bits;
    }

    private static string Describe(long placeholders)
    {
        if (placeholders == 0) return "none";
        var list = new List<string>();
        for (var n = 0; n < 64; n++)
            if ((placeholders & 1L << n) != 0) list.Add("{" + n + "}");
        return string.Join(" ", list);
    }
}

/// <summary>Text for a control: either shown as written, or bound to a language file's key and looked up again when the language switches.</summary>
public sealed class UIText
{
    private readonly string? _plain;
    private readonly string? _key;
    private readonly object[] _args;
    private UITexts? _cachedFor;
    private int _cachedVersion = -1;
    /// <summary>
    /// Cached per instance and per Version, so drawing every frame formats the text only once per
    /// switch.
    /// </summary>
    private string _cached = ""; // the word, looked up when the language switches rather than when the panel draws

    private UIText(string? plain, string? key, object[] args) { _plain = plain; _key = key; _args = args; }

    /// <summary>Text that a language file's <paramref name="key"/> keys; optional arguments become the file's {0}, {1}, … fields.</summary>
    public static UIText Key(string key, params object[] args)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("A text key must not be empty.", nameof(key));
        return new UIText(null, key, args ?? Array.Empty<object>());
    }

    /// <summary>Text that is shown as written, in whatever language it was written in; "" or null → nothing.</summary>
    public static UIText Plain(string? text) => string.IsNullOrEmpty(text) ? Empty : new UIText(text, null, Array.Empty<object>());

    /// <summary>Text that is shown as written, so the common case stays a string literal.</summary>
    public static implicit operator UIText(string? text) => Plain(text);

    /// <summary>True when this is text a language file answers for.</summary>
    public bool IsKey => _key is not null;

    public static readonly UIText Empty = new("", null, Array.Empty<object>());

    /// <summary>The text as written; the key of a keyed one.</summary>
    public override string ToString() => _key ?? _plain!;

    /// <summary>The text in <paramref name="texts"/>'s language, or as written when it has none.</summary>
    internal string In(UITexts? texts)
    {
        if (_plain is not null) return _plain;
        if (texts is null) return _key!;
        // Matches on instance as well as version, so one UIText shared between two owners looks
        // its key up again in the other owner's files.
        if (ReferenceEquals(texts, _cachedFor) && _cachedVersion == UITexts.Version) return _cached;
        _cached = _args.Length == 0 ? texts.Text(_key!) : texts.Text(_key!, _args);
        _cachedFor = texts;
        _cachedVersion = UITexts.Version;
        return _cached;
    }
}
