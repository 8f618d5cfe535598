/*
 * Loads two 16-pixel PNG icons once, from absolute URIs under wCommon.resourceAbsolutePath, into
 * static fields shared by every caller.
 */
using System;
using System.Windows.Media.Imaging;
using norveRio;

namespace ZensaTor
{
    public static class IconSet
    {
        public static readonly BitmapImage computer_blue_16 = load("computer_blue_16.png");
        public static readonly BitmapImage computer_gray_16 = load("computer_gray_16.png");

        private static BitmapImage load(string name)
        {
            BitmapImage image = new BitmapImage(new Uri(wCommon.resourceAbsolutePath + name, UriKind.Absolute));
            // Frozen so the shared image can be used from any thread.
            image.Freeze();
            return image;
        }
    }
}
