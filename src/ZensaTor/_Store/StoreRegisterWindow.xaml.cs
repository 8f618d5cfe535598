/*
 * Creates or edits a store in a dialog whose mode and store are set by the caller before it is
 * shown. Window_Loaded fills a combo box with the non-deleted managers from Manager.getMap, sorted
 * by name then ID, and preselects an owner. registerButton_Click checks the selection and the
 * name, then posts the encrypted manager ID (and in Edit mode the store ID) to the create or
 * update endpoint. It sets DialogResult to true on HTTP 200.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using norveRio;

namespace ZensaTor._Store
{
	/// <summary>
	/// Register/edit a cafe -&gt; /Manager/StoreRegister (create) | /Manager/StoreUpdate (_storeId + fields) - result 200 -&gt; close with success
	/// </summary>
	public partial class StoreRegisterWindow : Window
	{
		public enum Type { Register, Edit }

		public Store? store = null;
		public Type? type = null;

		private bool isRegister => type == Type.Register;



		public StoreRegisterWindow()
		{
			InitializeComponent();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Title = L.i[isRegister ? "StoreEdit_TitleRegister" : "StoreEdit_TitleEdit"];

			var managers = Manager.getMap().Values
				.Where(m => m.isDeleted == false)
				.OrderBy(m => m.name)
				.ThenBy(m => m._id)
				.ToList();

			managerComboBox.ItemsSource = managers;
			registerButton.Content = CrudText.button(isRegister);

			if (type == Type.Edit && store != null)
			{
				// If the store's manager is deleted or unknown, nothing is selected and the user
				// must pick one before saving.
				managerComboBox.SelectedItem = managers.FirstOrDefault(m => m._id == store._managerId);
				nameTextBox.Text = store.name;
			}
			else
			{
				// Registration defaults the owner to the signed-in account when that account is in
				// the list.
				managerComboBox.SelectedItem = managers.FirstOrDefault(m => m._id == App.id);
			}

			nameTextBox.Focus();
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

			var manager = managerComboBox.SelectedItem as Manager;

			// An empty selection opens the drop-down so a manager can be picked.
			if (manager == null || string.IsNullOrEmpty(manager._id))
			{
				managerComboBox.Focus();
				managerComboBox.IsDropDownOpen = true;
				return;
			}

			var name = nameTextBox.Text.Trim();

			if (string.IsNullOrEmpty(name))
			{
				nameTextBox.Focus();
				nameTextBox.SelectAll();
				return;
			}

			IsEnabled = false;

			var managerEnc = App.encDec.encryptStr(manager._id);

			var hc = new wHttpClientContext()
			{
				requestTimeout = 10000
			};

			hc.addRequestHeader("__auth", App.auth);

			switch (type)
			{
				case Type.Register:
					hc.requestContent = $"_managerId={managerEnc}&name={System.Web.HttpUtility.UrlEncode(name)}";
					await wHttpClient.request("https", App.domainSet, "/Manager/StoreRegister", App.httpSuccessStatus, hc);
					break;
				case Type.Edit:
					// Edit mode requires the caller to have set store.
					var storeIdEnc = App.encDec.encryptStr(store!._id);
					hc.requestContent = $"_storeId={storeIdEnc}&_managerId={managerEnc}&name={System.Web.HttpUtility.UrlEncode(name)}";
					await wHttpClient.request("https", App.domainSet, "/Manager/StoreUpdate", App.httpSuccessStatus, hc);
					break;
			}

			IsEnabled = true;

			if (hc.responseStatusCode != HttpStatusCode.OK)
			{
				// Only 401 gets its own message; every other non-200 status shows the generic
				// failure text with the code.
				if (hc.responseStatusCode == HttpStatusCode.Unauthorized)
				{
					wMessageBox.show(
						this,
						L.i["Crud_Unauthorized"],
						CrudText.failedTitle(isRegister),
						icon: MessageBoxImage.Error);
					return;
				}

				wMessageBox.show(
					this,
					CrudText.failed(isRegister, hc.responseStatusCode),
					CrudText.failedTitle(isRegister),
					icon: MessageBoxImage.Error);
				return;
			}

			wMessageBox.show(
				this,
				CrudText.done(isRegister),
				CrudText.doneTitle(isRegister));

			DialogResult = true;
		}
	}
}
