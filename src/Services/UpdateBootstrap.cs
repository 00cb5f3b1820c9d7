using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Nuages.Services;

/// <summary>
/// Main-process restart applier for self-updates (cross-platform).
///
/// The running process writes a tiny "relauncher" script into the staging root,
/// spawns it, and then exits. The script owns the swap:
///   1. wait for the main (old) process to be gone,
///   2. copy the staged payload over the install (macOS replaces the bundle),
///   3. relaunch the app,
///   4. delete the staging folder itself.
///
/// Because the script does all of this AFTER the old process has exited, nothing
/// is ever overwriting files out from under a running process.
/// </summary>
public static class UpdateBootstrap
{
    /// <summary>
    /// The attempts file sits one level up from here, in the Nuages folder, so clearing StagingRoot
    /// leaves it intact.
    /// </summary>
    public static string StagingRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Nuages", "update");

    private static string PayloadRoot => Path.Combine(StagingRoot, "payload");
    private static string MarkerPath => Path.Combine(StagingRoot, "pending.json");
    private static string LogPath => Path.Combine(StagingRoot, "update.log");
    // Persisted OUTSIDE the staging root on purpose: BeginStaging()/ClearStaging()
    // wipe the whole StagingRoot, which would reset this counter each cycle and
    // make the install-loop guard below unreachable.
    private static string AttemptsPath => Path.Combine(
        Path.GetDirectoryName(StagingRoot)!, "update-attempts.json");

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reading for both the marker and the
    /// attempts files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serializes appends between threads of this process only.
    /// </summary>
    private static readonly object LogLock = new();

    public sealed record Marker(string Version, bool Ready);

    /// <summary>
    /// Persisted carrier for the apply-attempt count (version + how many times
    /// that version has already been applied). Kept in its own file; see
    /// <see cref="AttemptsPath"/> for why it must live outside StagingRoot.
    /// </summary>
    public sealed record AttemptRecord(string Version, int Count);

    /// <summary>
    /// Upper bound on how many times the SAME pending version may be applied
    /// before the guard refuses to apply it again (breaking an infinite
    /// install loop). The comparison is <c>&gt;=</c> against the recorded
    /// count, so the same version is applied at most twice.
    /// </summary>
    public const int MaxApplyAttempts = 2;

    public static bool IsSupportedPlatform =>
        OperatingSystem.IsWindows() || OperatingSystem.IsLinux()
        || OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS();

    /// <summary>Set by the runtime when launched as a self-contained AppImage (not a raw ELF).</summary>
    private static string? LinuxAppImagePath =>
        OperatingSystem.IsLinux() ? Environment.GetEnvironmentVariable("APPIMAGE") : null;

    public static bool IsLinuxAppImage => LinuxAppImagePath is not null;

    /// <summary>Prepares an empty staging payload directory.</summary>
    public static string BeginStaging()
    {
        // The marker goes first, so a partly filled payload is never reported ready. Only
        // MarkReady writes it again.
        SafeDelete(MarkerPath);
        if (Directory.Exists(PayloadRoot)) Directory.Delete(PayloadRoot, true);
        Directory.CreateDirectory(PayloadRoot);
        return PayloadRoot;
    }

    public static void MarkReady(string version)
    {
        File.WriteAllText(MarkerPath, JsonSerializer.Serialize(new Marker(version, true), Json));
        Log($"Staged version {version} is ready.");
    }

    public static bool IsStagedReady(string version)
    {
        var marker = ReadMarker();
        // Ready also requires the version to match and the payload to be non-empty. A marker whose
        // payload was wiped reads as not staged.
        return marker is not null && marker.Ready && marker.Version == version
            && Directory.Exists(PayloadRoot) && Directory.EnumerateFileSystemEntries(PayloadRoot).Any();
    }

    /// <summary>
    /// The version currently staged on disk (marker present, ready, and payload
    /// non-empty), or null when nothing is staged.
    /// </summary>
    public static string? StagedVersion
    {
        get
        {
            var marker = ReadMarker();
            return marker is not null && marker.Ready && Directory.Exists(PayloadRoot)
                && Directory.EnumerateFileSystemEntries(PayloadRoot).Any()
                    ? marker.Version : null;
        }
    }

    /// <summary>
    /// "Restart to Apply" entry point. Writes a relauncher script
    /// (<c>restart.ps1</c> on Windows, <c>restart.sh</c> elsewhere) that waits
    /// for the current process to be gone and then starts the app again.
    /// After calling this the caller should exit.
    /// </summary>
    public static void RestartToApply()
    {
        if (!IsSupportedPlatform) return;
        try
        {
            Directory.CreateDirectory(StagingRoot);  // must exist for the .sh / log
            var pid = Environment.ProcessId;
            string file, args;
            if (OperatingSystem.IsWindows())
            {
                var exe = Environment.ProcessPath!;
                var script = Path.Combine(StagingRoot, "restart.ps1");
                // This script only waits and relaunches. It copies no files.
                File.WriteAllText(script, $$"""
$ErrorActionPreference = 'SilentlyContinue'
try { Wait-Process -Id {{pid}} -Timeout 60 } catch { }
Start-Sleep -Milliseconds 300
Start-Process -FilePath "{{exe}}" -WorkingDirectory "{{Path.GetDirectoryName(exe)!}}"
""", new System.Text.UTF8Encoding(false));
                file = "powershell.exe";
                args = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"";
            }
            else
            {
                bool mac = OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS();
                // An AppImage relaunches itself; on macOS relaunch the enclosing
                // .app bundle; otherwise relaunch the running executable.
                var relaunch = LinuxAppImagePath ?? (mac ? GetInstallTarget() : Environment.ProcessPath);
                // Returns without spawning anything or logging, e.g. on macOS when no enclosing
                // .app bundle exists.
                if (relaunch is null) return;
                var open = mac ? $"open \"{relaunch}\"" : $"nohup \"{relaunch}\" >/dev/null 2>&1 &";
                var script = Path.Combine(StagingRoot, "restart.sh");
                File.WriteAllText(script, $"""
#!/bin/sh
while kill -0 {pid} 2>/dev/null; do sleep 1; done
sleep 1
{open}
""" + "\n");
                file = "/bin/sh";
                args = $"\"{script}\"";
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            });
            Log("Restart-to-apply relauncher spawned.");
        }
        catch (Exception ex) { Log("RestartToApply failed: " + ex); }
    }

    /// <summary>
    /// Apply an already-staged update via the detached swap script.
    /// Returns false and logs on any failure so the caller can fall back.
    /// No-op unless marked ready.
    /// </summary>
    public static bool TryApplyPendingUpdate()
    {
        if (!IsSupportedPlatform) return false;
        // Debug runs must never swap out the dev bin dir and exit the running app.
        if (BuildConfig.IsDebug) return false;
        try
        {
            // Runs before the loop guard, so an apply that did take effect on the previous launch
            // resets the counter instead of counting against the next version.
            ClearAttemptsIfSucceeded();
            var marker = ReadMarker();
            if (marker is null || !marker.Ready) return false;

            // Never downgrade: a leftover staged build older than (or equal to) the
            // running app is discarded. Only apply when the staged version is
            // strictly newer than what's running.
            if (!System.Version.TryParse(marker.Version, out var staged)
                || !System.Version.TryParse(Nuages.Services.AppVersion.Current, out var running)
                || staged <= running)
            {
                // Also reached when either version string fails to parse, so a malformed marker is
                // discarded rather than applied.
                Log($"Discarding stale staged update {marker.Version} " +
                    $"(running {Nuages.Services.AppVersion.Current}).");
                ClearStaging();
                return false;
            }

            // Infinite-install-loop guard. A staged version that can't advance
            // the app must not be re-applied forever. Refuse to apply the same
            // pending version once MaxApplyAttempts has been reached, and drop it.
            var record = ReadAttempts();
            // Example: with MaxApplyAttempts = 2, a record of (1.4.0, 2) and 1.4.0 still staged
            // means two swaps already ran without the app reaching 1.4.0.
            if (record is not null && record.Version == marker.Version
                                   && record.Count >= MaxApplyAttempts)
            {
                Log($"Refusing to apply {marker.Version} again ({record.Count} " +
                    $"attempts, app still {Nuages.Services.AppVersion.Current}). The published zip likely " +
                    $"doesn't contain that version.");
                ClearStaging();
                return false;
            }

            var target = GetInstallTarget();
            var source = ResolvePayloadSource();
            if (target is null || source is null) { Log("Could not resolve install target or payload; skipping."); return false; }

            // Record this apply attempt BEFORE launching the swap (which can
            // outlive us and clear staging). The count survives across launches
            // because AttemptsPath sits outside StagingRoot.
            RecordAttempt(marker.Version);
            // Deleted before the script is spawned. If spawning throws, the marker is already gone
            // and the next launch returns false at the marker check instead of retrying.
            SafeDelete(MarkerPath); // consume; prevents re-run on the next launch
            Log($"Applying {marker.Version}: {source} -> {target}");
            LaunchSwapScript(source, target);
            return true;
        }
        catch (Exception ex) { Log("Apply failed: " + ex); return false; }
    }

    // ---------------- internals ----------------

    private static Marker? ReadMarker()
    {
        // A missing or unreadable marker counts as nothing staged.
        try { return File.Exists(MarkerPath) ? JsonSerializer.Deserialize<Marker>(File.ReadAllText(MarkerPath), Json) : null; }
        catch { return null; }
    }

    /// <summary>Persist the apply-attempt count for a version. Lives in its own
    /// file so it survives ClearStaging/BeginStaging across launches (see
    /// <see cref="AttemptsPath"/>).</summary>
    private static void RecordAttempt(string version)
    {
        try
        {
            var current = ReadAttempts();
            // Continues the count only for the same version; any other version restarts it at 1.
            // Example: a record of (1.4.0, 1) with 1.4.0 staged again becomes (1.4.0, 2), and the
            // guard then refuses a third apply of 1.4.0.
            int count = current?.Version == version ? current.Count + 1 : 1;
            Directory.CreateDirectory(Path.GetDirectoryName(AttemptsPath)!);
            File.WriteAllText(AttemptsPath, JsonSerializer.Serialize(new AttemptRecord(version, count), Json));
        }
        catch { }
    }

    public static AttemptRecord? ReadAttempts()
    {
        // A corrupt attempts file reads as null, so the next RecordAttempt starts again at 1.
        try { return File.Exists(AttemptsPath) ? JsonSerializer.Deserialize<AttemptRecord>(File.ReadAllText(AttemptsPath), Json) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Housekeeping: if the running build is at least as new as the version we
    /// recorded an apply attempt for, the apply succeeded — clear the attempt
    /// record so it never lingers.
    /// </summary>
    private static void ClearAttemptsIfSucceeded()
    {
        try
        {
            var record = ReadAttempts();
            // Example: an attempt recorded for 1.4.0 while 1.4.0 or later is running deletes the
            // record. Unparseable versions leave it in place.
            if (record is not null && System.Version.TryParse(record.Version, out var attempted)
                && System.Version.TryParse(AppVersion.Current, out var now) && now >= attempted)
                File.Delete(AttemptsPath);
        }
        catch { }
    }

    public static void ClearStaging()
    {
        try { if (Directory.Exists(StagingRoot)) Directory.Delete(StagingRoot, true); }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Map the running executable to its installed location: the AppImage file
    /// when running as one, the enclosing <c>*.app</c> bundle on macOS (null if
    /// none is found), otherwise the executable's own directory.
    /// </summary>
    private static string? GetInstallTarget()
    {
        var appImage = LinuxAppImagePath;
        if (appImage is not null) return appImage;

        // BaseDirectory ends with a separator. Without the trim, DirectoryInfo.Name would be empty
        // on the first step of the walk, and the scripts would get paths ending in a separator.
        var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS())
        {
            DirectoryInfo? cur = new(dir);
            // Walks up from, for example, /Applications/Nuages.app/Contents/MacOS to
            // /Applications/Nuages.app. If no ancestor ends in .app, the result is null and the
            // apply is skipped.
            while (cur is not null && !cur.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                cur = cur.Parent;
            return cur?.FullName;
        }
        return dir;
    }

    /// <summary>
    /// What the relaunch script copies in. On Linux-AppImage it's the new .AppImage
    /// file; on macOS it's the staged .app bundle; elsewhere it's the directory
    /// containing the staged executable (i.e. unwrap one level if the zip had a
    /// root folder).
    /// </summary>
    private static string? ResolvePayloadSource()
    {
        if (!Directory.Exists(PayloadRoot)) return null;

        if (IsLinuxAppImage)
        {
            var files = Directory.GetFiles(PayloadRoot);
            // Needs exactly one file. An empty payload or several files gives null, so nothing is
            // copied over the AppImage.
            return files.Length == 1 ? files[0] : null;
        }

        if (OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS())
        {
            var bundles = Directory.GetDirectories(PayloadRoot, "*.app", SearchOption.AllDirectories);
            // Searches at any depth, so a zip that wraps the bundle in a folder still resolves.
            // The first match found is used.
            return bundles is { Length: > 0 } ? bundles[0] : null;
        }

        var exeName = Path.GetFileName(Environment.ProcessPath ?? "");
        if (!File.Exists(Path.Combine(PayloadRoot, exeName)))
        {
            var subdirs = Directory.GetDirectories(PayloadRoot);
            var files = Directory.GetFiles(PayloadRoot);
            // Example: a payload holding only Nuages-1.4/ and no loose files resolves to that
            // folder. An executable at the root, or any mix of entries, keeps PayloadRoot.
            if (subdirs.Length == 1 && files.Length == 0)
                return subdirs[0];
        }
        return PayloadRoot;
    }

    private static void LaunchSwapScript(string source, string target)
    {
        var pid = Environment.ProcessId;
        // Falls back to "Nuages" when the process path is unknown.
        var exe = Path.GetFileName(Environment.ProcessPath ?? "Nuages");
        var script = Path.Combine(StagingRoot, OperatingSystem.IsWindows() ? "apply.ps1" : "apply.sh");

        string file, args;
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllText(script, BuildWindowsScript(pid, source, target, exe), new System.Text.UTF8Encoding(false));
            file = "powershell.exe";
            args = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"";
        }
        else
        {
            bool mac = OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS();
            File.WriteAllText(script, BuildUnixScript(pid, source, target, exe, mac));
            file = "/bin/sh";
            args = $"\"{script}\"";
        }

        // Using the temp directory as the working directory means the script never sits inside the
        // staging folder it later deletes.
        Process.Start(new ProcessStartInfo
        {
            FileName = file,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath(),
        });
        // Caller exits the app now; this script runs on alone.
    }

    /// <summary>
    /// robocopy retries a locked file up to 3 times, 1 second apart. Wait-Process gives up after 60
    /// seconds and the copy proceeds regardless. Leaving the staging folder as the current location
    /// lets Remove-Item delete it.
    /// </summary>
    private static string BuildWindowsScript(int pid, string source, string target, string exe)
    {
        // Robocopy /E copies the tree; no schedule-on-reboot is needed because
        // we wait for the EXE to go away first.
        return $$"""
$ErrorActionPreference = 'SilentlyContinue'
try { Wait-Process -Id {{pid}} -Timeout 60 } catch { }
Start-Sleep -Milliseconds 400
robocopy "{{source}}" "{{target}}" /E /R:3 /W:1 | Out-Null
Start-Process -FilePath "{{Path.Combine(target, exe)}}" -WorkingDirectory "{{target}}"
Set-Location -LiteralPath $env:TEMP
Remove-Item -LiteralPath "{{StagingRoot}}" -Recurse -Force
""";
    }

    private static string BuildUnixScript(int pid, string source, string target, string exe, bool mac)
    {
        var wait = $"""
#!/bin/sh
while kill -0 {pid} 2>/dev/null; do sleep 1; done
sleep 1
""";
        string body;
        if (mac)
        {
            // The bundle is removed first so files dropped from the new version don't survive.
            // Clearing the quarantine attribute keeps the copied bundle from being blocked when it
            // is opened.
            body = $"""
rm -rf "{target}"
cp -R "{source}" "{target}"
xattr -dr com.apple.quarantine "{target}" 2>/dev/null
open "{target}"
""";
        }
        else if (IsLinuxAppImage)
        {
            // Overwrites the AppImage in place. chmod restores the execute bit the copied file may
            // lack.
            body = $"""
cp -f "{source}" "{target}"
chmod +x "{target}"
nohup "{target}" >/dev/null 2>&1 &
""";
        }
        else
        {
            // "/." copies the contents, dotfiles included, into the install directory instead of
            // nesting the source folder inside it.
            body = $"""
cp -a "{source}/." "{target}/"
chmod +x "{Path.Combine(target, exe)}" 2>/dev/null
nohup "{Path.Combine(target, exe)}" >/dev/null 2>&1 &
""";
        }
        // Runs last, after the relaunch. It removes the scripts, log, marker and payload together.
        var cleanup = $"rm -rf \"{StagingRoot}\"";
        return wait + "\n" + body + "\n" + cleanup + "\n";
    }

    private static void SafeDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static void Log(string line)
    {
        try
        {
            // Recreates StagingRoot if a clear just removed it.
            Directory.CreateDirectory(StagingRoot);
            lock (LogLock)
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch { }
    }
}
