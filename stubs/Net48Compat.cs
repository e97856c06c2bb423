// Stand-in, net48 build only: the .NET 10 members that .NET Framework lacks and Program.cs calls,
// added to their types through C# 14 extension blocks so that Program.cs keeps its calls.
using System.IO.Compression;

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        SystemAware
    }
}

internal static class Net48Compat
{
    extension(Application)
    {
        // .NET Framework takes its DPI awareness from the manifest; there is nothing to set here.
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(Environment)
    {
        // Under Mono the process's main module is the mono binary, not the setup.
        public static string? ProcessPath => Application.ExecutablePath;
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (var entry in archive.Entries)
            {
                string path = Path.GetFullPath(Path.Combine(destinationDirectoryName, entry.FullName));
                if (entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(path);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                entry.ExtractToFile(path, overwriteFiles);
            }
        }
    }
}
