// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: saving a
// text file so it is never left half written (a temporary file, then a rename over the old one).
using System.Text;

namespace ForgeCore;

public static class Store
{
    public static void WriteText(string path, string text)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temporary = full + ".tmp";
        File.WriteAllText(temporary, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(temporary, full, overwrite: true);
    }
}

public static class PosixPath
{
    /// <summary>The path with forward slashes, as log lines show paths on every system.</summary>
    public static string ToPosix(string path) => path.Replace('\\', '/');
}
