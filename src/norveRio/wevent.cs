/*
 * Wraps a ManualResetEventSlim so callers can set, reset, test and wait on one flag, and
 * optionally clear it after a wait.
 */
using System;
using System.Threading;

namespace norveRio
{
    public class wEvent : IDisposable
    {
        public ManualResetEventSlim hEvent;

        public wEvent(bool initialState = false)
        {
            hEvent = new ManualResetEventSlim(initialState);
        }

        public void Dispose()
        {
            hEvent.Dispose();
        }

        public bool isSet
        {
            get
            {
                return hEvent.IsSet;
            }
        }

        public void reset()
        {
            hEvent.Reset();
        }

        public void set()
        {
            hEvent.Set();
        }

        /// <summary>
        /// The reset runs once Wait returns, whether the event was set or the timeout ran out.
        /// </summary>
        public void wait(bool reset, int timeout = Timeout.Infinite)
        {
            hEvent.Wait(timeout);

            if (reset)
            {
                this.reset();
            }
        }
    }
}
