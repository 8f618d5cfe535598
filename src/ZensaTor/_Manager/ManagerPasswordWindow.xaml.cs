using System;
using System.Windows;
using norveRio;

namespace ZensaTor._Manager
{
	/// <summary>
	/// Re-enter the active account password - reusable before any sensitive action.
	///
	/// Double<see cref="check">check</see>: checks if the encrypted entered value is identical to <see cref="App.pwEnc">App.pwEnc</see>.
	/// presents an error message and returns false per result.
	/// </summary>
	public partial class ManagerPasswordWindow : Window
	{
		public Manager manager = null!;
		public bool isOldPassword = false;
		public bool? isCorrect = null;



		/// <summary>
		/// Returns true only when OK was pressed and the entry matched. It returns false with no
		/// message when no account exists for App.id or the dialog was closed without OK.
		/// </summary>
		public static bool check(Window owner, bool isOldPassword = false)
		{
			var manager = Manager.getById(App.id);

			if (manager == null)
			{
				wMessageBox.show(
					owner,
					L.i["Password_AccountMissing"],
					L.i["Password_AccountMissingTitle"],
					icon: MessageBoxImage.Error);
				return false;
			}

			var w = new ManagerPasswordWindow()
			{
				Owner = owner,
				manager = manager,
				isOldPassword = isOldPassword
			};

			w.ShowDialog();

			if (w.isCorrect == true)
				return true;

			// isCorrect stays null when the dialog is closed without pressing OK, so cancelling
			// shows no error.
			if (w.isCorrect == false)
				wMessageBox.show(
					owner,
					L.i["Password_Incorrect"],
					titleText(manager, isOldPassword),
					icon: MessageBoxImage.Error);

			return false;
		}

		private static string titleText(Manager manager, bool isOldPassword) =>
			isOldPassword ? L.i["Password_TitleOld"] : L.i.f("Password_TitleFormat", manager?.name);


		public ManagerPasswordWindow()
		{
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Title = titleText(manager, isOldPassword);

			pwPasswordBox.Focus();
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			// Compares ciphertexts. This holds only while encryptStr gives the same output for the
			// same input each time it is called.
			isCorrect = (App.encDec.encryptStr(pwPasswordBox.Password) == App.pwEnc);

			Close();
		}
	}
}
