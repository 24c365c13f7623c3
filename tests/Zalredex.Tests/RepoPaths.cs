using System.Runtime.CompilerServices;

namespace Zalredex.Tests;

/// <summary>The repository's root, found from this file's place at build time.</summary>
public static class RepoPaths
{
    public static string Root { get; } = Find();

    static string Find([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));
}
