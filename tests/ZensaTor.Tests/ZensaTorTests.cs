/*
 * xUnit tests for several shared pieces: the ordering of the manager hierarchy, the static id maps
 * of managers, stores and counters, the text shown for counter addresses, change notifications
 * from the live-status objects, and the language files. Manager, Store, Counter and L keep static
 * or shared state that these tests overwrite through setMap and load. Each live-status test asks
 * for its object under a new GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using norveRio;
using Xunit;

namespace ZensaTor.Tests;

public class ZensaTorTests
{
    /// <summary>
    /// Passes a null boss id through the null-forgiving operator so a root manager can be built.
    /// </summary>
    static Manager manager(string id, string name, string? bossId) => new() { _id = id, name = name, _bossId = bossId! };

    [Fact]
    public void managerTree_putsBossesBeforeTheirStaffAndSiblingsByName()
    {
        var admin = manager("admin", "Admin", null);
        var kim = manager("kim", "Kim", "admin");
        var lee = manager("lee", "Lee", "admin");
        var park = manager("park", "Park", "lee");
        // Orphan names a boss that is not in the input, so it gets no parent.
        var orphan = manager("orphan", "Orphan", "gone");

        // As ManagerControl builds its list from the map's values.
        var list = wParentChildrenStatic.calc(new[] { park, lee, orphan, kim, admin }, true);

        // Bosses come before their staff, and siblings are ordered by name: Kim before Lee. Park
        // follows Lee as Lee's child, and the orphan comes after the whole tree.
        Assert.Equal(["admin", "kim", "lee", "park", "orphan"], list.Select(i => i._id));
        Assert.Same(lee, park.getParent());
        Assert.Null(orphan.getParent());
        Assert.Equal([kim, lee], admin.getChildren().Cast<Manager>());
    }

    [Fact]
    public void managerAndStoreRemove_swapInAMapWithoutTheEntry()
    {
        var kim = manager("kim", "Kim", "admin");
        var lee = manager("lee", "Lee", "admin");
        Manager.setMap(new() { ["kim"] = kim, ["lee"] = lee });
        var before = Manager.getMap();

        Manager.remove(kim);

        Assert.Null(Manager.getById("kim"));
        Assert.Same(lee, Manager.getById("lee"));
        Assert.Equal(2, before.Count);

        var store = new Store { _id = "S1", name = "Gangnam" };
        Store.setMap(new() { ["S1"] = store, ["S2"] = new Store { _id = "S2" } });
        Store.remove(store);
        Assert.Equal(["S2"], Store.getMap().Keys);
    }

    [Fact]
    public void counterMap_upperCasesIdsAndLeavesOutEmptyOnes()
    {
        var first = new Counter { _id = "c-abc", name = "first" };
        var last = new Counter { _id = "C-ABC", name = "last" };
        Counter.setMap([first, new Counter { _id = "" }, new Counter { _id = null! }, last, new Counter { _id = "c-2" }]);

        // Ordering by key length gives a fixed order: "C-ABC" (5 characters) before "C-2" (3
        // characters).
        Assert.Equal(["C-ABC", "C-2"], Counter.getMap().Keys.OrderByDescending(i => i.Length));
        Assert.Same(last, Counter.getMap()["C-ABC"]);
    }

    [Fact]
    public void counterAddresses_showHighestByteFirstOrADash()
    {
        // 0xC0A8010A is read from its highest byte down: C0, A8, 01, 0A give 192.168.1.10.
        var counter = new Counter { lastExternalIp = 0xC0A8010A, bindIpSet = [0x0A000001, 0xAC10FFFE] };
        Assert.Equal("192.168.1.10", counter.lastExternalIpStr);
        Assert.Equal("10.0.0.1, 172.16.255.254", counter.bindIpStr);
        Assert.Equal("10.0.0.1\r\n172.16.255.254", counter.bindIpLines);

        var none = new Counter { bindIpSet = [] };
        // An unset external address and an empty bind set both show a dash.
        Assert.Equal(("-", "-"), (none.lastExternalIpStr, none.bindIpStr));
    }

    /// <summary>
    /// Returns a list that grows with each property name, in the order the events are raised.
    /// </summary>
    static List<string> notified(System.ComponentModel.INotifyPropertyChanged source)
    {
        var names = new List<string>();
        source.PropertyChanged += (_, e) => names.Add(e.PropertyName!);
        return names;
    }

    [Fact]
    public void clientLive_isOnlineOnlyUnder2500MsAndNotifiesEachChangeOnce()
    {
        var live = ClientLive.get(Guid.NewGuid().ToString());
        var names = notified(live);

        live.lastLiveTime = 10_000;
        live.elapsedSec = 90_061;
        // 12_499 − 10_000 = 2_499 ms, which is under 2_500, so the client counts as online.
        live.changedAll(12_499);
        Assert.True(live.isOnline);
        Assert.Equal(["connIcon", "elapsedStr", "elapsedStr"], names);

        names.Clear();
        // Calling again with the same time changes nothing, so no event is raised.
        live.changedAll(12_499);
        Assert.Empty(names);

        // 12_500 − 10_000 = 2_500 ms is not under the limit, so the client goes offline and its
        // elapsed text empties.
        live.changedAll(12_500);
        Assert.False(live.isOnline);
        Assert.Equal(["connIcon", "elapsedStr"], names);
        Assert.Equal("", live.elapsedStr);

        names.Clear();
        live.state = (int)Lanrenor.ClientState.InUse;
        live.lastStateTime = 12_000;
        live.version = "2.1";
        live.changedAll(13_000);
        Assert.Equal(["version", "stateStr"], names);
        // 13_000 − 12_000 = 1_000 ms since the state was set.
        Assert.True(live.isStateFresh);
    }

    [Fact]
    public void counterLive_isOnlineOnlyUnder2500MsAndNotifiesEachChangeOnce()
    {
        var live = CounterLive.get(Guid.NewGuid().ToString());
        var names = notified(live);

        live.lastLiveTime = 1_000;
        live.clientCount = 7;
        live.storeClientCount = 12;
        // 3_000 − 1_000 = 2_000 ms, so the counter is online and shows "7 / 12".
        live.changedAll(3_000);
        Assert.Equal(["connIcon", "clientCountStr", "clientCountStr"], names);
        Assert.Equal("7 / 12", live.clientCountStr);

        names.Clear();
        live.changedAll(3_000);
        Assert.Empty(names);

        // At 2_500 ms the counter is offline, and its own count shows as 0 while the store count
        // stays.
        live.changedAll(3_500);
        Assert.Equal(["connIcon", "clientCountStr"], names);
        Assert.Equal("0 / 12", live.clientCountStr);
    }

    [Fact]
    public void languageFiles_loadThroughLAndFormatTheirTexts()
    {
        Assert.Equal(["en-us", "ko-kr"], L.getList().Select(i => i.code));

        L.i.load("en-us");
        Assert.Equal("en-us", L.i.code);
        Assert.Equal("Remote support - Store - Counter", L.i.f("Remote_TitleFormat", "Store - Counter"));
        Assert.Equal("Sign in", L.i["Login_Login"]);
        // A format whose arguments are missing gives the text as it is.
        Assert.Equal("{0} / {1}", L.i.f("Counter_CountFormat", 1));

        L.i.load("xx-yy");
        Assert.Equal(L.defaultCode, L.i.code);
        Assert.Equal("로그인", L.i["Login_Login"]);
        // 90_061 s = 1 day + 3_600 + 60 + 1 s, which shows as 1일 01:01:01.
        Assert.Equal("1일 01:01:01", new ClientLive { elapsedSec = 90_061, isOnline = true }.elapsedStr);
    }

    [Fact]
    public void languageFiles_haveTheSameKeysAndPlaceholders()
    {
        Dictionary<string, string> read(string code)
        {
            // Reads each file from the Languages folder under the base directory.
            Assert.True(wJson.deserializeFile(out Dictionary<string, string>? map, System.IO.Path.Combine(wCommon.baseDirectory, "Languages", code + ".json")));
            return map!;
        }
        var english = read("en-us");
        var korean = read("ko-kr");

        Assert.Equal(english.Keys.Order(), korean.Keys.Order());
        // Keeps each distinct {n} placeholder in sorted order, so a translation may reorder or
        // repeat placeholders.
        string placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+\}").Select(i => i.Value).Distinct().Order());
        Assert.All(english, i => Assert.Equal(placeholders(i.Value), placeholders(korean[i.Key])));
    }
}
