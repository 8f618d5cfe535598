/*
 * A WPF dialog either registers a new counter for a store or edits an existing one, depending on
 * the type field; the caller sets type, storeId, storeName and, for editing, counter before
 * showing it. Window_Loaded fills the form. registerButton_Click checks the name and the bind IPs,
 * posts them with encrypted ids and IPs to the server, and reports the result. After a successful
 * registration the window stays open to show the returned access key, and the registered flag
 * turns the same button into a close button. While the request runs, the window is disabled and
 * Window_Closing refuses to close it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using ZensaTor;
using static norveRio.wMessageBox;

namespace ZensaTor._Counter
{
    public partial class CounterRegisterWindow : Window
    {
        public enum Type { Register, Edit }
        /// <summary>
        /// Becomes true only after a successful registration; from then on the register button just
        /// closes the dialog with DialogResult true.
        /// </summary>
        public bool registered { get; private set; }

        public Type? type;
        public string storeId;
        public string? storeName;
        public Counter? counter;

        /// <summary>
        /// A null type counts as not registering, so titles and messages use the edit wording.
        /// </summary>
        private bool isRegister => type == Type.Register;

        public CounterRegisterWindow() { InitializeComponent(); }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = L.i[isRegister ? "CounterEdit_TitleRegister" : "CounterEdit_TitleEdit"];
            storeNameTextBlock.Text = storeName;
            registerButton.Content = CrudText.button(isRegister);

            if (type == Type.Edit && counter != null)
            {
                nameTextBox.Text = counter.name;
                bindIpTextBox.Text = counter.bindIpLines;
                // Index 0 means the counter is in use and index 1 means disabled;
                // registerButton_Click reads it back the same way.
                usageComboBox.SelectedIndex = counter.isDisabled ? 1 : 0;

                // In edit mode the key box shows the existing counter's id so it can be copied.
                keyTextBox.Text = counter._id;
                keyGroupBox.Visibility = Visibility.Visible;
            }
            else usageComboBox.SelectedIndex = 0;

            nameTextBox.Focus();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The window is disabled only while the server request in registerButton_Click is
            // running, so closing is cancelled only during that time.
            if (!IsEnabled)
            {
                show(this, CrudText.busy(isRegister), CrudText.busyTitle(isRegister), MessageBoxButton.OK, MessageBoxImage.Information);
                e.Cancel = true;
            }
        }

        private void copyButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(keyTextBox.Text)) return;
            // On a failed clipboard write, the key text is selected after the message so it can be
            // copied by hand.
            if (norveRio.wClipboard.setText(keyTextBox.Text, 10, 100)) return;

            show(this, L.i["CounterEdit_CopyFailed"], L.i["CounterEdit_CopyFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Exclamation);

            keyTextBox.Focus();
            keyTextBox.SelectAll();
        }

        private async void registerButton_Click(object sender, RoutedEventArgs e)
        {
            registerButton.Focus();

            if (registered)
            {
                DialogResult = true;
                return;
            }

            string name = nameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                nameTextBox.Focus();
                nameTextBox.SelectAll();
                return;
            }

            var validIps = new List<string>();
            foreach (string line in bindIpTextBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trimmed = line.Trim();
                // Lines of only whitespace become empty after trimming and are skipped rather than
                // rejected.
                if (trimmed.Length == 0) continue;
                // Only IPv4 addresses pass; the first bad line stops the save before anything is
                // sent.
                if (!IPAddress.TryParse(trimmed, out IPAddress? parsed) || parsed.AddressFamily != AddressFamily.InterNetwork)
                {
                    show(this, L.i.f("CounterEdit_InvalidIpFormat", trimmed), L.i["CounterEdit_InvalidIpTitle"], MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    bindIpTextBox.Focus();
                    return;
                }
                // Deduplication compares the parsed address's text form, not the raw input.
                string canonical = parsed.ToString();
                if (!validIps.Contains(canonical)) validIps.Add(canonical);
            }
            // The box is rewritten with the cleaned list, so the user sees exactly what is sent.
            bindIpTextBox.Text = string.Join("\r\n", validIps);

            bool isDisabled = usageComboBox.SelectedIndex == 1;
            // The IPs are joined with a plain newline for the request, not the CRLF used in the
            // text box.
            string encBindIps = App.encDec.encryptStr(string.Join("\n", validIps));

            // Disabling blocks repeated clicks and makes Window_Closing cancel any close until the
            // response arrives.
            IsEnabled = false;

            var ctx = new norveRio.wHttpClientContext { requestTimeout = 10000 };
            ctx.addRequestHeader("__auth", App.auth);

            if (type is Type t)
                switch (t)
                {
                    case Type.Register:
                        // Only the name is URL-encoded; the store id and bind IPs are inserted
                        // exactly as encryptStr returns them.
                        ctx.requestContent = $"_storeId={App.encDec.encryptStr(storeId)}" +
                                             $"&name={System.Web.HttpUtility.UrlEncode(name)}" +
                                             $"&bindIps={encBindIps}" +
                                             $"&isDisabled={(isDisabled ? "true" : "false")}";
                        await norveRio.wHttpClient.request("https", App.domainSet, "/Manager/CounterRegister", App.httpSuccessStatus, ctx);
                        break;
                    case Type.Edit:
                        // The non-null assertion relies on edit mode being opened with counter
                        // set.
                        ctx.requestContent = $"_counterId={App.encDec.encryptStr(counter!._id)}" +
                                             $"&_storeId={App.encDec.encryptStr(storeId)}" +
                                             $"&name={System.Web.HttpUtility.UrlEncode(name)}" +
                                             $"&bindIps={encBindIps}" +
                                             $"&isDisabled={(isDisabled ? "true" : "false")}";
                        await norveRio.wHttpClient.request("https", App.domainSet, "/Manager/CounterUpdate", App.httpSuccessStatus, ctx);
                        break;
                }

            IsEnabled = true;

            // Any status other than OK counts as a failure: 409 maps to the
            // store-already-has-a-counter message, 401 to unauthorized, and anything else to a
            // generic message that includes the code.
            if (ctx.responseStatusCode != HttpStatusCode.OK)
            {
                if (ctx.responseStatusCode == HttpStatusCode.Conflict)
                    show(this, L.i["CounterEdit_StoreHasCounter"], CrudText.failedTitle(isRegister), MessageBoxButton.OK, MessageBoxImage.Error);
                else if (ctx.responseStatusCode == HttpStatusCode.Unauthorized)
                    show(this, L.i["Crud_Unauthorized"], CrudText.failedTitle(isRegister), MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    show(this, CrudText.failed(isRegister, ctx.responseStatusCode), CrudText.failedTitle(isRegister), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (type == Type.Register)
            {
                string? accessKey = null;
                // A decrypt failure is swallowed, so the registration still counts as done, but
                // the key box stays empty.
                try { accessKey = App.encDec.decryptDecompressStr(ctx.responseContentBytes); } catch { }

                registered = true;
                keyTextBox.Text = accessKey;
                keyGroupBox.Visibility = Visibility.Visible;

                // The fields are locked because the counter now exists; another click takes the
                // registered branch and closes instead of registering again.
                nameTextBox.IsEnabled = bindIpTextBox.IsEnabled = usageComboBox.IsEnabled = false;
                registerButton.Content = L.i["Common_Close"];
                cancelButton.Visibility = Visibility.Collapsed;

                show(this, L.i["CounterEdit_Registered"], CrudText.doneTitle(true), MessageBoxButton.OK, MessageBoxImage.Information);

                keyTextBox.Focus();
                keyTextBox.SelectAll();
            }
            else
            {
                // Edits need no key display, so the dialog closes at once with DialogResult true.
                show(this, CrudText.done(isRegister), CrudText.doneTitle(isRegister), MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
            }
        }
    }
}
