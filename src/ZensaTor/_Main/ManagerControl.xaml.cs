/*
 * Lists manager accounts and lets the user search, register, edit, soft-delete and fully delete
 * them through a context menu. The refresh handler loads the accounts through Manager, rebuilds
 * the list view from Manager's map and then reapplies the search. The search box drives
 * updateListView through a 300 ms delay, and that method marks matching rows as highlighted
 * without hiding the others. Each delete handler sends the selected ids to the server and then,
 * only on HTTP 200, updates the rows in place.
 */
using ZensaTor._Manager;
using ZensaTor._Store;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using norveRio;

namespace ZensaTor._Main
{
    /// <summary>
    /// ManagerControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ManagerControl : UserControl
    {
        /// <summary>
        /// Counts search box edits, so that a delayed search runs only if no newer keystroke came
        /// in while it waited.
        /// </summary>
        int searchTextBoxIndex;

        public ManagerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The control is disabled while loading, so no second refresh or menu action can start
        /// mid-load. When the load fails, an error box appears only if sender or e is non-null, so
        /// a call with (null, null) fails silently.
        /// </summary>
        public async void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;
            bool success = await Manager.loadList();
            IsEnabled = true;
            
            if (success)
            {
                Manager.refresh();
                // The item source is rebuilt from the map, so rows added or removed by the load
                // show up, and the current search is then reapplied to it.
                listView.ItemsSource = wParentChildrenStatic.calc<Manager>(Manager.getMap().Values, true);
                updateListView();
            }
            else if (sender != null || e != null)
            {
                wMessageBox.show(this, L.i["Account_LoadFailed"], L.i["Account_LoadFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Debounce: typing "kim" quickly raises the counter to 3, and after 300 ms only the
        /// handler that stored 3 still matches and runs the search.
        /// </summary>
        async private void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            int index = ++searchTextBoxIndex;
            await Task.Delay(300);
            if (index == searchTextBoxIndex)
            {
                updateListView();
            }
        }
        /// <summary>
        /// Does nothing until the list view holds a List&lt;Manager&gt;, that is, until a
        /// successful refresh.
        /// </summary>
        public void updateListView()
        {
            List<Manager> managers = listView.ItemsSource as List<Manager>;
            if (managers == null)
            {
                return;
            }

            // The text is lowercased, split on spaces and stripped of empty pieces, so "  Kim
            // 2023 " gives ["kim", "2023"].
            List<string> keywords = searchTextBox.Text.ToLowerInvariant().Split(' ').Where((i) => i.Length > 0).ToList();
            bool isFirstHighlighted = true;
            foreach (Manager manager in managers)
            {
                // A row is highlighted only if every keyword is found in at least one of its
                // fields. With no keywords, no row is highlighted.
                manager.isHighlighted =
                    keywords.Count > 0 &&
                    keywords.All((k) =>
                        manager._id?.Contains(k) == true ||
                        manager.nameLower?.Contains(k) == true ||
                        manager.registerDateStr?.Contains(k) == true ||
                        manager.deletedDateStr?.Contains(k) == true ||
                        manager.lastLoginDateStr?.Contains(k) == true
                    );
                manager.changed("isHighlighted");

                // Only the first highlighted row in list order is scrolled into view.
                if (manager.isHighlighted && isFirstHighlighted)
                {
                    isFirstHighlighted = false;
                    listView.ScrollIntoView(manager);
                }
            }
        }

        /// <summary>
        /// The menu items are read by position, so the XAML must keep the order Register, Edit,
        /// Delete, Delete completely.
        /// </summary>
        private void listViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            int i = 0;
            ContextMenu cm = (ContextMenu)sender;
            MenuItem menuItemRegister = (MenuItem)cm.Items[i++];
            MenuItem menuItemEdit = (MenuItem)cm.Items[i++];
            MenuItem menuItemDelete = (MenuItem)cm.Items[i++];
            MenuItem menuItemDeleteCompletely = (MenuItem)cm.Items[i++];
            List<Manager> managerList = listView.SelectedItems.Cast<Manager>().ToList();
            menuItemRegister.IsEnabled = managerList.Count == 1;
            menuItemEdit.IsEnabled = managerList.Count == 1;
            // Soft delete needs exactly one selected account that is not the signed-in one and is
            // not already deleted. Delete completely, below, also accepts already deleted
            // accounts.
            menuItemDelete.IsEnabled = managerList.Count == 1 && managerList[0]._id != App.id && !managerList[0].isDeleted;
            menuItemDeleteCompletely.IsEnabled = managerList.Count == 1 && managerList[0]._id != App.id;
            // The full-delete item is shown only when App.id equals "admin".
            menuItemDeleteCompletely.Visibility = App.id == "admin" ? Visibility.Visible : Visibility.Collapsed;
        }
        private void listViewContextMenuRegister_Click(object sender, RoutedEventArgs e)
        {
            Manager manager = listView.SelectedItem as Manager;
            if (manager == null)
            {
                return;
            }

            // The new account is registered under the selected account, whose id is passed as the
            // boss id.
            var d = new ManagerWindow()
            {
                Owner = Window.GetWindow(this),
                _bossId = manager._id,
                type = ManagerWindow.Type.RegisterAnother,
            };
            d.ShowDialog();
            if (d.DialogResult == true)
            {
                refreshButton_Click(sender, e);
            }
        }

        /// <summary>
        /// Also reached by double-click. An empty selection is ignored, and more than one selected
        /// row only brings up a notice.
        /// </summary>
        private void listViewContextMenuEdit_Click(object sender, RoutedEventArgs e)
        {
            if (listView.SelectedItems.Count == 0)
            {
                return;
            }
            if (listView.SelectedItems.Count > 1)
            {
                wMessageBox.show(this, L.i["Account_EditOneOnly"], L.i["Common_EditLimitTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Manager manager = listView.SelectedItem as Manager;
            if (manager == null)
            {
                return;
            }

            var d = new ManagerWindow()
            {
                Owner = Window.GetWindow(this),
                _bossId = manager._bossId,
                type = (manager._id == App.id) ? ManagerWindow.Type.EditMe : ManagerWindow.Type.EditAnother,
                manager = manager,
            };
            d.ShowDialog();
            // A change to the user's own password leads to relogin instead of a refresh.
            if (d.isMyPasswordChanged)
            {
                (Window.GetWindow(this) as MainWindow)?.relogin();
            }
            else if (d.DialogResult == true)
            {
                refreshButton_Click(sender, e);
            }
        }

        async private void listViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            List<Manager> managers = listView.SelectedItems.Cast<Manager>().ToList();
            // The positions in the current item source are taken before the await. The success
            // branch uses them to find the rows again.
            List<int> indexes = listView.SelectedItems.Cast<Manager>().Select((i) => (listView.ItemsSource as List<Manager>).IndexOf(i)).ToList();
            if (wMessageBox.show(this, L.i.f("Account_DeleteAskFormat", managers.Select((i) => i.name).joined()), L.i["Common_DeleteAskTitle"], MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            IsEnabled = false;
            wHttpClientContext context = new wHttpClientContext()
            {
                requestTimeout = 5000
            };
            context.addRequestHeader("__auth", App.auth);
            await wHttpClient.request("https", App.domainSet, "/Manager/Delete", null, context, new
            {
                _ids = managers.Select((i) => i._id)
            });
            IsEnabled = true;

            if (context.responseStatusCode == System.Net.HttpStatusCode.OK)
            {
                foreach (int i in indexes)
                {
                    Manager manager = (listView.ItemsSource as List<Manager>)[i];
                    // The current time stands in locally for the deletion date until the next
                    // refresh brings the server's value.
                    manager.deletedDate = DateTime.UtcNow;
                    manager.changed();
                }
            }
            else if (context.responseContentBytes?.Length > 0)
            {
                // If wString.similarity scores the response at 1 or more against "Not found
                // token", that text is shown. Otherwise the formatted failure message with the
                // status code is shown. An empty response body shows nothing.
                wMessageBox.show(this, wString.similarity(context.responseContent, ["Not found token"]) >= 1 ? "Not found token" : L.i.f("Common_DeleteFailedFormat", context.responseStatusCode), L.i["Common_DeleteFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        async private void listViewContextMenuDeleteCompletely_Click(object sender, RoutedEventArgs e)
        {
            List<Manager> managers = listView.SelectedItems.Cast<Manager>().ToList();
            List<int> indexes = listView.SelectedItems.Cast<Manager>().Select((i) => (listView.ItemsSource as List<Manager>).IndexOf(i)).ToList();
            if (wMessageBox.show(this, L.i.f("Account_DeleteCompletelyAskFormat", managers.Select((i) => i.name).joined()), L.i["Common_DeleteCompletelyAskTitle"], MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            IsEnabled = false;
            wHttpClientContext context = new wHttpClientContext()
            {
                requestTimeout = 5000
            };
            context.addRequestHeader("__auth", App.auth);
            await wHttpClient.request("https", App.domainSet, "/Manager/DeleteCompletely", null, context, new
            {
                _ids = managers.Select((i) => i._id)
            });
            IsEnabled = true;

            if (context.responseStatusCode == System.Net.HttpStatusCode.OK)
            {
                // Rows are removed from the highest index down, so earlier removals don't shift
                // later ones. With indexes [1, 3], index 3 goes before index 1.
                foreach (int i in indexes.AsEnumerable().Reverse())
                {
                    Manager.remove((listView.ItemsSource as List<Manager>)[i]);
                    (listView.ItemsSource as List<Manager>).RemoveAt(i);
                }
                // The source is rebuilt from the map after Manager.remove, and the highlight is
                // then reapplied.
                listView.ItemsSource = wParentChildrenStatic.calc<Manager>(Manager.getMap().Values, true);
                updateListView();
            }
            else if (context.responseContentBytes?.Length > 0)
            {
                wMessageBox.show(this, wString.similarity(context.responseContent, ["Not found token"]) >= 1 ? "Not found token" : L.i.f("Common_DeleteCompletelyFailedFormat", context.responseStatusCode), L.i["Common_DeleteCompletelyFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A double-click goes through the same selection checks as the Edit menu item.
        /// </summary>
        private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            listViewContextMenuEdit_Click(sender, e);
        }
    }
}
