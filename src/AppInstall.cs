/*
 * Copies the running executable into a per-build folder under local application data, named from
 * its SHA-256, then checks the copy, points a Start menu shortcut at it and starts it.
 * RelaunchInstalled returns false when already running from that copy and true after starting it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

static class AppInstall
{
    public static bool RelaunchInstalled()
    {
        string current = Application.ExecutablePath;
        string hash;
        using (FileStream input = File.OpenRead(current))
        using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CrewEvo", "app", hash.Substring(0, 16));
        string installed = Path.Combine(directory, "CrewEvo.exe");
        // When this process already runs from the installed path, there is nothing to copy or
        // relaunch.
        if (string.Equals(Path.GetFullPath(current), Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
            return false;
        Directory.CreateDirectory(directory);
        // An existing file is kept as it is, so the hash check below throws if it differs from the
        // running build.
        if (!File.Exists(installed)) File.Copy(current, installed);
        using (FileStream input = File.OpenRead(installed))
        using (SHA256 sha = SHA256.Create())
        {
            string copied = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
            if (copied != hash) throw new IOException("Installed file verification failed.");
        }

        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        object link = null;
        try
        {
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "CrewEvo Preview.lnk");
            // The shortcut path is fixed, so each relaunch from a different build saves it again
            // pointing at that build's copy.
            link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
            link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { installed });
            link.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, link, new object[] { directory });
            link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, new object[0]);
        }
        finally
        {
            if (link != null) Marshal.FinalReleaseComObject(link);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
        Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false, CreateNoWindow = true });
        return true;
    }
}
