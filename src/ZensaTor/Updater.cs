/*
 * Checks for and applies updates to the files beside this executable. checkAsync fetches a hash
 * manifest from App.domainSet, compares each listed file with the local copy by size and SHA-1,
 * and reports how many differ. applyAsync starts a named pipe server and then launches
 * LanrenorUpdater.exe with the same manifest path. When the updater connects to that pipe, this
 * process shuts itself down on the UI thread, so any return from applyAsync means the update did
 * not take over.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using norveRio;

namespace ZensaTor
{
    public static class Updater
    {
        public enum CheckResult
        {
            UpToDate,
            Available,
            Unreachable,
            InvalidResponse,
        }

        public sealed class Check
        {
            public CheckResult result;
            /// <summary>
            /// fileCount and bytes are only counted once a manifest parses; bytes sums the manifest
            /// sizes, not the local sizes, of the differing files.
            /// </summary>
            public int fileCount;
            public long bytes;
        }

        /// <summary>
        /// There is no success value: a successful apply ends this process through the pipe server
        /// instead of returning.
        /// </summary>
        public enum ApplyResult
        {
            LaunchFailed,
            Failed,
        }

        public const string pipeName = "ZensaTor";
        public const string updatedArg = "--updated";

        /// <summary>
        /// The same path is passed to the updater in launch.
        /// </summary>
        private const string _pathAndQuery = "/Counter/GetHashes?key=Manager";
        private const int _requestTimeoutMs = 5000;
        private static bool _pipeStarted;

        public static async Task<Check> checkAsync()
        {
            wHttpClientContext context = new wHttpClientContext { requestTimeout = _requestTimeoutMs };
            try
            {
                // 200 only.
                await wHttpClient.request("http", App.domainSet, _pathAndQuery, static s => s == HttpStatusCode.OK, context);
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Update] Failed to request the manifest.");
                // Any exception from the request counts as Unreachable.
                return new Check { result = CheckResult.Unreachable };
            }
            if (context.responseStatusCode != HttpStatusCode.OK)
            {
                wLogger.log("[Update] Failed to get the manifest. (status=" + (int)context.responseStatusCode + ")");
                return new Check { result = CheckResult.Unreachable };
            }
            if (!wJson.deserialize(out wHasher.Result parsed, context.responseContentStringUTF8) || parsed.files == null)
            {
                wLogger.log("[Update] Failed to parse the manifest.");
                return new Check { result = CheckResult.InvalidResponse };
            }

            Check check = new Check { result = CheckResult.UpToDate };
            string root = AppContext.BaseDirectory;
            foreach (wHasher.Result.File file in parsed.files)
            {
                // Entries lacking a name or hash are skipped and never counted as differing.
                if (string.IsNullOrEmpty(file.n) || string.IsNullOrEmpty(file.h))
                {
                    continue;
                }
                // Manifest names use '/' separators and are resolved under
                // AppContext.BaseDirectory.
                if (!isSame(Path.Combine(root, file.n.Replace('/', Path.DirectorySeparatorChar)), file.h, file.s))
                {
                    check.fileCount++;
                    // Example: two differing files listed at 1200 and 800 bytes give fileCount 2
                    // and bytes 2000, and the result becomes Available.
                    check.bytes += file.s;
                }
            }
            if (check.fileCount > 0)
            {
                check.result = CheckResult.Available;
            }
            wLogger.log("[Update] Checked the manifest. (result=" + check.result + ", files=" + check.fileCount + ", bytes=" + check.bytes + ")");
            return check;
        }

        /// Size first, so a full hash only runs when the two match.
        private static bool isSame(string path, string hash, long size)
        {
            try
            {
                FileInfo existing = new FileInfo(path);
                if (!existing.Exists || existing.Length != size)
                {
                    return false;
                }

                using FileStream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using SHA1 sha = SHA1.Create();
                // The hex digest is compared case-insensitively, so an upper- or lower-case
                // manifest hash matches either way.
                return Convert.ToHexString(sha.ComputeHash(file)).Equals(hash, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Update] Failed to hash a local file. (path=" + path + ")");
                // A file that cannot be read counts as different, so it is reported as needing an
                // update.
                return false;
            }
        }

        public static async Task<ApplyResult> applyAsync()
        {
            Process process = launch();
            if (process == null)
            {
                return ApplyResult.LaunchFailed;
            }
            try
            {
                using (process)
                {
                    await process.WaitForExitAsync();
                }
            }
            catch (Exception e)
            {
                // A failed wait still falls through to Failed.
                wLogger.log(e, "[Update] Failed to watch the updater.");
            }

            // Reaching this point means the updater exited without shutting this process down.
            wLogger.log("[Update] The updater exited without taking us down.");
            return ApplyResult.Failed;
        }

        private static Process launch()
        {
            string updater = Path.Combine(AppContext.BaseDirectory, "LanrenorUpdater.exe");
            if (!File.Exists(updater))
            {
                wLogger.log("[Update] LanrenorUpdater.exe is missing. (path=" + updater + ")");
                return null;
            }

            // restart and updatedArg are handed to the updater; a null from serialization makes
            // applyAsync report LaunchFailed.
            string args = wJson.serialize(new { domains = App.domainSet.domains, pathAndQuery = _pathAndQuery, arg = updatedArg, restart = true }, false);
            if (args == null)
            {
                return null;
            }

            try
            {
                // The pipe must be listening before the updater can connect.
                startPipeServer();
                // The JSON is URL-encoded so its spaces and quotes become '+' and %-escapes,
                // letting it travel as a single command-line argument.
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = updater,
                    Arguments = HttpUtility.UrlEncode(args),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = AppContext.BaseDirectory,
                });
                wLogger.log("[Update] Started LanrenorUpdater.");
                return process;
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Update] Failed to start LanrenorUpdater.");
                return null;
            }
        }

        private static void startPipeServer()
        {
            // The flag keeps a second server with the same pipe name from being created on a
            // repeated apply.
            if (_pipeStarted)
            {
                return;
            }
            _pipeStarted = true;
            new System.Threading.Thread(() =>
            {
                try
                {
                    using NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.InOut);
                    // Blocks this background thread until a client connects; IsBackground keeps
                    // the thread from holding the process open.
                    server.WaitForConnection();
                }
                catch (Exception e)
                {
                    wLogger.log(e, "[Update] Pipe server failed.");
                    // The next apply starts the pipe again.
                    _pipeStarted = false;
                    return;
                }

                wLogger.log("[Update] Updater connected. Shutting down.");
                Application application = Application.Current;
                if (application == null)
                {
                    return;
                }
                // Shutdown must run on the UI thread, so the call goes through the dispatcher,
                // with App.isShuttingDown set first.
                application.Dispatcher.Invoke(() =>
                {
                    App.isShuttingDown = true;
                    Application.Current.Shutdown();
                });
            })
            { IsBackground = true, Name = "UpdaterPipe" }.Start();
        }
    }
}
