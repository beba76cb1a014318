/*
 * Holds one cached bitmap with its last-use time and lifetime span.
 */
using System;
using System.Windows.Media.Imaging;

namespace elvaza
{
    class CachedObject
    {
        public DateTime Date { get; set; }
        public TimeSpan Duration { get; set; }
        public BitmapImage Cached { get; set; }
    }
}
