using System.Diagnostics;
using Xunit;

namespace NordeNix.Tests;

// The installer's net48 build under mono, each run with its own HOME and stubs/ first on PATH.
public class SetupTests
{
    internal static readonly string Root = FindRoot();
    private static readonly string SetupExe = Path.Combine(Root, "src", "NordeNix.Setup", "bin",
#if DEBUG
        "Debug",
#else
        "Release",
#endif
        "net48", "NordeNix-Setup.exe");

    private readonly string _home = Directory.CreateTempSubdirectory("nordenix-home-").FullName;
    private string InstallDir => Path.Combine(_home, ".local", "share", "Programs", "NordeNix");

    [Fact]
    public void InstallExtractsThePayload()
    {
        using var setup = StartSetup();
        try
        {
            Assert.True(WaitFor(() => File.Exists(Path.Combine(InstallDir, "NordeNix.exe"))));
        }
        finally
        {
            setup.Kill(true);
        }
    }

    [Fact]
    public void UpdateStopsTheRunningRadioAndExtractsThePayload()
    {
        string radioCopy = Path.Combine(_home, "NordeNix");
        File.Copy("/bin/sleep", radioCopy);
        using var radio = Process.Start(radioCopy, "120");
        using var setup = StartSetup("/update");
        try
        {
            Assert.True(WaitFor(() => File.Exists(Path.Combine(InstallDir, "NordeNix.exe"))));
            Assert.True(radio.HasExited);
        }
        finally
        {
            setup.Kill(true);
            radio.Kill();
        }
    }

    [Fact]
    public void UninstallRemovesShortcutAndEntryAndLeavesTheFolderToCmd()
    {
        string shortcut = Path.Combine(_home, "Desktop", "Szigetség Rádió.lnk");
        string key = Path.Combine(_home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows",
            "currentversion", "uninstall", "nordenix");
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut)!);
        File.WriteAllText(shortcut, "");
        Directory.CreateDirectory(key);
        Directory.CreateDirectory(InstallDir);

        Assert.Equal(0, RunSetup("/uninstall"));
        Assert.False(File.Exists(shortcut));
        Assert.False(Directory.Exists(key));
        Assert.True(WaitFor(() => File.Exists(Path.Combine(_home, "cmd.exe.log"))));
        Assert.Contains("rmdir /s /q " + InstallDir, File.ReadAllText(Path.Combine(_home, "cmd.exe.log")));
        Assert.Equal(0, RunSetup("/uninstall"));
    }

    private int RunSetup(string argument)
    {
        using var setup = StartSetup(argument);
        if (!setup.WaitForExit(60_000))
            setup.Kill(true);
        return setup.ExitCode;
    }

    private Process StartSetup(params string[] arguments)
    {
        var info = new ProcessStartInfo("mono") { UseShellExecute = false };
        info.ArgumentList.Add(SetupExe);
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        info.Environment["HOME"] = _home;
        info.Environment["TMPDIR"] = _home;
        info.Environment.Remove("XDG_DATA_HOME");
        info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
        return Process.Start(info)!;
    }

    internal static bool WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(60))
                return false;
            Thread.Sleep(100);
        }
        return true;
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent!;
        return directory.FullName;
    }
}
