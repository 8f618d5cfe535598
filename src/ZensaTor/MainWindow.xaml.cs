/*
 * MainWindow is the signed-in main window. It builds a tray icon whose menu restores the window,
 * checks for updates, logs out or exits, and it loads each tab's list the first time that tab is
 * shown. Closing only hides the window to the tray unless a logout, exit or application-shutdown
 * flag is set, so those paths set their flag before closing. Logout clears credentials and the
 * manager and store maps, saves empty settings and opens a LoginWindow before this window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZensaTor._Main;
using norveRio;

namespace ZensaTor;

public partial class MainWindow : Window, ILocalizable
{
    /// <summary>
    /// Set to null after disposal, so the later ?.Dispose calls do nothing.
    /// </summary>
    wNotifyIcon notifyIcon;

    /// <summary>
    /// Kept in fields so applyLanguage can retitle these entries and onUpdate can disable the
    /// update entry.
    /// </summary>
    readonly wNotifyIcon.Menu trayUpdateMenu;
    readonly wNotifyIcon.Menu trayLogoutMenu;
    readonly wNotifyIcon.Menu trayExitMenu;

    bool _isLoggingOut = false;
    bool _isExiting = false;
    bool _isUpdating = false;

    bool _managerLoaded = false;
    bool _storeLoaded = false;
    bool _counterLoaded = false;

    public MainWindow()
    {
        InitializeComponent();

        Title = $"ZensaTor {App.version}";

        LanguageSwitch.attach(languageComboBox);

        trayUpdateMenu = new()
        {
            title = L.i["Tray_Update"],
            eventHandler = (_, _) => Dispatcher.BeginInvoke(onUpdate)
        };

        trayLogoutMenu = new()
        {
            title = L.i["Tray_Logout"],
            eventHandler = (_, _) => Dispatcher.BeginInvoke(onLogout)
        };

        trayExitMenu = new()
        {
            title = L.i["Tray_Exit"],
            eventHandler = (_, _) => Dispatcher.BeginInvoke(onExit)
        };

        notifyIcon = new(this, wCommon.resourceAbsolutePath + "icon.ico", $"ZensaTor {App.version}",
            new wNotifyIcon.Menu()
            {
                iconResourceAbsolutePath = wCommon.resourceAbsolutePath + "icon.ico",
                title = $"ZensaTor {App.version}",
                eventHandler = (_, _) =>
                {
                    App.restoreWindow(this);
                }
            },
            new wNotifyIcon.Menu() { isSeparator = true },
            trayUpdateMenu,
            new wNotifyIcon.Menu() { isSeparator = true },
            trayLogoutMenu,
            trayExitMenu);
    }

    public void applyLanguage()
    {
        counterControl.applyLanguage();
        storeControl.applyLanguage();

        trayUpdateMenu.title = L.i["Tray_Update"];
        trayLogoutMenu.title = L.i["Tray_Logout"];
        trayExitMenu.title = L.i["Tray_Exit"];
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Wmsc.initialize();
        ControllerThread.start();

        // Initialize components that are directly under tabControl
        if (tabControl.SelectedItem == counterTabItem && !_counterLoaded)
        {
            _counterLoaded = true;
            counterControl.refreshButton_Click(null, null);
        }
    }

    public void refreshCounterList()
    {
        counterControl.refreshButton_Click(null, null);
    }

    private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignore bubbled SelectionChanged events from nested ListBoxes, ComboBoxes, etc.
        if (e.OriginalSource != tabControl)
            return;

        if (tabControl.SelectedItem == managerTabItem && !_managerLoaded)
        {
            // The flag is set before the refresh, so each tab starts its load from here at most
            // once.
            _managerLoaded = true;
            managerControl.refreshButton_Click(null, null);
        }

        if (tabControl.SelectedItem == storeTabItem && !_storeLoaded)
        {
            _storeLoaded = true;
            storeControl.refreshButton_Click(null, null);
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Cancelling and hiding keeps the program in the tray. Only logout, exit or shutdown let
        // the window really close and dispose the tray icon.
        if (!_isLoggingOut && !_isExiting && !App.isShuttingDown)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        notifyIcon?.Dispose();
        notifyIcon = null;
    }

    Window updateMessageOwner()
    {
        // A hidden window is not used as the message box owner; null is passed instead.
        return IsVisible ? this : null;
    }

    void showUpdateMessage(string key, MessageBoxImage image)
    {
        wMessageBox.show(updateMessageOwner(), L.i[key], L.i["Update_Title"], MessageBoxButton.OK, image,
            MessageBoxResult.None);
    }

    /// <summary>
    /// The tray's update entry. A started updater shuts this program down through the pipe, so
    /// applyAsync returns only when the update did not happen.
    /// </summary>
    async void onUpdate()
    {
        // A click while a check or update is running is ignored. The finally re-enables the tray
        // entry on every outcome, including exceptions.
        if (_isUpdating)
            return;

        _isUpdating = true;
        trayUpdateMenu.isEnabled = false;
        try
        {
            Updater.Check check = await Updater.checkAsync();
            if (check.result == Updater.CheckResult.Available)
            {
                Updater.ApplyResult apply = await Updater.applyAsync();
                // Reaching this line means applyAsync returned, so the update did not happen.
                // LaunchFailed gets its own message, and every other result gets the general
                // failure message.
                showUpdateMessage(apply == Updater.ApplyResult.LaunchFailed ? "Update_LaunchFailed" : "Update_Failed", MessageBoxImage.Error);
            }
            else if (check.result == Updater.CheckResult.UpToDate)
                showUpdateMessage("Update_UpToDate", MessageBoxImage.Information);
            else
                showUpdateMessage("Update_CheckFailed", MessageBoxImage.Warning);
        }
        finally
        {
            _isUpdating = false;
            trayUpdateMenu.isEnabled = true;
        }
    }

    void onLogout()
    {
        logout();
    }

    public void relogin()
    {
        wLogger.log("[Auth] The signed-in account's password was changed. Signing in again.");
        // The second argument is evaluated before logout clears App.setting.pw, so it records
        // whether a password had been saved.
        logout(App.id, !String.IsNullOrEmpty(App.setting.pw));
    }

    void logout(string reloginId = null, bool reloginAutoLogin = false)
    {
        // Initialize
        App.pwEnc = null;
        App.idEnc = null;
        App.id = null;
        App.auth = null;

        Manager.setMap(new Dictionary<string, Manager>());
        Store.setMap(new Dictionary<string, Store>());

        App.setting.id = "";
        App.setting.pw = "";
        App.setting.save();

        // This flag must be set before Close below, or Window_Closing would cancel the close and
        // only hide the window.
        _isLoggingOut = true;

        notifyIcon?.Dispose();
        notifyIcon = null;

        _Store.StoreWindow.closeAll();

        new LoginWindow(false, reloginId, reloginAutoLogin).Show();
        Close();
    }

    void onExit()
    {
        // Set before Shutdown so that Window_Closing does not cancel the close.
        _isExiting = true;

        notifyIcon?.Dispose();
        notifyIcon = null;

        Application.Current.Shutdown();
    }
}
