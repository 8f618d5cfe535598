/*
 * Manager holds manager records in a static read-only map keyed by lower-cased id. loadList
 * rebuilds the map from the server, and setMap or remove swap it out whole. Reloads reuse the
 * existing Manager object for each id, so references held elsewhere stay valid and see the new
 * field values. Through wParentChildren, managers form a tree in which isParent matches _bossId
 * against a candidate's _id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using norveRio;

namespace ZensaTor;

public class Manager : IComparable, INotifyPropertyChanged, wParentChildren
{
    /// <summary>
    /// The map is replaced and never edited in place, so a reference to an old map keeps its
    /// contents.
    /// </summary>
    private static IReadOnlyDictionary<string, Manager> map = new Dictionary<string, Manager>();

    private List<wParentChildren> children = new();
    private int depth;
    private wParentChildren parent;

    public string _bossId { get; set; }
    public System.DateTime deletedDate { get; set; }
    public string _id { get; set; }
    public System.DateTime lastLoginDate { get; set; }
    public string name { get; set; }
    public string pw { get; set; }
    public System.DateTime registerDate { get; set; }
    public string bossName { get; set; }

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

    public bool isDeleted
    {
        get
        {
            return deletedDate != System.DateTime.MinValue;
        }
    }

    public bool isHighlighted { get; set; }

    public string lastLoginDateStr
    {
        get
        {
            if (lastLoginDate != System.DateTime.MinValue)
            {
                return wCommon.dateTimeToString(lastLoginDate.ToLocalTime(), false);
            }
            return "-";
        }
    }

    public string nameIdStr
    {
        get
        {
            return name + " (" + _id + ")";
        }
    }

    public string nameLower
    {
        get
        {
            return name?.ToLowerInvariant();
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

    public int storeCount { get; set; }

    public string storeCountStr
    {
        get
        {
            return storeCount.ToString("N0");
        }
    }

    public int counterCount { get; set; }

    public string counterCountStr
    {
        get
        {
            return counterCount.ToString("N0");
        }
    }

    public int clientCount { get; set; }

    public string clientCountStr
    {
        get
        {
            return clientCount.ToString("N0");
        }
    }

    public static async Task<bool> loadList()
    {
        wHttpClientContext context = new()
        {
            requestTimeout = 10_000
        };
        context.addRequestHeader("__auth", App.auth);
        await wHttpClient.request("https", App.domainSet, "/Manager/ManagerGetList",
            App.httpSuccessStatus, context);
        try
        {
            if (context.responseStatusCode == HttpStatusCode.OK &&
                wJson.deserialize(out List<Manager> temp, App.encDec.decryptDecompress(context.responseContentBytes)))
            {
                Dictionary<string, Manager> newMap = new();
                foreach (Manager manager in temp)
                {
                    // Reuses the current object for this id. A null _id throws here, and the catch
                    // then turns the whole load into false without changing the map.
                    Manager m = getById(manager._id.ToLowerInvariant()) ?? new Manager();

                    // Ids and boss ids are lower-cased so they match the map keys and the isParent
                    // comparison. pw is not copied from the response.
                    m._bossId = manager._bossId?.ToLowerInvariant();
                    m.bossName = manager.bossName;
                    m.clientCount = manager.clientCount;
                    m.counterCount = manager.counterCount;
                    m.deletedDate = manager.deletedDate;
                    m._id = manager._id.ToLowerInvariant();
                    m.lastLoginDate = manager.lastLoginDate;
                    m.name = manager.name;
                    m.registerDate = manager.registerDate;
                    m.storeCount = manager.storeCount;

                    // Managers missing from the response are left out of the new map. If an id
                    // appears twice, the later record's fields win.
                    newMap[m._id] = m;
                }

                setMap(newMap);
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    public static Manager getById(string _id)
    {
        // Keys are lower-case and the lookup is case-sensitive, so callers must pass a lower-cased
        // id. A null id returns null.
        if (_id is null || !map.TryGetValue(_id, out Manager manager)) return null;
        return manager;
    }

    public static IReadOnlyDictionary<string, Manager> getMap() => map;

    public static void refresh()
    {
        foreach (Manager manager in map.Values)
        {
            // Passing a null property name asks bindings to re-read every property of each
            // manager.
            manager.changed();
        }
    }

    public static void setMap(Dictionary<string, Manager> map)
    {
        Manager.map = map;
    }

    /// <summary>
    /// Swaps in a map without the manager, as the loads swap whole maps.
    /// </summary>
    public static void remove(Manager manager)
    {
        // The map is copied first so the old one stays untouched for anyone holding it. Removing
        // an id that is not present changes nothing.
        Dictionary<string, Manager> next = new(map);
        next.Remove(manager._id);
        setMap(next);
    }

    public int CompareTo(object obj)
    {
        if (obj is not Manager manager)
        {
            return 1;
        }
        if (this == manager)
        {
            return 0;
        }
        // Orders by name, then by _id, with null treated as empty. A non-Manager argument makes
        // this instance sort after it.
        int compare = (name ?? "").CompareTo(manager.name ?? "");
        if (compare != 0)
        {
            return compare;
        }
        return (_id ?? "").CompareTo(manager._id ?? "");
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public void changed(string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void addChild(wParentChildren child)
    {
        children.Add(child);
    }

    public void clearChildren()
    {
        // A new list replaces the old one, so a list returned earlier by getChildren keeps its
        // items.
        children = [];
    }

    public List<wParentChildren> getChildren()
    {
        // Returns the list itself, so changes made through it alter this manager's children.
        return children;
    }

    public wParentChildren getParent()
    {
        return parent;
    }

    public bool isParent(wParentChildren parent)
    {
        // A non-Manager parent yields null, so against such a parent only a manager with a null
        // _bossId matches.
        return _bossId == (parent as Manager)?._id;
    }

    public void setDepth(int depth)
    {
        this.depth = depth;
    }

    public void setParent(wParentChildren parent)
    {
        this.parent = parent;
    }
}
