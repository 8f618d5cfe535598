using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace norveRio
{
    public static class wClipboard
    {
        /// <summary>
        /// Another program may hold the clipboard for a moment, so the copy is tried again
        /// retryCount times, retryDelayMs apart.
        /// </summary>
        public static bool setText(string text, int retryCount, int retryDelayMs)
        {
            for (int i = 0; i <= retryCount; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                    return true;
                }
                catch (ExternalException)
                {
                    Thread.Sleep(retryDelayMs);
                }
            }

            return false;
        }
    }
}
