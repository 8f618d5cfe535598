/*
 * Keeps stores in a static id-keyed map that is replaced whole rather than edited in place. Each
 * store exposes display strings for list binding, using "-" for missing dates, managers or sizes.
 * refresh raises a change event with no property name on each store so bound views re-read every
 * property, and CompareTo gives a name-then-id order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using norveRio;

namespace ZensaTor
{
    public class Store : IComparable, INotifyPropertyChanged
    {
        private static IReadOnlyDictionary<string, Store> map = new Dictionary<string, Store>();
        public DateTime deletedDate { get; set; }
        public string _id { get; set; }
        public string _managerId { get; set; }
        public string name { get; set; }
        public DateTime registerDate { get; set; }

        /// <summary>
        /// DateTime.MinValue marks an unset date, shown as "-"; set dates are converted to local
        /// time before formatting.
        /// </summary>
        public string deletedDateStr => deletedDate != DateTime.MinValue ? wCommon.dateTimeToDateString(deletedDate.ToLocalTime()) : "-";
        public bool isDeleted => deletedDate != DateTime.MinValue;
        public string managerName => Manager.getById(_managerId)?.nameIdStr ?? "-";
        public string managerNameLower => Manager.getById(_managerId)?.nameLower;
        public string nameLower => name?.ToLowerInvariant();
        public string registerDateStr => registerDate != DateTime.MinValue ? wCommon.dateTimeToDateString(registerDate.ToLocalTime()) : "-";

        public int counterCount { get; set; }
        public string counterCountStr => counterCount.ToString("N0");

        public int clientCount { get; set; }
        public string clientCountStr => clientCount.ToString("N0");

        /// 0 = unknown yet.
        public long lastBackupSize { get; set; }
        /// <summary>
        /// Zero, a negative size or a null from byteSizeToString all show "-".
        /// </summary>
        public string lastBackupSizeStr => lastBackupSize > 0 ? wCommon.byteSizeToString(lastBackupSize) ?? "-" : "-";

        public static Store getById(string _id) => _id != null && map.TryGetValue(_id, out Store store) ? store : null;
        public static IReadOnlyDictionary<string, Store> getMap() => map;

        public static void refresh()
        {
            foreach (Store store in map.Values)
            {
                store.changed();
            }
        }

        public static void setMap(Dictionary<string, Store> map) => Store.map = map;

        /// <summary>
        /// Swaps in a map without the store, as the loads swap whole maps.
        /// </summary>
        public static void remove(Store store)
        {
            // Callers still holding the previous map from getMap keep seeing it unchanged.
            Dictionary<string, Store> next = new(map);
            next.Remove(store._id);
            setMap(next);
        }

        public int CompareTo(object obj)
        {
            if (obj is not Store other)
            {
                // Any non-Store sorts before this store.
                return 1;
            }
            if (object.ReferenceEquals(this, other))
            {
                return 0;
            }
            int compare = (name ?? "").CompareTo(other.name ?? "");
            // Null names and ids count as empty; for example, two stores both named "A" are
            // ordered by _id. string.CompareTo uses the current culture.
            return compare != 0 ? compare : (_id ?? "").CompareTo(other._id ?? "");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void changed(string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
