/*
 * Shows a system tray icon with a context menu built from Menu descriptions, and rebuilds both
 * whenever the taskbar's notification window handle changes. The constructor stores its arguments
 * and calls startTimer. startTimer checks once at once and then every second through
 * registerTimer, which compares the handle from findTrayIconWindow with the last one seen. On a
 * change, a background task waits out a quiet second, then on the UI thread disposes the old icon,
 * restarts the timer and calls register to build the menu and NotifyIcon. The Menu setters marshal
 * to the dispatcher, so live items can be changed from any thread.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace norveRio
{
    public class wNotifyIcon : IDisposable
    {
        EventHandler? clickEventHandler;
        DispatcherTimer? dispatcherTimer;
        EventHandler? doubleClickEventHandler;
        Icon? icon;
        string? iconResourceAbsolutePath;
        /// <summary>
        /// The getTimerMs value of the latest handle change. A nonzero value means a re-register
        /// task is already pending.
        /// </summary>
        int lastReregisterTime;
        /// <summary>
        /// The handle seen at the previous check. It is null until the first check, so the first
        /// check always counts as a change, which is how the icon is first created.
        /// </summary>
        nint? lastTrayIconWindow;
        Menu[] menus;
        NotifyIcon? notifyIcon;
        string title;
        Window? window;

        /// <summary>
        /// Win32 lookup of a child window by class name; a zero parent searches the top-level
        /// windows.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern nint FindWindowEx(nint hwndParent, nint hwndChildAfter, string lpszClass, string lpszWindow);

        // Construtor
        public wNotifyIcon(Window window, Icon? icon, string? iconResourceAbsolutePath, string title, params Menu[] menus)
        {
            // Parâmetros
            this.window = window;
            this.icon = icon;
            this.iconResourceAbsolutePath = iconResourceAbsolutePath;
            this.title = title;
            this.menus = menus;

            // Timer
            startTimer();
        }

        public wNotifyIcon(Window window, string? iconResourceAbsolutePath, string title, params Menu[] menus) : this(window, null, iconResourceAbsolutePath, title, menus)
        {
        }

        Bitmap? createBitmap(string? iconResourceAbsolutePath)
        {
            if (iconResourceAbsolutePath != null)
            {
                try
                {
                    // The image is copied into a new Bitmap so it stays usable after the resource
                    // stream and source image are disposed. Any failure, such as a bad pack URI,
                    // gives null and an item without an image.
                    using (Stream iconStream = Application.GetResourceStream(new Uri(iconResourceAbsolutePath, UriKind.Absolute)).Stream)
                    using (Image image = Image.FromStream(iconStream))
                    {
                        return new Bitmap(image);
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        Icon? createIcon(string? iconResourceAbsolutePath)
        {
            if (iconResourceAbsolutePath != null)
            {
                try
                {
                    using (Stream iconStream = Application.GetResourceStream(new Uri(iconResourceAbsolutePath, UriKind.Absolute)).Stream)
                    {
                        return new Icon(iconStream);
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Returns IntPtr.Zero when either window is missing, and otherwise the TrayNotifyWnd
        /// handle inside the taskbar; it never returns null.
        /// </summary>
        nint? findTrayIconWindow()
        {
            nint trayIconWindow = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "Shell_TrayWnd", null);

            if (trayIconWindow == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            
            trayIconWindow = FindWindowEx(trayIconWindow, IntPtr.Zero, "TrayNotifyWnd", null);

            if (trayIconWindow == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            return trayIconWindow;
        }

        static int getTimerMs()
        {
            // Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000, 25,000,000
            // ticks give 2500.
            return (int)(Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency);
        }

        // A partir de certo ponto, deve ser executado somente na thread principal

        void register()
        {
            // Menus
            var contextMenuStrip = new ContextMenuStrip();

            // Criar menus
            foreach (var menu in menus)
            {
                // register runs on the UI thread through the dispatcher. Each call builds new
                // items and stores them in each Menu.menuItem, replacing the earlier ones, and
                // takes the image from the Menu's own bitmap or else loads it from the resource
                // path.
                if (menu.isSeparator)
                {
                    menu.menuItem = new ToolStripSeparator
                    {
                        Visible = menu.isVisible
                    };

                    if (menu.eventHandler != null)
                    {
                        menu.menuItem.Click += menu.eventHandler;
                    }
                }
                else
                {
                    menu.menuItem = new ToolStripMenuItem
                    {
                        Enabled = menu.isEnabled,
                        Image = menu.icon ?? createBitmap(menu.iconResourceAbsolutePath),
                        Text = menu.title,
                        Visible = menu.isVisible,
                    };

                    if (menu.eventHandler != null)
                    {
                        menu.menuItem.Click += menu.eventHandler;
                    }
                }

                contextMenuStrip.Items.Add(menu.menuItem);
            }

            // Criar ícone
            notifyIcon = new NotifyIcon
            {
                ContextMenuStrip = contextMenuStrip,
                Icon = icon ?? createIcon(iconResourceAbsolutePath),
                Text = title,
                Visible = true,
            };

            // Event handler
            notifyIcon.Click += (s, e) =>
            {
                // The handler field is read at click time, so setMenuClickEventHandler also works
                // after the icon exists.
                clickEventHandler?.Invoke(s, e);
            };
            notifyIcon.DoubleClick += (s, e) =>
            {
                // Without a custom double-click handler, the window is shown, restored if
                // minimized, and brought to the front.
                if (doubleClickEventHandler != null)
                {
                    doubleClickEventHandler(s, e);
                }
                else if (window != null)
                {
                    window.Show();

                    if (window.WindowState == WindowState.Minimized)
                    {
                        window.WindowState = WindowState.Normal;
                    }

                    window.Activate();
                }
            };
        }

        void registerTimer(Object? sender, EventArgs? e)
        {
            // A janela do ícone existe?
            // O Windows teve a janela reabilitada (registrada), e o último ícone ficou desabilitado (não registrado)?

            nint? currentTrayIconWindow = findTrayIconWindow();

            // The same handle as the last check means nothing changed, so most ticks end here.
            if (lastTrayIconWindow == currentTrayIconWindow)
            {
                return;
            }

            lastTrayIconWindow = currentTrayIconWindow;

            // With no taskbar window, the zero handle is recorded, and a later tick treats the
            // real handle as a change.
            if (currentTrayIconWindow == IntPtr.Zero)
            {
                return;
            }

            // Prevenir múltiplos registros ao mesmo tempo e múltiplas chamadas de Task (depois de um tempo)

            lock (this)
            {
                // The time is stamped even when the method returns, which lengthens the quiet
                // period of a task already waiting; only a change that finds a zero previous value
                // starts a new task.
                var previousReregisterTime = lastReregisterTime;

                lastReregisterTime = getTimerMs();

                if (previousReregisterTime != 0)
                {
                    return;
                }
            }

            // Aguardar

            Task.Run(() =>
            {
                // Timer calls pass a sender and args, and wait until 1000 ms pass with no newer
                // stamp; for a stamp at 5000 and a current time of 5300 the task sleeps 700 ms.
                // The direct null/null call from startTimer skips the wait.
                while (sender != null || e != null)
                {
                    int sleepTime;

                    lock (this)
                    {
                        sleepTime = 1000 - (getTimerMs() - lastReregisterTime);

                        if (sleepTime <= 0)
                        {
                            lastReregisterTime = 0; // Liberar a prevenção

                            break;
                        }
                    }

                    Thread.Sleep(sleepTime);
                }

                // The skipped wait never cleared the guard, so it is cleared here.
                if (sender == null && e == null)
                {
                    lock (this)
                    {
                        lastReregisterTime = 0; // Liberar a prevenção
                    }
                }

                // Re-registrar o ícone

                Application.Current.Dispatcher?.Invoke(() =>
                {
                    // No timer means the owner disposed the icon while this waited.
                    if (dispatcherTimer == null)
                    {
                        return;
                    }

                    // Dispose stops and nulls the timer and frees the old icon. startTimer then
                    // makes a new timer, and its immediate registerTimer call finds the handle
                    // unchanged and returns, so no further task starts.
                    Dispose();

                    // Criar definitivamente o ícone. Sem isso, ele fica em modo de espera e não é criado.

                    startTimer();
                    register();
                });
            });
        }

        // Timer
        void startTimer()
        {
            registerTimer(null, null);
            dispatcherTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(1000),
            };
            dispatcherTimer.Tick += registerTimer;
            dispatcherTimer.Start();
        }

        public void Dispose()
        {
            // Nulling the timer is also the signal that a waiting re-register task checks before
            // it rebuilds.
            if (dispatcherTimer != null)
            {
                dispatcherTimer.Stop();
                dispatcherTimer = null;
            }

            // Bitmaps made from a resource path belong to this icon; a Menu's own bitmap stays its
            // owner's. Disposing the strip disposes its items.
            foreach (var menu in menus)
            {
                if (menu.icon == null)
                {
                    menu.menuItem?.Image?.Dispose();
                }
            }
            notifyIcon?.ContextMenuStrip?.Dispose();
            notifyIcon?.Dispose();
            notifyIcon = null;
        }

        public Menu? findMenuByTag(object? tag)
        {
            // == on object compares references, so a separately boxed value with the same content
            // does not match.
            return menus.FirstOrDefault(i => i.tag == tag);
        }

        public Menu[] getMenus()
        {
            // Returns the array itself, not a copy.
            return menus;
        }

        public void setMenuClickEventHandler(EventHandler? clickEventHandler)
        {
            this.clickEventHandler = clickEventHandler;
        }

        public void setMenuDoubleClickEventHandler(EventHandler? doubleClickEventHandler)
        {
            this.doubleClickEventHandler = doubleClickEventHandler;
        }

        /// <summary>
        /// Describes one menu entry. register fills menuItem and replaces it on every re-register.
        /// </summary>
        public class Menu
        {
            // Menu
            public EventHandler? eventHandler;
            public Bitmap? icon;
            public string? iconResourceAbsolutePath;
            bool _isEnabled;
            public bool isSeparator; // Separator e não requer os outros parâmetros
            bool _isVisible;
            public ToolStripItem? menuItem;
            public object? tag;
            string _title;

            // Construtor
            public Menu()
            {
                // Parâmetros
                isEnabled = true;
                // These setters go through Application.Current.Dispatcher, so a Menu can only be
                // created once a WPF Application exists.
                isVisible = true;
            }

            public bool isEnabled
            {
                get
                {
                    return _isEnabled;
                }
                set
                {
                    // Invoke runs synchronously on the UI thread and updates both the stored value
                    // and any live item; register reads the stored value when it rebuilds.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _isEnabled = value;

                        if (menuItem != null)
                        {
                            menuItem.Enabled = _isEnabled;
                        }
                    });
                }
            }

            public bool isVisible
            {
                get
                {
                    return _isVisible;
                }
                set
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _isVisible = value;

                        if (menuItem != null)
                        {
                            menuItem.Visible = _isVisible;
                        }
                    });
                }
            }

            public string title
            {
                get
                {
                    return _title;
                }
                set
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _title = value;

                        // Only a ToolStripMenuItem takes text; for a separator the title is just
                        // stored.
                        if (toolStripMenuItem != null)
                        {
                            toolStripMenuItem.Text = _title;
                        }
                    });
                }
            }

            /// <summary>
            /// Typed views of menuItem. Each is null when the item is of the other kind or has not
            /// been built yet.
            /// </summary>
            public ToolStripMenuItem? toolStripMenuItem
            {
                get
                {
                    return menuItem as ToolStripMenuItem;
                }
            }

            public ToolStripSeparator? toolStripSeparator
            {
                get
                {
                    return menuItem as ToolStripSeparator;
                }
            }
        }
    }
}
