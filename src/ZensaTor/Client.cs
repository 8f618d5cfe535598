/*
 * Client holds one client record from the server list, and its display properties turn zero, empty
 * or MinValue fields into "-". Each record reaches its shared ClientLive status through its id.
 * loadList fetches one store's clients over HTTPS and returns them with a sync date in a
 * ClientListResult, or returns null on failure.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using norveRio;

namespace ZensaTor;

public class Client : IComparable
{
    string macStrCache = null;

    public string _id { get; set; }
    public string _storeId { get; set; }
    public long ip { get; set; } = 0;
    public int number { get; set; } = 0;
    public string name { get; set; }
    public string mac { get; set; }

    public string ipStr
    {
        get
        {
            // Zero shows as "-". The cast to uint keeps only the low 32 bits of the stored long.
            if (ip != 0)
            {
                return wCommon.ipUIntToString((uint)ip);
            }
            return "-";
        }
    }

    public string nameStr
    {
        get
        {
            if (!String.IsNullOrEmpty(name)) return name;
            return "-";
        }
    }

    public string nameLower
    {
        get
        {
            return name?.ToLowerInvariant();
        }
    }

    public System.DateTime registerDate { get; set; }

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

    public string macStr
    {
        get
        {
            // The formatted value is built on the first read and then returned from macStrCache.
            if (macStrCache != null) return macStrCache;
            // A 12-character mac is split into pairs, so "001A2B3C4D5E" becomes
            // "00-1A-2B-3C-4D-5E". Any other non-empty length is shown unchanged, and a null or
            // empty mac shows "-".
            if (String.IsNullOrEmpty(mac)) macStrCache = "-";
            else if (mac.Length != 12) macStrCache = mac;
            else macStrCache = $"{mac.Substring(0, 2)}-{mac.Substring(2, 2)}-{mac.Substring(4, 2)}-{mac.Substring(6, 2)}-{mac.Substring(8, 2)}-{mac.Substring(10, 2)}";
            return macStrCache;
        }
    }

    public string macStrLower
    {
        get
        {
            return macStr.ToLowerInvariant();
        }
    }

    /// <summary>
    /// Each read looks up or creates the shared entry under the upper-cased id, so ids that differ
    /// only in case share one status object. A null id uses the empty key.
    /// </summary>
    public ClientLive live => ClientLive.get(_id);

    public static async Task<ClientListResult> loadList(string _storeId)
    {
        wHttpClientContext context = new()
        {
            requestTimeout = 10_000
        };
        context.addRequestHeader("__auth", App.auth);
        await wHttpClient.request("https", App.domainSet,
            "/Manager/ClientGetList?_storeId=" + Uri.EscapeDataString(App.encDec.encryptStr(_storeId)),
            App.httpSuccessStatus, context);
        // The try covers only reading the response. A status other than OK, a failed decrypt or
        // deserialize, or an exception there all return null.
        try
        {
            if (context.responseStatusCode == HttpStatusCode.OK &&
                wJson.deserialize(out ClientListResult ret, App.encDec.decryptDecompress(context.responseContentBytes)))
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
    /// Orders by ip, then by _id with null treated as empty. A non-Client argument makes this
    /// instance sort after it.
    /// </summary>
    public int CompareTo(object obj)
    {
        if (obj is not Client client)
        {
            return 1;
        }
        if (ReferenceEquals(this, client))
        {
            return 0;
        }
        int compare = ip.CompareTo(client.ip);
        if (compare != 0)
        {
            return compare;
        }
        return (_id ?? "").CompareTo(client._id ?? "");
    }
}

public class ClientListResult
{
    public System.DateTime clientSyncDate { get; set; }
    public List<Client> clients { get; set; }
}
