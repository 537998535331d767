// Stands in for the BepInEx mod loader's configuration: how a setting's value is written to and
// read from its line in the .cfg file (invariant culture; strings escaped so they stay on one line).
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

internal static class TomlText
{
    public static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type.IsEnum
        || type == typeof(float) || type == typeof(double) || type == typeof(decimal)
        || type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
        || type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte);

    public static string Write(object? value, Type type)
    {
        if (value is null) return "";
        if (type == typeof(string)) return Escape((string)value);
        // Written in lower case, as the loader writes booleans.
        if (type == typeof(bool)) return (bool)value ? "true" : "false";
        if (type.IsEnum) return value.ToString()!;
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Reads a value with the type's own parser, so whatever that parser accepts keeps its meaning
    /// (a float "NaN" or "Infinity" reads as such). Throws FormatException when it cannot.
    /// </summary>
    public static object Read(string text, Type type)
    {
        if (type == typeof(string)) return Unescape(text);
        if (type == typeof(bool)) return bool.Parse(text);
        if (type.IsEnum) return Enum.Parse(type, text, ignoreCase: true);
        if (!CanConvert(type)) throw new FormatException("The config cannot read a " + type.Name + ".");
        try { return Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
        catch (OverflowException error) { throw new FormatException(error.Message, error); }
    }

    private static string Escape(string text)
    {
        var escaped = new StringBuilder(text.Length);
        foreach (var c in text)
            escaped.Append(c switch
            {
                '\\' => @"\\",
                '\n' => @"\n",
                '\r' => @"\r",
                '\t' => @"\t",
                '"' => "\\\"",
                _ => c.ToString(),
            });
        return escaped.ToString();
    }

    private static string Unescape(string text)
    {
        if (!text.Contains('\\')) return text;
        var plain = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c != '\\' || i == text.Length - 1) { plain.Append(c); continue; }
            var next = text[++i];
            plain.Append(next switch
            {
                'n' => '\n',
                'r' => '\r',
                't' => '\t',
                _ => next, // \\ and \" and any other escaped character stand for themselves
            });
        }
        return plain.ToString();
    }
}
