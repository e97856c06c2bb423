/*
 * Updates the installed program in place. It fetches a JSON file list and hashes local files to
 * find missing or changed ones. Each changed file is downloaded by its SHA-256 name into a temp
 * staging folder and verified. A detached cmd script then waits for this process to exit, moves
 * the staged files over the install directory, sets the uninstall DisplayVersion, restarts the
 * executable, and deletes staging and itself.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace NordeNix.Windows;

internal static class DeltaUpdater
{
    private const string ExeName = "NordeNix.exe";

    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "NordeNix");

    private sealed record FileEntry(string Path, string Sha256, long Size);

    private sealed record FileList(string Version, List<FileEntry> Files);

    // A delta csak az eredeti telepítő-könyvtáros gépen működik; portable példányt nem bántunk.
    public static bool CanUpdateInPlace =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
            Path.TrimEndingDirectorySeparator(InstallDir),
            StringComparison.OrdinalIgnoreCase);

    public static async Task DownloadAndScheduleAsync(Uri fileListUri, string version, IProgress<string> progress)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // The timestamp query replaces any existing query, so the list is fetched fresh rather
        // than from a cache.
        var listUri = new UriBuilder(fileListUri) { Query = $"t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}" }.Uri;
        var list = await http.GetFromJsonAsync<FileList>(listUri)
                   ?? throw new InvalidOperationException("A fájllista üres.");
        // An empty list or a mismatch rejects the update, for example a list for "1.2.0" when
        // "1.3.0" was requested.
        if (list.Files is not { Count: > 0 } || !string.Equals(list.Version, version, StringComparison.Ordinal))
            throw new InvalidOperationException("A fájllista nem ehhez a verzióhoz tartozik.");
        // Only letters, digits, '.', '-' and '+' pass, because the version goes into folder names,
        // the script name and the script's registry command.
        if (version is not null && !version.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+'))
            throw new InvalidOperationException("Érvénytelen verziószám.");

        progress.Report("Frissítés: fájlok összevetése…");
        // The trailing separator keeps the prefix check in NeedsDownload from matching a sibling
        // folder such as "NordeNixOld".
        var installRoot = Path.TrimEndingDirectorySeparator(InstallDir) + Path.DirectorySeparatorChar;
        // A helyi gépen való ellenőrzés több tízezer fájlnál másodpercekig is eltarthat — külön szálra tesszük.
        var changed = await Task.Run(() => list.Files.Where(entry => NeedsDownload(entry, installRoot)).ToList());

        // Staging is wiped first, so files from an earlier failed attempt at the same version are
        // not moved into place.
        var staging = Path.Combine(Path.GetTempPath(), "NordeNix-update-" + version);
        if (Directory.Exists(staging))
            Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);

        // The relative "files/" replaces the list's last path segment, so ".../stable/list.json"
        // gives ".../stable/files/<hash>".
        var filesBase = new Uri(fileListUri, "files/");
        for (var index = 0; index < changed.Count; index++)
        {
            var entry = changed[index];
            progress.Report($"Frissítés letöltése: {index + 1}/{changed.Count}");

            // Files are fetched by content hash. A mismatch throws before anything is written, and
            // no swap script is started.
            var bytes = await http.GetByteArrayAsync(new Uri(filesBase, entry.Sha256.ToLowerInvariant()));
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A letöltött fájl ellenőrzése sikertelen: " + entry.Path);

            // Each file keeps its relative path, so robocopy /E rebuilds the same layout in the
            // install directory.
            var outputPath = Path.Combine(staging, entry.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            await File.WriteAllBytesAsync(outputPath, bytes);
        }

        StartSwapScript(staging, version);
    }

    // true, ha a fájl hiányzik vagy a tartalma eltér; hibás bejegyzésre kivétel.
    private static bool NeedsDownload(FileEntry entry, string installRoot)
    {
        // A SHA-256 digest is 32 bytes, which is 64 hex characters.
        if (string.IsNullOrWhiteSpace(entry.Path) || entry.Sha256 is not { Length: 64 })
            throw new InvalidOperationException("Hibás bejegyzés a fájllistában.");
        var localPath = Path.GetFullPath(Path.Combine(installRoot, entry.Path));
        // Rooted paths, and paths that resolve outside the install root through "..", are
        // rejected.
        if (Path.IsPathRooted(entry.Path) || !localPath.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("A fájllista nem biztonságos útvonalat tartalmaz: " + entry.Path);

        var info = new FileInfo(localPath);
        // Comparing size first avoids hashing files that already differ in length.
        if (!info.Exists || info.Length != entry.Size)
            return true;
        using var stream = info.OpenRead();
        return !string.Equals(Convert.ToHexString(SHA256.HashData(stream)), entry.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    // Detached swap: a futó példány (benne ez a frissítő) nem írható felül, ezért csak a teljesen
    // letöltött stagingből indítunk egy BAT-ot, ami bezárás után tükrözi a fájlokat és újraindítja a rádiót.
    private static void StartSwapScript(string staging, string version)
    {
        var pid = Environment.ProcessId;
        var scriptPath = Path.Combine(Path.GetTempPath(), "NordeNix-update-" + version + ".cmd");
        // The loop polls tasklist every second until this PID is gone. /MOVE deletes the staged
        // files as it copies them.
        var script = $"""
            @echo off
            chcp 65001 >nul
            :wait
            tasklist /FI "PID eq {pid}" /NH | find "{pid}" >nul && (timeout /t 1 /nobreak >nul & goto wait)
            robocopy "{staging}" "{InstallDir}" /E /MOVE /R:10 /W:1 /NFL /NDL /NJH /NJS >nul
            reg add "HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\NordeNix" /v DisplayVersion /d "{version}" /f >nul
            start "" "{Path.Combine(InstallDir, ExeName)}"
            rmdir /s /q "{staging}" 2>nul
            del "%~f0"
            """;
        // cmd needs CRLF line endings and no BOM before "@echo off". chcp 65001 makes non-ASCII
        // paths read as UTF-8.
        File.WriteAllText(scriptPath, script.ReplaceLineEndings("\r\n"), new System.Text.UTF8Encoding(false));
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + scriptPath + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
        });
    }
}
