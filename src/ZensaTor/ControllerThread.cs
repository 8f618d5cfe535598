/*
 * Runs a background loop that, about once a second, asks Wmsc for the live status of the stores
 * that the counters belong to, then refreshes the live views on the UI thread. The static start
 * and stop manage one shared instance. liveRefresh reads the counter map on the worker thread and
 * asks the UI thread which stores have open windows. It sends those store ids first, then hands
 * the visual update to the Dispatcher without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using norveRio;

namespace ZensaTor
{
    public class ControllerThread : wThread
    {
        public static ControllerThread? controllerThread;

        public static void start()
        {
            // A second start while a thread exists does nothing, and stop clears the field so that
            // start can create a new thread afterwards.
            if (controllerThread != null)
                return;

            controllerThread = new();
            controllerThread.start("Controller", true);
        }

        public static void stop()
        {
            controllerThread?.stop(true);
            controllerThread = null;
        }

        protected override bool run()
        {
            if (wCommon.isTimedout("CounterLive", 1000))
                liveRefresh();

            waitEvent(true, 100);

            return true;
        }

        private void liveRefresh()
        {
            var map = Counter.getMap();
            if (map.Count > 0)
            {
                // 매장 창이 열린 매장은 따로 요청하고, 나머지 매장은 그 뒤에 요청한다.
                var storeIds = map.Values
                    .Where(counter => !counter.isDeleted && !string.IsNullOrEmpty(counter._storeId))
                    .Select(counter => counter._storeId!)
                    .Distinct()
                    .ToList();
                var openedIds = getOpenedStoreIds();
                if (openedIds.Count > 0)
                {
                    Wmsc.sendStatusRequest(openedIds, true);
                    // Example: counters in stores A, B, B and C, with B's window open, send [B]
                    // with true and then [A, C] with false.
                    storeIds = storeIds.Except(openedIds, StringComparer.Ordinal).ToList();
                }
                if (storeIds.Count > 0)
                    Wmsc.sendStatusRequest(storeIds, false);
            }

            // The time is read once here so that every live object in the UI update compares
            // against the same value.
            var timer = wCommon.getTimerMsLong();
            Application.Current?.Dispatcher.BeginInvoke(() => {
                foreach (var counterLive in CounterLive.all())
                    counterLive.changedAll(timer);
                foreach (var clientLive in ClientLive.all())
                    clientLive.changedAll(timer);
                ZensaTor._Store.StoreWindow.refreshLive();
            });
        }

        private static List<string> getOpenedStoreIds()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return new();
            try
            {
                return dispatcher.Invoke(ZensaTor._Store.StoreWindow.getOpenedStoreIds);
            }
            catch
            {
                // 앱이 종료되는 중에는 Dispatcher가 이미 멈춰 있다. 그러면 열린 창이 없는 것과 같다.
                return new();
            }
        }
    }
}
