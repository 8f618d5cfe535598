/*
 * CounterLive holds per-counter live status in a static, locked map keyed by upper-cased counter
 * id, and get creates an entry on first use. changedAll derives isOnline from lastLiveTime against
 * the given timer. It raises PropertyChanged only when a shown value differs from the last one
 * raised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ZensaTor;

public class CounterLive : INotifyPropertyChanged
{
    static readonly Dictionary<string, CounterLive> map = new();

    public static CounterLive get(string counterId)
    {
        string key = (counterId ?? "").ToUpperInvariant();
        lock (map)
        {
            if (map.TryGetValue(key, out CounterLive m))
            {
                return m;
            }
            return map[key] = new CounterLive();
        }
    }

    public static List<CounterLive> all()
    {
        lock (map)
        {
            // Returns a copy taken under the lock, so callers can iterate it while get adds
            // entries.
            return map.Values.ToList();
        }
    }

    public string version { get; set; } = "";

    public long lastLiveTime { get; set; }
    public bool isOnline { get; set; }

    public BitmapImage connIcon
    {
        get
        {
            if (!isOnline) return IconSet.computer_gray_16;
            return IconSet.computer_blue_16;
        }
    }

    public int clientCount { get; set; }
    public Lanrenor.RemoteSupportLiveState remoteSupportState { get; set; }
    public int storeClientCount { get; set; }

    public string clientCountStr
    {
        // An offline counter shows 0 for its own count. clientCount 1234 with storeClientCount
        // 5000 gives "1,234 / 5,000" online and "0 / 5,000" offline, with group separators from
        // the current culture.
        get { return $"{(isOnline ? clientCount : 0):N0} / {storeClientCount:N0}"; }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void changed(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    string _notifiedVersion = "";

    public void changedAll(long timer)
    {
        // Uses the same window as ClientLive: a live time 2500 or more behind timer means offline.
        bool freshLive = lastLiveTime != 0 && timer - lastLiveTime < 2500;
        if (freshLive != isOnline)
        {
            isOnline = freshLive;
            changed("connIcon");
            changed("clientCountStr");
        }

        if (!string.Equals(version, _notifiedVersion, StringComparison.Ordinal))
        {
            _notifiedVersion = version;
            changed("version");
        }

        // clientCountStr also depends on isOnline, so the online flip above raises it too.
        if (clientCount != _notifiedClientCount || storeClientCount != _notifiedStoreClientCount)
        {
            _notifiedClientCount = clientCount;
            _notifiedStoreClientCount = storeClientCount;
            changed("clientCountStr");
        }
    }

    int _notifiedClientCount;
    int _notifiedStoreClientCount;
}
