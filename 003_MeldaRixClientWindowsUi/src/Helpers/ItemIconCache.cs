/*
 * Keeps one BitmapImage per icon URI in a process-wide MemoryCache, so repeated requests reuse the
 * loaded image. An entry that goes five minutes without access expires, and the next request loads
 * it again.
 */
using System;
using System.Runtime.Caching;
using System.Windows.Media.Imaging;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class ItemIconCache
    {
        private static readonly MemoryCache Cache;
        private static readonly CacheItemPolicy CachePolicy;
        static ItemIconCache()
        {
            CachePolicy = new CacheItemPolicy {SlidingExpiration = TimeSpan.FromMinutes(5) };
            Cache = new MemoryCache("ItemIcons");
        }

        public static BitmapImage GetBitmapImage(Uri uri)
        {
            var fullPath = uri.ToString();
            // The key is the URI's string form, so URIs with different text are cached separately.
            var image = Cache.Get(fullPath) as BitmapImage;

            if (image != null)
            {
                return image;
            }

            image = new BitmapImage(uri);
            Cache.Add(fullPath, image, CachePolicy);
            return image;
        }
    }
}
