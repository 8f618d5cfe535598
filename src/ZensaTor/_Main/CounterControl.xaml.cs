/*
 * Shows a searchable, sortable list of counters, either for every store or for the one store named
 * by filterStoreId, and runs per-counter actions from a context menu. refreshButton_Click loads
 * the list and keeps it in listView.Tag. updateListView filters that stored list by the search
 * text, applies the current sort and rewrites the count line. Actions that change a counter
 * disable the control while the request runs. They then call refreshAfterChange, which reloads
 * this list and, in the single-store view, also asks the main window to reload its list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using norveRio;

namespace ZensaTor._Main;

public partial class CounterControl:UserControl
{
	/// <summary>
	/// Null loads counters for every store; a value limits loading to that store and shows the
	/// store-only menu items.
	/// </summary>
	public string? filterStoreId{get;set;}=null;
	/// <summary>
	/// Only a false value changes the grid: it removes the manager and store columns.
	/// </summary>
	public bool showStoreColumns
	{get=>_showStoreColumns;set
	{
		_showStoreColumns=value;
		if(!value)
		if(listView.View is GridView gridView)
		{
			gridView.Columns.Remove(managerColumn);
			gridView.Columns.Remove(storeColumn);
		}
	}}
	bool _showStoreColumns=true;
	public string filterStoreName="";
	(int clientCount,int total)? _count=null;
	readonly ListViewSort<Counter> _sort;
	public CounterControl()
	{
		InitializeComponent();
		// Each column gets a sort key. Online counters sort before offline ones (0 before 1).
		// Clients sort first by live count, taken as 0 when offline, then by the stored count.
		_sort=new ListViewSort<Counter>(listView)
			.add(connColumn,i=>i.live.isOnline?0:1)
			.add(managerColumn,i=>i.managerName)
			.add(storeColumn,i=>i.storeName)
			.add(nameColumn,i=>i.name)
			.add(externalIpColumn,i=>i.lastExternalIp)
			.add(registerDateColumn,i=>i.registerDate)
			.add(authStateColumn,i=>string.IsNullOrEmpty(i.authMac))
			.add(macColumn,i=>i.authMac)
			.add(lastAuthColumn,i=>i.lastAuthDate)
			.add(versionColumn,i=>ListViewSort.version(i.live.version))
			.add(clientsColumn,i=>(i.live.isOnline?i.live.clientCount:0,i.clientCount))
		;
	}
	/// <summary>
	/// The error box appears only when sender or e is non-null, so a call with both null fails
	/// without a message.
	/// </summary>
	public async void refreshButton_Click(object sender,RoutedEventArgs e)
	{
		IsEnabled=false;
		List<Counter>? list=await Counter.loadList(filterStoreId);
		IsEnabled=true;
		if(list!=null)
		{
			list.Sort();
			// Only the unfiltered list for all stores is passed to Counter.setMap.
			if(filterStoreId==null)
				Counter.setMap(list);
			// Tag keeps the full loaded list, which every later search filters again.
			listView.Tag=list;
			updateListView();
		}
		else if(sender!=null||e!=null)
			wMessageBox.show(this,L.i["Counter_LoadFailed"],L.i["Counter_LoadFailedTitle"],icon:MessageBoxImage.Error);
	}
	void refreshAfterChange(object sender,RoutedEventArgs e)
	{
		refreshButton_Click(sender,e);
		if(filterStoreId!=null)
			(Application.Current.MainWindow as MainWindow)?.refreshCounterList();
	}
	int searchTextBoxIndex=0;
	/// <summary>
	/// Each keystroke bumps searchTextBoxIndex, and only the call whose index is still current
	/// after 300 ms updates the list. For example, typing "ab" quickly makes the first wait see 1
	/// against 2 and skip.
	/// </summary>
	async void searchTextBox_TextChanged(object sender,TextChangedEventArgs e)
	{
		int index=++searchTextBoxIndex;
		await Task.Delay(300);
		if(index==searchTextBoxIndex)
			updateListView();
	}
	public void updateListView()
	{
		if(listView.Tag is not List<Counter> sourceList)
		{
			listView.ItemsSource=null;
			_count=(0,0);
			showCount();
			return;
		}
		// Splitting on single spaces leaves empty pieces, which are dropped: " a  b" gives "a" and
		// "b". Every keyword must appear in at least one field, and the match ignores case because
		// the text and fields are lowercased.
		List<string> keywords=searchTextBox.Text.ToLowerInvariant().Split(' ').Where(i=>i.Length>0).ToList();
		if(keywords.Count>0)
			sourceList=sourceList.Where(i=>keywords.All(k=>
				(i.managerNameLower?.Contains(k)??false)||
				(i.storeNameLower?.Contains(k)??false)||
				(i.nameLower?.Contains(k)??false)||
				(i.authMac?.ToLowerInvariant().Contains(k)??false)||
				i.lastExternalIpStr.Contains(k)||
				i.registerDateStr.Contains(k)||
				i.lastAuthDateStr.Contains(k)
				)
			).ToList();
		// Copies each shown counter's stored client count into its live data.
		foreach(Counter i in sourceList)
			i.live.storeClientCount=i.clientCount;
		listView.ItemsSource=sourceList;
		_sort.apply();
		// For example, 10 shown counters with 2 deleted give (8,10).
		_count=(sourceList.Count(i=>!i.isDeleted),sourceList.Count);
		showCount();
	}
	void showCount()
	{
		if(_count is (int pass,int total))
			counterCountTextBlock.Text=L.i.f("Counter_CountFormat",pass,total);
	}
	/// <summary>
	/// Raising the change for authStatusStr makes bindings re-read that text in the new language.
	/// </summary>
	public void applyLanguage()
	{
		showCount();
		if(listView.Tag is List<Counter> list)
			foreach(Counter i in list)
				i.changed("authStatusStr");
	}
	void listViewContextMenu_Opened(object sender,RoutedEventArgs e)
	{
		List<Counter> selected=listView.SelectedItems.Cast<Counter>().ToList();
		Counter? item=selected.Count==1?selected[0]:null;
		Visibility storeVis=filterStoreId!=null?Visibility.Visible:Visibility.Collapsed;
		registerMenu.Visibility=editMenu.Visibility=resetAuthMenu.Visibility=deleteMenu.Visibility=remoteSeparator.Visibility=storeVis;
		// Register is enabled when no list is loaded or when every counter in the list is deleted.
		registerMenu.IsEnabled=listView.Tag is not List<Counter> registerMenuList||!registerMenuList.Any(i=>!i.isDeleted);
		editMenu.IsEnabled=item!=null;
		resetAuthMenu.IsEnabled=item is{isDeleted:false};
		deleteMenu.IsEnabled=item is{isDeleted:false};
		deleteCompletelyMenu.IsEnabled=item!=null;
		// Complete deletion is offered only in the single-store view and when App.id is "admin".
		deleteCompletelyMenu.Visibility=filterStoreId!=null&&App.id=="admin"?Visibility.Visible:Visibility.Collapsed;
		remoteSupportMenu.IsEnabled=item is{isDeleted:false,live.isOnline:true};
	}
	void listViewContextMenuRemoteSupport_Click(object sender,RoutedEventArgs e)
	{
		// The selection is checked again at click time with the same rules that enabled the menu
		// item.
		if(listView.SelectedItem is not Counter item||listView.SelectedItems.Count!=1||item.isDeleted)
			return;
		ZensaTor._Counter.RemoteSupportWindow.open(Window.GetWindow(this),item);
	}
	void listViewContextMenuRegister_Click(object sender,RoutedEventArgs e)
	{
		ZensaTor._Counter.CounterRegisterWindow window=new()
		{
			Owner=Window.GetWindow(this),
			type=ZensaTor._Counter.CounterRegisterWindow.Type.Register,
			storeId=filterStoreId,
			storeName=filterStoreName
		};
		window.ShowDialog();
		// The list reloads only when the register window reports a registration.
		if(window.registered)
			refreshAfterChange(sender,e);
	}
	void listViewContextMenuEdit_Click(object sender,RoutedEventArgs e)
	{
		if(listView.SelectedItem is not Counter item||listView.SelectedItems.Count!=1)
			return;
		ZensaTor._Counter.CounterRegisterWindow window=new()
		{
			Owner=Window.GetWindow(this),
			type=ZensaTor._Counter.CounterRegisterWindow.Type.Edit,
			storeId=item._storeId,storeName=item.storeName,
			counter=item
		};
		window.ShowDialog();
		// Unlike register, edit uses DialogResult to decide whether to reload.
		if(window.DialogResult==true)
			refreshAfterChange(sender,e);
	}
	async void listViewContextMenuResetAuth_Click(object sender,RoutedEventArgs e)
	{
		if(listView.SelectedItem is not Counter item||listView.SelectedItems.Count!=1||item.isDeleted)return;
		// In read-only mode a notice replaces the request.
		if(App.isPopReadOnly)
		{
			wMessageBox.show(this,L.i["Counter_ResetAuth_ReadOnly"],L.i["Counter_ResetAuth"],icon:MessageBoxImage.Information);
			return;
		}
		if(!wMessageBox.showAndReturn(this,string.Format(L.i["Counter_ResetAuthConfirm"],item.name,item.storeName),string.Format(L.i["Counter_ResetAuth"],item.name),MessageBoxButton.OKCancel,MessageBoxImage.Information,MessageBoxResult.Cancel))
			return;
		IsEnabled=false;
		// Reset is sent as the "resetAuth" op through Counter.update.
		wHttpClientContext res=await Counter.update(item._storeId,item._id,new{op="resetAuth"});
		IsEnabled=true;
		if(res.ok)
			refreshAfterChange(sender,e);
		else
			wMessageBox.show(this,L.i["Counter_ResetAuthFailed"],L.i["Counter_ResetAuthFailedTitle"],icon:MessageBoxImage.Error);
	}
	async void listViewContextMenuDelete_Click(object sender,RoutedEventArgs e)
	{
		if(listView.SelectedItem is not Counter item||listView.SelectedItems.Count!=1||item.isDeleted)return;
		if(App.isPopReadOnly)
		{
			wMessageBox.show(this,L.i["Counter_Delete_ReadOnly"],L.i["Counter_Delete"],icon:MessageBoxImage.Information);
			return;
		}
		if(!wMessageBox.showAndReturn(this,string.Format(L.i["Counter_DeleteConfirm"],item.name,item.storeName),string.Format(L.i["Counter_Delete"],item.name),MessageBoxButton.OKCancel,MessageBoxImage.Information,MessageBoxResult.Cancel))
			return;
		IsEnabled=false;
		// This delete goes through Counter.update with the "delete" op, while complete deletion
		// calls Counter.delete.
		wHttpClientContext res=await Counter.update(item._storeId,item._id,new{op="delete"});
		IsEnabled=true;
		if(res.ok)
			refreshAfterChange(sender,e);
		else
			wMessageBox.show(this,L.i["Counter_DeleteFailed"],L.i["Counter_DeleteFailedTitle"],icon:MessageBoxImage.Error);
	}
	async void listViewContextMenuDeleteCompletely_Click(object sender,RoutedEventArgs e)
	{
		if(listView.SelectedItem is not Counter item||listView.SelectedItems.Count!=1)return;
		if(App.isPopReadOnly)
		{
			wMessageBox.show(this,L.i["Counter_DeleteCompletely_ReadOnly"],L.i["Counter_DeleteCompletely"],icon:MessageBoxImage.Information);
			return;
		}
		if(!wMessageBox.showAndReturn(this,string.Format(L.i["Counter_DeleteCompletelyConfirm"],item.name,item.storeName),string.Format(L.i["Counter_DeleteCompletely"],item.name),MessageBoxButton.OKCancel,MessageBoxImage.Information,MessageBoxResult.Cancel))
			return;
		IsEnabled=false;
		wHttpClientContext res=await Counter.delete(item._storeId,item._id);
		IsEnabled=true;
		if(res.ok)
			refreshAfterChange(sender,e);
		else
			wMessageBox.show(this,L.i["Counter_DeleteCompletelyFailed"],L.i["Counter_DeleteCompletelyFailedTitle"],icon:MessageBoxImage.Error);
	}
	/// <summary>
	/// In the view for all stores, a double click opens the counter's store; in the single-store
	/// view it opens the edit dialog.
	/// </summary>
	void listView_MouseDoubleClick(object sender,MouseButtonEventArgs e)
	{
		if(listView.SelectedItem is not Counter item)return;
		if(filterStoreId==null)
			ZensaTor._Store.StoreWindow.open(new(){_id=item._storeId,name=item.storeName});
		else
			listViewContextMenuEdit_Click(sender,e);
	}
}
