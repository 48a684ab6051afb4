using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PelviLio.Core
{
    public static class WindowIcon
    {
        /// <summary>
        /// Tries each path in order and stops at the first that loads; with no loadable path the
        /// icon stays unchanged.
        /// </summary>
        public static void Apply(Window window, params string[] resourcePaths)
        {
            if (window == null) return;
            foreach (var path in resourcePaths)
            {
                if (TrySetFromPack(window, path)) return;
            }
        }

        private static bool TrySetFromPack(Window window, string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return false;
            try
            {
                // Leading slashes and backslashes are normalized so the path appends cleanly to
                // the pack URI root.
                string rel = relativePath.TrimStart('/').Replace('\\', '/');
                var frame = BitmapFrame.Create(new Uri("pack://application:,,,/" + rel, UriKind.Absolute),
                    BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                window.Icon = frame;
                return true;
            }
            catch { return false; }
        }
    }
}
