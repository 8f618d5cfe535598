/*
 * ClientLive keeps per-client live status in a static, locked map keyed by upper-cased client id,
 * and get creates an entry on first use. Other code writes the status fields. changedAll, called
 * with the current timer value, derives isOnline and isStateFresh from the last-seen times. It
 * raises PropertyChanged only for values that differ from the last ones raised, held in the
 * _notified fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Imaging;

namespace ZensaTor;

public class ClientLive : INotifyPropertyChanged
{
    static readonly Dictionary<string, ClientLive> map = new();

    public static ClientLive get(string clientId)
    {
        // Upper-casing makes lookup ignore case, and a null id becomes the empty key.
        string key = (clientId ?? "").ToUpperInvariant();
        lock (map)
        {
            if (map.TryGetValue(key, out ClientLive m))
            {
                return m;
            }
            return map[key] = new ClientLive();
        }
    }

    public static List<ClientLive> all()
    {
        lock (map)
        {
            // Returns a copy taken under the lock, so callers can iterate it while other threads
            // add entries.
            return map.Values.ToList();
        }
    }

    public static void removeByStoreId(string storeId)
    {
        string sid = (storeId ?? "").ToUpperInvariant();
        // A null or empty store id removes nothing.
        if (sid.Length == 0) return;
        lock (map)
        {
            // Matching keys are collected into a list first, because removing from a dictionary
            // while enumerating it throws.
            foreach (string k in map.Where(i => string.Equals(i.Value._storeId, sid, StringComparison.Ordinal)).Select(i => i.Key).ToList())
            {
                map.Remove(k);
            }
        }
    }

    public string _storeId { get; set; } = "";
    public long elapsedSec { get; set; }
    public long lastLiveTime { get; set; }
    public bool isOnline { get; set; }
    public int state { get; set; } = 0;
    public long lastStateTime { get; set; }
    public bool isStateFresh { get; set; }

    public string version { get; set; } = "";
    public string osVersion { get; set; } = "";
    public string machineName { get; set; } = "";
    public string mac { get; set; } = "";

    public string stateStr
    {
        get
        {
            // Returns empty while the state is stale. isStateFresh is set by changedAll, so
            // stateStr depends on changedAll having run.
            if (!isStateFresh)
            {
                return "";
            }
            return Lanrenor.ClientStates.getName((Lanrenor.ClientState)state);
        }
    }

    public string elapsedStr
    {
        get
        {
            if (!isOnline || elapsedSec <= 0)
            {
                return "";
            }
            // The hh format keeps only the hours within a day, so whole days go through the format
            // key. For example, elapsedSec 90061 gives Days 1 and "01:01:01".
            TimeSpan span = TimeSpan.FromSeconds(elapsedSec);
            string time = span.ToString(@"hh\:mm\:ss");
            return span.Days > 0 ? L.i.f("Client_UptimeDaysFormat", span.Days, time) : time;
        }
    }

    public BitmapImage connIcon
    {
        get
        {
            if (!isOnline) return IconSet.computer_gray_16;
            return IconSet.computer_blue_16;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    void changed(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    string _notifiedVersion = "";
    string _notifiedOsVersion = "";

    public void changedAll(long timer)
    {
        // A client counts as online when a live time was recorded and lies less than 2500 behind
        // timer. With lastLiveTime 10000, a timer of 12499 is online and 12500 is not.
        bool freshLive = lastLiveTime != 0 && timer - lastLiveTime < 2500;
        if (freshLive != isOnline)
        {
            isOnline = freshLive;
            changed("connIcon");
            changed("elapsedStr");
        }

        if (!string.Equals(version, _notifiedVersion, StringComparison.Ordinal))
        {
            _notifiedVersion = version;
            changed("version");
        }
        if (!string.Equals(osVersion, _notifiedOsVersion, StringComparison.Ordinal))
        {
            _notifiedOsVersion = osVersion;
            changed("osVersion");
        }

        bool freshState = lastStateTime != 0 && timer - lastStateTime < 2500;
        // stateStr depends on both freshness and the state value, so a change in either raises it
        // once.
        if (freshState != isStateFresh || state != _notifiedState)
        {
            isStateFresh = freshState;
            _notifiedState = state;
            changed("stateStr");
        }

        // Uptime changes raise elapsedStr only while online, because the text is empty when
        // offline.
        if (freshLive && elapsedSec != _notifiedElapsedSec)
        {
            _notifiedElapsedSec = elapsedSec;
            changed("elapsedStr");
        }
    }

    long _notifiedElapsedSec;
    int _notifiedState;

    /// <summary>
    /// Re-raises the two properties whose text comes from lookup calls rather than stored fields,
    /// so bound views read them again.
    /// </summary>
    public void changedLanguage()
    {
        changed("stateStr");
        changed("elapsedStr");
    }
}
