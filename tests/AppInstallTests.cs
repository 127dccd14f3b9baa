/*
 * Checks that RelaunchInstalled refuses an existing installed copy whose content differs from the
 * running executable, and leaves that file as it was. The constructor's TempData.Use keeps this
 * fake install inside the temporary data folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class AppInstallTests
{
    public AppInstallTests()
    {
        TempData.Use();
    }

    [Fact]
    public void RelaunchInstalledRejectsAnInstalledCopyOfOtherContent()
    {
        string hash;
        using (FileStream input = File.OpenRead(Application.ExecutablePath))
        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        // The folder name is the first 16 hex digits of the lowercase SHA-256 of the running
        // executable, where the test expects the installed copy to sit.
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CrewEvo", "app", hash.Substring(0, 16));
        string installed = Path.Combine(directory, "CrewEvo.exe");
        Directory.CreateDirectory(directory);
        File.WriteAllText(installed, "other content");

        // The check throws before the shortcut and Process.Start are reached.
        IOException error = Assert.Throws<IOException>(() => AppInstall.RelaunchInstalled());
        Assert.Equal("Installed file verification failed.", error.Message);
        Assert.Equal("other content", File.ReadAllText(installed));
    }
}
