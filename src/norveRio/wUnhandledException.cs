/*
 * Sends unhandled exceptions from any thread, and exceptions from faulted tasks that nobody
 * observed, to the logger. set adds both handlers each time it is called, so a second call logs
 * every exception twice. Aggregate exceptions are flattened and each inner exception is logged
 * separately. If an aggregate has no inner exceptions, the aggregate itself is logged.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;

namespace norveRio
{
    public static class wUnhandledException
    {
        public static void set()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => {
                switch (e.ExceptionObject)
                {
                    case AggregateException exception:
                        var innerExceptions = exception.Flatten().InnerExceptions;
                        if (innerExceptions.Count == 0)
                        {
                            showException(exception);
                            break;
                        }
                        foreach (var innerException in innerExceptions)
                            showException(innerException);
                        break;
                    // An ExceptionObject that is not an Exception matches no case and is not
                    // logged.
                    case Exception exception:
                        showException(exception);
                        break;
                }
            };

            TaskScheduler.UnobservedTaskException += (sender, e) => {
                var innerExceptions = e.Exception.Flatten().InnerExceptions;
                if (innerExceptions.Count == 0)
                {
                    showException(e.Exception);
                }
                else
                {
                    foreach (var innerException in innerExceptions)
                        showException(innerException);
                }
                // The exception is marked observed after logging, so the runtime no longer treats
                // it as unobserved.
                e.SetObserved();
            };
        }

        private static void showException(Exception exception)
        {
            // wLogger is looked up by name at run time. If the type or its log(Exception, string)
            // overload is not found, nothing is logged, and the message argument is always passed
            // as null.
            var logger = Type.GetType("norveRio.wLogger")?.GetMethod("log", [typeof(Exception), typeof(string)]);
            if (logger == null)
                return;

            logger.Invoke(null, [exception, null]);
        }
    }
}
