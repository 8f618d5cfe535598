/*
 * Opens one window per store and tracks it in the static opened list, so opening the same store ID
 * again brings the existing window forward. Each window passes its store to the client and counter
 * controls. Clients load when the window loads, and counters load only when their tab is first
 * selected. Closing removes the window from the list and removes the store's ClientLive entries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZensaTor._Main;

namespace ZensaTor._Store
{
	public partial class StoreWindow : Window, ILocalizable
	{
		private static readonly List<StoreWindow> opened = new();
		public Store? store = null;

		public static List<string> getOpenedStoreIds()
		{
			return opened
				.Select(i => i.store?._id)
				.Where(i => !string.IsNullOrEmpty(i))
				.Distinct()
				.Select(i => i!)
				.ToList();
		}

		public static void refreshLive()
		{
			foreach (var window in opened)
				window.clientControl.refreshLive();
		}

		public static void open(Store store)
		{
			// IDs match case-insensitively; a store with an empty ID always gets a new window.
			StoreWindow? existing = string.IsNullOrEmpty(store._id) == false
				? opened.FirstOrDefault(i => string.Equals(i.store?._id, store._id, System.StringComparison.OrdinalIgnoreCase))
				: null;

			if (existing != null)
			{
				if (existing.WindowState == WindowState.Minimized)
					SystemCommands.RestoreWindow(existing);

				// Activation is queued at idle priority, behind pending dispatcher work such as
				// the restore.
				existing.Dispatcher.BeginInvoke(new System.Action(() =>
				{
					existing.Activate();
				}), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
				return;
			}

			var window = new StoreWindow()
			{
				store = store
			};

			opened.Add(window);
			window.Show();
		}

		public static void closeAll()
		{
			// Closing raises Window_Closed, which removes the window from opened, so the loop runs
			// over a copy.
			var copy = opened.ToList();

			foreach (var window in copy)
				window.Close();
		}



		public StoreWindow()
		{
			InitializeComponent();
		}

		public void applyLanguage()
		{
			clientControl.applyLanguage();
			counterControl.applyLanguage();
		}


		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Title = store?.name;

			counterControl.filterStoreName = store?.name;
			counterControl.showStoreColumns = false;
			counterControl.filterStoreId = store?._id;

			clientControl.storeId = store?._id;
			clientControl.refreshButton_Click(null, null);
		}

		private bool _counterLoaded = false;

		private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// SelectionChanged bubbles up from selectors inside the tabs, so only the tab
			// control's own events count here.
			if (e.OriginalSource != tabControl)
				return;

			if (tabControl.SelectedItem == counterTabItem && _counterLoaded == false)
			{
				_counterLoaded = true;
				counterControl.refreshButton_Click(null, null);
			}
		}

		private void Window_Closed(object sender, System.EventArgs e)
		{
			opened.Remove(this);

			ClientLive.removeByStoreId(store?._id);
		}
	}
}
