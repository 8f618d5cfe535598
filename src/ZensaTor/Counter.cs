/*
 * Counter describes one counter record from the server, with display strings for dates, auth
 * status and bound IP addresses. A static map from upper-cased id to Counter is replaced whole by
 * setMap. loadList fetches all counters or one store's counters. update and delete send
 * authenticated requests through requestCounter and return the request context for the caller to
 * inspect. Each record reaches its shared CounterLive status by id, and changed lets code raise
 * PropertyChanged after editing fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using norveRio;

namespace ZensaTor;

public class Counter : IComparable, INotifyPropertyChanged
{
    /// <summary>
    /// setMap swaps in a new dictionary instead of editing this one, so a reference taken from
    /// getMap stays a fixed snapshot.
    /// </summary>
    static Dictionary<string, Counter> map = new();

    public static async Task<List<Counter>> loadList(string filterStoreId = null)
    {
        string path = "/Manager/CounterGetList";
        // Without a store id the path has no query string.
        if (!String.IsNullOrEmpty(filterStoreId))
        {
            path += "?_storeId=" + Uri.EscapeDataString(App.encDec.encryptStr(filterStoreId));
        }

        wHttpClientContext context = new()
        {
            requestTimeout = 10_000
        };
        context.addRequestHeader("__auth", App.auth);
        await wHttpClient.request("https", App.domainSet, path, App.httpSuccessStatus, context);
        // Only reading the response is inside the try. A non-OK status, a failed decode or an
        // exception there returns null rather than an empty list.
        try
        {
            if (context.responseStatusCode == HttpStatusCode.OK &&
                wJson.deserialize(out List<Counter> ret, App.encDec.decryptDecompress(context.responseContentBytes)))
            {
                return ret;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// POSTs body as JSON to /Manager/CounterUpdate for the counter, such as new { op = "resetAuth" }.
    /// </summary>
    public static Task<wHttpClientContext> update(string storeId, string counterId, object body)
    {
        return requestCounter("/Manager/CounterUpdate", storeId, counterId, body);
    }

    public static Task<wHttpClientContext> delete(string storeId, string counterId)
    {
        // The context is returned unread, so the caller judges success from its status.
        return requestCounter("/Manager/CounterDeleteCompletely", storeId, counterId, null);
    }

    /// <summary>
    /// Both ids are encrypted and then URL-escaped into the query; the caller reads ok.
    /// </summary>
    private static async Task<wHttpClientContext> requestCounter(string path, string storeId, string counterId, object body)
    {
        wHttpClientContext context = new()
        {
            requestTimeout = 10_000
        };
        context.addRequestHeader("__auth", App.auth);
        await wHttpClient.request("https", App.domainSet,
            path + "?_storeId=" + Uri.EscapeDataString(App.encDec.encryptStr(storeId)) + "&_counterId=" + Uri.EscapeDataString(App.encDec.encryptStr(counterId)),
            App.httpSuccessStatus, context, body);
        return context;
    }

    private static string ipLongToString(long v)
    {
        return $"{(v >> 24) & 0xFF}.{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";
    }

    public System.DateTime deletedDate { get; set; }
    public string _id { get; set; }
    public string _storeId { get; set; }
    public string name { get; set; }
    public System.DateTime registerDate { get; set; }
    public bool isDisabled { get; set; }
    public List<long> bindIpSet { get; set; }
    public string authMac { get; set; }
    public string authName { get; set; }
    public System.DateTime authDate { get; set; }
    public System.DateTime lastAuthDate { get; set; }
    public long lastExternalIp { get; set; }
    public string storeName { get; set; }
    public string managerName { get; set; }
    public int clientCount { get; set; }

    public bool isDeleted
    {
        get
        {
            // DateTime.MinValue marks a counter that is not deleted, the same test deletedDateStr
            // uses.
            return deletedDate != System.DateTime.MinValue;
        }
    }

    public string deletedDateStr
    {
        get
        {
            if (deletedDate != System.DateTime.MinValue)
            {
                return wCommon.dateTimeToDateString(deletedDate.ToLocalTime());
            }
            return "-";
        }
    }

    public string registerDateStr
    {
        get
        {
            if (registerDate != System.DateTime.MinValue)
            {
                return wCommon.dateTimeToDateString(registerDate.ToLocalTime());
            }
            return "-";
        }
    }

    public string lastAuthDateStr
    {
        get
        {
            if (lastAuthDate != System.DateTime.MinValue)
            {
                return wCommon.dateTimeToString(lastAuthDate.ToLocalTime(), false);
            }
            return "-";
        }
    }

    public string authStatusStr
    {
        get
        {
            return L.i[string.IsNullOrEmpty(authMac) ? "Counter_NotAuthenticated" : "Counter_Authenticated"];
        }
    }

    public string authMacStr
    {
        get
        {
            if (!string.IsNullOrEmpty(authMac))
            {
                return authMac;
            }
            return "-";
        }
    }

    public string lastExternalIpStr
    {
        get
        {
            if (lastExternalIp != 0)
            {
                return ipLongToString(lastExternalIp);
            }
            return "-";
        }
    }

    public string bindIpStr
    {
        get
        {
            if (bindIpSet != null && bindIpSet.Count > 0)
            {
                // A null or empty list shows "-", and addresses are joined with a comma and a
                // space.
                return String.Join(", ", bindIpSet.Select(ipLongToString));
            }
            return "-";
        }
    }

    public string bindIpLines
    {
        get
        {
            // A null list gives "" rather than "-", and an empty list also joins to "". Addresses
            // are separated by CRLF, one per line.
            if (bindIpSet != null)
            {
                return String.Join("\r\n", bindIpSet.Select(ipLongToString));
            }
            return "";
        }
    }

    public string usageStr
    {
        get
        {
            return L.i[isDisabled ? "CounterEdit_UsageOff" : "CounterEdit_UsageOn"];
        }
    }

    public string nameLower
    {
        get
        {
            return name?.ToLowerInvariant();
        }
    }

    public string storeNameLower
    {
        get
        {
            return storeName?.ToLowerInvariant();
        }
    }

    public string managerNameLower
    {
        get
        {
            return managerName?.ToLowerInvariant();
        }
    }

    public CounterLive live => CounterLive.get(_id);

    public static IReadOnlyDictionary<string, Counter> getMap()
    {
        return map;
    }

    public static void setMap(List<Counter> counters)
    {
        Dictionary<string, Counter> next = new();
        foreach (Counter counter in counters)
        {
            // Counters with a null or empty _id are skipped. A later counter with the same
            // upper-cased id replaces an earlier one.
            if (!string.IsNullOrEmpty(counter._id))
            {
                next[counter._id.ToUpperInvariant()] = counter;
            }
        }
        // The finished dictionary is assigned in one step, so readers never see a half-built map.
        map = next;
    }

    public int CompareTo(object obj)
    {
        if (obj is not Counter counter)
        {
            return 1;
        }
        if (this == counter)
        {
            return 0;
        }
        // Orders by name, then by _id, with null treated as empty. A non-Counter argument makes
        // this instance sort after it.
        int compare = (name ?? "").CompareTo(counter.name ?? "");
        if (compare != 0)
        {
            return compare;
        }
        return (_id ?? "").CompareTo(counter._id ?? "");
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// A null propertyName, the default, tells WPF bindings that every property changed.
    /// </summary>
    public void changed(string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
