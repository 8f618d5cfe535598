using System.Threading;

namespace norveRio
{
    /// <summary>
    /// Base of the background workers. The thread calls begin once, then run until it returns
    /// false or stop is asked, then end. run usually sleeps in waitEvent until setEvent wakes it.
    /// </summary>
    public abstract class wThread
    {
        private readonly wEvent runEvent = new wEvent();
        private Thread? thread;
        private volatile bool isStopping;

        /// <summary>
        /// initialStateRun starts with the wake already set, so the first waitEvent returns at once.
        /// </summary>
        public void start(string name, bool initialStateRun)
        {
            isStopping = false;

            if (initialStateRun)
            {
                runEvent.set();
            }

            thread = new Thread(loop)
            {
                Name = name,
                IsBackground = true,
            };
            thread.Start();
        }

        /// <summary>
        /// Waiting from the thread itself would never return, so the join is skipped there.
        /// </summary>
        public void stop(bool wait)
        {
            isStopping = true;
            runEvent.set();

            if (wait && thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        public void setEvent()
        {
            runEvent.set();
        }

        public void waitEvent(bool reset, int timeout = Timeout.Infinite)
        {
            runEvent.wait(reset, timeout);
        }

        protected virtual bool begin()
        {
            return true;
        }

        protected abstract bool run();

        protected virtual void end()
        {
        }

        private void loop()
        {
            try
            {
                if (begin())
                {
                    while (!isStopping && run())
                    {
                    }
                }
            }
            finally
            {
                end();
            }
        }
    }
}
