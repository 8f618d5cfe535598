/*
 * Collects an id and password, sends them encrypted to the login endpoint, and on success stores
 * the credentials in App's static fields before closing. Closing decides what happens next:
 * Window_Closed saves or clears the remembered credentials. It then shuts the application down
 * when no login succeeded, or opens MainWindow. On load the window either prefills a relogin id,
 * or restores saved credentials, optionally checks for an update, and logs in automatically when
 * the save box is checked.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using norveRio;

namespace ZensaTor
{
    /// <summary>
    /// LoginWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class LoginWindow : System.Windows.Window
    {
        private readonly bool _checkUpdate;                                     // true면 창이 뜬 직후 업데이트를 확인한다.
        private readonly string? _reloginId;                                    // 세션이 끊기면 다시 로그인할 아이디.
        private readonly bool _reloginAutoLogin;                                // 다시 로그인할 때 자동 로그인 체크 상태.
        private static readonly Brush _statusErrorBrush = createFrozenBrush(0xC6, 0x28, 0x28);    // 오류 문구 색. Freeze 해 공유한다.

        public LoginWindow(bool checkUpdate = false, string? reloginId = null, bool reloginAutoLogin = false)
        {
            InitializeComponent();
            Title = "ZensaTor " + App.version;                              // 언어와 무관한 번호라 리소스로 묶지 않는다.
            _checkUpdate = checkUpdate;
            _reloginId = reloginId;
            _reloginAutoLogin = reloginAutoLogin;
            LanguageSwitch.attach(languageComboBox);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A relogin returns here, so it skips the update check and the automatic login and
            // waits for the user.
            if (_reloginId != null)
            {
                // 아이디는 이미 알고 있으니 비밀번호만 받는다.
                idTextBox.Text = _reloginId;
                saveIdPwCheckBox.IsChecked = _reloginAutoLogin;
                pwPasswordBox.Focus();
                return;
            }

            // Settings hold the encrypted id and password written by Window_Closed, and both must
            // be non-empty to be restored.
            if (App.setting.id is { Length: > 0 } idEnc && App.setting.pw is { Length: > 0 } pwEnc)
            {
                idTextBox.Text = App.encDec.decryptStr(idEnc);
                pwPasswordBox.Password = App.encDec.decryptStr(pwEnc);
                saveIdPwCheckBox.IsChecked = true;
            }
            idTextBox.Focus();
            idTextBox.SelectAll();

            if (_checkUpdate)
                await checkUpdateAsync();

            // This runs only after any update check has completed, so an automatic login never
            // starts while an update is still running.
            if (saveIdPwCheckBox.IsChecked == true)
                loginButton_Click(null, null);  // XAML 핸들러 이름 Click="loginButton_Click"을 참조하기에 그대로 사용함
        }

        private async Task checkUpdateAsync()
        {
            setFormEnabled(false);
            setUpdateStatus("Update_Checking");
            try
            {
                var check = await Updater.checkAsync();
                // Any result other than Available, including a failed check, hides the status and
                // goes on to finally.
                if (check.result != Updater.CheckResult.Available)
                {
                    hideUpdateStatus();
                    return;
                }

                setUpdateStatus("Update_Running");
                // If the next line runs, this process is still alive. LaunchFailed gets its own
                // message, and every other apply result is shown as Update_Failed in the error
                // colour.
                var apply = await Updater.applyAsync();
                // 새 버전이 띄워지지 않았다면 로그인을 다시 쓸 수 있게 한다(성공하면 이 프로세스가 곧 끝난다)
                setUpdateStatus(apply == Updater.ApplyResult.LaunchFailed ? "Update_LaunchFailed" : "Update_Failed", true);
            }
            catch (Exception e)
            {
                wLogger.log(e, "[Update] Failed to run the startup update.");
                hideUpdateStatus();
            }
            finally
            {
                // This runs on every path, including after an exception, so the form is not left
                // locked.
                setFormEnabled(true);
            }
        }

        private void setFormEnabled(bool isEnabled)
        {
            // 업데이트 중에는 언어 선택과 로그인 입력을 잠근다.
            languageComboBox.IsEnabled = isEnabled;
            groupBox.IsEnabled = isEnabled;
            saveIdPwCheckBox.IsEnabled = isEnabled;
            loginButton.IsEnabled = isEnabled;
        }

        private void setUpdateStatus(string key, bool isError = false)
        {
            updateStatusTextBlock.Text = L.i[key];
            updateStatusTextBlock.Foreground = isError ? _statusErrorBrush : Brushes.Gray;
            updateStatusTextBlock.Visibility = Visibility.Visible;
        }

        private void hideUpdateStatus() => updateStatusTextBlock.Visibility = Visibility.Collapsed;

        private static Brush createFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();                                                     // Freeze 해 스레드 간에 공유할 수 있게 한다
            return brush;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // IsChecked is nullable, so only an explicit false clears the values. A checked box
            // without a successful login leaves the previously saved values as they were.
            if (saveIdPwCheckBox.IsChecked == false)
            {
                // 저장을 끄면 저장된 아이디와 비밀번호를 지운다.
                App.setting.id = "";
                App.setting.pw = "";
            }
            else if (App.id != null)
            {
                App.setting.id = App.idEnc;
                App.setting.pw = App.pwEnc;
            }
            App.setting.save();

            // App.id is set only by a successful login, so closing without one ends the
            // application instead of opening MainWindow.
            if (App.id == null)
            {
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                var mw = new MainWindow();
                System.Windows.Application.Current.MainWindow = mw;
                mw.Show();
            }
        }

        private void idTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var text = idTextBox.Text.ToLowerInvariant();
            if (idTextBox.Text != text)
            {
                var caretIndex = idTextBox.CaretIndex;
                // Assigning Text fires this handler again, but the text is then already lowercase,
                // so it stops there. The caret is restored because replacing Text moves it.
                idTextBox.Text = text;
                idTextBox.CaretIndex = caretIndex;
            }
        }

        private async void loginButton_Click(object? sender, RoutedEventArgs? e)
        {
            var id = idTextBox.Text.Trim().ToLowerInvariant();
            var pw = pwPasswordBox.Password.Trim();
            // Both values are trimmed, and if either is empty no request is sent and the form
            // stays enabled.
            if (id.Length == 0 || pw.Length == 0)
                return;

            groupBox.IsEnabled = false;
            saveIdPwCheckBox.IsEnabled = false;
            loginButton.IsEnabled = false;

            var idEnc = App.encDec.encryptStr(id);
            var pwEnc = App.encDec.encryptStr(pw);
            // The auth header encrypts again the already encrypted id and password, and after a
            // successful login the same value is kept in App.auth.
            var auth = App.encDec.encryptStr($"_id={idEnc}&pw={pwEnc}");

            var context = new wHttpClientContext();
            context.requestTimeout = 10000;
            context.addRequestHeader("__auth", auth);
            // App.httpSuccessStatus also accepts Unauthorized and Conflict, but only OK counts as
            // a successful login below.
            await wHttpClient.request("https", App.domainSet, "/Manager/Login", App.httpSuccessStatus, context);

            if (context.responseStatusCode != System.Net.HttpStatusCode.OK)
            {
                wMessageBox.show(this, L.i["Login_Failed"], L.i["Login_FailedTitle"], MessageBoxButton.OK, MessageBoxImage.Error);

                groupBox.IsEnabled = true;
                saveIdPwCheckBox.IsEnabled = true;
                loginButton.IsEnabled = true;
                return;
            }
            // These fields are set only here and are read by Window_Closed, which saves idEnc and
            // pwEnc into the settings.
            App.auth = auth;
            App.id = id;
            App.idEnc = idEnc;
            App.pwEnc = pwEnc;

            Close();
        }
    }
}
