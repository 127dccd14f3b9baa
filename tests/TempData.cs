using System;
using System.IO;

static class TempData
{
    public static readonly string Folder = Create();

    /// <summary>
    /// Points LocalApplicationData at one temporary folder for the whole run, so no test touches the
    /// user's own. Called from each test class's constructor, before any code reads that folder.
    /// </summary>
    public static void Use()
    {
        if (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) != Folder)
            throw new InvalidOperationException("LocalApplicationData is not the temporary folder.");
    }

    static string Create()
    {
        string folder = Path.Combine(Path.GetTempPath(), "CrewEvo.Tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Mono reads LocalApplicationData from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }
}
