/*
 * Lists stores and lets the user search, sort, register, edit, soft-delete and fully delete them.
 * The refresh handler loads Manager's list first if that map is empty. It then fetches the store
 * list, which comes back encrypted and compressed, decrypts it, merges it into the Store map and
 * keeps the full sorted list in listView.Tag. updateListView filters that Tag list into
 * ItemsSource by the search keywords, reapplies the column sort and updates the count of active
 * and total stores. The delete handlers post the selected ids and then update the rows in place on
 * HTTP 200. The full-delete handler also rebuilds Tag.
 */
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
    /// StoreControl.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class StoreControl : UserControl
    {
        (int, int)? _count;
        /// <summary>
        /// Links each sortable column to the Store value it sorts by. It is reapplied every time
        /// ItemsSource is replaced.
        /// </summary>
        readonly ListViewSort<Store> _sort;

        /// <summary>
        /// Debounce counter for the search box, used in the same way as in the manager list.
        /// </summary>
        int searchTextBoxIndex = 0;

        public StoreControl()
        {
            InitializeComponent();

            _sort = new ListViewSort<Store>(listView)
                .add(managerColumn, (i) => i.managerName)
                .add(nameColumn, (i) => i.name)
                .add(registerDateColumn, (i) => i.registerDate)
                .add(deletedDateColumn, (i) => i.deletedDate)
                .add(counterCountColumn, (i) => i.counterCount)
                .add(clientCountColumn, (i) => i.clientCount)
                .add(backupSizeColumn, (i) => i.lastBackupSize);
        }

        /// <summary>
        /// The manager list is loaded when Manager's map is empty, before stores are fetched, with
        /// a 10 s timeout.
        /// </summary>
        public async void refreshButton_Click(object sender, RoutedEventArgs e)
        {
            IsEnabled = false;

            if (Manager.getMap().Count == 0)
            {
                await Manager.loadList();
            }

            wHttpClientContext context = new wHttpClientContext()
            {
                requestTimeout = 10000
            };
            context.addRequestHeader("__auth", App.auth);
            await wHttpClient.request("https", App.domainSet, "/Manager/StoreGetList", App.httpSuccessStatus, context);

            IsEnabled = true;

            // Any exception in decrypting, deserializing or merging is swallowed here and falls
            // through to the load-failed path below. That path shows a message only when sender or
            // e is non-null.
            try
            {
                if (context.responseStatusCode == System.Net.HttpStatusCode.OK && wJson.deserialize(out List<Store> list, App.encDec.decryptDecompress(context.responseContentBytes)))
                {
                    Dictionary<string, Store> dictionary = new Dictionary<string, Store>();
                    foreach (Store i in list)
                    {
                        // The existing Store instance for the id is reused when there is one, so
                        // objects already referenced elsewhere get the new values and are not
                        // replaced. A duplicate id in the response overwrites the earlier entry in
                        // the dictionary.
                        Store store = Store.getById(i._id) ?? new Store();
                        store.deletedDate = i.deletedDate;
                        store._id = i._id;
                        // The manager id is lowercased, so the lowercased search keywords can
                        // match it.
                        store._managerId = i._managerId?.ToLowerInvariant();
                        store.name = i.name;
                        store.registerDate = i.registerDate;
                        store.counterCount = i.counterCount;
                        store.clientCount = i.clientCount;
                        store.lastBackupSize = i.lastBackupSize;

                        dictionary[store._id] = store;
                    }
                    Store.setMap(dictionary);

                    Store.refresh();
                    List<Store> l = dictionary.Values.ToList();
                    l.Sort();
                    // Tag keeps the full sorted list, and ItemsSource gets only the filtered part
                    // of it in updateListView.
                    listView.Tag = l;
                    updateListView();

                    return;
                }
            }
            catch
            {
            }
            if (sender != null || e != null)
            {
                wMessageBox.show(this, L.i.f("Store_LoadFailedFormat", context.responseStatusCode), L.i["Store_LoadFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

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
        /// Unlike the manager list, this method filters rows out and does not highlight them. When
        /// Tag holds no list, the view is cleared and the count shows 0 of 0.
        /// </summary>
        public void updateListView()
        {
            List<Store> l = listView.Tag as List<Store>;
            if (l == null)
            {
                listView.ItemsSource = null;
                _count = (0, 0);
                showCount();
                return;
            }

            List<string> keywords = searchTextBox.Text.ToLowerInvariant().Split(' ').Where((i) => i.Length > 0).ToList();
            if (keywords.Count > 0)
            {
                // A store stays in the list only if every keyword appears in at least one of its
                // manager name, manager id, name, register date or deleted date strings.
                l = l.Where((i) => keywords.All((k) => i.managerNameLower?.Contains(k) == true || i._managerId?.Contains(k) == true || i.nameLower?.Contains(k) == true || i.registerDateStr?.Contains(k) == true || i.deletedDateStr?.Contains(k) == true)).ToList();
            }
            listView.ItemsSource = l;
            // Replacing ItemsSource loses the sort, so the active column sort is applied again.
            _sort.apply();

            // The count is (not deleted, all) over the filtered rows. With 5 matches of which 2
            // are deleted, it is (3, 5).
            _count = (l.Count((i) => !i.isDeleted), l.Count);
            showCount();
        }
        /// <summary>
        /// Does nothing before the first updateListView, while _count is still null.
        /// </summary>
        void showCount()
        {
            if (_count == null)
            {
                return;
            }
            var t = _count.GetValueOrDefault();

            storeCountTextBlock.Text = L.i.f("Store_CountFormat", t.Item1, t.Item2);
        }
        /// <summary>
        /// Rewrites the count text through the string lookup, so it follows a language change.
        /// </summary>
        public void applyLanguage()
        {
            showCount();
        }

        /// <summary>
        /// The menu items are read by position in the order Register, Edit, Delete, Delete
        /// completely. Register needs no selection, and soft delete needs a single store that is
        /// not already deleted.
        /// </summary>
        private void listViewContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            int i = 0;
            ContextMenu cm = (ContextMenu)sender;
            MenuItem menuItemRegister = (MenuItem)cm.Items[i++];
            MenuItem menuItemEdit = (MenuItem)cm.Items[i++];
            MenuItem menuItemDelete = (MenuItem)cm.Items[i++];
            MenuItem menuItemDeleteCompletely = (MenuItem)cm.Items[i++];
            List<Store> storeList = listView.SelectedItems.Cast<Store>().ToList();
            menuItemRegister.IsEnabled = true;
            menuItemEdit.IsEnabled = storeList.Count == 1;
            menuItemDelete.IsEnabled = storeList.Count == 1 && !storeList[0].isDeleted;
            menuItemDeleteCompletely.IsEnabled = storeList.Count == 1;
            menuItemDeleteCompletely.Visibility = App.id == "admin" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void listViewContextMenuRegister_Click(object sender, RoutedEventArgs e)
        {
            var d = new StoreRegisterWindow()
            {
                Owner = Window.GetWindow(this),
                type = StoreRegisterWindow.Type.Register,
            };
            d.ShowDialog();
            if (d.DialogResult == true)
            {
                refreshButton_Click(sender, e);
            }
        }

        private void listViewContextMenuEdit_Click(object sender, RoutedEventArgs e)
        {
            if (listView.SelectedItems.Count == 0)
            {
                return;
            }
            if (listView.SelectedItems.Count > 1)
            {
                wMessageBox.show(this, L.i["Store_EditOneOnly"], L.i["Common_EditLimitTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Store store = listView.SelectedItem as Store;
            if (store == null)
            {
                return;
            }

            var d = new StoreRegisterWindow()
            {
                Owner = Window.GetWindow(this),
                type = StoreRegisterWindow.Type.Edit,
                store = store
            };
            d.ShowDialog();
            if (d.DialogResult == true)
            {
                refreshButton_Click(sender, e);
            }
        }

        async private void listViewContextMenuDelete_Click(object sender, RoutedEventArgs e)
        {
            List<Store> storeList = listView.SelectedItems.Cast<Store>().ToList();
            // The positions are taken in the unfiltered-at-the-time item source before the await,
            // and the success branch indexes that same list with them.
            List<int> indexes = listView.SelectedItems.Cast<Store>().Select((i) => (listView.ItemsSource as List<Store>).IndexOf(i)).ToList();
            if (wMessageBox.show(this, L.i.f("Store_DeleteAskFormat", storeList.Select((i) => i.name).joined()), L.i["Common_DeleteAskTitle"], MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            IsEnabled = false;
            wHttpClientContext context = new wHttpClientContext()
            {
                requestTimeout = 5000
            };
            context.addRequestHeader("__auth", App.auth);
            await wHttpClient.request("https", App.domainSet, "/Manager/StoreDelete", null, context, new
            {
                _ids = storeList.Select((i) => i._id)
            });
            IsEnabled = true;

            if (context.responseStatusCode == System.Net.HttpStatusCode.OK)
            {
                foreach (int i in indexes)
                {
                    Store store = (listView.ItemsSource as List<Store>)[i];
                    // The current time stands in locally for the deletion date until the next
                    // refresh brings the server's value.
                    store.deletedDate = DateTime.UtcNow;
                    store.changed();
                }
            }
            else if (context.responseContentBytes?.Length > 0)
            {
                wMessageBox.show(this, wString.similarity(context.responseContent, ["Not found token"]) >= 1 ? "Not found token" : L.i.f("Common_DeleteFailedFormat", context.responseStatusCode), L.i["Common_DeleteFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        async private void listViewContextMenuDeleteCompletely_Click(object sender, RoutedEventArgs e)
        {
            List<Store> storeList = listView.SelectedItems.Cast<Store>().ToList();
            List<int> indexes = listView.SelectedItems.Cast<Store>().Select((i) => (listView.ItemsSource as List<Store>).IndexOf(i)).ToList();
            if (wMessageBox.show(this, L.i.f("Store_DeleteCompletelyAskFormat", storeList.Select((i) => i.name).joined()), L.i["Common_DeleteCompletelyAskTitle"], MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            IsEnabled = false;
            wHttpClientContext context = new wHttpClientContext()
            {
                requestTimeout = 5000
            };
            context.addRequestHeader("__auth", App.auth);
            await wHttpClient.request("https", App.domainSet, "/Manager/StoreDeleteCompletely", null, context, new
            {
                _ids = storeList.Select((i) => i._id)
            });
            IsEnabled = true;

            if (context.responseStatusCode == System.Net.HttpStatusCode.OK)
            {
                // Removing from the highest index down keeps the smaller stored indexes valid.
                foreach (int i in indexes.AsEnumerable().Reverse())
                {
                    Store.remove((listView.ItemsSource as List<Store>)[i]);
                    (listView.ItemsSource as List<Store>).RemoveAt(i);
                }
                // The full list in Tag is rebuilt from the map Store.remove swapped in, so a removed
                // store doesn't come back with the next search, and the view and count follow it.
                listView.Tag = Store.getMap().Values.Order().ToList();
                updateListView();
            }
            else if (context.responseContentBytes?.Length > 0)
            {
                wMessageBox.show(this, wString.similarity(context.responseContent, ["Not found token"]) >= 1 ? "Not found token" : L.i.f("Common_DeleteCompletelyFailedFormat", context.responseStatusCode), L.i["Common_DeleteCompletelyFailedTitle"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// A double-click opens the store's own window, not the edit dialog that the Edit menu item
        /// opens.
        /// </summary>
        private void listView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Store store = listView.SelectedItem as Store;
            if (store == null)
            {
                return;
            }

            StoreWindow.open(store);
        }
    }
}
