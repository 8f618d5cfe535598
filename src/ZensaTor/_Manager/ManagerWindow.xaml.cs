/*
 * Edits manager accounts in one dialog whose mode is set by the caller through type, manager and
 * _bossId before it is shown. Window_Loaded fills the form from manager. registerButton_Click
 * validates the ID, password and name, and in either edit mode asks for the current password again
 * through ManagerPasswordWindow.check. It then posts encrypted values to the register or update
 * endpoint. The window stays disabled during the request, and Window_Closing refuses to close
 * while it is. On HTTP 200 it sets DialogResult to true and records in isMyPasswordChanged whether
 * the signed-in account's own password was replaced.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Media;
using norveRio;

namespace ZensaTor._Manager
{
	/// <summary>
	/// Register another account (_bossId) or change own password (_id) or update another account -&gt; /Manager/ManagerRegister POST(_id, pw, name, _bossId) | /Manager/ManagerUpdate POST(_newId, newPw, name) RequestContent
	/// </summary>
	public partial class ManagerWindow : Window
	{
		/// <summary>
		/// RegisterAnother creates a new account under _bossId. EditMe and EditAnother both post to
		/// the update endpoint and differ only in the password re-check and in isMyPasswordChanged.
		/// </summary>
		public enum Type { RegisterAnother, EditMe, EditAnother }

		/// <summary>비밀번호는 영문 + 숫자 + 특수문자 모두 1자 이상 포함, 허용된 문자만, 최소 8자</summary>
		private const string passwordSpecialCharacters = "!@#$%^&*()-_=+[]{};:,.?";

		/// <summary>
		/// Looked up in Window_Loaded to show the superior's name, and sent encrypted with a
		/// registration; an unknown ID leaves the text box empty.
		/// </summary>
		public string _bossId = "";
		public Manager? manager = null;
		public Type? type = null;

		/// <summary>
		/// The caller reads this after the dialog returns; it is true only after a successful
		/// EditMe that included a new password.
		/// </summary>
		public bool isMyPasswordChanged { get; private set; } = false;

		/// <summary>
		/// Needs at least 8 characters, each an ASCII letter, a digit or one of
		/// passwordSpecialCharacters, with at least one of each kind. For example, "abc12345!"
		/// passes, while "abc12345" (no special character) and "abc 1234!" (space) fail.
		/// </summary>
		private static bool isValidPassword(string pw)
		{
			if (pw == null || pw.Length < 8)
				return false;

			var hasAlpha = false;
			var hasDigit = false;
			var hasSpecial = false;

			foreach (var c in pw)
			{
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
				{
					hasAlpha = true;
				}
				else if (c >= '0' && c <= '9')
				{
					hasDigit = true;
				}
				else if (passwordSpecialCharacters.Contains(c))
				{
					hasSpecial = true;
				}
				else
				{
					// Any other character, including non-ASCII letters and whitespace, rejects the
					// whole password immediately.
					return false;
				}
			}

			return hasAlpha && hasDigit && hasSpecial;
		}

		private bool isRegister => type == Type.RegisterAnother;



		public ManagerWindow()
		{
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Title = isRegister ? L.i["AccountEdit_TitleRegister"] : L.i.f("AccountEdit_TitleEditFormat", manager?.name);

			var bossManager = Manager.getById(_bossId);

			if (bossManager != null)
				bossManagerTextBox.Text = bossManager.nameIdStr;

			if (type == Type.RegisterAnother)
				idTextBox.Focus();
			else
				nameTextBox.Focus();

			registerButton.Content = CrudText.button(isRegister);

			// An existing account's ID is shown grey and read-only, with the caret kept visible so
			// the text can still be selected.
			if (manager != null)
			{
				idTextBox.Text = manager._id;
				idTextBox.Background = new SolidColorBrush(Color.FromRgb(204, 204, 204));
				idTextBox.IsReadOnly = true;
				idTextBox.IsReadOnlyCaretVisible = true;
				nameTextBox.Text = manager.name;
			}
		}
		/// <summary>
		/// Lowercases the ID as it is typed and puts the caret back, since assigning Text moves it.
		/// The reassignment raises this handler again, but the text is then already lowercase, so
		/// it stops.
		/// </summary>
		private void idTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			var lower = idTextBox.Text.ToLowerInvariant();

			if (idTextBox.Text != lower)
			{
				var caret = idTextBox.CaretIndex;
				idTextBox.Text = lower;
				idTextBox.CaretIndex = caret;
			}
		}

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (IsEnabled == false)
			{
				wMessageBox.show(
					this,
					CrudText.busy(isRegister),
					CrudText.busyTitle(isRegister));
				e.Cancel = true;
				return;
			}
		}

		private async void registerButton_Click(object sender, RoutedEventArgs e)
		{
			registerButton.Focus();

			var id = idTextBox.Text.Trim().ToLowerInvariant();

			if (string.IsNullOrEmpty(id))
			{
				idTextBox.Focus();
				idTextBox.SelectAll();
				return;
			}

			// pwPasswordBox1이 비어있으면(등록이 아닌 경우) 기존 비밀번호 변경 없음
			var pw1 = "";

			// New accounts always need a password. Edits need one only when either box has text;
			// otherwise pw1 stays empty.
			if (manager == null || pwPasswordBox1.Password.Length > 0 || pwPasswordBox2.Password.Length > 0)
			{
				pw1 = pwPasswordBox1.Password;

				if (string.IsNullOrEmpty(pw1))
				{
					pwPasswordBox1.Focus();
					return;
				}

				var pw2 = pwPasswordBox2.Password;

				if (string.IsNullOrEmpty(pw2))
				{
					pwPasswordBox2.Focus();
					return;
				}

				if (pw1 != pw2)
				{
					wMessageBox.show(
						this,
						L.i["AccountEdit_PasswordMismatch"],
						L.i["AccountEdit_PasswordConfirm"],
						icon: MessageBoxImage.Information);
					pwPasswordBox1.Focus();
					return;
				}

				if (isValidPassword(pw1) == false)
				{
					wMessageBox.show(
						this,
						L.i["AccountEdit_PasswordRuleError"],
						L.i["AccountEdit_PasswordRuleTitle"],
						icon: MessageBoxImage.Information);
					pwPasswordBox1.Focus();
					return;
				}
			}

			var name = nameTextBox.Text.Trim();

			if (string.IsNullOrEmpty(name))
			{
				nameTextBox.Focus();
				nameTextBox.SelectAll();
				return;
			}

			if (type == Type.EditMe || type == Type.EditAnother)
			{
				// The re-entry dialog is titled for the old password only when users change their
				// own password. check returns false on cancel, mismatch or a missing account.
				if (ManagerPasswordWindow.check(this, isOldPassword: type == Type.EditMe && pw1.Length > 0) == false)
					return;
			}

			IsEnabled = false;

			var idEnc = App.encDec.encryptStr(id);
			var pw1Enc = App.encDec.encryptStr(pw1);
			var bossIdEnc = App.encDec.encryptStr(_bossId);

			var hc = new wHttpClientContext()
			{
				requestTimeout = 10000
			};

			hc.addRequestHeader("__auth", App.auth);

			switch (type)
			{
				case Type.RegisterAnother:
					hc.requestContent = $"_id={idEnc}&pw={pw1Enc}&name={System.Web.HttpUtility.UrlEncode(name)}&_bossId={bossIdEnc}";
					await wHttpClient.request("https", App.domainSet, "/Manager/ManagerRegister", App.httpSuccessStatus, hc);
					break;
				case Type.EditMe:
				case Type.EditAnother:
					hc.requestContent = $"_newId={idEnc}&newPw={pw1Enc}&name={System.Web.HttpUtility.UrlEncode(name)}";
					await wHttpClient.request("https", App.domainSet, "/Manager/ManagerUpdate", App.httpSuccessStatus, hc);
					break;
			}

			IsEnabled = true;

			// 409 is reported as an ID that already exists; 401 and all other codes get the shared
			// failure texts.
			if (hc.responseStatusCode != HttpStatusCode.OK)
			{
				switch (hc.responseStatusCode)
				{
					case HttpStatusCode.Conflict:
						wMessageBox.show(
							this,
							L.i["AccountEdit_IdExists"],
							CrudText.failedTitle(isRegister),
							icon: MessageBoxImage.Error);
						break;
					case HttpStatusCode.Unauthorized:
						wMessageBox.show(
							this,
							L.i["Crud_Unauthorized"],
							CrudText.failedTitle(isRegister),
							icon: MessageBoxImage.Error);
						break;
					default:
						wMessageBox.show(
							this,
							CrudText.failed(isRegister, hc.responseStatusCode),
							CrudText.failedTitle(isRegister),
							icon: MessageBoxImage.Error);
						break;
				}
				return;
			}

			isMyPasswordChanged = (type == Type.EditMe && pw1.Length > 0);

			var doneMessage = isMyPasswordChanged
				? L.i["AccountEdit_PasswordChangedRelogin"]
				: CrudText.done(isRegister);

			wMessageBox.show(
				this,
				doneMessage,
				CrudText.doneTitle(isRegister));

			DialogResult = true;
		}
	}
}
