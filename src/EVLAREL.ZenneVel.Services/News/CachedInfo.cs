/*
 * MessagePack shape of the news cache file: item count, item list and save time, with the integer
 * keys, not declaration order, fixing the stored layout.
 */
using MessagePack;
using System;
using System.Collections.Generic;

namespace EVLAREL.ZenneVel.Services.News
{
    [MessagePackObject]
    public class CachedInfo
    {
        [Key(0)]
        public int Count { get; set; }

        [Key(2)]
        public DateTime LastUpdated { get; set; }

        [Key(1)]
        public List<CachedNewsInfo> Data { get; set; } = new List<CachedNewsInfo>();
    }
}
