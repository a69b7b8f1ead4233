using System;
using System.IO;

namespace NostalgieLauncher.Services;

internal static class InstallLocator
{
    /// <summary>
    /// The nearest of the launcher's folder and the folders above it that holds System/L2.exe, so
    /// the launcher also works from a subfolder of the game; else the launcher's own folder.
    /// </summary>
    public static string ResolveGameRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "System", "L2.exe")))
                return dir.FullName;
        }
        return AppContext.BaseDirectory;
    }
}
