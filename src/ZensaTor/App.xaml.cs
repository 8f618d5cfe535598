using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using norveRio;

namespace ZensaTor
{
    /// <summary>
    /// App.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class App : System.Windows.Application
    {
        public const string wmscDomains = "service.example;2.service.example;3.service.example;4.service.example;5.service.example";
        public const ushort wmscPort = 2154;


        public static string version = "1.0.2"; //xaml.cs fileVersion
        public static wDomainSet domainSet = new wDomainSet(true, "lanrenor.service.example", "lanrenor2.service.example", "lanrenor3.service.example", "lanrenor4.service.example", "lanrenor5.service.example");
        public static wEncDec encDec = new(20260715, "ENCRYPTION_KEY_PLACEHOLDER");
        /// <summary>
        /// Returns true for 200, 401 and 409. The login passes it to wHttpClient.request but still
        /// accepts a login only on exactly 200.
        /// </summary>
        public static Func<HttpStatusCode, bool> httpSuccessStatus = (HttpStatusCode statusCode) => statusCode == HttpStatusCode.OK || statusCode == HttpStatusCode.Unauthorized || statusCode == HttpStatusCode.Conflict;

        public static string? auth;
        public static string? id;
        public static string? idEnc;
        public static string? pwEnc;
        public static Setting setting = new Setting();

        public static bool isShuttingDown = false;
        public static bool isPopReadOnly = false;

        // 잡은 mutex 핸들을 보유한다.
        private static Mutex? _instanceMutex;

        // 중복 실행이면 OnExit에서 정리를 건너뛴다.
        private static bool _isDuplicate = false;

        // 두 번째 실행이 보내는 신호. auto-reset이라 첫 인스턴스가 받으면 다시 꺼진 상태가 된다.
        private const string _activateEventName = "Local\\ZensaTor.Activate";
        private static EventWaitHandle? _activateEvent;                         // rooted라 GC에 의해 해제되지 않는다.
        private static RegisteredWaitHandle? _activateWait;

        [DllImport("user32.dll")]                                               // 다른 프로세스가 앞으로 가져와도 된다고 허용. 실패해도 무시한다.
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// The localized text is used only when the key resolves to something other than itself,
        /// because L's indexer returns the key on a miss. Otherwise the built-in Korean text is
        /// shown, so the notice appears even without a language file.
        /// </summary>
        private static string startupText(string key, string korean) => (L.i[key] is { } s && s != key) ? s : korean;

        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);

            // This check runs before wLogger.initialize, so a duplicate launch exits without
            // initializing the logger.
            if (!tryTakeSingleInstance())
            {
                // 이미 실행 중이면 기존 창을 꺼내 달라고 신호만 보내고 그대로 종료한다.
                if (trySignalFirstInstance())
                {
                    // This must be set before Shutdown so that OnExit skips cleanup of things this
                    // process never started.
                    _isDuplicate = true;
                    base.Shutdown();
                    return;
                }
                // 신호를 못 보낸 경우(기존 인스턴스가 응답이 없을 때)는 안내를 띄우고 종료한다.
                setting.load();
                L.i.loadDefault();
                System.Windows.MessageBox.Show(startupText("App_AlreadyRunning", "LANRENOR Manager가 이미 실행 중입니다.\n\n떠 있는 창이 없으면 작업 표시줄 오른쪽 트레이 아이콘에서 열 수 있습니다.\n아이콘이 보이지 않으면 숨겨진 아이콘 표시(∧)를 눌러 보세요."),
                    "ZensaTor", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                _isDuplicate = true;
                base.Shutdown();
                return;
            }
            wUnhandledException.set();

            wLogger.initialize("ZensaTor", null);

            wLogger.log("================================================================");
            wLogger.log($"ZensaTor {version}");
            // Only the mutex owner creates the activation event. trySignalFirstInstance treats the
            // event's existence as proof that a first instance is listening.
            listenForActivation();

            setting.load();
            L.i.loadDefault();
            Lanrenor.Localize.translator = (key, args) => L.i.f(key, args);
            LanguageSwitch.hookMessageBox();
            // ShowDialog blocks here until the login window closes. Its Closed handler then either
            // shuts the app down or opens MainWindow.
            new LoginWindow(shouldCheckUpdate(e.Args)).ShowDialog();
        }

        /// <summary>
        /// 업데이트 직후 실행(--updated)이면 시작 시 업데이트 확인을 건너뛴다.
        /// </summary>
        private static bool shouldCheckUpdate(string[] args)
        {
            // The comparison ignores case, so "--UPDATED" also skips the check.
            if (args.Any(i => string.Equals(i, "--updated", StringComparison.OrdinalIgnoreCase)))
            {
                wLogger.log("[Update] Skipped the startup check. (reason=updated)");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 한 번만 실행되도록 이름 있는 mutex를 잡는다.
        /// Global 이름을 먼저 시도하고, 만들 수 없으면 Local 이름을 쓴다.
        /// </summary>
        private static bool tryTakeSingleInstance()
        {
            // Global is tried first so that instances in other sessions also see each other. Local
            // is the fallback when the Global name cannot be created.
            foreach (var mutexName in new[] { "Global\\ZensaTor", "Local\\ZensaTor" })
            {
                bool isAcquired;
                try
                {
                    var mutex = new Mutex(false, mutexName);
                    try
                    {
                        // A zero timeout makes this a non-blocking ownership test.
                        isAcquired = mutex.WaitOne(0);
                    }
                    catch (AbandonedMutexException)
                    {
                        // 직전 실행이 비정상 종료하며 mutex를 소유한 채 끝났다. 지금 실행은 첫 번째 실행이다.
                        isAcquired = true;
                    }

                    if (!isAcquired)
                    {
                        // Only the owner keeps a handle, so the name stays tied to the first
                        // instance.
                        mutex.Dispose();
                        return false;
                    }

                    // A static field keeps the mutex referenced until the process exits.
                    _instanceMutex = mutex;

                    return true;
                }
                catch
                {
                    // 두 번째 이름도 시도한다.
                    continue;
                }
            }
            // When neither name can be opened, the launch is treated as the first instance.
            return true;
        }

        private static bool trySignalFirstInstance()
        {
            try
            {
                // 기존 인스턴스가 만든 이벤트가 없으면 신호를 보낼 수 없다.
                if (!EventWaitHandle.TryOpenExisting(_activateEventName, out var activateEvent))
                    return false;
                using (activateEvent)
                {
                    using (var current = System.Diagnostics.Process.GetCurrentProcess())
                    {
                        // The result includes this process and instances in other sessions; both
                        // are filtered out below.
                        foreach (var process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
                        {
                            using (process)
                            {
                                // 같은 세션의 기존 인스턴스가 창을 앞으로 가져올 수 있게 허용한다.
                                if (process.Id != current.Id && process.SessionId == current.SessionId)
                                    AllowSetForegroundWindow(process.Id);
                            }
                        }

                        // The event is set after granting foreground rights, so the permission is
                        // in place before the first instance calls Activate.
                        activateEvent.Set();
                    }
                }
                return true;
            }
            catch
            {
                // Any failure falls back to the already-running message box.
                return false;
            }
        }

        /// <summary>
        /// 두 번째 실행의 신호를 기다렸다가 창을 앞으로 꺼낸다.
        /// ThreadPool 스레드에서 불리므로 Dispatcher로 넘긴다.
        /// </summary>
        private static void listenForActivation()
        {
            try
            {
                // Each Set wakes one callback because the event is auto-reset. The Local name
                // limits signalling to the same session.
                _activateEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _activateEventName);
                // With executeOnlyOnce false, the wait re-arms after every signal. Current may be
                // null while the app shuts down.
                _activateWait = ThreadPool.RegisterWaitForSingleObject(_activateEvent,
                    (_, _) => Current?.Dispatcher.BeginInvoke((Action)activateShellWindow), null, Timeout.Infinite, false);
            }
            catch (Exception e)
            {
                wLogger.log(e, "[App] Failed to listen for a second launch.");
            }
        }

        private static void activateShellWindow()
        {
            // MainWindow is preferred; LoginWindow is used only before login completes.
            var window = (System.Windows.Window?)Current.Windows.OfType<MainWindow>().FirstOrDefault()
                ?? Current.Windows.OfType<LoginWindow>().FirstOrDefault();
            if (window == null)
            {
                // 아직 띄울 창이 없으면 무시한다.
                wLogger.log("[App] Ignored a second launch. (no window yet)");
                return;
            }

            wLogger.log($"[App] Activated by a second launch. (window={window.GetType().Name})");
            restoreWindow(window);
        }

        public static void restoreWindow(System.Windows.Window window)
        {
            if (!window.IsVisible)                                              // 트레이로 숨겨진 창은 IsVisible=false.
                window.Show();
            if (window.WindowState == System.Windows.WindowState.Minimized)
                window.WindowState = System.Windows.WindowState.Normal;
            window.Activate();                                                  // 포어그라운드를 얻지 못하면 눈에 띄지 않을 수 있다.
            var savedTopmost = window.Topmost;                                  // Topmost 토글로 다른 창 위로 올린다.
            window.Topmost = true;
            window.Topmost = savedTopmost;
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            // A duplicate launch never started the controller, Wmsc or the logger, so there is
            // nothing to stop.
            if (_isDuplicate)
            {
                base.OnExit(e);
                return;
            }

            wLogger.log("[App] Exiting.");

            ControllerThread.stop();
            Wmsc.deinitialize();
            base.OnExit(e);
            // The logger is shut down last so the earlier shutdown steps can still log.
            wLogger.deinitialize();
        }
    }
}
