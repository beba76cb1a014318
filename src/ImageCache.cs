/*
 * Keeps bitmaps by string key with a sliding expiry: each hit resets the entry's timestamp, and
 * expired entries are purged only when a lookup misses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace elvaza
{
    class ImageCache
    {
        // 画像等のキャッシュ
        private Dictionary<string, CachedObject> cache;

        public ImageCache()
        {
            cache = new Dictionary<string, CachedObject>();
            cacheExpires = 10;
        }

        /// <summary>
        /// Lifetime in minutes given to an entry when it is added; later changes leave stored
        /// entries unchanged.
        /// </summary>
        public int cacheExpires { get; set; }

        public BitmapImage getImage(string key)
        {
            if (cache.ContainsKey(key))
            {
                // 以前に読み込んだことがあり
                BitmapImage img = cache[key].Cached;

                cache[key].Date = DateTime.Now;
                return img;
            }

            // Keys are copied first because removing from a dictionary while enumerating it
            // throws.
            string[] keys = cache.Keys.ToArray();

            foreach (string k in keys)
            {
                // For example, an entry last read at minute 5 with a 10-minute span is dropped by
                // the first miss after minute 15.
                if (cache[k].Date.Add(cache[k].Duration) < DateTime.Now)
                {
                    cache[k] = null;
                    cache.Remove(k);
                }
            }

            return null;
        }

        public void setImage(string key, BitmapImage image)
        {
            // An existing key keeps its image and timestamp; the new image is ignored.
            if (!cache.ContainsKey(key))
            {
                CachedObject c = new CachedObject();
                c.Date = DateTime.Now;
                c.Duration = TimeSpan.FromMinutes(cacheExpires);
                c.Cached = image;

                cache.Add(key, c);
            }
        }

        public void Clear()
        {
            cache.Clear();
        }
    }
}
