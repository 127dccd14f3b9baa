/*
 * Tests EngineSetup against the temporary data folder, with Root deleted before each test: when
 * Ready holds, that Install reports nothing once ready, and that a cancelled Install leaves no
 * staging folder behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class EngineSetupTests
{
    public EngineSetupTests()
    {
        TempData.Use();
        Reset();
    }

    // A method of its own, because Mono may read EngineSetup.Root as soon as a method that names it
    // is compiled, and the constructor must first have run TempData.Use.
    static void Reset()
    {
        // Guards the recursive delete below, so it can only remove a folder inside the test's
        // temporary folder.
        Assert.StartsWith(TempData.Folder, EngineSetup.Root);
        if (Directory.Exists(EngineSetup.Root)) Directory.Delete(EngineSetup.Root, true);
    }

    [Fact]
    public async Task ReadyNeedsAllThreeFilesAndInstallThenReportsNothing()
    {
        string[] files = { "verified.txt", "model.gguf", Path.Combine("runtime", "llama-server.exe") };
        Directory.CreateDirectory(Path.Combine(EngineSetup.Root, "runtime"));
        foreach (string file in files) File.WriteAllText(Path.Combine(EngineSetup.Root, file), "");
        Assert.True(EngineSetup.Ready);
        // Each file is moved aside in turn, Ready must turn false, and the file goes back before
        // the next one is tried.
        foreach (string file in files)
        {
            File.Move(Path.Combine(EngineSetup.Root, file), Path.Combine(EngineSetup.Root, "aside"));
            Assert.False(EngineSetup.Ready);
            File.Move(Path.Combine(EngineSetup.Root, "aside"), Path.Combine(EngineSetup.Root, file));
        }

        List<string> reported = new List<string>();
        await EngineSetup.Install(reported.Add, CancellationToken.None);
        Assert.Empty(reported);
    }

    [Fact]
    public async Task CancelledInstallLeavesNoStagingFolder()
    {
        // A token that is already cancelled makes Install throw; the search then looks beside Root
        // for any folder named as Root plus ".partial-".
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => EngineSetup.Install(text => { }, new CancellationToken(true)));

        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(EngineSetup.Root),
            Path.GetFileName(EngineSetup.Root) + ".partial-*"));
        Assert.False(EngineSetup.Ready);
    }
}
