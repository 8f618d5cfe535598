/*
 * Adds click-to-sort headers to a ListView of T items. Columns are registered with add, each with
 * a key function. A header click chooses the column and direction, puts an arrow template on that
 * header and installs a Comparer as the default view's CustomSort. The non-generic version helper
 * parses text into a Version, or null when it cannot be parsed, for use as a sort key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

namespace ZensaTor
{
    public static class ListViewSort
    {
        public static Version version(string text) => Version.TryParse(text, out Version value) ? value : null;
    }

    public class ListViewSort<T> where T : class, IComparable
    {
        private static readonly DataTemplate ascendingTemplate = arrowTemplate("M0,3 L3.5,0 L7,3 Z");
        private static readonly DataTemplate descendingTemplate = arrowTemplate("M0,0 L3.5,3 L7,0 Z");

        private readonly ListView listView;
        private readonly Dictionary<GridViewColumn, Func<T, IComparable>> keys = new Dictionary<GridViewColumn, Func<T, IComparable>>();
        private GridViewColumn column;
        private ListSortDirection direction = ListSortDirection.Ascending;

        public ListViewSort(ListView listView)
        {
            this.listView = listView;
            // GridViewColumnHeader derives from ButtonBase, so header clicks bubble up to this
            // handler; other buttons inside the list also arrive here and are filtered out in
            // onHeaderClick.
            listView.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(onHeaderClick));
        }

        public ListViewSort<T> add(GridViewColumn column, Func<T, IComparable> key)
        {
            keys[column] = key;
            return this;
        }

        /// <summary>
        /// Public so callers can re-sort after replacing ItemsSource; it does nothing before the
        /// first header click or when the default view is not a ListCollectionView, as with a null
        /// source.
        /// </summary>
        public void apply()
        {
            if (column == null || CollectionViewSource.GetDefaultView(listView.ItemsSource) is not ListCollectionView view)
            {
                return;
            }
            view.CustomSort = new Comparer(keys[column], direction);
        }

        private void onHeaderClick(object sender, RoutedEventArgs e)
        {
            // Only real header buttons with a sort key count.
            if (e.OriginalSource is not GridViewColumnHeader header || header.Column is not GridViewColumn clicked || !keys.ContainsKey(clicked))
            {
                return;
            }

            // Trace: the first click on A gives Ascending, a second click on A gives Descending,
            // and a third gives Ascending again; clicking B at any point starts B at Ascending.
            direction = clicked == column && direction == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            if (column != null && column != clicked)
            {
                column.HeaderTemplate = null;
            }
            column = clicked;
            column.HeaderTemplate = direction == ListSortDirection.Ascending ? ascendingTemplate : descendingTemplate;
            apply();
        }

        private static DataTemplate arrowTemplate(string data)
        {
            return (DataTemplate)XamlReader.Parse(
                "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" +
                "<Grid>" +
                    "<TextBlock Text=\"{Binding}\" />" +
                    "<Path HorizontalAlignment=\"Center\" VerticalAlignment=\"Top\" Margin=\"0,-4,0,0\" Data=\"" + data + "\" " +
                    "Fill=\"{Binding Foreground, RelativeSource={RelativeSource AncestorType=GridViewColumnHeader}}\" />" +
                "</Grid>" +
                "</DataTemplate>");
        }

        private class Comparer : IComparer
        {
            private readonly Func<T, IComparable> key;
            private readonly int sign;

            public Comparer(Func<T, IComparable> key, ListSortDirection direction)
            {
                this.key = key;
                this.sign = direction == ListSortDirection.Ascending ? 1 : -1;
            }

            public int Compare(object x, object y)
            {
                if (x is not T a || y is not T b)
                {
                    return 0;
                }
                IComparable keyA = key(a);
                IComparable keyB = key(b);
                // Null keys sort before non-null keys in ascending order and after them in
                // descending order.
                int compare = keyA == null ? (keyB == null ? 0 : -1) : keyB == null ? 1 : keyA.CompareTo(keyB);
                // Ties fall back to T's own ordering without the sign, so equal-key items keep the
                // same relative order in both directions.
                return compare != 0 ? sign * compare : a.CompareTo(b);
            }
        }
    }
}
