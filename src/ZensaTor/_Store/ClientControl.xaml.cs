/*
 * Displays one store's client list in a sortable ListView, filtered by space-separated keywords
 * and by a live state chosen in a combo box. refreshButton_Click loads the list into listView.Tag,
 * and updateListView rebuilds the displayed ObservableCollection from it through filter and
 * reapplies the sort. refreshLive patches that collection in place as live state changes and
 * refreshes the online count. The empty-list message key is remembered so applyLanguage can
 * re-translate it, and applyLanguage also rebuilds the state combo box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using norveRio;

namespace ZensaTor._Store;

public partial class ClientControl : UserControl
{
    public string storeId;
    DateTime clientSyncDate;
    bool _isCountShown = false;
    string _emptyKey = "";
    Lanrenor.ClientState? _filterState;
    bool _isFilling = false;
    readonly ListViewSort<Client> _sort;

    public ClientControl()
    {
        InitializeComponent();

        fillStateFilter();

        // Online clients get key 0 and offline 1, so an ascending sort on the connection column
        // lists online clients first; uptime yields null for offline clients or zero seconds.
        _sort = new ListViewSort<Client>(listView)
            .add(connColumn, i => i.live.isOnline ? 0 : 1)
            .add(ipColumn, i => i.ip)
            .add(nameColumn, i => i.name)
            .add(numberColumn, i => i.number)
            .add(macColumn, i => i.mac)
            .add(stateColumn, i => i.live.stateStr)
            .add(versionColumn, i => ListViewSort.version(i.live.version))
            .add(uptimeColumn, i => i.live.isOnline && i.live.elapsedSec > 0 ? i.live.elapsedSec : (long?)null)
            .add(osColumn, i => i.live.osVersion);
    }

    /// <summary>
    /// Called with null sender and args, a failed load stays silent; the error box appears only
    /// when sender or e is non-null. The control is disabled while the load is awaited.
    /// </summary>
    public async void refreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(storeId))
            return;

        IsEnabled = false;
        var listResult = await Client.loadList(storeId);
        IsEnabled = true;

        if (listResult != null)
        {
            var list = listResult.clients ?? new List<Client>();
            list.Sort();

            clientSyncDate = listResult.clientSyncDate;
            listView.Tag = list;
            updateListView();
            return;
        }

        if (sender != null || e != null)
            wMessageBox.show(this, L.i["Client_LoadFailed"], L.i["Client_LoadFailedTitle"],
                MessageBoxButton.OK, MessageBoxImage.Error);
    }

    int searchTextBoxIndex = 0;
    /// <summary>
    /// Debounces typing: each change bumps the counter, and after 300 ms only the call still
    /// holding the latest value rebuilds the list.
    /// </summary>
    private async void searchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var index = ++searchTextBoxIndex;
        await Task.Delay(300);
        if (index != searchTextBoxIndex)
            return;

        updateListView();
    }

    public void updateListView()
    {
        // Without a loaded list the view is cleared and the empty message is chosen with a total
        // of 0.
        if (listView.Tag is not List<Client> list)
        {
            listView.ItemsSource = null;
            _isCountShown = true;
            updateLiveCount();
            updateEmptyTextBlock(0);
            return;
        }

        listView.ItemsSource = new ObservableCollection<Client>(filter(list));
        _sort.apply();

        _isCountShown = true;
        updateLiveCount();
        updateEmptyTextBlock(list.Count);
    }

    List<Client> filter(List<Client> list)
    {
        // Keywords are lower-cased and blank pieces from repeated spaces dropped; a client must
        // match every keyword in at least one of IP, name, number or lower-cased MAC.
        var keywords = searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i => i.Length > 0).ToList();
        var state = _filterState;

        if (keywords.Count == 0 && !state.HasValue)
            return list;

        return list.Where(i => isStateMatched(i, state) && keywords.All(k =>
            i.ipStr.Contains(k) ||
            (i.nameLower?.Contains(k) ?? false) ||
            i.number.ToString().Contains(k) ||
            i.macStrLower.Contains(k))).ToList();
    }

    static bool isStateMatched(Client client, Lanrenor.ClientState? state)
    {
        // A client with stale live state never matches a specific state filter.
        return state == null || (client.live.isStateFresh && client.live.state == (int)state);
    }

    class StateFilterItem
    {
        public string name { get; set; } = "";
        public Lanrenor.ClientState? state { get; set; }
    }

    static StateFilterItem stateItem(Lanrenor.ClientState state) => new() { name = Lanrenor.ClientStates.getName(state), state = state };

    void fillStateFilter()
    {
        // The previous index is kept so refilling after a language change keeps the selection; -1
        // on first fill becomes 0, the All entry.
        var selectedIndex = stateComboBox.SelectedIndex;
        // Suppresses stateComboBox_SelectionChanged while the items are replaced, so refilling
        // neither resets _filterState nor rebuilds the list.
        _isFilling = true;
        try
        {
            stateComboBox.ItemsSource = new List<StateFilterItem>
            {
                new() { name = L.i["Common_All"], state = null },
                stateItem(Lanrenor.ClientState.InUse), stateItem(Lanrenor.ClientState.StaffInUse), stateItem(Lanrenor.ClientState.Idle),
                stateItem(Lanrenor.ClientState.Offline), stateItem(Lanrenor.ClientState.Pending), stateItem(Lanrenor.ClientState.SeatMovePending),
                stateItem(Lanrenor.ClientState.Paused), stateItem(Lanrenor.ClientState.ChargeWait), stateItem(Lanrenor.ClientState.Reserved),
                stateItem(Lanrenor.ClientState.Maintenance),
            };
            stateComboBox.SelectedIndex = Math.Max(selectedIndex, 0);
        }
        finally
        {
            _isFilling = false;
        }
    }

    void stateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isFilling)
            return;

        _filterState = (stateComboBox.SelectedItem as StateFilterItem)?.state;
        updateListView();
    }

    /// <summary>
    /// Only the state filter depends on live data, so membership is patched only when it is set.
    /// Example: target [A,B,C] and filtered [A,C,D] loses B, then D is inserted at index 2, giving
    /// [A,C,D] without rebuilding the collection.
    /// </summary>
    public void refreshLive()
    {
        if (_filterState != null && listView.Tag is List<Client> list &&
            listView.ItemsSource is ObservableCollection<Client> target)
        {
            var filtered = filter(list);
            var filteredSet = filtered.ToHashSet();
            var changed = false;

            // filter 결과의 부분 수열을 유지하도록 target을 맞춘다(필터가 건드리지 않는 항목은 그대로 둔다).
            for (var i = target.Count - 1; i >= 0; i--)
            {
                if (!filteredSet.Contains(target[i]))
                {
                    target.RemoveAt(i);
                    changed = true;
                }
            }

            for (var i = 0; i < filtered.Count; i++)
            {
                if (i >= target.Count || !ReferenceEquals(target[i], filtered[i]))
                {
                    target.Insert(i, filtered[i]);
                    changed = true;
                }
            }

            if (changed)
                updateEmptyTextBlock(list.Count);
        }

        updateLiveCount();
    }

    void updateLiveCount()
    {
        if (!_isCountShown)
            return;

        var items = listView.ItemsSource as IList<Client> ?? new List<Client>();
        var readDate = clientSyncDate == DateTime.MinValue ? "-" : wCommon.dateTimeToString(clientSyncDate.ToLocalTime(), false);
        clientCountTextBlock.Text = L.i.f("Client_CountFormat", items.Count(i => i.live.isOnline), items.Count, readDate);
    }

    public void applyLanguage()
    {
        fillStateFilter();
        updateLiveCount();
        if (_emptyKey.Length > 0)
            emptyTextBlock.Text = L.i[_emptyKey];
        if (listView.Tag is List<Client> clients)
        {
            foreach (var client in clients)
                client.live.changedLanguage();
        }
    }

    void updateEmptyTextBlock(int totalCount)
    {
        // With items visible the message hides; otherwise a non-zero total means filters hid
        // everything, and a sync date still at MinValue selects the not-connected text.
        if (listView.Items.Count > 0)
        {
            emptyTextBlock.Visibility = Visibility.Collapsed;
            return;
        }

        _emptyKey = totalCount > 0 ? "Client_EmptyNoResult" :
            clientSyncDate == DateTime.MinValue ? "Client_EmptyNotConnected" : "Client_EmptyNone";
        emptyTextBlock.Text = L.i[_emptyKey];
        emptyTextBlock.Visibility = Visibility.Visible;
    }
}
