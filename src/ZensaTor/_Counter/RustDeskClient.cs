using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Lanrenor;
using norveRio;

namespace ZensaTor._Counter;



public static class RustDeskClient
{
    /// <summary>
    /// exe is the path to run. isInstalled is true only for an installed copy new enough to use.
    /// hasOldInstalledRunning is true when an installed copy exists but is not used and some
    /// process named rustdesk was running at the check.
    /// </summary>
    public sealed record Prepared(
        string exe,
        bool isInstalled,
        bool hasOldInstalledRunning);



    /// <summary>
    /// Installed copies below this version, or whose version could not be read, are passed over in
    /// favour of a download.
    /// </summary>
    private static readonly Version _minVersion = new(1, 2, 4);

    private static readonly HttpClient _http = RustDeskRelease.createHttpClient();
    /// <summary>
    /// Serialises the cache check and the download, so concurrent prepareAsync calls share _asset
    /// and _downloaded instead of downloading in parallel.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only through ??= below, so the first release fetched is kept for all later calls.
    /// </summary>
    private static RustDeskAsset? _asset;
    private static string? _downloaded;



    /// <summary>
    /// Per-user folder under local application data where downloads are written.
    /// </summary>
    public static string downloadDirectory => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "LANRENOR", "Manager", "RustDesk");

    public static async Task<Prepared> prepareAsync(IProgress<(long done, long total)> progress, CancellationToken token)
    {
        var installed = findInstalled(out var version);
        if (installed != null && version != null && version >= _minVersion)
        {
            return new Prepared(installed, true, false);
        }

        // Measured before waiting on the gate, so the flag reflects the moment of the call, not of
        // the download.
        var oldRunning = installed != null && isRunning();

        await _gate.WaitAsync(token);
        try
        {
            // Reuses the earlier download only while it still passes verifyFileAsync against the
            // same asset; otherwise it is downloaded again to the same path.
            if (_asset != null && _downloaded != null && await RustDeskRelease.verifyFileAsync(_downloaded, _asset, token))
            {
                return new Prepared(_downloaded, false, oldRunning);
            }

            // If getLatestAsync throws, _asset stays null and the next call tries again.
            _asset ??= await RustDeskRelease.getLatestAsync(_http, token);

            var dir = downloadDirectory;
            var file = Path.Combine(dir, _asset.name);
            await RustDeskRelease.downloadAsync(_http, _asset, file, progress, token);
            // Recorded only after downloadAsync returns, so only a download that finished without
            // throwing is remembered.
            _downloaded = file;
            wLogger.log($"[RemoteSupport] RustDesk client ready. (version={_asset.version})");
            return new Prepared(file, false, oldRunning);
        }
        finally
        {
            // Released in finally, so a cancellation or a failed download never leaves the gate
            // held.
            _gate.Release();
        }
    }

    /// <summary>rustdesk --connect는 배달원 브로커를 경유해 거부·시간초과가 길고 어느 세션인지 알 수 없다. rustdesk:// 링크는 RustDesk가 직접 연결한다.</summary>
    public static void connect(string exe, string rustdeskId, string password)
    {
        // Called before the launch; any failure is logged inside it, so the launch still goes
        // ahead.
        setAdaptiveView(rustdeskId);

        // Each part is escaped with Uri.EscapeDataString, so a password like a&b becomes a%26b and
        // cannot split the query. The host is inserted as is.
        var url = $"rustdesk://connect/{Uri.EscapeDataString(rustdeskId)}@{RustDeskServer.host}?key={Uri.EscapeDataString(RustDeskServer.key)}&password={Uri.EscapeDataString(password)}";
        // UseShellExecute = false runs exe directly, from its own folder.
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false
        };
        // ArgumentList passes the whole link as one argument, with quoting handled by .NET.
        psi.ArgumentList.Add(url);
        // using disposes only the Process handle; the started RustDesk keeps running. A null
        // return is turned into an exception.
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start RustDesk.");
    }

    private static string? findInstalled(out Version? version)
    {
        version = null;
        string? exe = null;

        // Tries the 64-bit view first, then the 32-bit one, and stops at the first InstallLocation
        // whose rustdesk.exe exists.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RustDesk", false);
                // A missing key, a missing value or a non-string value gives null and moves on to
                // the next view.
                var location = key?.GetValue("InstallLocation") as string;
                if (string.IsNullOrWhiteSpace(location))
                {
                    continue;
                }

                // Trims spaces and then surrounding quotes, so a location stored in quotes still
                // combines into a usable path.
                var candidate = Path.Combine(location.Trim().Trim('"'), "rustdesk.exe");
                if (File.Exists(candidate))
                {
                    exe = candidate;
                    break;
                }
            }
            catch (Exception ex)
            {
                // A failing view is logged and skipped; the other view and the Program Files
                // fallback are still tried.
                wLogger.log(ex, "[RemoteSupport] Failed to read the RustDesk uninstall key.");
            }
        }

        if (exe == null)
        {
            var fallback = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                "RustDesk", "rustdesk.exe");
            if (File.Exists(fallback))
            {
                exe = fallback;
            }
        }

        if (exe == null)
        {
            return null;
        }

        // If the version cannot be read, version stays null but the path is still returned, so
        // prepareAsync treats the copy as too old.
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            // Keeps only major, minor and build, so a file version 1.2.4.x compares equal to the
            // minimum 1.2.4.
            version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }
        catch (Exception ex)
        {
            wLogger.log(ex, "[RemoteSupport] Failed to read the installed RustDesk version.");
        }

        return exe;
    }

    private static bool isRunning()
    {
        // Counts any process named rustdesk, whether installed or downloaded; each Process object
        // is disposed after counting.
        var processes = Process.GetProcessesByName("rustdesk");
        var running = processes.Length > 0;
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return running;
    }

    /// <summary>
    /// RustDesk peer 설정에 view-style = adaptive를 넣는다.
    /// rustdesk:// 연결에는 --original 같은 CLI 표시 옵션이 채널로 전달되지 않으므로 피어별 설정으로 지정한다.
    /// </summary>
    private static void setAdaptiveView(string rustdeskId)
    {
        try
        {
            var dir = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "RustDesk", "config", "peers");
            // The peer file is named base64_ plus the base64 of id@host, plus .toml; for id 123
            // that is the base64 of "123@" followed by the host.
            var peerId = rustdeskId + "@" + RustDeskServer.host;
            var b64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(peerId));
            var file = Path.Combine(dir, "base64_" + b64 + ".toml");

            // A missing file starts from empty text, which yields a file holding only the
            // view_style line.
            var content = File.Exists(file) ? File.ReadAllText(file) : "";

            // key-value는 첫 [table] 헤더 이전에만 둔다. 표 안에 두면 view_style이 options 같은 표에 귀속되어 무시된다.
            var split = System.Text.RegularExpressions.Regex.Match(content, @"(?m)^[ \t]*\[");
            // head is the text before the first line beginning with '[', and tail runs from that
            // header on; with no header, all the text is head.
            var head = split.Success ? content.Substring(0, split.Index) : content;
            var tail = split.Success ? content.Substring(split.Index) : "";

            // Only a view_style line inside head is replaced, e.g. view_style = 'original' becomes
            // view_style = 'adaptive'; if head has none, the line is put at the very top.
            var value = System.Text.RegularExpressions.Regex.Match(head, @"(?m)^[ \t]*view_style[ \t]*=[^\r\n]*");
            head = value.Success
                ? head.Substring(0, value.Index) + "view_style = 'adaptive'" + head.Substring(value.Index + value.Length)
                : "view_style = 'adaptive'\r\n" + head;

            var updated = head + tail;
            // Unchanged text skips the write, so repeated connects to the same peer leave the file
            // alone.
            if (updated == content)
            {
                return;
            }

            // The peers folder is created only when a write is needed.
            Directory.CreateDirectory(dir);

            // 임시 파일로 쓴 뒤 교체한다(RustDesk가 동시에 읽어도 잘린 설정을 보지 않도록).
            var temp = file + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, updated, new System.Text.UTF8Encoding(false));
                File.Move(temp, file, true);
            }
            finally
            {
                // The temp file still exists only if the write or the move failed; it is removed
                // here, and the error still reaches the outer catch.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so connect still starts RustDesk without the
            // setting.
            wLogger.log(ex, "[RemoteSupport] Failed to set the RustDesk view style.");
        }
    }
}
